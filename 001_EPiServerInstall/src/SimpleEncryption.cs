using System;
using System.Text;
using System.Web;
using System.Security;
using System.Security.Cryptography;
using System.IO;

namespace EPiServer.Install
{
	/// <summary>
	/// SimpleEncyption can be used for encrypting and decrypting strings.
	/// Its may be used when the encrypted key is stored in an XML-file, 
	/// or other fileformats, that can't handle all kind of binary values
	/// </summary>
	public class SimpleEncryption
	{
		private TripleDESCryptoServiceProvider _des=null;
		/// <summary>
		/// This prefix is requested to the string which to encrypt
		/// </summary>
		static string ENCRYPT_REQUEST = "ENCRYPT:";
		/// <summary>
		/// This prefix, a encryptedstring will be prefixed with
		/// </summary>
		static string ENCRYPTED_STRING = "ENCRYPTED:";

		/// <summary>
		/// Create a SimpleEncryption Instance
		/// </summary>
		/// <param name="initializer">A string which is used to creating the secret key, and to encrypt/decrypt stuff with
		/// initializer should be assumed to be secret, since it's used for everything, that is encryption and decryption.
		/// In order to decrypt something encrypted with SimpleEncryption, initializer value need to be the same, when decrypting 
		/// as when encrypting.</param>
		public SimpleEncryption( string initializer )
		{
			// The IV assigned here is only a placeholder; Encrypt and Decrypt both replace it from
			// their key argument before any transform is created.
			_des = new TripleDESCryptoServiceProvider();
			
			/* Set Initialization vector to all 0, this is overridden later (see Encrypt)
			 * see the method SetInitializationVectorFromString which sets IV based on key. (TDES 3DESCryptoServiceProvider.IV Property)
			 */
			_des.IV =  new byte[8] {(byte)'\0', (byte)'\0',(byte)'\0',(byte)'\0',(byte)'\0',(byte)'\0',(byte)'\0',(byte)'\0'} ;
            
			// The 3DES key depends only on initializer, so two instances built from the same
			// string produce the same key.
			SetKeyFromString( initializer );
    	}
		/// <summary>
		///  Encrypts a string and returns as an encrypted string.
		/// </summary>
		///<param name="key">Key to used when encrypting string</param>
		///<param name="plainText">String which will be encrypted.</param>
		///<returns>Encrypted plaintext</returns>
		public string Encrypt( string key, string plainText )
		{
			// The IV is created based on key, note plaintext have nothing in common with key.
			SetInitializationVectorFromString( key );
			
			// Encrypt to UTF8 since we want to have special chars as well (danish!,etc)
			byte [] bytes = Encoding.UTF8.GetBytes( plainText );
			
			// Same as stringwriter, for encrypting bytes
			MemoryStream ms = new MemoryStream( plainText.Length * 2 );
			
			// The encryptor is created after the IV is set, so it picks up the IV derived from
			// key; reordering these steps would use the previous call's IV.
			using( CryptoStream encStream = new CryptoStream( ms, _des.CreateEncryptor(), CryptoStreamMode.Write ) )
			{
				encStream.Write( bytes, 0, bytes.Length );
				// FlushFinalBlock writes the padded last block; without it ms.Length would miss up
				// to 8 bytes and the Base64 text could not be decrypted.
				encStream.FlushFinalBlock();
				// Return an ENCRYPTED BASE64 string without ENCRYPTED: prefix
				return Convert.ToBase64String( ms.GetBuffer(), 0, (int) ms.Length );
			}
		}
		
		/// <summary>
		/// Decryption 
		/// </summary>
		/// <param name="key">Key to used when decypting string</param>
		/// <param name="encryptedText">String encrypted with Encypt (to be decrypted)</param>
		/// <returns>Clear text</returns>
		public string Decrypt( string key, string encryptedText )
		{
			// Set IV so it's equal to iv, when encrypted
			SetInitializationVectorFromString( key );
			
			// Convert from BASE64 to ENCRYPTED bytes
			byte [] bytes = Convert.FromBase64String( encryptedText );
			
			// Same as stringwriter, for the encrytped bytes
			MemoryStream ms = new MemoryStream( encryptedText.Length * 2 );
			
			// Decrypt the encrypted bytes
			using( CryptoStream decryptStream = new CryptoStream( ms, _des.CreateDecryptor(), CryptoStreamMode.Write ) )
			{
				// Decrypt must receive the same key that Encrypt used, because the IV comes from
				// it; a different key corrupts the first 8 bytes or fails on padding.
				decryptStream.Write( bytes, 0, bytes.Length );
				// A wrong initializer or truncated input makes FlushFinalBlock throw a
				// CryptographicException instead of returning text.
				decryptStream.FlushFinalBlock();
				
				// Return result as UTF8 from decryped bytes, which means some chars (>255) can be decrypted
				return Encoding.UTF8.GetString( ms.GetBuffer(), 0, (int) ms.Length );
			}
		}

