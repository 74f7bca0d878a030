/*
 * Builds a running bitmap intersection in rb, where each bitmap holds one bit per item and is
 * (count-1)/8+1 bytes long. Each AndMap overload fetches the bitmap for a level and pcode, from a
 * stream, a preloaded list, map.dat or gProDB, and ANDs it into rb. The first bitmap applied seeds
 * rb through bm_or onto a new zeroed array. rb stays null until then, so one instance accumulates
 * one query.
 */
using System.IO;
using System.Collections;

namespace EvsaVik
{
	public class KenCdInfo
	{
		public int count;
		public int m_mcnt;
		public int lvl;
		public int lvlcnt;
		public byte[] rb;
		public byte[] gmap;
		public int m_zcount;
		public string m_hist = "";
		public ByteFunc bf = new ByteFunc();

		public KenCdInfo(int lcount,int mcnt,int llvl,int zc)
		{
			count = lcount;
			m_mcnt = mcnt;
			lvl = llvl;
			m_zcount = zc;
			// Size of one level's block in the single-file layout: 22900 bitmap slots. For
			// example, count=17 gives 3 bytes per bitmap and lvlcnt=68700.
			lvlcnt = 22900 * ((count-1)/8 + 1);
			rb = null;
			gmap = new byte[(count-1)/8 + 1];
		}

		public void AndMap(FileStream fs,int lno,int pcode)
		{
			if(pcode > -1 && lno < lvl)
			{
				// Skips an 8-byte header, then lno level blocks, then pcode slots. With count=17,
				// lno=1 and pcode=2 the position is 8+68700+6=68714.
				int pos = 8 + lvlcnt*lno + pcode*((count-1)/8+1);
				fs.Seek(pos,SeekOrigin.Begin);
				fs.Read(gmap,0,(count-1)/8+1);
				if(rb == null)
				{
					rb = new byte[gmap.Length];
					bf.bm_or(rb,gmap,0);
				}
				else
				{
					bf.bm_and(rb,gmap,0);
				}
			}
		}
    
		/// <summary>
		/// Uses one stream per level, so the offset is only the pcode slot. The usage counter is
		/// bumped only when inc is 1.
		/// </summary>
		public void AndMap(FileStream[] fs,int lno,int pcode,int inc,string dn)
		{

			if(pcode > -1 && lno < lvl)
			{
				if(inc==1)
				{
					InCreaseKensaku(dn,lno,pcode);
				}
				long ofs = pcode * ((count-1)/8 + 1);
				fs[lno].Seek(ofs,SeekOrigin.Begin);
				fs[lno].Read(gmap,0,(count-1)/8 + 1);
				if(rb == null)
				{
					rb = new byte[gmap.Length];
					bf.bm_or(rb,gmap,0);
				}
				else
				{
					bf.bm_and(rb,gmap,0);
				}
			}
		}
		/// <summary>
		/// Keeps a 4-byte counter per pcode in CountTable-lno.dat, and only when m_zcount is 1.
		/// </summary>
		public void InCreaseKensaku(string dn, int lno, int pcode)
		{
			if(m_zcount==1)
			{
				int z;
				string nm = dn + @"\CountTable-" + lno.ToString() + ".dat";
				FileStream fs = null;
				if(File.Exists(nm))
				{
					byte[] tm = new byte[4];
					fs = new FileStream(nm,FileMode.Open,FileAccess.ReadWrite);
					fs.Seek(pcode*4,SeekOrigin.Begin);
					fs.Read(tm,0,4);
					int a = ByteFunc.SubInt(tm,0);
					// Stops incrementing just below int.MaxValue so a+1 cannot overflow.
					if(a < 2147483646)
					{
						ByteFunc.SetInt(a+1,tm,0);
						fs.Seek(pcode*4,SeekOrigin.Begin);
						fs.Write(tm,0,4);
					}
					fs.Close();
				}
				else
				{
					// On first use, writes a 91600-byte zeroed table holding this pcode's count of
					// 1.
					byte[] buf = new byte[91600];
					for(z=0;z<buf.Length;z++) buf[z]=0;
					int b = ByteFunc.SubInt(buf,pcode*4);
					ByteFunc.SetInt(b+1,buf,pcode*4);
					fs = new FileStream(nm,FileMode.Create,FileAccess.ReadWrite);
					fs.Write(buf,0,buf.Length);
					fs.Close();
				}
			}
		}
		/// <summary>
		/// Returns the first preloaded entry matching lno and pcode. It is decompressed when m_blen
		/// is nonzero and returned as-is when m_blen is 0. Returns null if nothing matches.
		/// </summary>
		public byte[] GetLoadKey(ArrayList loadpcode,   
		                         int lno, int pcode )
		{

			for(int x = 0;x < loadpcode.Count;x++)
			{
				LoadPcodeInfo li = (LoadPcodeInfo)loadpcode[x];
				if(li.m_lvl==lno && li.m_pcode==pcode)
				{
					byte[] buf = null;
					if(li.m_blen == 0)
					{
						buf = li.m_buf;
					}
					else
					{
						buf = bf.DeCompress(li.m_buf,li.m_blen);
					}
					return buf;
				}
			}
			return null;
		}

