using System;
using System.Collections;
using System.IO;
using System.Xml.Xsl;

namespace EvsaVik
{
	/// <summary>
	/// The style sheets that show a disc's XML documents: LoadXsl(dn, "-ShowText") loads each
	/// dn\&lt;kind&gt;-ShowText.xsl into m_xsls under its kind. A missing folder loads none.
	/// </summary>
	public class PosInfo
	{
		public Hashtable m_xsls = new Hashtable();

		public PosInfo()
		{
		}
		public void LoadXsl(string dn,string name)
		{
			if (Directory.Exists(dn))
			{
				foreach (string fname in Directory.GetFiles(dn,"*" + name + ".xsl"))
				{
					XslCompiledTransform xsl = new XslCompiledTransform();
					xsl.Load(fname);
					string fn = Path.GetFileNameWithoutExtension(fname);
					m_xsls[fn.Substring(0,fn.Length - name.Length)] = xsl;
				}
			}
		}
	}
}