		/// <summary>
		/// Is string ENCRYPTED?
		/// </summary>
		/// <param name="val">String to check if is starts with ENCRYPTED, see also ENCRYPTED_STRING</param>
		/// <returns>true if val startswith encrypted string</returns>
		public bool IsEncrypted(string val)
		{
			// Throws on a null val, as does IsEncryptRequest.
			return val.StartsWith( ENCRYPTED_STRING );
		}
		/// <summary>
		/// IsEncryptedRequest 
		/// </summary>
		/// <param name="val">String to check if is starts with ENCRYPT, see also ENCRYPT_REQUEST</param>
		/// <returns>true if val startswith request for encrypted string</returns>
		public bool IsEncryptRequest(string val)
		{
			return val.StartsWith( ENCRYPT_REQUEST );
		}
		
		/// <summary>
		/// ClearText If is ENCRYPT: , returned rest of string, return if ENCRYPTED: returned decypted, return val if none of above
		/// </summary>
		/// <param name="key">Key used to decrypt, if string is encryted</param>
		/// <param name="val">val to clear if is encrypted or just cut encrypt requested from front.</param>
		/// <returns>The value</returns>
		public string ClearText(string key, string val)
		{
			// The ENCRYPT: check runs first, so a value carrying that prefix is returned with the
			// prefix removed and is never decrypted.
			if( IsEncryptRequest( val ) )
			{
				return val.Substring( ENCRYPT_REQUEST.Length );
			}
			else if( IsEncrypted( val ) )
			{
				// Only the text after ENCRYPTED: is Base64; the prefix must be stripped before
				// decoding.
				return Decrypt( key, val.Substring( ENCRYPTED_STRING.Length ) );
			}
			// Values with neither prefix pass through unchanged.
			return val;
		}

		/// <summary>
		/// Returns val encrypted and prefixed with the encrypted prefix
		/// </summary>
		/// <param name="key">Key that will be used to do encryption</param>
		/// <param name="val">val to encrypt</param>
		/// <returns>encrypted value</returns>
		public string EncryptedText(string key, string val)
		{
			// The output of this method is what IsEncrypted recognises and ClearText reverses when
			// given the same key.
			return ENCRYPTED_STRING + Encrypt( key, val );
		}
		
		
		/// <summary>
		/// Sets the initialization vector from the MD5 hash of the key
		/// </summary>
		/// <param name="key">Key to derive derive from</param>
		void SetInitializationVectorFromString( string key )
		{
			byte [] k = Encoding.UTF8.GetBytes( key );
			
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
						
			byte [] h = md5.ComputeHash( k );
			// MD5 always yields 16 bytes, so the fallback (byte)i below is never reached; the IV
			// is the first 8 hash bytes.
			int len = h.Length;
			
			byte [] iv = new byte [8];
			for( int i = 0 ; i < 8 ; i ++ )
			{
				iv [i] = (i < len) ? h [i] : (byte) i;
			}
			_des.IV = iv;
		}
		
		/// <summary>
		/// Deriving a key from the key.
		/// </summary>
		/// <param name="key">The key which the hashcode for the key is derived from.</param>
		void SetKeyFromString( string key )
		{
			// An empty salt makes the derived key a pure function of the password string.
			PasswordDeriveBytes pd = new PasswordDeriveBytes( key , new byte[0]);
			_des.Key = pd.CryptDeriveKey(
				"RC2",	// Algorithm the key is derived for
				"MD5",		// Hash algorithm used to derive the key
				128,		// 128 bits key
				new byte [8] { (byte) '\0',(byte) '\0',(byte) '\0',(byte) '\0',(byte) '\0',(byte) '\0',(byte) '\0',(byte) '\0' }); //the Initialization vector, though atm it is all 0!
		}
	}
}
