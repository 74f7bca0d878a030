using System;
using System.IO;

namespace EvsaVik
{
	/// <summary>
	/// Text, images and PDF of the documents an index holds. docinfo is ks, file and the folder
	/// of its disc, as the first fields of a fnames-&lt;id&gt;.lst line or of
	/// RtObject.GetSampleDatas.
	/// </summary>
	public partial class gProDB
	{
		public PCdrom OpenPatCdrom(PatReki pr,string[] docinfo,string xslpath)
		{
			PCdrom pc = new PCdrom();
			pc.m_pr = pr;
			if (xslpath != "")
			{
				pc.m_xslpath = xslpath;
			}
			if (pc.Open(docinfo[2]) == 0)
			{
				return pc;
			}
			return null;
		}

		public MainInfo GetPatMainInfo(string[] docinfo)
		{
			MainInfo mi = new MainInfo();
			mi.ks = docinfo[0];
			mi.file = docinfo[1];
			return mi;
		}

		public string GetPatText(PatReki pr,string[] docinfo,string[] sdo,string xslpath)
		{
			string ret = "";
			PCdrom pc = OpenPatCdrom(pr,docinfo,xslpath);
			if (pc != null)
			{
				myuPatDoc.DocSdoInfo dis = pc.GetSdoXml(GetPatMainInfo(docinfo),sdo);
				if (dis != null)
				{
					for (int i = 0;i < dis.Sdos.Count;i++)
					{
						myuPatDoc.DocSdoRec dos = (myuPatDoc.DocSdoRec)dis.Sdos[i];
						for (int j = 0;j < dos.Items.Count;j++)
						{
							ret += ((myuPatDoc.DocSdoItem)dos.Items[j]).Text;
						}
					}
				}
				pc.Close();
			}
			return ret;
		}

		/// <summary>
		/// Image number no of the document.
		/// </summary>
		public byte[] GetPatImage(string[] docinfo,string no)
		{
			byte[] rba = null;
			PCdrom pc = OpenPatCdrom(null,docinfo,"");
			if (pc != null)
			{
				rba = pc.GetImageData(docinfo[0],docinfo[1],StringUtil.ConvertToInt32(no,-1));
				pc.Close();
			}
			return rba;
		}

		public byte[] GetPatPdf(PatReki pr,string[] docinfo,string xslpath,string[] sdo,int pages)
		{
			byte[] rba = null;
			PCdrom pc = OpenPatCdrom(pr,docinfo,xslpath);
			if (pc != null)
			{
				rba = pc.GetPdfData(GetPatMainInfo(docinfo),sdo,pages,"",false);
				pc.Close();
			}
			return rba;
		}

		public byte[] MakePdfData(string xmsg,string[] docinfo,int flg,string dn)
		{
			return MakePdfDatas(xmsg,new string[][] {docinfo},flg,dn);
		}

		/// <summary>
		/// One page per document, laid out by xmsg, the XML of an abstract layout (as the files
		/// under Extract), which SyourokuInfo reads from a file made for it in dn. flg is 1 from
		/// every caller and not read.
		/// </summary>
		public byte[] MakePdfDatas(string xmsg,string[][] docinfos,int flg,string dn)
		{
			byte[] rba = null;
			string lay = dn + "\\MakeLayout-" + Guid.NewGuid().ToString() + ".xml";
			StringUtil su = new StringUtil();
			su.WriteFileString(lay,xmsg,System.Text.Encoding.UTF8);
			SyourokuInfo si = new SyourokuInfo(lay);
			File.Delete(lay);
			MakePdf mp = new MakePdf();
			if (mp.Open(""))
			{
				for (int i = 0;i < docinfos.Length;i++)
				{
					PCdrom pc = OpenPatCdrom(null,docinfos[i],"");
					if (pc != null)
					{
						SyourokuInfo.SyourokuDoc sd = new SyourokuInfo.SyourokuDoc();
						sd.ks = docinfos[i][0];
						sd.file = docinfos[i][1];
						si.m_mis.Clear();
						si.m_mis.Add(sd);
						pc.GetSyourokuInfo(si);
						byte[][] gaiji = pc.GetGaiji();
						mp.StartPage();
						mp.SetPdfLayout(si,gaiji[0],gaiji[1]);
						mp.EndPage();
						pc.Close();
					}
				}
				rba = mp.Close();
			}
			return rba;
		}
	}
}
