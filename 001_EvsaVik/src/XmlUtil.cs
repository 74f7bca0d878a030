using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace EvsaVik
{
	/// <summary>
	/// Reads and writes the text of a child node, found by an XPath relative to node
	/// ("No", "BaseInfo/Key", "mapattr/keyname/@src"). A missing node gives the default.
	/// </summary>
	public class XmlUtil
	{
		//文字列をXPathの文字列リテラルにする
		public static string XPathLiteral(string v)
		{
			if (v.IndexOf('\'') < 0) return "'" + v + "'";
			if (v.IndexOf('"') < 0) return "\"" + v + "\"";
			return "concat('" + v.Replace("'", "',\"'\",'") + "')";
		}
		public static string GetInnerText(XmlNode node,string path,string def)
		{
			XmlNode n = node == null ? null : node.SelectSingleNode(path);
			if (n == null)
			{
				return def;
			}
			return n.InnerText;
		}
		/// <summary>
		/// Text that is not a number gives def as well.
		/// </summary>
		public static int GetInnerInt(XmlNode node,string path,int def)
		{
			int ret;
			if (int.TryParse(GetInnerText(node,path,"").Trim(),out ret))
			{
				return ret;
			}
			return def;
		}
		/// <summary>
		/// "true"/"1" and "false"/"0" in any case; anything else gives def.
		/// </summary>
		public static bool GetInnerBool(XmlNode node,string path,bool def)
		{
			string s = GetInnerText(node,path,"").Trim().ToLower();
			if (s == "true" || s == "1")
			{
				return true;
			}
			if (s == "false" || s == "0")
			{
				return false;
			}
			return def;
		}
		/// <summary>
		/// Missing elements of path are created.
		/// </summary>
		public static void SetInnerText(XmlNode node,string path,string val)
		{
			CreatePath(node,path).InnerText = val;
		}
		public static void SetInnerInt(XmlNode node,string path,int val)
		{
			SetInnerText(node,path,val.ToString());
		}
		public static void SetInnerBool(XmlNode node,string path,bool val)
		{
			SetInnerText(node,path,val ? "true" : "false");
		}
		/// <summary>
		/// Returns the node at path ("a/b/c") under node, appending the elements that are missing.
		/// </summary>
		public static XmlNode CreatePath(XmlNode node,string path)
		{
			XmlDocument doc = node as XmlDocument;
			if (doc == null)
			{
				doc = node.OwnerDocument;
			}
			string[] names = path.Split('/');
			for (int i = 0; i < names.Length; i++)
			{
				XmlNode n = node.SelectSingleNode(names[i]);
				if (n == null)
				{
					if (names[i].StartsWith("@"))
					{
						n = doc.CreateAttribute(names[i].Substring(1));
						node.Attributes.Append((XmlAttribute)n);
					}
					else
					{
						n = doc.CreateElement(names[i]);
						node.AppendChild(n);
					}
				}
				node = n;
			}
			return node;
		}
		/// <summary>
		/// Transforms the xml text through the xsl file and returns the output without an XML
		/// declaration, so it can go into InnerXml or a page. A failed transform gives "".
		/// </summary>
		public static string TransForm(string xml,string xslfile)
		{
			try
			{
				XslCompiledTransform xslt = new XslCompiledTransform();
				xslt.Load(xslfile);
				XmlWriterSettings ws = xslt.OutputSettings.Clone();
				ws.OmitXmlDeclaration = true;
				ws.ConformanceLevel = ConformanceLevel.Auto;
				StringWriter sw = new StringWriter();
				using (XmlReader xr = XmlReader.Create(new StringReader(xml)))
				using (XmlWriter xw = XmlWriter.Create(sw,ws))
				{
					xslt.Transform(xr,null,xw);
				}
				return sw.ToString();
			}
			catch (Exception)
			{
				return "";
			}
		}
	}
}
