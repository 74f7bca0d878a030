using System;
using System.IO;
using System.Text;

namespace EvsaVik
{
	/// <summary>
	/// Document kinds and document files of a disc. A kind (the folder name under DOCUMENT) has
	/// three numbers, GetKsType flg 0, 1 and 2: its number (below 100 the searchable gazettes;
	/// the lists skip 1000 and above), the form of its listed numbers that PCdrom.MakeFileName
	/// turns into file names (0 "2005-012345", 1 "X-1234567", 2 "WO2005/012345", 10 the design
	/// disc's "1234567/3"), and the form MainInfo.MakeTitle converts (0 year-number, 5 WO
	/// number). Unknown kinds give 9999, -1, -1.
	/// </summary>
	public class PatUtil
	{
		static string[] m_kss = {"A","B","T","A1","U","Y","S"};
		static int[,] m_kst = {{1,0,0},{2,1,1},{3,0,0},{4,2,5},{11,0,0},{12,1,1},{21,10,1}};

		public static int GetKsType(string ks,int flg)
		{
			int i = Array.IndexOf(m_kss,ks.ToUpper());
			if (i < 0)
			{
				return flg == 0 ? 9999 : -1;
			}
			return m_kst[i,flg];
		}
		/// <summary>
		/// The sections of a document: code and name.
		/// </summary>
		public static string[][] GetSdoList()
		{
			return new string[][] {
				new string[] {"BIJ","書誌"},
				new string[] {"ABJ","要約"},
				new string[] {"CLJ","請求の範囲"},
				new string[] {"DEJ","詳細な説明"},
				new string[] {"DRJ","図面"}};
		}
		/// <summary>
		/// The document number as shown ("特開2005-012345") from its kind and file name, through
		/// PatDocReki.xml; the file name itself without pr or a rule for the kind.
		/// </summary>
		public static string GetDocumentTitle(PatReki pr,string ks,string file)
		{
			if (pr == null)
			{
				return file;
			}
			return pr.GetJpDocBySys(ks.ToUpper(),file,0);
		}
		/// <summary>
		/// The number of the first image (RTI or IMG record) of a .pos file, or -1.
		/// </summary>
		public static int GetFirstImageNoByPosFile(string fname,int pver)
		{
			if (File.Exists(fname))
			{
				byte[] buf = File.ReadAllBytes(fname);
				string curscmd = "";
				for (int pos = 0; pos + 34 <= buf.Length; pos += 34)
				{
					PosRec pr = new PosRec(ByteFunc.SubByte(buf,pos,34),ref curscmd);
					if (pr.type == 0x4 || pr.type == 0x5)
					{
						return pr.rd;
					}
				}
			}
			return -1;
		}
		/// <summary>
		/// Creates the folder that the file fname goes in.
		/// </summary>
		public static void MakePatPathDir(string fname)
		{
			int i = fname.LastIndexOfAny(new char[] {'\\','/'});
			if (i > 0)
			{
				Directory.CreateDirectory(fname.Substring(0,i));
			}
		}
		/// <summary>
		/// Image ino of the document fname (its path without extension) as GIF, after 8 bytes of
		/// width and height in pixels; null without it.
		/// </summary>
		public byte[] GetImageData(PatReki pr,string fname,int ino)
		{
			byte[] ret = null;
			myuPatDoc md = new myuPatDoc();
			if (md.Open(pr,fname))
			{
				TiffItem ti = md.GetTiffItem(ino);
				if (ti != null)
				{
					byte[] img = md.GetImageOne(ti).ToArray();
					ret = new byte[img.Length + 8];
					ByteFunc.SetInt(ti.GetValue(TiffItem.Pw),ret,0);
					ByteFunc.SetInt(ti.GetValue(TiffItem.Ph),ret,4);
					ByteFunc.SetByte(img,ret,8,img.Length);
				}
				md.Close();
			}
			return ret;
		}
		/// <summary>
		/// The text of the document fname from byte sp to byte ep of its text file (ep -1: to the
		/// end); null without the document.
		/// </summary>
		public string GetTextData(PatReki pr,string fname,int sp,int ep)
		{
			string ret = null;
			myuPatDoc md = new myuPatDoc();
			if (md.Open(pr,fname,"txt"))
			{
				byte[] txt = md.m_tms.ToArray();
				if (ep < 0 || ep > txt.Length)
				{
					ep = txt.Length;
				}
				ret = Encoding.GetEncoding("EUC-JP").GetString(txt,sp,ep - sp);
				md.Close();
			}
			return ret;
		}
	}
}
