/*
 * Builds per-level bitmap indexes with 22900 rows, each holding one bit for each number no, and
 * writes them to disk. The constructor picks a mode in mpori, reads the last division's fill from
 * idcount.dat and allocates buffers. SetMap then sets bits, and a single CloseMsBuf call writes
 * them out. In mode 0 the bits go through MakeIdxFunc into cd-{division}-{level}.idx files of at
 * most DivCount bits per row, and idcount.dat tracks how full each division is. Mode 3 hands the
 * work to HZenIndex.
 */
using System;
using System.IO;
using System.Collections;
namespace EvsaVik
{
	public class TohCdInfo
	{
		public int count;
		public int lvl;
		public int no;


		/// <summary>
		/// Mode 0 keeps one memory bitmap per level here: 22900 rows of (AddAdjust+count-1)/8+1
		/// bytes each, filled by SetMap and drained in CloseMsBuf.
		/// </summary>
		public MemoryStream[] ms;

		/// <summary>
		/// Mode 1 writes to this .idx file, which starts with an 8-byte header of count and level.
		/// msbuf stages, per level, 22900 rows of 200 bytes (1600 bits) before they are flushed
		/// into the file.
		/// </summary>
		public FileStream msfs;
		public byte[][] msbuf = null;
		/// <summary>
		/// Mode 2 keeps, per level, ZBase rows of count/8+1 bytes here; they are later ORed into
		/// lvl{n}\map.dat.
		/// </summary>
		public byte[][][] m_lcbuf;
		public MemoryStream mmap;
		/// <summary>
		/// Bit masks indexed by bit number, lowest bit first.
		/// </summary>
		public byte[] bc = new byte[8];
		public string dn;
		public string fname;
		public int m_cdid = -1;
		/// <summary>
		/// Storage mode: 0 memory streams, 1 file with staging buffer, 2 jagged arrays, 3
		/// HZenIndex. The constructor sets only 0 or 3.
		/// </summary>
		public int mpori = 3;
		public string m_cdn = "";
		public HZenIndex m_hzi;
		/// <summary>
		/// Bit offset of new bit 0 inside a row's first byte. It equals the last division's fill
		/// modulo 8, so new row bytes line up with the old row when they are merged.
		/// </summary>
		public int AddAdjust;
		/// <summary>
		/// Maximum number of bits per row in one division file; a division holding exactly this
		/// many counts as full.
		/// </summary>
		public int DivCount = 400000;
		/// <summary>
		/// Division number to write next, set by GetLastDivCount.
		/// </summary>
		public int DivNo = -1;
		public TohCdInfo(string ldn,int id,int lcount,int llvl,string cdn)
		{
			int Dadjup;

			// Example: a fill of 13 bits gives AddAdjust 5, so new bit 0 lands at bit 5 of a row's
			// first byte, right after the 13 old bits.
			Dadjup = GetLastDivCount(ldn+"\\idcount.dat");
			AddAdjust = (int)(Dadjup % 8);
			if (llvl > -1) {
				mpori = 0;
				} else {
				mpori = 3;
				}

			m_cdn = cdn;
			if (mpori == 3)
			{
				m_hzi = new HZenIndex();
				m_hzi.m_cdno = id;
				m_hzi.m_dn = ldn;
			}
			else if (mpori == 2)
			{
				dn = ldn;
				fname = id.ToString();
				count = lcount;
				lvl = llvl;
				m_lcbuf = new byte[lvl][][];
				for (int i = 0;i < lvl;i++)
				{
					m_lcbuf[i] = new byte[SysParam.ZBase][];
					for (int j = 0;j < SysParam.ZBase;j++)
					{
						m_lcbuf[i][j] = new byte[count/8+1];
						for (int k = 0;k < count/8+1;k++)
						{
							m_lcbuf[i][j][k] = 0;
						}
					}
				}
			}
			else
			{
				dn = ldn;
				fname = "cd-"+id.ToString();
				m_cdid = id;
				count = lcount;
				lvl = llvl;

				if (mpori == 0) 
				{
					ms = new MemoryStream[llvl];
				}
				else if (mpori == 1)
				{
					msfs = new FileStream(ldn+"\\"+fname+".idx",FileMode.Create);
					byte[] mh = new byte[8];
					ByteFunc.SetInt(count,mh,0);
					ByteFunc.SetInt(llvl,mh,4);
					msfs.Write(mh,0,8);
				}
				mmap = new MemoryStream();
				int i;
				if (mpori == 0)
				{
					// Every level starts as 22900 zero rows, so SetMap can seek to any pcode row
					// and read it before writing. With AddAdjust 5 and count 10, rows are 2 bytes
					// and a level takes 45800 bytes.
					byte[] zc = new byte[22900*((AddAdjust+count-1)/8+1)];
					for (i = 0;i < zc.Length;i++)
					{
						zc[i] = 0;
					}
					for (i = 0;i < llvl;i++)
					{
						ms[i] = new MemoryStream();
						ms[i].Write(zc,0,zc.Length);
					}
				}
				else if (mpori == 1)
				{
					byte[] zc = new byte[22900*((count-1)/8+1)];
					for (i = 0;i < zc.Length;i++)
					{
						zc[i] = 0;
					}
					for (i = 0;i < llvl;i++)
					{
						msfs.Write(zc,0,zc.Length);
					}
				}
				no = 0;
			}
			bc[0] = 1;
			bc[1] = 2;
			bc[2] = 4;
			bc[3] = 8;
			bc[4] = 16;
			bc[5] = 32;
			bc[6] = 64;
			bc[7] = 128;
		}

