/*
 * Merges one XML tree into another. MergeNodesRecursive walks the incoming elements and looks up
 * each counterpart in the base tree by element name plus the values of attributes listed in
 * IdentityAttributes. Missing elements are copied in, and existing ones are updated through
 * MergeNodes. DeleteByPath removes each node that matches an XPath, which may use the epi prefix.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

namespace EPiServer.Install
{
	public class XmlMerge
	{
		/// <summary>
		/// Names of attributes whose values identify an element; with none listed, elements match
		/// by name alone, so the first sibling with that name is reused.
		/// </summary>
		StringCollection _idAttribs = new StringCollection();
		bool _skipExisting;

		public bool SkipExisting
		{
			get{ return _skipExisting; }
			set{ _skipExisting = value; }
		}

		public StringCollection IdentityAttributes
		{
			get
			{
				return _idAttribs;
			}
			set
			{
				_idAttribs = value;
			}
		}

		public void MergeNodesRecursive(XmlNodeList nodes, XmlNode baseOrgNode, string nodeName)
		{
			foreach(XmlNode node in nodes)
			{
				if(node.NodeType == XmlNodeType.Element)
				{
					string path = nodeName + "/" + node.Name + AttributeMatchCriteria(node);
					XmlNode orgNode = baseOrgNode.SelectSingleNode(path);
					if(orgNode == null)
					{
						// CopyNode brings only the name, the leading text and the attributes;
						// child elements arrive through the recursive call below, since orgNode
						// now exists.
						orgNode = CopyNode(baseOrgNode.OwnerDocument, node);
						baseOrgNode.AppendChild(orgNode);
					}
					else if (node.SelectSingleNode("*") != null || !SkipExisting)
					{
						// With SkipExisting, leaf elements already present keep their values and
						// text; elements with child elements are still merged.
						MergeNodes(orgNode, node);
					}
					// Recursion also runs for freshly copied nodes, which is how whole new
					// subtrees are rebuilt one level at a time.
					if(node.HasChildNodes)
					{
						MergeNodesRecursive(node.ChildNodes, orgNode, path);
					}
				}
			}
		}

		public void DeleteByPath(string path, XmlElement baseXml)
		{
			XPathNavigator nav = baseXml.CreateNavigator();
			XPathExpression pathExpr = nav.Compile(path);
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(nav.NameTable);
			// Paths may use the epi prefix for configuration elements in this namespace; other
			// prefixes are unbound and make the compiled expression fail when it is evaluated.
			nsmgr.AddNamespace("epi", "http://EPiServer.Configuration.EPiServerSection");
			
			// set namespaces
			pathExpr.SetContext(nsmgr);
			XPathNodeIterator nodes = nav.Select(pathExpr);

			// The matches are collected before any is deleted, since deleting a node ends the
			// iterator's walk; each match is then removed from baseXml.
			List<XPathNavigator> found = new List<XPathNavigator>();
			while(nodes.MoveNext())
				found.Add(nodes.Current.Clone());

			// loop found nodes and remove
			foreach(XPathNavigator node in found)
			{
			    node.DeleteSelf();
			}
		}

		public XmlNode CopyNode(XmlDocument doc, XmlNode node)
		{
			XmlNode target = doc.CreateElement(node.Name);
			// Only text in first position is copied: for <a>x<b/></a> the copy gets "x", and <b/>
			// is added later by the caller's recursion.
			if(node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Text)
			{
				XmlNode newNode = doc.CreateTextNode(node.FirstChild.Value);
				target.AppendChild(newNode);
			}
			
			foreach(XmlAttribute att in node.Attributes)
			{
				XmlAttribute target_attribute = doc.CreateAttribute(att.Name);
				target_attribute.Value = att.Value;
				target.Attributes.Append(target_attribute);
			}
			return target;
		}

		/// <summary>
		/// Text is appended when the original is empty and overwritten when both start with text;
		/// otherwise the original text stays. Attributes are upserted, and attributes found only on
		/// the original are kept.
		/// </summary>
		public void MergeNodes(XmlNode orginalNode, XmlNode mergeNode)
		{
			// if mergenode is text and original node has not (then overwrite)
			if(mergeNode.HasChildNodes && mergeNode.FirstChild.NodeType == XmlNodeType.Text  && !orginalNode.HasChildNodes)
			{
				XmlNode textNode = orginalNode.OwnerDocument.CreateTextNode(mergeNode.FirstChild.Value);
				orginalNode.AppendChild(textNode);
			}
			else if(mergeNode.HasChildNodes && mergeNode.FirstChild.NodeType == XmlNodeType.Text  
				&& orginalNode.HasChildNodes && orginalNode.FirstChild.NodeType == XmlNodeType.Text)
			{
				orginalNode.FirstChild.Value = mergeNode.FirstChild.Value;
			}
			
			// check attributes
			foreach(XmlAttribute att in mergeNode.Attributes)
			{
				// Existing attribute: the incoming value replaces the old one.
				if(orginalNode.Attributes[att.Name] != null)
				{
					orginalNode.Attributes[att.Name].Value = att.Value;
				}
				else
				{
					XmlAttribute newatt = orginalNode.OwnerDocument.CreateAttribute(att.Name);
					newatt.Value = att.Value;
					orginalNode.Attributes.Append(newatt);
				}
			}
		}

		private string AttributeMatchCriteria(XmlNode node)
		{
			StringBuilder buffer = new StringBuilder();
			foreach(XmlAttribute att in node.Attributes)
			{
				if(IdentityAttributes.Contains(att.Name))
				{
					if(buffer.Length > 0)
						buffer.Append(" and @");
					else
						buffer.Append("@");

					buffer.Append(att.Name);
					buffer.Append("=\"");
					buffer.Append(att.Value);
					buffer.Append("\"");
				}
			}
			if(buffer.Length > 0)
			{
				buffer.Insert(0, "[");
				buffer.Append("]");
			}
			return buffer.ToString();
		}
	}
}
