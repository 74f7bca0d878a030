using System;
using System.Collections;
using System.IO;
using System.Text;

namespace EvsaVik
{
	/// <summary>
	/// Full-text index in the folder dn\idx (a zkey&lt;skey&gt; folder for an xdb key). Documents
	/// are added in batches, BeginTohCd, AddFile and EndTohCd, through TohCdInfo. idcount.dat
	/// lists the batches ("cds") as id, count, sub host and cd name, tab-separated; a document's
	/// bit in a search map is the counts of the cds before it plus its number in its cd.
	/// m_lvl -1 keeps character positions (cd-&lt;id&gt;.jpl/.jmp by HZenIndex), searched as
	/// phrases by HzFile. m_lvl n keeps bitmaps cd-&lt;id&gt;-&lt;k&gt;.idx for k below n, one
	/// row of (count-1)/8+1 bytes for each of the SysParam.ZBase codes of PpCode (characters and
	/// pair codes), where level k marks the documents holding the code more than k times.
	/// fnames-&lt;id&gt;.lst gets one line per document: ks, file, tdir, cd.
	/// </summary>
	public partial class gProDB
	{
		public string m_idx = "";
		public string m_dn = "";
		public int m_lvl = -1;
		public ArrayList m_loadpcode = new ArrayList();
		public ArrayList m_history = new ArrayList();
		public TohCdInfo m_toh = null;
		public ByteFunc m_bf = new ByteFunc();

		public class KensakuHistoryInfo
		{
			public string m_moji = "";
			public string m_hist = "";
		}

		public gProDB(string dn,string idx)
		{
			m_idx = idx;
			m_dn = dn + "\\" + idx;
		}

		/// <summary>
		/// Where a cd of idcount.dat names a sub host, gProDB.CdMapInfo.cs asks it through CdMapInfo.
		/// </summary>
		partial void GetSubPCode(string sub,Hashtable ht,int cdid,int count,int lvl,int pcode,ref byte[] rb);

		// -----
		// 登録
		// -----
		public void BeginTohCd(int id,int max,int lvl,string cdn)
		{
			if (!Directory.Exists(m_dn))
			{
				Directory.CreateDirectory(m_dn);
			}
			m_lvl = lvl;
			m_toh = new TohCdInfo(m_dn,id,max,lvl,cdn);
		}

		public int GetAddFileNo()
		{
			if (m_toh == null)
			{
				return -1;
			}
			return m_toh.no;
		}

		/// <summary>
		/// Indexes txt as the next document of the batch and returns its number; mid is kept as
		/// the caller's id of it.
		/// </summary>
		public int AddFile(string tdir,string cd,string ks,string file,string txt,int mid)
		{
			if (m_toh == null)
			{
				return -1;
			}
			int no = m_toh.no;
			int cdid = m_toh.DivNo;
			if (m_toh.mpori == 3)
			{
				cdid = m_toh.m_hzi.m_cdno;
				m_toh.m_hzi.HAddFile(no,txt);
			}
			else
			{
				ArrayList ar = GetLvlCodes(txt);
				for (int i = 0;i < ar.Count;i++)
				{
					int[] lc = (int[])ar[i];
					m_toh.SetMap(lc[0],lc[1],no);
				}
			}
			m_toh.WriteMPos(mid);
			StringUtil su = new StringUtil();
			su.AddFileString(m_dn + "\\fnames-" + cdid.ToString() + ".lst",ks + "\t" + file + "\t" + tdir + "\t" + cd + "\r\n");
			m_toh.no++;
			return no;
		}

		public void EndTohCd()
		{
			if (m_toh != null)
			{
				m_toh.CloseMsBuf(m_toh.lvl);
				m_toh = null;
				// The loaded maps no longer cover the new documents.
				m_loadpcode.Clear();
			}
		}

		/// <summary>
		/// The codes of txt in order, each as {level, code}: level k for its (k+1)-th occurrence.
		/// </summary>
		public ArrayList GetLvlCodes(string txt)
		{
			ArrayList ar = new ArrayList();
			int[] occ = new int[SysParam.ZBase];
			PpCode pp = new PpCode(txt);
			pp.SetPropaty(pp.NAKAGURO | pp.YOUON | pp.OOMOJI | pp.BAIKAKU);
			while (pp.pos != -1)
			{
				int pcode = pp.ToPCode();
				if (pcode > -1 && pp.type > -1)
				{
					ar.Add(new int[] {occ[pcode]++,pcode});
					if (pp.kmakecode > -1)
					{
						ar.Add(new int[] {occ[pp.kmakecode]++,pp.kmakecode});
					}
				}
			}
			return ar;
		}