		public int InitTohCd()
		{
			int ret = 0;
			return ret;
		}

		/// <summary>
		/// Only mode 1 does anything here. The first call allocates the buffers. Later calls at
		/// each multiple of 1600 copy every row's 200-byte chunk into msfs and then clear the
		/// buffer.
		/// </summary>
		public void InitMsBuf()
		{
			if (mpori == 1)
			{
				if (msbuf == null)
				{
					msbuf = new byte[lvl][];
					for (int i = 0;i < msbuf.Length;i++)
					{
						msbuf[i] = new byte[4580000];
						for (int j = 0;j < 4580000;j++)
						{
							msbuf[i][j] = 0;
						}
					}
				}
				else
				{
					if (no%1600 == 0)
					{
						for (int i = 0;i < msbuf.Length;i++)
						{
							for (int j = 0;j < 22900;j++)
							{
								// The offset adds the level block, row j and chunk (no-1)/1600 of
								// 200 bytes, plus the 8-byte header. no=3200 gives chunk 1, which
								// is bytes 200 to 399 of the row.
								msfs.Seek(22900*((count-1)/8+1)*i+j*((count-1)/8+1)+200*((no-1)/1600)+8,SeekOrigin.Begin);
								msfs.Write(msbuf[i],j*200,200);
							}
							for (int j = 0;j < 4580000;j++)
							{
								msbuf[i][j] = 0;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Sums column 1 over every idcount.dat line. mcnt and cdno end up holding columns 2 and 0
		/// of the last line, or 0 when the file is missing.
		/// </summary>
		public int GetTotalCount(ref int mcnt,ref int cdno)
		{
			int ret = 0;
			int mc = 0;
			int wcd = 0;
			mcnt = mc;
			cdno  = wcd;
			string path = dn+"\\idcount.dat";
			if (File.Exists(path))
			{
				StreamReader fr = new StreamReader(path);
				string st = fr.ReadLine();
				while (st != null)
				{
					string[] cp = st.Split('\t');
					cdno = Convert.ToInt32(cp[0]);
					ret += Convert.ToInt32(cp[1]);				
					mcnt = Convert.ToInt32(cp[2]);
					st = fr.ReadLine();
				}
				fr.Close();
			}

			return ret;
		}

		/// <summary>
		/// For each level, widens map.dat from 22900 rows of omcnt/8+1 bytes to rows of nmcnt/8+1
		/// bytes by copying through a renamed temporary file. The extra bytes stay zero because
		/// reads never reach them in buf. A missing map.dat is created as zero rows.
		/// </summary>
		public void ExMapFunc(string dn,int zlvl,int omcnt,int nmcnt)
		{
			int i,j;
			byte[] buf = new byte[nmcnt/8+1];
			for (i = 0;i < zlvl;i++)
			{
				string mpath = dn + "\\lvl"+i.ToString();
				if (!Directory.Exists(mpath))
				{
					Directory.CreateDirectory(mpath);
				}
				mpath = dn + "\\lvl"+i.ToString()+"\\map.dat";
				if (File.Exists(mpath))
				{
					string mpath2 = dn + "\\lvl"+i.ToString()+"\\map.dat$$$";
					File.Move(mpath,mpath2);
					FileStream fs1 = new FileStream(mpath2,FileMode.Open);
					FileStream fs2 = new FileStream(mpath,FileMode.Create,FileAccess.ReadWrite);
					for (j = 0;j < 22900;j++)
					{
						fs1.Read(buf,0,omcnt/8+1);
						fs2.Write(buf,0,nmcnt/8+1);
					}
					fs2.Close();
					fs1.Close();
					File.Delete(mpath2);

				}
				else
				{
					FileStream fs2 = new FileStream(mpath,FileMode.Create,FileAccess.ReadWrite);
					for (j = 0;j < 22900;j++)
					{
						fs2.Write(buf,0,nmcnt/8+1);
					}
					fs2.Close();
				}
			}
		}
		/// <summary>
		/// Returns column 1 of the last line whose column 0 equals cdno, or -1 when the file or a
		/// matching line is absent.
		/// </summary>
		public int GetMCount(string fname,int cdno)
		{
			int ret = -1;
			if (File.Exists(fname))
			{
				StringUtil si = new StringUtil();
				string mems = si.ReadFileString( fname);
				StringReader sr = new StringReader(mems);
				string line = "";
				line = sr.ReadLine();
				while (line != null)
				{
					string[] lp = line.Split('\t');
					if (lp[0] == cdno.ToString())
					{
						ret = Convert.ToInt32(lp[1]);
					}
					line = sr.ReadLine();
				}
			}
			return ret;
		}

		/// <summary>
		/// Rewrites the whole file and replaces every line keyed by cdid with cdid, count, an empty
		/// column and cdn. If no line matches, it appends such a line.
		/// </summary>
		public void WriteMCount(string fname,int cdid,int count,string cdn)
		{
			StringUtil si = new StringUtil();
			int ri = 0;
			string jj = "";
			if (File.Exists(fname))
			{
				string mems = si.ReadFileString( fname);
				StringReader sr = new StringReader(mems);
				string line = "";
				line = sr.ReadLine();
				while (line != null)
				{
					string[] lp = line.Split('\t');
					if (lp[0] == cdid.ToString())
					{
						jj = jj+lp[0]+"\t"+count.ToString()+"\t\t"+cdn+"\r\n"; 
						ri = 1;
					}
					else
					{
						jj = jj+line+"\r\n";
					}
					line = sr.ReadLine();
			    }
			}
			if (ri == 0)
			{
				jj = jj+cdid.ToString()+"\t"+count.ToString()+"\t\t"+cdn+"\r\n"; 
			}
			si.WriteFileString(fname,jj);

		}

		/// <summary>
		/// Widens each of 22900 rows from mcnt to mcnt+ron bits and sets the first ron bits of the
		/// matching ms row after the old ones. Example: mcnt 10 and ron 7 give 3-byte slots, and
		/// new bit 0 becomes bit 10. Old rows are read from fs's current position, and the result
		/// is written at its start and returned.
		/// </summary>
		public byte[] MargeBuf(FileStream fs,int mcnt,MemoryStream ms,int cnt,int ron)
		{
			ByteFunc bf = new ByteFunc();
			ms.Flush();
			ms.Seek(0,SeekOrigin.Begin);
			byte[] oldbuf = new byte[22900*((mcnt+ron-1)/8+1)];
			byte[] wsbuf = new byte[(cnt-1)/8+1];
			for (int i = 0;i < 22900;i++)
			{
				fs.Read(oldbuf,i*((mcnt+ron-1)/8+1),(mcnt-1)/8+1);
				ms.Read(wsbuf,0,wsbuf.Length);
				for (int j = 0;j < ron;j++)
				{
					if (bf.bm_qus(wsbuf,j) == 1)
					{
						bf.bm_set(oldbuf,i*((mcnt+ron-1)/8+1),mcnt+j);
					}
				}
			}
			fs.Seek(0,SeekOrigin.Begin);
			fs.Write(oldbuf,0,oldbuf.Length);
			return oldbuf;
		}

		/// <summary>
		/// Takes the last non-empty line as division number and fill. A full division yields fill 0
		/// and the next division number. A missing or blank file yields division 0 and fill 0.
		/// </summary>
		public int GetLastDivCount(string fname)
		{
			DivNo = 0;
			int ret = 0;
			if (File.Exists(fname))
			{
				StringUtil si = new StringUtil();
				string mems = si.ReadFileString( fname);
				StringReader sr = new StringReader(mems);
				string line = "";
				string bline = "";

				ArrayList divarray = new ArrayList();
				bline = sr.ReadLine();
				while (bline != null)
				{
					if (bline != "")
					{
						line = bline;
					}
					bline = sr.ReadLine();
				}
				if (line != "")
				{
					string[] lp = line.Split('\t');
					DivNo = Convert.ToInt32(lp[0]);
					ret = Convert.ToInt32(lp[1]);
					if (ret == DivCount)
					{
						ret = 0;
						DivNo ++;
					}
				}

			}
			return ret;
		}

		/// <summary>
		/// A remainder that maps exact multiples to divcnt instead of 0: with divcnt 400000, 400001
		/// gives 1, 800000 gives 400000 and 0 gives 400000.
		/// </summary>
		public int GetDivCount(int zcnt,int divcnt)
		{
			int ret =0;
			ret = zcnt%divcnt;
			if (ret == 0)
			{
				ret = divcnt;
			}
			return ret;
		}
		/// <summary>
		/// Builds one 22900-row division file in a single buffer. With zmcnt existing bits it reads
		/// each old row and sets new bits from zmcnt on; otherwise it copies division n's bytes out
		/// of each buf row.
		/// </summary>
		public void MakeIdxFuncAll(string fname,byte[] buf,int zmcnt,int lflg,int no,int n)
		{
			FileStream fs = null;
			byte[] tmpbuf = null;
			ByteFunc bf = new ByteFunc();
			if (zmcnt > 0)
			{
				if (lflg == 1)
				{
					fs = new FileStream(fname,FileMode.Open,FileAccess.ReadWrite);
					tmpbuf = new byte[22900*(((zmcnt+no)%DivCount-1)/8+1)];
				}
				else
				{
					fs = new FileStream(fname,FileMode.Open,FileAccess.ReadWrite);
					tmpbuf = new byte[22900*((DivCount-1)/8+1)];
				}
			}
			else
			{
				if (lflg == 1)
				{
					fs = new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
					tmpbuf = new byte[22900*((no%DivCount-1)/8+1)];
				}
				else
				{
					fs = new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
					tmpbuf = new byte[22900*((DivCount-1)/8+1)];
				}
			}
			for (int i = 0;i < 22900;i++)
			{
				if (zmcnt > 0)
				{
					if (lflg == 1)
					{
						fs.Read(tmpbuf,i*(((zmcnt+no)%DivCount-1)/8+1),(zmcnt-1)/8+1);
						for (int j = 0;j < no;j++)
						{
							if (bf.bm_qus(buf,i*((count-1)/8+1),j) == 1)
							{
								bf.bm_set(tmpbuf,i*(((zmcnt+no)%DivCount-1)/8+1),zmcnt+j);	
							}
						}
					}
					else
					{
						fs.Read(tmpbuf,i*(((zmcnt+no)%DivCount-1)/8+1),(zmcnt-1)/8+1);
						for (int j = 0;j < no;j++)
						{
							if (bf.bm_qus(buf,i*((count-1)/8+1),j) == 1)
							{
								bf.bm_set(tmpbuf,i*(((zmcnt+no)%DivCount-1)/8+1),zmcnt+j);	
							}
						}
					}
				}
				else
				{
					if (lflg == 1)
					{
						ByteFunc.SubByte(tmpbuf,i*((no%DivCount-1)/8+1),buf,i*((count-1)/8+1)+n*((DivCount-1)/8+1),(no%DivCount-1)/8+1);
					}
					else
					{
						ByteFunc.SubByte(tmpbuf,i*((DivCount-1)/8+1),buf,i*((count-1)/8+1)+n*((DivCount-1)/8+1),(DivCount-1)/8+1);
					}
				}
			}
			if (lflg == 1)
			{
				fs.Seek(0,SeekOrigin.Begin);
			}
			fs.Write(tmpbuf,0,tmpbuf.Length);
			fs.Close();
			fs = null;
			tmpbuf = null;
		}
		/// <summary>
		/// Performs the same kind of merge as MakeIdxFunc, but in 229 blocks of 100 rows. An
		/// existing file is renamed to fname$$$, read back, and deleted after the rewrite.
		/// </summary>
		public void MakeIdxFuncOld(string fname,byte[] buf,int zmcnt,int lflg,int[] divs,int no,int n)
		{
			//0.existpos,1.ecnt,2.reccount,3.addpos
			byte[] inb = null;
			ByteFunc bf = new ByteFunc();
			if (zmcnt > 0)
			{
				string mvpath = fname + "$$$";
				File.Move(fname,mvpath);
				FileStream fsr = new FileStream(mvpath,FileMode.Open);
				int mori = 0;
				if (lflg == 1)
				{
					int ccnt = GetDivCount(zmcnt+no,DivCount);
					mori = (ccnt-1)/8+1;
					inb = new byte[100*mori];
				}
				else
				{
					mori = (DivCount-1)/8+1;
					inb = new byte[100*mori];
				}
				FileStream fsw = new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
				for (int i = 0;i < 229;i++)
				{
					for (int j = 0;j < 100;j++)
					{
						fsr.Read(inb,j*mori,(zmcnt-1)/8+1);
						for (int k = 0;k < DivCount-zmcnt;k++)
						{
							if (bf.bm_qus(buf,(i*100+j)*((count-1)/8+1),k) == 1)
							{
								bf.bm_set(inb,j*mori,zmcnt+k);	
							}
						}
					}
					fsw.Write(inb,0,inb.Length);
				}
				fsw.Close();
				fsr.Close();
				File.Delete(mvpath);
				fsw = null;
				inb = null;
			}
			else
			{
				FileStream fsw = new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
				if (lflg == 1)
				{
					int nn = 0;
					if (divs[0] == 0)
					{
						nn = GetDivCount(no,DivCount);
					}
					else
					{
						nn = GetDivCount(no+divs[0],DivCount);
					}
					inb = new byte[100*((nn-1)/8+1)];
				}
				else
				{
					inb = new byte[100*((DivCount-1)/8+1)];
				}
				for (int i = 0;i < 229;i++)
				{
					for (int j = 0;j < 100;j++)
					{
						if (lflg == 1)
						{
							int nn = GetDivCount(no+divs[0],DivCount);
							int jflg = 0;
							if (divs[0] != 0)
							{
								jflg = no-divs[0];
							}
							for (int k = 0;k < no+divs[0];k++)
							{
								if (bf.bm_qus(buf,(i*100+j)*((count-1)/8+1),jflg+k) == 1)
								{
									bf.bm_set(inb,j*((nn-1)/8+1),k);	
								}
							}
						}
						else
						{
							ByteFunc.SubByte(inb,j*((DivCount-1)/8+1),buf,(i*100+j)*((count-1)/8+1)+n*((DivCount-1)/8+1),(DivCount-1)/8+1);
						}
					}
					fsw.Write(inb,0,inb.Length);
				}
				fsw.Close();
			}
		}
		/// <summary>
		/// Writes one level's file for one division. As CloseMsBuf fills divs, its entries are: old
		/// fill, files touched, new bit count, first file's fill after the merge, and bits spilling
		/// into the next division. n 0 creates or extends the current division, n 1 creates the
		/// next one, and rows go out in 229 blocks of 100.
		/// </summary>
		public void MakeIdxFunc(string fname,byte[] buf,int zmcnt,int lflg,int[] divs,int no,int n)
		{
			//0.existpos,1.ecnt,2.reccount,3.addpos,4.fsize
			byte[] inb;
			ByteFunc bf = new ByteFunc();
			FileStream fsw;
			string mvpath;
			FileStream fsr;
			int divp;

			if (n == 0)
			{
				if (divs[0] == 0)
				{
					// With no old bits, AddAdjust is also 0 if idcount.dat is unchanged since the
					// constructor, so each row's leading bytes are copied unshifted.
					fsw = new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
					inb = new byte[100*((divs[2]-1)/8+1)];
					for (int i = 0;i < 229;i++)
					{
						for (int j = 0;j < 100;j++)
						{
							ByteFunc.SubByte(inb,j*((divs[2]-1)/8+1),buf,(i*100+j)*((count-1)/8+1),(divs[2]-1)/8+1);
						}
						fsw.Write(inb,0,inb.Length);
					}
					fsw.Close();
					return;
				}
				else
				{
					mvpath = fname + "$$$";
					File.Move(fname,mvpath);
					fsr = new FileStream(mvpath,FileMode.Open);
					inb = new byte[100*((divs[3]-1)/8+1)];
					fsw = new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
					for (int i = 0;i < 229;i++)
					{
						bf.bm_zero(inb);
						for (int j = 0;j < 100;j++)
						{
							fsr.Read(inb,j*((divs[3]-1)/8+1),(divs[0]-1)/8+1);
							// divp caps the new bits at what still fits in this division.
							if (divs[0]+no > DivCount)
							{
								divp = DivCount-divs[0];
							}
							else
							{
								divp = no;
							}
							int rpos;
							rpos = 0;
							// The first new byte shares a byte with the old row's last partial
							// byte, so it is ORed, and the later bytes are copied. Example:
							// divs[0]=13 gives AddAdjust 5, so new bit 0 at bit 5 of buf byte 0
							// lands in merged byte 1 as bit 13.
							if (AddAdjust > 0)
							{
								inb[j*((divs[3]-1)/8+1)+divs[0]/8] |= buf[(i*100+j)*((AddAdjust+count-1)/8+1)];
								rpos = 1;
							}
							for (int k = rpos;k < (divp+AddAdjust-1)/8+1;k++)
							{
								inb[j*((divs[3]-1)/8+1)+divs[0]/8+k] = 
									buf[(i*100+j)*((AddAdjust+count-1)/8+1)+k];
							}
						}
						fsw.Write(inb,0,inb.Length);
					}
					fsw.Close();
					fsr.Close();
					File.Delete(mvpath);
					return;
				}
			}
			else
			{
				// Bits past DivCount-divs[0] in each new row (shifted by AddAdjust, as the n 0 copy
				// reads them) move to bit 0 onward of a fresh file.
				fsw = new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
				// Example: divs[0]=399995 and no=10 give divs[4]=5, so rows are one byte.
				// AddAdjust is 3, so the first bit read is buf bit 3+5 = 8.
				inb = new byte[100*((divs[4]-1)/8+1)];
				for (int i = 0;i < 229;i++)
				{
					bf.bm_zero(inb);
					for (int j = 0;j < 100;j++)
					{
						for (int k = 0;k < no-(DivCount-divs[0]);k++)
						{
							if (bf.bm_qus(buf,(i*100+j)*((AddAdjust+count-1)/8+1),AddAdjust+DivCount-divs[0]+k) == 1)
							{
								bf.bm_set(inb,j*((divs[4]-1)/8+1),k);	
							}
						}
					}
					fsw.Write(inb,0,inb.Length);
				}
				fsw.Close();
			}

		}		
		/// <summary>
		/// Modes 0 and 1 close their streams here, so this must follow every SetMap call.
		/// </summary>
		public void CloseMsBuf(int zlvl)
		{
			if (mpori == 3)
			{
				m_hzi.WriteCdJMap();
				return;
			}
			if (mpori == 0)
			{
				if (!Directory.Exists(dn))
				{
					Directory.CreateDirectory(dn);
				}
				string rpath = dn + "\\idcount.dat";
				// This is the same fill that set AddAdjust in the constructor, provided the file
				// has not changed since.
				int ecnt = GetLastDivCount(rpath);
				ByteFunc bf = new ByteFunc();
				int mori =0;
				int wdiv = 1;
				int[] divs = new int[5];
				// When the new bits overflow the division, the first file is filled to DivCount
				// and the rest start the next division. Example: ecnt 399995 and no 10 give 400000
				// and 5.
				if (ecnt+no > DivCount)
				{
					wdiv = 2;
					divs[0] = ecnt;
					divs[1] = 2;
					divs[2] = no;
					divs[3] = DivCount;
					divs[4] = (ecnt+no)-DivCount;
				}
				else
				{
					divs[0] = ecnt;
					divs[1] = 1;
					divs[2] = no;
					divs[3] = ecnt+no;
					divs[4] = 0;
				}
				for (int i = 0;i < zlvl;i++)
				{
					mori = ecnt;
					ms[i].Flush();
					byte[] buf = new byte[ms[i].Length];
					ms[i].Seek(0,SeekOrigin.Begin);
					ms[i].Read(buf,0,(int)ms[i].Length);
					ms[i].Close();
					ms[i] = null;
					for (int j = 0;j < wdiv;j++)
					{
						int flg;
						flg = 0;
						if ((j+1)*DivCount > count)
						{
							flg = 1;
						}
						// Names follow cd-{division}-{level}.idx, the pattern
						// CdMapInfo.GetDiskPCode opens for uncompressed rows.
						MakeIdxFunc(dn+"\\cd-"+(j+DivNo).ToString()+"-"+i.ToString()+".idx",buf,mori,flg,divs,no,j);
							// idcount.dat is updated only on level 0: the current division gets
							// its new fill, and a spill-over division gets the remainder.
							if (i == 0)
							{
								if (j == 0)
								{
									WriteMCount(rpath,j+DivNo,divs[3],m_cdn);
								}
								else
								{
									WriteMCount(rpath,j+DivNo,(ecnt+no)%DivCount,m_cdn);
								}
							}
						mori = 0;
					}
				}
				StringUtil s = new StringUtil();
			}
			else if (mpori == 1)
			{
				// Flushes the last partial 1600-bit chunk of each row, writing only the bytes that
				// chunk can use.
				if (no%1600 != 0)
				{
					for (int i = 0;i < msbuf.Length;i++)
					{
						for (int j = 0;j < 22900;j++)
						{
							msfs.Seek(22900*((count-1)/8+1)*i+j*((count-1)/8+1)+200*((no-1)/1600)+8,SeekOrigin.Begin);
							msfs.Write(msbuf[i],j*200,(no%1600+1)/8+1);
						}
					}
				}
				msfs.Close();
			}
			else if (mpori == 2)
			{
				int ONOC =100000;
				int wmcnt = -1;
				int cdno = -1;
				int oldc;
				int newc;
				oldc = GetTotalCount(ref wmcnt,ref cdno);
				// Rounds the map width up to a multiple of 100000 bits that covers oldc+count:
				// oldc 150000 and count 60000 give 300000.
				newc = ((oldc + (count -1))/ONOC+1)*ONOC;
				if (wmcnt != newc)
				{
					ExMapFunc(dn,zlvl,wmcnt,newc);
					wmcnt = newc;
				}
				// New bits start at bit oldc%8 of byte oldc/8 in each row, so the covering bytes
				// are read, ORed and written back.
				byte[] rebuf = new byte[(oldc%8+count)/8+1];
				ByteFunc bf = new ByteFunc();
				for (int i = 0;i < zlvl;i++)
				{
					string fpath = dn + "\\lvl" + i.ToString() + "\\"+"map.dat";
					FileStream fs = new FileStream(fpath,FileMode.Open,FileAccess.ReadWrite);
					for (int j = 0;j < 22900;j++)
					{
						fs.Seek((wmcnt/8+1)*j+oldc/8,SeekOrigin.Begin);
						fs.Read(rebuf,0,rebuf.Length);
						for (int k = 0;k < count;k++)
						{
							if (bf.bm_qus(m_lcbuf[i][j],k) == 1)
							{
								bf.bm_set(rebuf,oldc%8+k);
							}
						}
						fs.Seek((wmcnt/8+1)*j+oldc/8,SeekOrigin.Begin);
						fs.Write(rebuf,0,rebuf.Length);
					}
					fs.Close();
				}
				StringUtil s = new StringUtil();
				// Appends the next number after the last cdno, this batch's count and the map
				// width.
				s.AddFileString(dn+"\\idcount.dat",(cdno+1).ToString()+"\t"+count.ToString()+"\t"+wmcnt.ToString()+"\r\n");
			}
		}

		/// <summary>
		/// Sets bit no of row pcode at level lvl, ignoring negative pcodes and levels at or beyond
		/// the constructor's level count. Mode 0 example: AddAdjust 5 and count 10 give 2-byte
		/// rows, so pcode 3 with no 4 touches byte 7, bit 1.
		/// </summary>
		public void SetMap(int lvl,int pcode,int no)
		{
			if (pcode > -1 && lvl < this.lvl)
			{
				if (mpori == 0)
				{
					int wflg;
					wflg = pcode*((AddAdjust+count-1)/8+1)+(no+AddAdjust)/8;
					int bit_n;
					bit_n = (no+AddAdjust)%8;
					byte[] bufw = new byte[1];
					ms[lvl].Seek(wflg,SeekOrigin.Begin);
					ms[lvl].Read(bufw,0,1);
					bufw[0] = (byte)(bufw[0] | this.bc[bit_n]);
					ms[lvl].Seek(wflg,SeekOrigin.Begin);
					ms[lvl].Write(bufw,0,1);
				}
				else if (mpori == 1)
				{
					int wflg;
					// Only the current 1600-bit chunk is staged, at 200 bytes per row. Because
					// 1600 is a multiple of 8, no%8 is also the bit inside the chunk.
					wflg = pcode*200+no%1600/8;
					int bit_n;
					bit_n = no%8;
					msbuf[lvl][wflg] = (byte)(msbuf[lvl][wflg] | this.bc[bit_n]);
				}
				else if (mpori == 2)
				{
					m_lcbuf[lvl][pcode][no/8] = (byte)(m_lcbuf[lvl][pcode][no/8] | this.bc[no%8]);
				}
			}
		}

		/// <summary>
		/// Appends mid as 4 bytes to mmap, in modes 0 and 1 only.
		/// </summary>
		public void WriteMPos(int mid)
		{
			if (mpori < 2)
			{
				byte[] wwb = new byte[4];
				ByteFunc.SetInt(mid,wwb,0);
				mmap.Write(wwb,0,4);
			}
		}

	}

}
