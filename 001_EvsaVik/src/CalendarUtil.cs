using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;

namespace EvsaVik
{
	/// <summary>
	/// National days from a national.xml of the form
	/// &lt;top&gt;&lt;day&gt;&lt;date&gt;0101&lt;/date&gt;&lt;type&gt;0&lt;/type&gt;&lt;title&gt;元日&lt;/title&gt;&lt;/day&gt;...&lt;/top&gt;.
	/// date is "MMdd" (every year), "yyyyMMdd" (that year only) or "MM-n-w" (the n-th weekday w
	/// of the month, w 0 for Sunday to 6 for Saturday; "01-2-1" is the second Monday of January).
	/// </summary>
	public class CalendarUtil
	{
		public class NationalInfo
		{
			public string date;
			public int type;
			public string title;
		}
		private XmlDocument m_doc = new XmlDocument();

		public CalendarUtil(string fname)
		{
			if (File.Exists(fname))
			{
				m_doc.Load(fname);
			}
		}
		/// <summary>
		/// The year's national days, each with date "yyyyMMdd".
		/// </summary>
		public ArrayList GetNationalDayByYear(int year)
		{
			ArrayList ar = new ArrayList();
			XmlNodeList days = m_doc.SelectNodes("/top/day");
			for (int i = 0; i < days.Count; i++)
			{
				string d = XmlUtil.GetInnerText(days[i],"date","");
				string date = null;
				if (d.Length == 4)
				{
					date = year.ToString("0000") + d;
				}
				else if (d.Length == 8 && d.StartsWith(year.ToString("0000")))
				{
					date = d;
				}
				else if (d.IndexOf('-') > 0)
				{
					string[] mnw = d.Split('-');
					DateTime dt = new DateTime(year,Convert.ToInt32(mnw[0]),1);
					int w = (Convert.ToInt32(mnw[2]) - (int)dt.DayOfWeek + 7) % 7;
					date = dt.AddDays(w + (Convert.ToInt32(mnw[1]) - 1) * 7).ToString("yyyyMMdd",CultureInfo.InvariantCulture);
				}
				if (date != null)
				{
					NationalInfo ni = new NationalInfo();
					ni.date = date;
					ni.type = XmlUtil.GetInnerInt(days[i],"type",0);
					ni.title = XmlUtil.GetInnerText(days[i],"title","");
					ar.Add(ni);
				}
			}
			return ar;
		}
	}
}
