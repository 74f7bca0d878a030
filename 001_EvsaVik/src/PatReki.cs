using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace EvsaVik
{
	/// <summary>
	/// The rules of PatDocReki.xml: eras, number and date formats, disc versions, IPC editions and
	/// document kinds. A format constant is the name of a Format whose text is a pattern: {YYYY}
	/// western year, {YY} its last two digits, {W} era letter, {WW} era name, {EE} era year in two
	/// digits ({E} unpadded), {MM} {M} month, {DD} {D} day, {N6} a serial of 6 digits ({N} any);
	/// anything else is literal. "H17-012345" read as WYYHNNNNNN ({W}{EE}-{N6}) and written as
	/// YYYYHNNNNNN ({YYYY}-{N6}) gives "2005-012345". Text that does not fit the source format
	/// comes back unchanged.
	/// </summary>
	public class PatReki
	{
		public string AUTONUMBER = "AUTONUMBER";
		public string DVRRRRRRRRRR = "DVRRRRRRRRRR";
		public string DVYYYYNNNNNN = "DVYYYYNNNNNN";
		public string IYYMMDD = "IYYMMDD";
		public string IYYNNNNNN = "IYYNNNNNN";
		public string RRRRRRRR = "RRRRRRRR";
		public string WOYYNNNNNN = "WOYYNNNNNN";
		public string WOYYSNNNNNN = "WOYYSNNNNNN";
		public string WOYYYYNNNNNN = "WOYYYYNNNNNN";
		public string WOYYYYSNNNNNN = "WOYYYYSNNNNNN";
		public string WWYNMGDPKYYYYDMDDD = "WWYNMGDPKYYYYDMDDD";
		public string WYYHNNNNNN = "WYYHNNNNNN";
		public string WYYKYYYYK = "WYYKYYYYK";
		public string WYYKYYYYKDMMDDD = "WYYKYYYYKDMMDDD";
		public string YYNNNNNN = "YYNNNNNN";
		public string YYYYHNNNNNN = "YYYYHNNNNNN";
		public string YYYYMMDD = "YYYYMMDD";
		public int DATE2HAN = 0;
		public int HAN2DATE = 1;
		public XmlNode m_top = null;

		public class KsInfo
		{
			public string key = "";
			public string name = "";
			public int sort = -1;
			public XmlNode m_node = null;
		}

		public PatReki(string fname)
		{
			XmlDocument doc = new XmlDocument();
			if (File.Exists(fname))
			{
				doc.Load(fname);
			}
			else
			{
				doc.LoadXml("<top/>");
			}
			m_top = doc.SelectSingleNode("/top");
		}

		/// <summary>
		/// pre and post are put around a converted number. AUTONUMBER as the source tries every
		/// Format with a serial in it.
		/// </summary>
		public string CnvNumber(string data,string pre,string post,string ffmt,string tfmt)
		{
			int[] v = Parse(data,ffmt);
			if (v == null)
			{
				return data;
			}
			return pre + Format(v,tfmt) + post;
		}
		public string CnvDate(string data,string ffmt,string tfmt)
		{
			int[] v = Parse(data,ffmt);
			if (v == null)
			{
				return data;
			}
			return Format(v,tfmt);
		}
		/// <summary>
		/// The MVer of a disc version (Vers/Ver[Id]); 2, the current layout, when not listed.
		/// </summary>
		public int GetMVer(string ver)
		{
			XmlNode node = m_top.SelectSingleNode("Vers/Ver[Id='" + ver + "']");
			return XmlUtil.GetInnerInt(node,"MVer",2);
		}
		/// <summary>
		/// DATE2HAN: the IPC edition in force on a yyyyMMdd date ("" before the first);
		/// HAN2DATE: the start date of an edition ("" when unknown).
		/// </summary>
		public string GetIpcHan(string dat,int mode)
		{
			string ret = "";
			foreach (XmlNode node in m_top.SelectNodes("IpcHans/Han"))
			{
				string no = XmlUtil.GetInnerText(node,"No","");
				string date = XmlUtil.GetInnerText(node,"Date","");
				if (mode == HAN2DATE && no == dat)
				{
					return date;
				}
				if (mode == DATE2HAN && string.CompareOrdinal(date,dat) <= 0)
				{
					ret = no;
				}
			}
			return ret;
		}
		/// <summary>
		/// The kind (Kss/ks) whose child item has the text val, e.g. ("key","A"). An unknown kind
		/// gives a KsInfo with its key and sort -1.
		/// </summary>
		public KsInfo GetKsInfo(string item,string val)
		{
			KsInfo ki = new KsInfo();
			ki.m_node = m_top.SelectSingleNode("Kss/ks[" + item + "='" + val + "']");
			ki.key = XmlUtil.GetInnerText(ki.m_node,"key",val);
			ki.name = XmlUtil.GetInnerText(ki.m_node,"name","");
			ki.sort = XmlUtil.GetInnerInt(ki.m_node,"sort",-1);
			return ki;
		}
		/// <summary>
		/// A number as written in Japanese ("特開2005-012345", "特開平17-012345") to its system
		/// form (the kind's Sys format, "2005012345"). Text of no kind comes back unchanged.
		/// </summary>
		public string GetSysDocByJp(string dat)
		{
			foreach (XmlNode node in m_top.SelectNodes("Kss/ks"))
			{
				string sys = XmlUtil.GetInnerText(node,"Sys","");
				foreach (string jp in new string[] {"Jp","JpW"})
				{
					int[] v = ParsePattern(dat,XmlUtil.GetInnerText(node,jp,""));
					if (v != null && sys != "")
					{
						return FormatPattern(v,sys);
					}
				}
			}
			return dat;
		}
		/// <summary>
		/// A system number of kind ks in Japanese: mode 0 the western form (Jp), 1 the era form
		/// (JpW).
		/// </summary>
		public string GetJpDocBySys(string ks,string dat,int mode)
		{
			XmlNode node = GetKsInfo("key",ks).m_node;
			int[] v = ParsePattern(dat,XmlUtil.GetInnerText(node,"Sys",""));
			string jp = XmlUtil.GetInnerText(node,mode == 0 ? "Jp" : "JpW","");
			if (v == null || jp == "")
			{
				return dat;
			}
			return FormatPattern(v,jp);
		}

		/// <summary>
		/// Values are year, month, day, serial (-1 when absent).
		/// </summary>
		private int[] Parse(string data,string fmt)
		{
			if (fmt != AUTONUMBER)
			{
				return ParsePattern(data,GetPattern(fmt));
			}
			foreach (XmlNode node in m_top.SelectNodes("Formats/Format"))
			{
				if (node.InnerText.IndexOf("{N") > -1)
				{
					int[] v = ParsePattern(data,node.InnerText);
					if (v != null)
					{
						return v;
					}
				}
			}
			return null;
		}
		private string Format(int[] v,string fmt)
		{
			return FormatPattern(v,GetPattern(fmt));
		}
		public string GetPattern(string fmt)
		{
			return XmlUtil.GetInnerText(m_top,"Formats/Format[@name='" + fmt + "']","");
		}
		private int[] ParsePattern(string data,string pat)
		{
			if (pat == "" || data == null)
			{
				return null;
			}
			string rx = "^" + Regex.Replace(Regex.Escape(pat),@"\\\{([A-Z]+)([0-9]*)}",delegate(Match m)
			{
				string t = m.Groups[1].Value;
				string d = "[0-9]{1,2}";
				if (t == "W")
				{
					d = "[A-Z]";
				}
				else if (t == "WW")
				{
					d = "[^0-9]{2}";
				}
				else if (t == "YYYY")
				{
					d = "[0-9]{4}";
				}
				else if (t == "N")
				{
					d = m.Groups[2].Value == "" ? "[0-9]+" : "[0-9]{1," + m.Groups[2].Value + "}";
				}
				return "(?<" + t + ">" + d + ")";
			}) + "$";
			Match mt = Regex.Match(data.Trim(),rx);
			if (!mt.Success)
			{
				return null;
			}
			int[] v = new int[] {-1,-1,-1,-1};
			int ey = Num(mt,"EE",Num(mt,"E",-1));
			v[0] = Num(mt,"YYYY",-1);
			if (v[0] == -1 && Num(mt,"YY",-1) > -1)
			{
				v[0] = Num(mt,"YY",-1) + (Num(mt,"YY",-1) < 50 ? 2000 : 1900);
			}
			XmlNode era = GetEra(mt.Groups["W"].Success ? "W" : "WW",mt.Groups["W"].Success ? mt.Groups["W"].Value : mt.Groups["WW"].Value);
			if (v[0] == -1 && ey > -1 && era != null)
			{
				v[0] = Convert.ToInt32(XmlUtil.GetInnerText(era,"Start","").Substring(0,4)) + ey - 1;
			}
			v[1] = Num(mt,"MM",Num(mt,"M",-1));
			v[2] = Num(mt,"DD",Num(mt,"D",-1));
			v[3] = Num(mt,"N",-1);
			return v;
		}
		private static int Num(Match m,string g,int def)
		{
			return m.Groups[g].Success ? Convert.ToInt32(m.Groups[g].Value) : def;
		}
		private XmlNode GetEra(string item,string val)
		{
			return m_top.SelectSingleNode("Eras/Era[" + item + "='" + val + "']");
		}
		/// <summary>
		/// The era of a date; with no month the era in force at the end of the year.
		/// </summary>
		private XmlNode GetEraByDate(int[] v)
		{
			string d = v[0].ToString("0000") + (v[1] > 0 ? v[1].ToString("00") + Math.Max(v[2],1).ToString("00") : "1231");
			XmlNode ret = null;
			foreach (XmlNode node in m_top.SelectNodes("Eras/Era"))
			{
				if (string.CompareOrdinal(XmlUtil.GetInnerText(node,"Start",""),d) <= 0)
				{
					ret = node;
				}
			}
			return ret;
		}
		private string FormatPattern(int[] v,string pat)
		{
			XmlNode era = GetEraByDate(v);
			int ey = era == null ? v[0] : v[0] - Convert.ToInt32(XmlUtil.GetInnerText(era,"Start","").Substring(0,4)) + 1;
			return Regex.Replace(pat,@"\{([A-Z]+)([0-9]*)}",delegate(Match m)
			{
				switch (m.Groups[1].Value)
				{
					case "YYYY": return v[0].ToString("0000");
					case "YY": return (v[0] % 100).ToString("00");
					case "W": return XmlUtil.GetInnerText(era,"W","");
					case "WW": return XmlUtil.GetInnerText(era,"WW","");
					case "EE": return ey.ToString("00");
					case "E": return ey.ToString();
					case "MM": return v[1].ToString("00");
					case "M": return v[1].ToString();
					case "DD": return v[2].ToString("00");
					case "D": return v[2].ToString();
					case "N": return v[3].ToString(new string('0',Math.Max(1,StringUtil.ConvertToInt32(m.Groups[2].Value,1))));
				}
				return m.Value;
			});
		}
	}
}
