/*
 * Calls a remote SOAP service over HTTP for product updates, version lists, install or upgrade
 * packages and license status. Each operation has a blocking method plus a Begin/End pair. All of
 * them go through the base class's Invoke, BeginInvoke and EndInvoke, which serialize the
 * arguments in order and return an object array whose first item is the reply value. Product,
 * InstallPackage, InstallUnit, InstallerType and LicenseStatus are the XML-serialized payloads,
 * placed in the service's namespace by their XmlType attributes.
 */
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System;
using System.Xml.Serialization;

namespace EPiServer.Install {


    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="UpdateManagerSoap", Namespace="http://episerver.com/webservices/")]
    public class UpdateManager : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public UpdateManager() {
            // Default endpoint for every operation below; assigning Url on an instance before
            // calling sends all later requests to another server.
            this.Url = "https://updates.example/ProductUpdate/UpdateManager.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://episerver.com/webservices/GetUpdates", RequestNamespace="http://episerver.com/webservices/", ResponseNamespace="http://episerver.com/webservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Product[] GetUpdates(Product product) {
            // Invoke matches "GetUpdates" to this method's SoapDocumentMethod attribute, sends the
            // product as the single request element and blocks until the reply arrives; a SOAP
            // fault surfaces as a SoapException.
            object[] results = this.Invoke("GetUpdates", new object[] {
                        product});
            // The first slot of results holds the deserialized reply value, cast here to the
            // declared return type.
            return ((Product[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetUpdates(Product product, System.AsyncCallback callback, object asyncState) {
            // Starts the same GetUpdates request without blocking; callback runs when the reply
            // arrives, and asyncState comes back on the returned IAsyncResult.
            return this.BeginInvoke("GetUpdates", new object[] {
                        product}, callback, asyncState);
        }
        
        /// <remarks/>
        public Product[] EndGetUpdates(System.IAsyncResult asyncResult) {
            // EndInvoke waits if the call is still pending and rethrows any fault it raised, so it
            // must get the IAsyncResult from the matching Begin call.
            object[] results = this.EndInvoke(asyncResult);
            return ((Product[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://episerver.com/webservices/GetVersions", RequestNamespace="http://episerver.com/webservices/", ResponseNamespace="http://episerver.com/webservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Product[] GetVersions(Product product) {
            // Same pattern as GetUpdates, but it calls the GetVersions operation with the product
            // as its only argument.
            object[] results = this.Invoke("GetVersions", new object[] {
                        product});
            return ((Product[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetVersions(Product product, System.AsyncCallback callback, object asyncState) {
            // Non-blocking form of GetVersions; pair it with EndGetVersions to collect the array.
            return this.BeginInvoke("GetVersions", new object[] {
                        product}, callback, asyncState);
        }
        
        /// <remarks/>
        public Product[] EndGetVersions(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            // Reply value from slot zero, cast the same way as in the blocking form.
            return ((Product[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://episerver.com/webservices/RequestUpgrade", RequestNamespace="http://episerver.com/webservices/", ResponseNamespace="http://episerver.com/webservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public InstallPackage RequestUpgrade(Product fromProduct, Product toProduct) {
            // Arguments are serialized by position, so fromProduct must stay first and toProduct
            // second to match this method's parameter order.
            object[] results = this.Invoke("RequestUpgrade", new object[] {
                        fromProduct,
                        toProduct});
            // The reply is a single package rather than an array, and its InstallUnits field
            // carries the units it contains.
            return ((InstallPackage)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginRequestUpgrade(Product fromProduct, Product toProduct, System.AsyncCallback callback, object asyncState) {
            // Non-blocking form of RequestUpgrade; the two products keep the same order as in the
            // blocking call.
            return this.BeginInvoke("RequestUpgrade", new object[] {
                        fromProduct,
                        toProduct}, callback, asyncState);
        }
        
        /// <remarks/>
        public InstallPackage EndRequestUpgrade(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            // EndInvoke has already rethrown any fault, so only a successful reply reaches this
            // cast.
            return ((InstallPackage)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://episerver.com/webservices/RequestInstall", RequestNamespace="http://episerver.com/webservices/", ResponseNamespace="http://episerver.com/webservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public InstallPackage RequestInstall(Product product) {
            // Requests a package for one product, with the same Invoke pattern as RequestUpgrade
            // but a single argument.
            object[] results = this.Invoke("RequestInstall", new object[] {
                        product});
            return ((InstallPackage)(results[0]));
        }        
        
        /// <remarks/>
        public System.IAsyncResult BeginRequestInstall(Product product, System.AsyncCallback callback, object asyncState) {
            // Non-blocking form of RequestInstall; finish it with EndRequestInstall.
            return this.BeginInvoke("RequestInstall", new object[] {
                        product}, callback, asyncState);
        }
        
        /// <remarks/>
        public InstallPackage EndRequestInstall(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            // Package taken from the first reply slot.
            return ((InstallPackage)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://episerver.com/webservices/GetLicenseStatus", RequestNamespace="http://episerver.com/webservices/", ResponseNamespace="http://episerver.com/webservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public LicenseStatus GetLicenseStatus(Product product) {
            // Asks the service for the product's license state, again with the product as the only
            // request element.
            object[] results = this.Invoke("GetLicenseStatus", new object[] {
                        product});
            // XmlSerializer carries enum values as member names, so renaming a LicenseStatus
            // member breaks reading replies that use the old name.
            return ((LicenseStatus)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetLicenseStatus(Product product, System.AsyncCallback callback, object asyncState) {
            // Non-blocking form of GetLicenseStatus; the state arrives through
            // EndGetLicenseStatus.
            return this.BeginInvoke("GetLicenseStatus", new object[] {
                        product}, callback, asyncState);
        }
        
        /// <remarks/>
        public LicenseStatus EndGetLicenseStatus(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            // Status read from slot zero, like every other End method here.
            return ((LicenseStatus)(results[0]));
        }
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://episerver.com/webservices/")]
    public class Product {
        
        /// <remarks/>
        public  Product[] ProductDependency;

        /// <remarks/>
        public System.Guid ProductID;
        
        /// <remarks/>
        public  string ProductName;
        
        /// <remarks/>
        public  string ProductDescription;
        
        /// <remarks/>
        public  string ProductVersion;
        
        /// <remarks/>
        public  string ProductHomePage;
        
        /// <remarks/>
        public  string ProductVersionedFile;
        
        /// <remarks/>
        public  string LicensedTo;
        
        /// <remarks/>
        public  string LicensedCompany;
        
        /// <remarks/>
        public  string LicenseKey;
        
        /// <remarks/>
        public int LicenseNumber;
        
        /// <remarks/>
        public int LicenseRevision;
        
        /// <remarks/>
        public  string ReleaseTitle;
        
        /// <remarks/>
        public  string ReleaseInformation;
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://episerver.com/webservices/")]
    public enum InstallerType {
        
        /// <remarks/>
        File,
        
        /// <remarks/>
        Database,
        
        /// <remarks/>
        Assembly,

        /// <remarks/>
        WebConfig,

        /// <remarks/>
        Service,

        /// <remarks/>
        XmlUpdate,

        /// <remarks/>
        SystemSetup,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://episerver.com/webservices/")]
    public class InstallUnit {
        
        /// <remarks/>
        public  string DownloadUrl;
        
        /// <remarks/>
        public  string LocalFile;
        
        /// <remarks/>
        public  long DownloadCrc32;
        
        /// <remarks/>
        public  long LocalCrc32;
        
        /// <remarks/>
        public  InstallerType Installer;
        
        /// <remarks/>
        public  long Size;
        
        /// <remarks/>
        public  bool Required;
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://episerver.com/webservices/")]
    public class InstallPackage {
        
        /// <remarks/>
        public  string Details;
        
        /// <remarks/>
        public  InstallUnit[] InstallUnits;
        
        /// <remarks/>
        public  Product InstallProduct;
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://episerver.com/webservices/")]
    public enum LicenseStatus {
        
        /// <remarks/>
        OK,
        
        /// <remarks/>
        NotFound,
        
        /// <remarks/>
        Expired,
        
        /// <remarks/>
        Replaced,
        
        /// <remarks/>
        NoSoftwareAgreement,
    }
}