		public void AndMap(string dn, int lno, int pcode, 
		                    ArrayList loadpcode)
		{
			string fn;

			if(pcode > -1 && lno < lvl)
			{
				InCreaseKensaku(dn,lno,pcode);
				byte[] b = GetLoadKey(loadpcode,lno,pcode);
				if(b != null)
				{
					// The history marks :0 for a preloaded hit and :1 for a fallback to another
					// source.
					m_hist += pcode + @"/" + lno + ":0\r\n" ;
					if(rb == null)
					{
						rb = new byte[b.Length];
						bf.bm_or(rb,b,0);
					}
					else
					{
						bf.bm_and(rb,b,0);
					}
					return;
				}
				else
				{
					m_hist += pcode + @"/" + lno + ":1\r\n" ;
				}

				fn = dn + @"\lvl" + lno + @"\map.dat";
				if(File.Exists(fn))
				{
					FileStream fs = new 
					     FileStream(fn, FileMode.Open);
					// map.dat rows are spaced m_mcnt/8+1 bytes apart, and each read fills gmap.
					fs.Seek(pcode * (m_mcnt / 8 + 1), SeekOrigin.Begin);
					fs.Read(gmap, 0, gmap.Length);
					fs.Close();
					if(rb == null)
					{
						rb = new byte[gmap.Length];
						bf.bm_or(rb,gmap,0);
					}
					else
					{
						bf.bm_and(rb,gmap,0);
					}
				}
			}
		}

		public void AndMap(string dn, ArrayList ar, int lno, int pcode,
		                    ArrayList loadpcode,gProDB gdb,Hashtable ht)
		{

			if(pcode > -1 && lno < lvl)
			{
				InCreaseKensaku(dn,lno,pcode);
				byte[] b = GetLoadKey(loadpcode,lno,pcode);
				if(b != null)
				{
					m_hist += pcode + @"/" + lno + ":0\r\n" ;
					if(rb == null)
					{
						rb = new byte[b.Length];
						bf.bm_or(rb,b,0);
					}
					else
					{
						bf.bm_and(rb,b,0);
					}
					return;
				}
				else
				{
					m_hist += pcode + @"/" + lno + ":1\r\n" ;
				}
				
				// When nothing was preloaded, the bitmap comes from gdb instead of a file.
				b = gdb.GetPCodeMap(dn,lno,pcode,ht);
				if(rb == null)
				{
					rb = new byte[b.Length];
					bf.bm_or(rb,b,0);
				}
				else
				{
					bf.bm_and(rb,b,0);
				}
			}
		}
	}
}
