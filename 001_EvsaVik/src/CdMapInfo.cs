/*
 * Fetches one bitmap row, the bits stored for a single pcode at a given cd number and level.
 * DivKensaku takes its inputs from the public fields and leaves the row in rb. With sub set it
 * asks only that server; otherwise it tries the preloaded LoadPcodeInfo list first and then the
 * index files under dname. GetDiskPCode reads either a plain .idx file, where every row has the
 * same width, or a .pdx file located through a .ppc table of fixed 13-byte entries.
 */
using System;
using System.Collections;
using System.Threading;
using System.IO;
using xdbrtlib;

namespace EvsaVik
{
	public class CdMapInfo
	{
		public int id=-1;
		public int count=-1;
		public string sub="";
		public string cd="";
		public int lvl=-1;
		public int pcode=-1;
		public int marge;
		public int press;
		public string m_idx = "";
		public byte[] m_map;
		public Thread m_tH=null;
		public ByteFunc m_bf = new ByteFunc();
		public ArrayList m_loadpcode = null;
		/// <summary>
		/// Searches m_loadpcode in order for the entry whose cd number, level and pcode all match,
		/// and returns its buffer as is. It returns null when nothing matches, and DivKensaku then
		/// falls back to the disk files.
		/// </summary>
		public byte[] GetLoadPCode(string subhost,Hashtable ht,int cdid,int lvl,int pcode)
		{
			for (int i = 0;i < m_loadpcode.Count;i++)
			{
				LoadPcodeInfo lpi = (LoadPcodeInfo)m_loadpcode[i];
				if (lpi.m_cdno == cdid && lpi.m_lvl == lvl && lpi.m_pcode == pcode)
				{
					return lpi.m_buf;
				}
			}
			return null;
		}
		public byte[] GetDiskPCode(string subhost,Hashtable ht,string dname,int cdid,int press,int count,int lvl,int pcode)
		{
			byte[] reb = null;
			string path;
			FileStream fs;
			string[] sp;
			XdbServer s;
			string[] ps;
			RtObject rto;
			if (subhost != "")
			{
				try
				{
					// subhost has the form host:port, and the port goes both to Open and to
					// SetSubPort. m_idx is split on backslashes, and the third part loses its
					// first four characters before the call. Any exception or a null reply falls
					// through to the local files.
					sp = subhost.Split(':');
					s = new XdbServer();
					if (s.Open(sp[0],sp[1]))
					{
						ps = m_idx.Split('\\');
						rto  = s.GetMyObject(ps[0]);
						rto.SetSubPort(Convert.ToInt32(sp[1]));
						reb = rto.GetPCodeMap(ps[0],ps[2].Substring(4),cdid,lvl,count,pcode);
						s.Close();
						if (reb != null)
						{
							return reb;
						}
					}
				}
				catch(Exception e)
				{
					e.ToString();
				}
			}
			if (press == 0)
			{
				path = dname+"\\cd-"+cdid+"-"+lvl+".idx";
				if (File.Exists(path))
				{
					fs = new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
					// A row is count bits rounded up to whole bytes: count 20 gives 19/8+1 = 3
					// bytes, so pcode 5 starts at byte 15.
					fs.Seek(pcode*((count-1)/8+1),SeekOrigin.Begin);
					reb = new byte[(count-1)/8+1];
					fs.Read(reb,0,(count-1)/8+1);
					fs.Close();
				}

			}
			else
			{

				path = dname+"\\cd-"+cdid+"-"+lvl+".pdx";
				if (File.Exists(path))
				{
					string path2 = dname+"\\cd-"+cdid+"-"+lvl+".ppc";
					FileStream fs2 = new FileStream(path2,FileMode.Open,FileAccess.Read,FileShare.Read);
					long seekpos;
					int cflg;
					int gsize;
					byte[] cbuf;
					// Each .ppc entry has a flag byte at 0, the .pdx offset as a long at 1 and the
					// stored length as an int at 9. Flag 1 means the stored bytes are decompressed
					// to one full row width.
					fs2.Seek(pcode*13,SeekOrigin.Begin);
					cbuf = new byte[13];
					fs2.Read(cbuf,0,cbuf.Length);
					fs2.Close();
					cflg = ByteFunc.SubByte(cbuf,0);
					seekpos =ByteFunc.SubLong(cbuf,1);
					gsize = ByteFunc.SubInt(cbuf,9);
					fs2 = new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
					fs2.Seek(seekpos,SeekOrigin.Begin);
					reb = new byte[gsize];
					fs2.Read(reb,0,gsize);
					fs2.Close();
					if (cflg == 1)
					{
						reb = m_bf.DeCompress(reb,(count-1)/8+1);
					}
				}
			}
			return reb;
		}
		public void DivKensaku()
		{
			// With a server set, no local source is tried, and an exception leaves rb at its
			// previous value.
			if (sub != "")
			{
				try
				{
					string[] sp;
					string[] ps;
					RtObject rto;
					XdbServer s;
					sp = sub.Split(':');
					s = new XdbServer();
					if (s.Open(sp[0],sp[1]))
					{
						ps = m_idx.Split('\\');
						rto  = s.GetMyObject(ps[0]);
						rto.SetSubPort(Convert.ToInt32(sp[1]));
						rb = rto.GetPCodeMap(ps[0],ps[2].Substring(4),id,lvl,count,pcode);
						s.Close();
					}
				}
				catch
				{}

			}
			else
			{
				// sub is empty here, so GetDiskPCode skips its remote branch.
				rb = GetLoadPCode(sub,ht,id,lvl,pcode);
				if (rb == null)
				{
					rb = GetDiskPCode(sub,ht,dname,id,press,count,lvl,pcode);
				}
			}
		}
		public byte[] rb;
		public string dname="";
		public Hashtable ht;
		public CdMapInfo()
		{

		}
	}

}
