using System;
using System.Collections;
using EvsaVik;

namespace zallaRen
{
	/// <summary>
	/// What a print or PDF run outputs and how far it is. PrintStyle 0 is the paper gazette
	/// (PrintType 0 all pages, 1 front page, 2 chosen sections Sdo, 3 a page range from
	/// StartPage, PrintPages pages), 1 the abstract layout m_sInfo; -1 while a combined file is
	/// written. m_mis holds the documents (MainInfo), CurDoc the one at work, CurPage the pages
	/// done. lw and lh are the page's layout size, TopMargin and LeftMargin move it on the sheet.
	/// Stopping asks the run to stop; Stopped is set when it has gone through every document.
	/// </summary>
	public class PrintPageInfo
	{
		public int PrintStyle = 0;
		public int PrintType = 0;
		public int StartPage = 1;
		public int PrintPages = 999999999;
		public string[] Sdo = null;
		public string OutDn = "";
		public ArrayList m_mis = new ArrayList();
		public SyourokuInfo m_sInfo = null;
		public int CurDoc = 0;
		public int CurPage = 0;
		public float lw = 2100;
		public float lh = 2970;
		public float TopMargin = 0;
		public float LeftMargin = 0;
		public bool Stopping = false;
		public bool Stopped = false;
	}
}