		// -----
		// 検索
		// -----
		/// <summary>
		/// Lines of idcount.dat as {id, count, sub, cd}.
		/// </summary>
		public ArrayList GetIdCounts(string dn)
		{
			ArrayList ar = new ArrayList();
			StringUtil su = new StringUtil();
			string s = su.ReadFileString(dn + "\\idcount.dat");
			if (s != null)
			{
				StringReader sr = new StringReader(s);
				string line = sr.ReadLine();
				while (line != null)
				{
					if (line != "")
					{
						string[] ss = (line + "\t\t\t").Split('\t');
						ar.Add(new string[] {ss[0],ss[1],ss[2],ss[3]});
					}
					line = sr.ReadLine();
				}
			}
			return ar;
		}

		public int GetTotalCount(ArrayList ar)
		{
			int total = 0;
			for (int i = 0;i < ar.Count;i++)
			{
				total += Convert.ToInt32(((string[])ar[i])[1]);
			}
			return total;
		}

		/// <summary>
		/// Cds outside cds or tcd (when given) are not searched.
		/// </summary>
		public bool IsKensakuCd(int[] cds,int[] tcd,int id)
		{
			return (cds == null || Array.IndexOf(cds,id) > -1) && (tcd == null || Array.IndexOf(tcd,id) > -1);
		}

		/// <summary>
		/// ORs bits spos.. of src into map from bit dpos on; bits past map are dropped.
		/// </summary>
		public void SetBits(byte[] map,byte[] src,int spos,int dpos,int cnt)
		{
			for (int j = 0;j < cnt && (dpos + j) / 8 < map.Length;j++)
			{
				if ((spos + j) / 8 < src.Length && m_bf.bm_qus(src,spos + j) == 1)
				{
					m_bf.bm_set(map,dpos + j);
				}
			}
		}

		/// <summary>
		/// One row of cd cdid: the plain .idx, or the .pdx entry its .ppc names (flag 1 is
		/// compressed). Null when neither file is there.
		/// </summary>
		public byte[] GetDiskPCode(string dn,int cdid,int count,int lvl,int pcode)
		{
			byte[] reb = null;
			int len = (count - 1) / 8 + 1;
			string path = dn + "\\cd-" + cdid + "-" + lvl + ".idx";
			if (File.Exists(path))
			{
				FileStream fs = new FileStream(path,FileMode.Open,FileAccess.Read);
				fs.Seek((long)pcode * len,SeekOrigin.Begin);
				reb = new byte[len];
				fs.Read(reb,0,len);
				fs.Close();
			}
			else if (File.Exists(dn + "\\cd-" + cdid + "-" + lvl + ".pdx"))
			{
				byte[] cbuf = new byte[13];
				FileStream fs = new FileStream(dn + "\\cd-" + cdid + "-" + lvl + ".ppc",FileMode.Open,FileAccess.Read);
				fs.Seek((long)pcode * 13,SeekOrigin.Begin);
				fs.Read(cbuf,0,13);
				fs.Close();
				reb = new byte[ByteFunc.SubInt(cbuf,9)];
				fs = new FileStream(dn + "\\cd-" + cdid + "-" + lvl + ".pdx",FileMode.Open,FileAccess.Read);
				fs.Seek(ByteFunc.SubLong(cbuf,1),SeekOrigin.Begin);
				fs.Read(reb,0,reb.Length);
				fs.Close();
				if (ByteFunc.SubByte(cbuf,0) == 1)
				{
					reb = m_bf.DeCompress(reb,len);
				}
			}
			return reb;
		}

		/// <summary>
		/// The row of one level and code over every cd of dn, in idcount.dat order.
		/// </summary>
		public byte[] GetPCodeMap(string dn,int lvl,int pcode,Hashtable ht)
		{
			ArrayList ar = GetIdCounts(dn);
			byte[] map = new byte[(GetTotalCount(ar) - 1) / 8 + 1];
			int pos = 0;
			for (int i = 0;i < ar.Count;i++)
			{
				string[] ss = (string[])ar[i];
				int id = Convert.ToInt32(ss[0]);
				int cnt = Convert.ToInt32(ss[1]);
				byte[] rb = null;
				if (ss[2] != "")
				{
					GetSubPCode(ss[2],ht,id,cnt,lvl,pcode,ref rb);
				}
				if (rb == null)
				{
					rb = GetDiskPCode(dn,id,cnt,lvl,pcode);
				}
				if (rb != null)
				{
					SetBits(map,rb,0,pos,cnt);
				}
				pos += cnt;
			}
			return map;
		}

