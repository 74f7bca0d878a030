using System;
using System.Collections;
using System.IO;

namespace EvsaVik
{
	/// <summary>
	/// The cds of idcount.dat as CdMapInfo, for GXdb's card management and merging.
	/// </summary>
	public partial class gProDB
	{
		partial void GetSubPCode(string sub,Hashtable ht,int cdid,int count,int lvl,int pcode,ref byte[] rb)
		{
			CdMapInfo cmi = new CdMapInfo();
			cmi.m_idx = m_idx;
			rb = cmi.GetDiskPCode(sub,ht,m_dn,cdid,File.Exists(m_dn + "\\cd-" + cdid + "-" + lvl + ".pdx") ? 1 : 0,count,lvl,pcode);
		}

		/// <summary>
		/// mid becomes the largest id.
		/// </summary>
		public ArrayList GetCdMapInfo(string dn,ref int mid)
		{
			ArrayList ar = new ArrayList();
			ArrayList ids = GetIdCounts(dn);
			for (int i = 0;i < ids.Count;i++)
			{
				string[] ss = (string[])ids[i];
				CdMapInfo cmi = new CdMapInfo();
				cmi.id = Convert.ToInt32(ss[0]);
				cmi.count = Convert.ToInt32(ss[1]);
				cmi.sub = ss[2];
				cmi.cd = ss[3];
				cmi.press = File.Exists(dn + "\\cd-" + ss[0] + "-0.pdx") ? 1 : 0;
				cmi.m_idx = m_idx;
				cmi.dname = dn;
				cmi.m_loadpcode = m_loadpcode;
				if (cmi.id > mid)
				{
					mid = cmi.id;
				}
				ar.Add(cmi);
			}
			return ar;
		}

		/// <summary>
		/// The cds listed in cds are marked to merge (marge 1).
		/// </summary>
		public ArrayList GetCdMapInfo(string dn,int[] cds)
		{
			int mid = -1;
			ArrayList ar = GetCdMapInfo(dn,ref mid);
			for (int i = 0;i < ar.Count;i++)
			{
				CdMapInfo cmi = (CdMapInfo)ar[i];
				if (Array.IndexOf(cds,cmi.id) > -1)
				{
					cmi.marge = 1;
				}
			}
			return ar;
		}

		public string[] WriteIdCounts(string dn,ArrayList ar)
		{
			string[] lines = new string[ar.Count];
			string nai = "";
			for (int i = 0;i < ar.Count;i++)
			{
				CdMapInfo cmi = (CdMapInfo)ar[i];
				lines[i] = cmi.id + "\t" + cmi.count + "\t" + cmi.sub + "\t" + cmi.cd;
				nai += lines[i] + "\r\n";
			}
			StringUtil su = new StringUtil();
			su.WriteFileString(dn + "\\idcount.dat",nai);
			return lines;
		}

		/// <summary>
		/// sht holds the lines as sent, id, count, sub and cd split at commas, under their id: a
		/// cd's sub host and name are set from them.
		/// </summary>
		public string[][] UpdateCdMapInfo(string dn,Hashtable sht)
		{
			int mid = -1;
			ArrayList ar = GetCdMapInfo(dn,ref mid);
			for (int i = 0;i < ar.Count;i++)
			{
				CdMapInfo cmi = (CdMapInfo)ar[i];
				string[] ss = (string[])sht[cmi.id.ToString()];
				if (ss != null && ss.Length > 2)
				{
					cmi.sub = ss[2];
					if (ss.Length > 3)
					{
						cmi.cd = ss[3];
					}
				}
			}
			string[] lines = WriteIdCounts(dn,ar);
			string[][] rets = new string[lines.Length][];
			for (int i = 0;i < lines.Length;i++)
			{
				rets[i] = lines[i].Split('\t');
			}
			return rets;
		}

		/// <summary>
		/// After GXdb has merged the marked cds into mid: mid holds mcount documents, the other
		/// marked cds leave idcount.dat, and the merged sources (renamed "$$$") are deleted.
		/// </summary>
		public string[] MenteIdCount(string dn,ArrayList ar,int mcount,int mid)
		{
			ArrayList nar = new ArrayList();
			for (int i = 0;i < ar.Count;i++)
			{
				CdMapInfo cmi = (CdMapInfo)ar[i];
				if (cmi.id == mid)
				{
					cmi.count = mcount;
				}
				if (cmi.marge == 0 || cmi.id == mid)
				{
					nar.Add(cmi);
				}
			}
			string[] fs = Directory.GetFiles(dn,"*$$$");
			for (int i = 0;i < fs.Length;i++)
			{
				File.Delete(fs[i]);
			}
			return WriteIdCounts(dn,nar);
		}
	}
}
