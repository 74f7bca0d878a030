using System;
using System.Collections;
using System.Xml;

namespace EvsaVik
{
	/// <summary>
	/// The user's own codes given to disc documents, as XML text:
	/// top/JCodes/JCode (DvdNo, Ks, File, Datas/Data (Key, Dat)), the form RtObject stores them in.
	/// A Data without Dat keeps dat null.
	/// </summary>
	public class JCodeInfo
	{
		public ArrayList m_jcar = new ArrayList();

		public class JCodeKeyData
		{
			public string key = "";
			public string dat = null;
		}
		public class JCodeRec
		{
			public int dvdno = -1;
			public string ks = "";
			public string file = "";
			public ArrayList m_dat = new ArrayList();
		}

		public JCodeInfo(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			foreach (XmlNode node in doc.SelectNodes("/top/JCodes/JCode"))
			{
				JCodeRec jr = new JCodeRec();
				jr.dvdno = XmlUtil.GetInnerInt(node,"DvdNo",-1);
				jr.ks = XmlUtil.GetInnerText(node,"Ks","");
				jr.file = XmlUtil.GetInnerText(node,"File","");
				foreach (XmlNode dnode in node.SelectNodes("Datas/Data"))
				{
					JCodeKeyData jd = new JCodeKeyData();
					jd.key = XmlUtil.GetInnerText(dnode,"Key","");
					jd.dat = XmlUtil.GetInnerText(dnode,"Dat",null);
					jr.m_dat.Add(jd);
				}
				m_jcar.Add(jr);
			}
		}
	}
}