		/// <summary>
		/// Documents holding moji, one bit each in a map of count bits. With m_lvl -1 moji is
		/// found as a phrase; with levels every code of moji must be there as often. zcount 1
		/// counts the rows used in CountTable-&lt;lvl&gt;.dat; zload above 0 loads that many MB
		/// of the most used rows first when none are loaded.
		/// </summary>
		public byte[] Kensaku(string moji,int[] cds,int count,Hashtable sht,int[] tcd,int zcount,int zload)
		{
			byte[] map = new byte[(count - 1) / 8 + 1];
			KensakuHistoryInfo kh = new KensakuHistoryInfo();
			kh.m_moji = moji;
			ArrayList ar = GetIdCounts(m_dn);
			if (m_lvl == -1)
			{
				int pos = 0;
				for (int i = 0;i < ar.Count;i++)
				{
					string[] ss = (string[])ar[i];
					int id = Convert.ToInt32(ss[0]);
					int cnt = Convert.ToInt32(ss[1]);
					if (IsKensakuCd(cds,tcd,id))
					{
						HzFile hf = new HzFile();
						hf.m_loadpcode = m_loadpcode;
						hf.Open(m_dn,id,cnt);
						SetBits(map,hf.KensakuMap(moji,0),0,pos,cnt);
						hf.Close();
					}
					pos += cnt;
				}
			}
			else
			{
				if (zload > 0 && m_loadpcode.Count == 0)
				{
					LoadMemPcode(zload,"",m_lvl);
				}
				KenCdInfo kc = new KenCdInfo(GetTotalCount(ar),0,m_lvl,zcount);
				ArrayList lcs = GetLvlCodes(moji);
				for (int i = 0;i < lcs.Count;i++)
				{
					int[] lc = (int[])lcs[i];
					kc.AndMap(m_dn,ar,lc[0],lc[1],m_loadpcode,this,sht);
				}
				kh.m_hist = kc.m_hist;
				if (kc.rb != null)
				{
					int pos = 0;
					for (int i = 0;i < ar.Count;i++)
					{
						string[] ss = (string[])ar[i];
						int cnt = Convert.ToInt32(ss[1]);
						if (IsKensakuCd(cds,tcd,Convert.ToInt32(ss[0])))
						{
							SetBits(map,kc.rb,pos,pos,cnt);
						}
						pos += cnt;
					}
				}
			}
			m_history.Add(kh);
			return map;
		}

		/// <summary>
		/// Searches the level files &lt;cd&gt;-&lt;id&gt;-&lt;k&gt;.idx of each id, or, without
		/// ids, &lt;cd&gt;-&lt;k&gt;.idx where they are there (a sub host's copy of one cd, count
		/// documents) and else every id of idcount.dat. The cds' maps follow one another in a map
		/// of count bits.
		/// </summary>
		public byte[] KensakuCd(string moji,string cd,int[] ids,int count)
		{
			byte[] map = new byte[(count - 1) / 8 + 1];
			ArrayList ar = GetIdCounts(m_dn);
			ArrayList stems = new ArrayList();
			if (ids == null && File.Exists(m_dn + "\\" + cd + "-0.idx"))
			{
				stems.Add(new string[] {cd,count.ToString()});
			}
			else
			{
				for (int i = 0;i < ar.Count;i++)
				{
					string[] ss = (string[])ar[i];
					if (ids == null || Array.IndexOf(ids,Convert.ToInt32(ss[0])) > -1)
					{
						stems.Add(new string[] {cd + "-" + ss[0],ss[1]});
					}
				}
			}
			ArrayList lcs = GetLvlCodes(moji);
			int pos = 0;
			for (int i = 0;i < stems.Count;i++)
			{
				string[] st = (string[])stems[i];
				int cnt = Convert.ToInt32(st[1]);
				ArrayList fsar = new ArrayList();
				while (File.Exists(m_dn + "\\" + st[0] + "-" + fsar.Count + ".idx"))
				{
					fsar.Add(new FileStream(m_dn + "\\" + st[0] + "-" + fsar.Count + ".idx",FileMode.Open,FileAccess.Read));
				}
				FileStream[] fs = (FileStream[])fsar.ToArray(typeof(FileStream));
				KenCdInfo kc = new KenCdInfo(cnt,0,fs.Length,0);
				for (int j = 0;j < lcs.Count;j++)
				{
					int[] lc = (int[])lcs[j];
					kc.AndMap(fs,lc[0],lc[1],0,m_dn);
				}
				for (int j = 0;j < fs.Length;j++)
				{
					fs[j].Close();
				}
				if (kc.rb != null)
				{
					SetBits(map,kc.rb,0,pos,cnt);
				}
				pos += cnt;
			}
			return map;
		}

		/// <summary>
		/// Loads the rows most counted in CountTable-&lt;k&gt;.dat, over all cds, until cnt MB
		/// are held, and returns how many were loaded. subhost is not read.
		/// </summary>
		public int LoadMemPcode(int cnt,string subhost,int lvl)
		{
			m_loadpcode.Clear();
			HTable ht = new HTable();
			ByteFile bfl = new ByteFile();
			for (int i = 0;i < lvl;i++)
			{
				byte[] buf = bfl.ReadFile(m_dn + "\\CountTable-" + i.ToString() + ".dat");
				if (buf != null)
				{
					for (int j = 0;j < SysParam.ZBase;j++)
					{
						int c = ByteFunc.SubInt(buf,j * 4);
						if (c > 0)
						{
							ht.HTableAddNumObject(c,new int[] {i,j});
						}
					}
				}
			}
			long size = 0;
			for (int i = ht.hsidx.Count - 1;i > -1;i--)
			{
				HTable.HTableNum num = (HTable.HTableNum)ht.hsidx[i];
				for (int j = 0;j < num.objs.Count;j++)
				{
					int[] lc = (int[])num.objs[j];
					LoadPcodeInfo li = new LoadPcodeInfo();
					li.m_lvl = lc[0];
					li.m_pcode = lc[1];
					li.m_buf = GetPCodeMap(m_dn,lc[0],lc[1],null);
					li.m_blen = 0;
					m_loadpcode.Add(li);
					size += li.m_buf.Length;
					if (size > (long)cnt * 1000000)
					{
						return m_loadpcode.Count;
					}
				}
			}
			return m_loadpcode.Count;
		}

		// -----
		// ランキング
		// -----
		/// <summary>
		/// Counts the lines by their comma field number type (the whole line when type is -1 or
		/// past the fields) and returns a PDF of the n most frequent, one "rank value count" line
		/// each, the most frequent first and equal counts in the order they first came (the web's
		/// #Ranking sends it as a PDF).
		/// </summary>
		public byte[] GetRankng(string[] lines,int type,int n)
		{
			Hashtable ht = new Hashtable();
			ArrayList keys = new ArrayList();
			for (int i = 0;i < lines.Length;i++)
			{
				string[] ss = lines[i].Split(',');
				string key = (type > -1 && type < ss.Length) ? ss[type] : lines[i];
				if (key != "")
				{
					if (ht[key] == null)
					{
						ht[key] = 0;
						keys.Add(key);
					}
					ht[key] = (int)ht[key] + 1;
				}
			}
			ArrayList rank = new ArrayList();
			for (int i = 0;i < keys.Count;i++)
			{
				int k = 0;
				while (k < rank.Count && (int)ht[rank[k]] >= (int)ht[keys[i]])
				{
					k++;
				}
				rank.Insert(k,keys[i]);
			}
			PdfFile pdf = new PdfFile("","");
			pdf.createPDF();
			int font = pdf.CreatePdfFont("GothicBBB-Medium",0,"EUC-H");
			pdf.BeginPdfPage(2100,2970);
			for (int i = 0;i < rank.Count && i < n;i++)
			{
				pdf.ShowPdfTextBox((i + 1).ToString(),150,150 + i * 60,100,50,"right","",font,40);
				pdf.ShowPdfTextBox((string)rank[i],300,150 + i * 60,1400,50,"left","",font,40);
				pdf.ShowPdfTextBox(ht[rank[i]].ToString(),1700,150 + i * 60,250,50,"right","",font,40);
			}
			pdf.EndPdfPage();
			return pdf.makePDF();
		}
	}
}
