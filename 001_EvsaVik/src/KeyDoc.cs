/*
 * Maintains an ordered key index on disk under m_dn\key<m_skey>: ctl.dat lists each block's number
 * and the key of its last record, dat-N.dat files hold the records, and ctl.xml maps blocks to
 * host ids. New keys collect in memory in m_addar as records made of a type byte, a 2-byte key
 * length, the key and a position list in one of four layouts. UpdateKeyData locates each key with
 * FindAddBuf and builds the merged or new record through ReadBufData. SaveKey either cuts m_addar
 * into the first set of files, or hands each record to its block and runs one save thread per
 * host; it then rebuilds ctl.dat and ctl.xml and reloads m_bar. Reads such as GetKeyMap,
 * GetKeyList, GetMapByOwnData and GetTreeDatasByDatas choose a block range with GetBlockDoc and
 * group it by host from ctl.xml. They run one ExeSubHostInfo thread per group; the threads merge
 * into km_map under a lock on this KeyDoc or fill their own tables.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Threading;
using System.Xml;

namespace EvsaVik
{
	/// <summary>
	/// Holds one key index: the loaded block list, the in-memory records waiting to be saved, the
	/// search shortcuts, and the shared state that worker threads merge into.
	/// </summary>
	public class KeyDoc
	{
		/// <summary>
		/// Drives both GetBytes and Compare: type 0 keys are Shift-JIS bytes, type 1 keys are
		/// 4-byte ints; with any other value Compare returns 0 and GetBytes returns null.
		/// </summary>
		public int m_type;		// 0:strint 1:int
		/// <summary>
		/// Each DocBlock comes from one ctl.dat entry, in file order; the block searches assume the
		/// stored keys ascend.
		/// </summary>
		public ArrayList m_bar = new ArrayList();	// ブロック配列
		/// <summary>
		/// FindAddBuf also accepts 3, which returns 0 when the key equals the first record, and 12,
		/// which tries the last-record and same-key checks in turn; any other value goes straight
		/// to the search.
		/// </summary>
		public int m_ffind = -1;		// 0:none 1:FindLast 2:FindSame
		/// <summary>
		/// Last record built by UpdateKeyData and its index in m_addar, reused by the m_ffind 2 and
		/// 12 shortcut when the same key comes again.
		/// </summary>
		public byte[] m_lastbuf = null;
		public int m_lastno = -1;
		public int m_keytype = -1;
		public string m_sdo = "";
		public string m_dn = "";
		public string m_skey = "";
		/// <summary>
		/// Base handed to the type 2 position encoding; SaveKey passes it to SetMinPos for type 2
		/// records before writing them.
		/// </summary>
		public int m_minpos = -1;
		/// <summary>
		/// AddDat compares a merged position count with a tenth of this value to choose between a
		/// plain and a packed list; it is also passed on to block saves.
		/// </summary>
		public int m_maincount = -1;
		/// <summary>
		/// Records here are expected in ascending key order: FindAddBuf's search and SaveKey's
		/// forward walk over blocks both depend on it.
		/// </summary>
		public MyArray m_addar = new MyArray();		// 追加されるキーバッファー
		/// <summary>
		/// Bitmap merged by worker threads under a lock on this object; GetKeyMap resets it to null
		/// first, so the first finished result is taken as is and later ones are merged in with
		/// bm_or.
		/// </summary>
		public MemoryStream km_map = null;
		/// <summary>
		/// Next block index and end index handed out to KeyMPosThread workers, one index at a time
		/// under the lock.
		/// </summary>
		public int km_no = -1;
		public int km_eno = -1;
		/// <summary>
		/// Passed unchanged to SubObject calls on remote hosts.
		/// </summary>
		public string m_co = "";
		public string m_table = "";
		public gProDB m_gdb = null;
		/// <summary>
		/// Cache for GetLastBlockData: the data of the block whose number is m_lastbno; -1 means
		/// nothing is cached, and the DeleteKey job resets both fields to force a fresh read.
		/// </summary>
		public BlockData m_lastbd = null;
		public int m_lastbno = -1;

		public int m_lvl;
		public int m_press;

		// for test
		public int test_last_cnt = 0;
		public string test_same_key;
		public int test_same_cnt = 0;
		public int test_total_cnt = 0;
		public int find_total_cnt = 0;
		public int find_first_cnt = 0;
		public int find_old_cnt = 0;

		/// <summary>
		/// Shift-JIS encoding for string keys, used by GetBytes and OutListToFile and handed to the
		/// block readers.
		/// </summary>
		private System.Text.Encoding m_enc = System.Text.Encoding.GetEncoding("SHIFT-JIS");

		public KeyDoc()
		{
		}


		/// <summary>
		/// Appends one DocBlock per ctl.dat entry: a 4-byte block number, a 2-byte key length and
		/// the key bytes, the layout that WriteCtl and WriteDbInfo.WriteDb produce. Blocks are
		/// added to whatever m_bar already holds, so SaveKey clears it before calling this. A
		/// missing file leaves m_bar unchanged.
		/// </summary>
		public void ReadDats()
		{
			string fn = m_dn + "\\key" + m_skey +"\\ctl.dat";
			if(File.Exists(fn))
			{
				int rlen = 0;
				FileStream rfs = new FileStream(fn,FileMode.Open,FileAccess.Read);
				byte[] t_buf = new byte[rfs.Length];
				rfs.Read(t_buf,0,(int)rfs.Length);
				rlen = (int)rfs.Length;
				rfs.Close();
				int ii = 0;
				int sno;
				// Each entry takes 6 + sno bytes; an entry with a 5-byte key moves ii from 0 to
				// 11.
				for(ii=0;ii<rlen;)
				{
					DocBlock t_hd = new DocBlock(m_type);
					t_hd.no = ByteFunc.SubInt(t_buf,ii);
					ii += 4;
					sno = ByteFunc.SubShort(t_buf,ii);
					ii += 2;
					t_hd.buf = ByteFunc.SubByte(t_buf,ii,sno);
					ii += sno;
					m_bar.Add(t_hd);
				}
			}
		}

		/// <summary>
		/// Only records the directory and key name and loads the block list; no file stays open, so
		/// Close has nothing to release.
		/// </summary>
		public void Open(string dn, string skey)
		{
			m_dn = dn;
			m_skey = skey;
			ReadDats();
		}

		public void Close()
		{
		}

		/// <summary>
		/// Compares a bare key with an m_addar record, whose key starts at offset 3 after the type
		/// byte and the 2-byte length; len is that record's key length. The searches treat a
		/// negative result as datdat sorting before the record.
		/// </summary>
		public int Compare(byte[] datdat, byte[] buf, int len)
		{
			int ret = 0;
			if(m_type == 0)
			{
				ret = ByteFunc.Compare(datdat,buf,3,len);
			}
			else if(m_type == 1)
			{
				ret = ByteFunc.CompareInt(datdat,buf,3);
			}
			return ret;
		}

		/// <summary>
		/// Compares two bare keys, as used against the key stored for a block.
		/// </summary>
		public int Compare(byte[] datdat, byte[] buf)
		{
			int ret = 0;
			if(m_type == 0)
			{
				ret = ByteFunc.Compare(datdat,buf);
			}
			else if(m_type == 1)
			{
				ret = ByteFunc.CompareInt(datdat,buf);
			}
			return ret;
		}

		/// <summary>
		/// Looks up datdat in m_addar. It returns the index of an equal record, or -1 when the key
		/// goes after every record or m_addar is empty. Otherwise it returns -2 and sets ino to the
		/// first greater record, where the key should be inserted. The m_ffind checks are shortcuts
		/// tried before the search; when obno is not -1 the search starts at index obno and earlier
		/// records are not examined.
		/// </summary>
		public int FindAddBuf(byte[] datdat, int obno, ref int ino)
		{
			byte[] t_abuf = null;
			find_total_cnt++;
			if(m_addar.Count == 0)
			{
				return -1;
			}
			int len,sno,crret;
			// A key greater than the last record can be appended without breaking the order, so no
			// search is needed.
			if(m_ffind == 1)
			{
				t_abuf = (byte[])m_addar.GetLast();
				if(t_abuf != null)
				{
					len = ByteFunc.SubShort(t_abuf,1);
					if(Compare(datdat,t_abuf,len) > 0)
					{
						test_last_cnt++;
						return -1;
					}
				}
			}
			// A repeated key reuses the index of the record UpdateKeyData built last.
			if(m_ffind == 2)
			{
				if(m_lastbuf != null)
				{
					len = ByteFunc.SubShort(m_lastbuf,1);
					if(Compare(datdat,m_lastbuf,len) == 0)
					{
						test_same_cnt++;
						return m_lastno;
					}
				}
			}
			if(m_ffind == 3)
			{
				t_abuf = (byte[])m_addar.GetFirst();
				if(t_abuf != null)
				{
					len = ByteFunc.SubShort(t_abuf,1);
					if(Compare(datdat,t_abuf,len) == 0)
					{
						return 0;
					}
				}
			}
			if(m_ffind == 12)
			{
				t_abuf = (byte[])m_addar.GetLast();
				if(t_abuf != null)
				{
					len = ByteFunc.SubShort(t_abuf,1);
					if(Compare(datdat,t_abuf,len) > 0)
					{
						test_last_cnt++;
						return -1;
					}
				}
				if(m_lastbuf != null)
				{
					len = ByteFunc.SubShort(m_lastbuf,1);
					if(Compare(datdat,m_lastbuf,len) == 0)
					{
						test_same_cnt++;
						return m_lastno;
					}
				}
			}
			find_old_cnt++;
			int ef,bgno,eno;
			// The probe lands at range/rcnt past bgno: rcnt 2 is ordinary halving, while the
			// larger values probe close to bgno, so a key just after obno is reached in few steps.
			// With obno 1000 and 60000 records after it, rcnt is 500 and the first probe is index
			// 1000 + 60000/500 = 1120.
			int rcnt = 2;
			eno = m_addar.Count - 1;
			if(obno == -1)
			{
				bgno = 0;
			}
			else
			{
				bgno = obno;
				if((eno - bgno) > 100000)
				{
					rcnt = 5000;
				}
				else if((eno - bgno) > 10000)
				{
					rcnt = 500;
				}
				else
				{
					rcnt = 20;
				}
			}
			int dret = 0;
			while(dret == 0)
			{
				// Ranges of fewer than 20 records are finished by the linear scan below.
				if((eno - bgno) < 20)
				{
					dret = 1;
				}
				else
				{
					ef = ((eno - bgno) / rcnt) + bgno;
					t_abuf = (byte[])m_addar.Get(ef);
					sno = ByteFunc.SubShort(t_abuf,1);
					crret = Compare(datdat,t_abuf,sno);
					if(crret == 0)
					{
						return ef;
					}
					else if(crret < 0)
					{
						// The key sorts before the probe: the upper bound moves down and the rest
						// of the search uses plain halving.
						eno = ef;
						rcnt = 2;
					}
					else
					{
						// The key sorts after the probe: the lower bound moves up, and while the
						// search is still skewed rcnt is chosen again for the smaller range.
						bgno = ef;
						if(rcnt > 2)
						{
							if((eno - bgno) > 100000)
							{
								rcnt = 5000;
							}
							else if((eno - bgno) > 10000)
							{
								rcnt = 500;
							}
							else
							{
								rcnt = 20;
							}
						}
					}
				}
			}
			// Scans bgno through eno inclusive; the first greater record gives the insertion
			// point, and an equal one gives its own index.
			for(int ii=bgno;ii<eno+1;ii++)
			{
				t_abuf = (byte[])m_addar.Get(ii);
				sno = ByteFunc.SubShort(t_abuf,1);
				crret = Compare(datdat,t_abuf,sno);
				if(crret < 0)
				{
					ino = ii;
					return -2;
				}
				else if(crret == 0)
				{
					return ii;
				}
			}
			// Every record from bgno to the end is smaller, so the key is appended.
			return -1;
		}

		/// <summary>
		/// Parses buf and returns the record rebuilt without position mpos, through
		/// ReadBufData.Delete.
		/// </summary>
		public byte[] DeleteBuf(byte[] buf, byte[] datdat, int mpos, int minpos)
		{
			KeyDoc.ReadBufData t_kr = new KeyDoc.ReadBufData(buf,0);
			byte[] ret = t_kr.Delete(buf,datdat,mpos,minpos);
			return ret;
		}

		/// <summary>
		/// Returns a new record with mpos added to buf; a null buf yields a fresh single-position
		/// record for datdat.
		/// </summary>
		public byte[] MakeBuf(byte[] buf, byte[] datdat, int mpos, int minpos)
		{
			KeyDoc.ReadBufData t_kr = new KeyDoc.ReadBufData(buf,0);
			byte[] ret = t_kr.Add(buf,datdat,mpos,minpos);
			return ret;
		}

		/// <summary>
		/// Converts a key string to the bytes stored in records: Shift-JIS text for m_type 0, a
		/// 4-byte int for m_type 1. Under m_type 1 a string that is not an int gives null, and any
		/// other m_type also gives null.
		/// </summary>
		public byte[] GetBytes(string dat)
		{
			byte[] ret = null;
			if(m_type == 0)
			{
				ret = m_enc.GetBytes(dat);
			}
			else if(m_type == 1)
			{
				try
				{
					int no = Convert.ToInt32(dat);
					ret = new byte[4];
					ByteFunc.SetInt(no,ret,0);
				}
				catch
				{
					ret = null;
				}
			}
			return ret;
		}

		/// <summary>
		/// Adds position mpos under key dat in m_addar and returns the record's index, or on append
		/// the value Add returns. A found key has its record replaced by a merged copy, and a new
		/// key gets a single-position record appended or inserted where FindAddBuf pointed.
		/// m_lastbuf and m_lastno then follow the record just written, for the next call's
		/// shortcut.
		/// </summary>
		public int UpdateKeyData(string dat, int mpos, int minpos, int obno)
		{
			byte[] datdat = GetBytes(dat);
			int ino = -1;
			if(obno == 0)
			{
				m_addar.MoveTopCurrentRec();
			}
			int ret = FindAddBuf(datdat,obno,ref ino);
			if(ret > -1)
			{
				m_lastbuf = MakeBuf((byte[])m_addar.Get(ret),datdat,mpos,minpos);
				m_lastno = ret;
				m_addar.Set(ret,m_lastbuf);
			}
			else if(ret == -1)
			{
				m_lastbuf = MakeBuf(null,datdat,mpos,minpos);
				ret = m_addar.Add(m_lastbuf);
				// One less than Add's return value is kept as the appended record's index.
				m_lastno = ret - 1;
			}
			else
			{
				m_lastbuf = MakeBuf(null,datdat,mpos,minpos);
				m_addar.Insert(ino,m_lastbuf);
				ret = ino;
				m_lastno = ret;
			}
			return ret;
		}

		public void DeleteKeyData(string dat, int mpos, int minpos, int obno)
		{
			byte[] datdat = GetBytes(dat);
			int ino = -1;
			if(obno == 0)
			{
				m_addar.MoveTopCurrentRec();
			}
			FindAddBuf(datdat,obno,ref ino);
		}

		/// <summary>
		/// Writes one ctl.dat entry: block number no, then hbuf's 2-byte length and its key, 6 +
		/// length bytes in all, in the form ReadDats parses.
		/// </summary>
		public void WriteCtl(FileStream cfs, int no, byte[] hbuf)
		{
			int sno = ByteFunc.SubShort(hbuf,0);
			byte[] t_buf = new byte[2 + 4 + sno];
			ByteFunc.SetInt(no,t_buf,0);
			ByteFunc.SetByte(hbuf,t_buf,4,2 + sno);
			cfs.Write(t_buf,0,t_buf.Length);
		}

		/// <summary>
		/// Finds the block a key should go to: the first block whose stored key is not less than
		/// datdat, or the last block when datdat is greater than all of them; -1 only when there
		/// are no blocks. Halving narrows the range until fewer than 20 blocks remain, and a linear
		/// scan finishes. With block keys B, D, F, key C gives 1, D gives 1 and G gives 2.
		/// </summary>
		public int GetAddBlock(byte[] datdat)
		{
			DocBlock t_db = null;
			if(m_bar.Count == 0)
			{
				return -1;
			}
			int bgno = 0;
			int eno = m_bar.Count - 1;
			int ii = 0;
			int ef,bef;
			int dret = 0;
			while(dret == 0)
			{
				if((eno - bgno) < 20)
				{
					dret = 1;
				}
				else
				{
					ef = (bgno + eno) / 2;
					t_db = (DocBlock)m_bar[ef];
					bef = Compare(datdat,t_db.buf);
					if(bef == 0)
					{
						return ef;
					}
					else if(bef < 0)
					{
						eno = ef;
					}
					else
					{
						bgno = ef;
					}
				}
			}
			int ret = -1;			
			for(ii=bgno;ii<eno+1;ii++)
			{
				t_db = (DocBlock)m_bar[ii];
				int cret = Compare(datdat,t_db.buf);
				if(cret < 1)
				{
					return ii;
				}
				// ret tracks the last block scanned, so a key beyond every block falls into the
				// last one.
				ret = ii;
			}
			return ret;
		}

		/// <summary>
		/// Carries over the blocks before bno that are still unsaved. Each one's tmp-&lt;no&gt;.dat
		/// is renamed to the next dat-&lt;n&gt;.dat, its key is added to ctl.dat as is (flag 0),
		/// and the block is marked saved. wdi.no is read before WriteDb increments it, so the file
		/// name and the ctl.dat entry number match.
		/// </summary>
		public void SaveNoChange(WriteDbInfo wdi, int bno)
		{
			DocBlock t_db = null;
			string ffn = "", tfn = "";
			for(int ii=0;ii<bno;ii++)
			{
				t_db = (DocBlock)m_bar[ii];
				if(t_db.saved == 0)
				{
					tfn = m_dn+"\\key"+m_skey+"\\tmp-"+t_db.no.ToString()+".dat";				
					ffn = m_dn+"\\key"+m_skey+"\\dat-"+wdi.no.ToString()+".dat";
					System.IO.File.Move(tfn,ffn);
					wdi.WriteDb(t_db.buf,0);
					t_db.saved = 1;
				}
			}
		}

		/// <summary>
		/// Writes a new ctl.dat and numbers its entries from 0; no is both the next entry number
		/// and the suffix of the dat file that entry describes.
		/// </summary>
		public class WriteDbInfo
		{
			public FileStream fs = null;
			public int no = -1;
			/// <summary>
			/// An existing file is deleted before the new one is created.
			/// </summary>
			public WriteDbInfo(string fname)
			{
				if(File.Exists(fname))
				{
					File.Delete(fname);
				}
				fs = new FileStream(fname,FileMode.Create,FileAccess.ReadWrite);
				no = 0;
			}

			/// <summary>
			/// Closes the file; a second call does nothing because fs is cleared.
			/// </summary>
			public void Save()
			{
				if(fs != null)
				{
					fs.Close();
					fs = null;
				}
			}

			/// <summary>
			/// Appends an entry numbered no and advances no. With flg 0, hbuf is a bare key written
			/// whole; otherwise hbuf is a record, and only its key is written, with the length read
			/// at offset 1 and the bytes taken from offset 3. A record with a 4-byte key gives a 4
			/// + 2 + 4 = 10 byte entry.
			/// </summary>
			public void WriteDb(byte[] hbuf, int flg)
			{
				byte[] t_buf = null;
				int wlen = 0;
				if(flg == 0)
				{
					wlen = hbuf.Length;
					t_buf = new byte[4 + 2 + wlen];
					ByteFunc.SetInt(no,t_buf,0);
					no++;
					ByteFunc.SetShort(wlen,t_buf,4);
					ByteFunc.SetByte(hbuf,t_buf,6,wlen);
				}
				else
				{
					wlen = ByteFunc.SubShort(hbuf,1);
					t_buf = new byte[4 + 2 + wlen];
					ByteFunc.SetInt(no,t_buf,0);
					no++;
					ByteFunc.SetShort(wlen,t_buf,4);
					ByteFunc.SetByte(hbuf,3,t_buf,6,wlen);
				}
				fs.Write(t_buf,0,t_buf.Length);
			}
		}

		/// <summary>
		/// Writes block bno's records from m_dar into one or more new dat files, after first
		/// carrying over the unsaved blocks before it. CalcUtil.DivCount, given 3000, splits the
		/// records into groups; each group gets its own dat-&lt;n&gt;.dat file and a ctl.dat entry
		/// holding the key of its last record. The block's tmp file is then deleted and m_dar
		/// cleared; a block with no records is left as it was, not even marked saved.
		/// </summary>
		public void SaveBlockData(WriteDbInfo wdi, int bno)
		{
			SaveNoChange(wdi,bno);
			DocBlock t_db = (DocBlock)m_bar[bno];
			string dat_file = "";
			if(t_db.m_dar.Count > 0)
			{
				int ii=0;
				CalcUtil.DivCount dcount = new CalcUtil.DivCount(t_db.m_dar.Count,3000);
				byte[] t_buf = null;
				int ti,tii=0;
				for(ii=0;ii<t_db.m_dar.Count;)
				{
					dat_file = m_dn+"\\key"+m_skey+"\\dat-"+wdi.no.ToString()+".dat";
					FileStream dfs = new FileStream(dat_file,FileMode.Create,FileAccess.ReadWrite);
					for(ti=0;ti<dcount.inc;ti++)
					{
						// The last group can be short; t_buf then still holds the last record
						// actually written, and its key is the one that goes into ctl.dat.
						if(ii+ti < t_db.m_dar.Count)
						{
							t_buf = (byte[])t_db.m_dar.Get(ii+ti);
							dfs.Write(t_buf,0,t_buf.Length);
						}
					}
					wdi.WriteDb(t_buf,1);
					dfs.Close();
					tii++;
					ii += dcount.inc;
				}
				dat_file = m_dn+"\\key"+m_skey+"\\tmp-"+t_db.no.ToString()+".dat";
				System.IO.File.Delete(dat_file);
				t_db.m_dar.Clear();
				t_db.saved = 1;
			}
		}

		/// <summary>
		/// Same grouped write as the other overload, for the records held in bar; it does not carry
		/// over earlier blocks, and it empties bar when done.
		/// </summary>
		public void SaveBlockData(ArrayList bar, WriteDbInfo wdi, int bno)
		{
			string dat_file = "";
			if(bar.Count > 0)
			{
				int ii=0;
				CalcUtil.DivCount dcount = new CalcUtil.DivCount(bar.Count,3000);
				byte[] t_buf = null;
				int ti,tii=0;
				for(ii=0;ii<bar.Count;)
				{
					dat_file = m_dn+"\\key"+m_skey+"\\dat-"+wdi.no.ToString()+".dat";
					FileStream dfs = new FileStream(dat_file,FileMode.Create,FileAccess.ReadWrite);
					for(ti=0;ti<dcount.inc;ti++)
					{
						if(ii+ti < bar.Count)
						{
							t_buf = (byte[])bar[ii+ti];
							dfs.Write(t_buf,0,t_buf.Length);
						}
					}
					wdi.WriteDb(t_buf,1);
					dfs.Close();
					tii++;
					ii += dcount.inc;
				}
				bar.Clear();
			}
		}

		/// <summary>
		/// Loads block bno's tmp-&lt;no&gt;.dat and appends each record to the block's m_dar as a
		/// separate byte array. A record's size follows from its type. Type 0 has one int after the
		/// key and type 1 a count and that many ints. Type 2 has an extra int before a byte count
		/// and the bytes, and type 3 a byte count and the bytes.
		/// </summary>
		public void ReadBlockData(int bno)
		{
			DocBlock t_db = (DocBlock)m_bar[bno];
			string dat_file = "";
			dat_file = m_dn+"\\key"+m_skey+"\\tmp-"+t_db.no.ToString()+".dat";
			FileStream dfs = new FileStream(dat_file,FileMode.Open,FileAccess.Read);
			byte[] t_buf = new byte[dfs.Length];
			dfs.Read(t_buf,0,(int)dfs.Length);
			dfs.Close();
			int lsi = t_buf.Length;
			int lsii = 0;
			int lno,lsno,lcnt,lsti,ii;
			int lc;
			byte[] lt_buf;
			for(;lsii < lsi;)
			{
				lsti = lsii;
				lno = ByteFunc.SubByte(t_buf,lsii);
				lsii++;
				lsno = ByteFunc.SubShort(t_buf,lsii);
				lsii += 2;
				lsii += lsno;
				lc = 0;
				if(lno == 0)
				{
					lc = 4;
				}
				else if(lno == 1)
				{
					lcnt = ByteFunc.SubInt(t_buf,lsii);
					lsii += 4;
					lc = lcnt * 4;
				}
				else if(lno == 2)
				{
					// In the file form, type 2 records start their payload with a base int, which
					// ReadBufData keeps as ominpos when rd is 1; here its four bytes are only
					// skipped.
					ByteFunc.SubInt(t_buf,lsii);
					lsii += 4;
					lcnt = ByteFunc.SubInt(t_buf,lsii);
					lsii += 4;
					lc = lcnt;
				}
				else if(lno == 3)
				{
					lcnt = ByteFunc.SubInt(t_buf,lsii);
					lsii += 4;
					lc = lcnt;
				}
				// A type 1 record with a 3-byte key and 2 positions spans 1 + 2 + 3 + 4 + 8 = 18
				// bytes.
				lsii += lc;
				ii = lsii - lsti;
				lt_buf = ByteFunc.SubByte(t_buf,lsti,ii);
				t_db.m_dar.Add(lt_buf);
			}
		}

		/// <summary>
		/// Hands the record to block bno together with this index's m_minpos and m_maincount.
		/// </summary>
		public int AddBufRec(int bno, byte[] dat, byte[] hbuf, int obno)
		{
			DocBlock t_db = (DocBlock)m_bar[bno];
			int ret = t_db.AddBufRec(dat,hbuf,m_minpos,obno,m_maincount);
			return ret;
		}

		/// <summary>
		/// Renames dat-&lt;i&gt;.dat to tmp-&lt;i&gt;.dat for each block index i and marks every
		/// block unsaved, so SaveNoChange or SaveBlockData will write it again. The files are named
		/// by index, not by the block's number.
		/// </summary>
		public void ReNameDbData()
		{
			for(int ii=0;ii<m_bar.Count;ii++)
			{
				string ffn = m_dn+"\\key"+m_skey+"\\dat-"+ii.ToString()+".dat";
				string tfn = m_dn+"\\key"+m_skey+"\\tmp-"+ii.ToString()+".dat";
				System.IO.File.Move(ffn,tfn);
				DocBlock t_db = (DocBlock)m_bar[ii];
				t_db.saved = 0;
			}
		}

		/// <summary>
		/// Deletes dat files 0 to dcnt-1, then renames tmp files 0 to tcnt-1 into their place; the
		/// deletes come first because File.Move throws when the target exists.
		/// </summary>
		public void ExChangeDbData(int dcnt, int tcnt)
		{
			int ii = 0;
			for(;ii<dcnt;ii++)
			{
				string dn = m_dn+"\\key"+m_skey+"\\dat-"+ii.ToString()+".dat";
				System.IO.File.Delete(dn);
			}	
			ii = 0;
			for(;ii<tcnt;ii++)
			{
				string dn = m_dn+"\\key"+m_skey+"\\dat-"+ii.ToString()+".dat";
				string tn = m_dn+"\\key"+m_skey+"\\tmp-"+ii.ToString()+".dat";
				System.IO.File.Move(tn,dn);
			}	
		}

		/// <summary>
		/// Merges the positions of an existing record hbuf and an added record abuf into one record
		/// keyed by hbuf. Both are expanded into an ArFunc. Fewer than maincount/10 positions are
		/// stored as a type 1 list of 4-byte ints, and more are packed as type 3. With maincount
		/// 1000, 40 positions make a type 1 record with 160 bytes of positions, while 100 or more
		/// make type 3.
		/// </summary>
		public byte[] AddDat(byte[] hbuf, byte[] abuf, int minpos, int maincount)
		{
			byte[] ret = null;
			if(hbuf != null)
			{
				ArFunc t_afh = new ArFunc();
				KeyDoc.ReadBufData t_rkhd = new KeyDoc.ReadBufData(hbuf,0);
				t_rkhd.SetAr(t_afh,minpos);
				// abuf is read with rd 1, so a type 2 abuf supplies its own base instead of
				// minpos.
				KeyDoc.ReadBufData t_rkad = new KeyDoc.ReadBufData(abuf,1);
				t_rkad.SetAr(t_afh,minpos);
				byte[] t_ab = t_afh.GetIntBytes();
				int t_lab = t_ab.Length/4;
				if(t_lab < (maincount/10))
				{
					ret = new byte[3 + t_rkhd.len + 4 + t_ab.Length];
					int trr = 0;
					ByteFunc.SetByte((byte)1,ret,trr);
					trr++;
					// Copies hbuf's 2-byte key length and its key after the new type byte.
					ByteFunc.SetByte(hbuf,1,ret,trr,(t_rkhd.len + 2));
					trr += (t_rkhd.len + 2);
					ByteFunc.SetInt(t_lab,ret,trr);
					trr += 4;
					ByteFunc.SetByte(t_ab,ret,trr,t_ab.Length);
				}
				else
				{
					byte[] t_bb = ByteFunc.GetIntByteByte(t_ab);
					ret = new byte[3 + t_rkhd.len + 4 + t_bb.Length];
					int trr = 0;
					ByteFunc.SetByte((byte)3,ret,trr);
					trr++;
					ByteFunc.SetByte(hbuf,1,ret,trr,(t_rkhd.len + 2));
					trr += (t_rkhd.len + 2);
					ByteFunc.SetInt(t_bb.Length,ret,trr);
					trr += 4;
					ByteFunc.SetByte(t_bb,ret,trr,t_bb.Length);
				}
			}
			else
			{
				// Without an existing record, BufInfo reads abuf; the result keeps abuf's first 2
				// + len bytes, then a 4-byte length and the positions re-encoded by GetIntByte
				// against minpos.
				BufInfo t_abi = new BufInfo(abuf,2);
				byte[] t_bb = ByteFunc.GetIntByte(t_abi.mb,minpos);
				ret = new byte[t_abi.len + 2 + 4 + t_bb.Length];
				int trr = 0;
				ByteFunc.SetByte(abuf,ret,trr,2 + t_abi.len);
				trr += (2 + t_abi.len);
				ByteFunc.SetInt(t_bb.Length,ret,trr);
				trr += 4;
				ByteFunc.SetByte(t_bb,ret,trr,t_bb.Length);
			}
			return ret;
		}

		/// <summary>
		/// Writes every record of m_addar back to back into adddata.dat, replacing any earlier
		/// file; each record's layout gives its own length, so no separators are written.
		/// </summary>
		public void SaveAddData()
		{
			string dn = m_dn+"\\key"+m_skey+"\\adddata.dat";
			if(File.Exists(dn))
			{
				File.Delete(dn);
			}
			FileStream fs = new FileStream(dn,FileMode.Create,FileAccess.ReadWrite);
			for(int ii=0;ii<m_addar.Count;ii++)
			{
				byte[] abuf = (byte[])m_addar.Get(ii);
				fs.Write(abuf,0,abuf.Length);
			}
			fs.Close();
		}

		/// <summary>
		/// Save job for one host: the block indexes in bnos are saved through the remote SubObject
		/// when remote is set, otherwise locally through DocBlock.SaveTmp. SaveKey copies the
		/// fields in from the KeyDoc before the thread starts.
		/// </summary>
		public class SaveSubHostInfo
		{
			public Thread tH;
			public int hid = -1;
			public ArrayList bnos = new ArrayList();
			public SubObject remote;
			public ArrayList t_bar;
			public string m_dn = "";
			public string m_co = "";
			public string m_table = "";
			public string m_skey = "";
			public int m_minpos;
			public int m_maincount;
			public SaveSubHostInfo()
			{
			}
			public void ThreadWork()
			{
				DocBlock t_db = null;
				// A remote save returns the block's part keys in maxbuf, which SaveKey later turns
				// into ctl.dat entries, and the local dat file for that block index is deleted.
				if(remote != null)
				{
					for(int ii=0;ii<bnos.Count;ii++)
					{
						t_db = (DocBlock)t_bar[(int)bnos[ii]];
						t_db.maxbuf = remote.SaveTmp(m_co,m_table,m_skey,t_db.no,t_db.buf,t_db.m_addar,m_minpos,m_maincount);
						string tfn = m_dn+"\\key"+m_skey+"\\dat-"+((int)bnos[ii]).ToString()+".dat";
						System.IO.File.Delete(tfn);
					}
				}
				else
				{
					for(int ii=0;ii<bnos.Count;ii++)
					{
						t_db = (DocBlock)t_bar[(int)bnos[ii]];
						t_db.SaveTmp(m_dn,m_skey,m_minpos,m_maincount);
					}
				}
			}
		}

		/// <summary>
		/// Returns the host of the group whose bnos holds block no, or -1 when no group holds it.
		/// </summary>
		public int GetSubHostId(ArrayList ar, int no)
		{
			for(int ii=0;ii<ar.Count;ii++)
			{
				KeyDoc.SaveSubHostInfo t_si = (KeyDoc.SaveSubHostInfo)ar[ii];
				if(t_si.bnos.IndexOf(no)>-1)
				{
					return t_si.hid;
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns the group for host hid from ret, adding a new empty one when there is none, so
		/// each host appears once.
		/// </summary>
		public SaveSubHostInfo GetSaveSubHostInfoById(ArrayList ret, int hid)
		{
			SaveSubHostInfo t_si = null;
			for(int ii=0;ii<ret.Count;ii++)
			{
				t_si = (SaveSubHostInfo)ret[ii];
				if(t_si.hid == hid)
				{
					return t_si;
				}
			}
			t_si = new SaveSubHostInfo();
			t_si.hid = hid;
			ret.Add(t_si);
			return t_si;
		}

		/// <summary>
		/// Groups block indexes 0 to m_bar.Count-1 by host, reading /top/subs/sub elements from
		/// ctl.xml by id; a block without a sub element goes to host 0. Without ctl.xml every block
		/// goes into a single host 0 group. The ids match block indexes because SaveKey writes them
		/// from WriteDbInfo's numbering, which ReadDats loads back in the same order.
		/// </summary>
		public ArrayList GetSaveSubHostInfoById()
		{
			ArrayList ret = new ArrayList();
			string tfn = m_dn+"\\key"+m_skey+"\\ctl.xml";
			int ii;
			if(File.Exists(tfn))
			{
				System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
				xml.XmlResolver = null;
				xml.Load(tfn);
				System.Xml.XmlNode wn_no = xml.SelectSingleNode("/top/subs");
				for(ii=0;ii<m_bar.Count;ii++)
				{
					System.Xml.XmlNode cwn = wn_no.SelectSingleNode("sub[id='"+ii.ToString()+"']/host");
					if(cwn != null)
					{
						int hid = Convert.ToInt32(cwn.InnerText);
						SaveSubHostInfo sshi = GetSaveSubHostInfoById(ret,hid);
						sshi.bnos.Add(ii);
					}
					else
					{
						SaveSubHostInfo sshi = GetSaveSubHostInfoById(ret,0);
						sshi.bnos.Add(ii);
					}
				}
			}
			else
			{
				KeyDoc.SaveSubHostInfo sshi = new KeyDoc.SaveSubHostInfo();
				sshi.hid = 0;
				for(ii=0;ii<m_bar.Count;ii++)
				{
					sshi.bnos.Add(ii);
				}
				ret.Add(sshi);
			}
			return ret;
		}

		public void Save(Hashtable ht)
		{
			SaveKey(ht);
		}

		/// <summary>
		/// Writes the records gathered in m_addar to disk and reloads the block list. With no
		/// blocks yet, the records are cut into files directly. Otherwise each record is handed to
		/// its block, the per-host threads save the blocks, and ctl.dat and ctl.xml are rebuilt
		/// from the part keys they return.
		/// </summary>
		public void SaveKey(Hashtable ht)
		{
			int ii,jj;
			int fcnt = 0;
			string fn;
			WriteDbInfo wdi;
			byte[] t_buf = null;
			if(m_bar.Count == 0)
			{
				// On the first save the key directory may not exist yet.
				fn = m_dn+"\\key"+m_skey;
				if(!Directory.Exists(fn))
				{
					Directory.CreateDirectory(fn);
				}
				fn = m_dn+"\\key"+m_skey+"\\ctl.dat";
				wdi = new WriteDbInfo(fn);
				t_buf = null;
				CalcUtil.DivCount dcount = new CalcUtil.DivCount(m_addar.Count,3000);
				fcnt = 0;
				for(ii=0;ii<m_addar.Count;)
				{
					fn = m_dn+"\\key"+m_skey+"\\dat-"+wdi.no.ToString()+".dat";
					FileStream dfs = new FileStream(fn,FileMode.Create,FileAccess.ReadWrite);
					for(jj=0;jj<dcount.inc;jj++)
					{
						if(ii+jj<m_addar.Count)
						{
							t_buf = (byte[])m_addar.Get(ii+jj);
							// Type 2 records pass through SetMinPos with m_minpos before being
							// written; readers of dat files expect a base int before the byte
							// count in type 2 records.
							if(t_buf[0] == 2)
							{
								t_buf = ByteFunc.SetMinPos(t_buf,m_minpos);
							}
							dfs.Write(t_buf,0,t_buf.Length);
						}
					}
					// The ctl.dat entry for this file takes the key of the last record written to
					// it.
					wdi.WriteDb(t_buf,1);
					dfs.Close();
					fcnt++;
					ii += dcount.inc;
				}
				wdi.Save();
			}
			else
			{
				// Walks the blocks forward while walking m_addar in order. A record goes to the
				// current block when the block's key is not less than the record's key; otherwise
				// the walk moves on, and records beyond the last block go to the last block. With
				// block keys D and H, records B, D, E and K go to blocks 0, 0, 1 and 1; since bno
				// never goes back, this needs m_addar in ascending order.
				int bno = 0;
				DocBlock t_db = (DocBlock)m_bar[bno];
				for(ii=0;ii<m_addar.Count;ii++)
				{
					byte[] dbuf = (byte[])m_addar.Get(ii);
					int len = ByteFunc.SubShort(dbuf,1);
					int ret = 0;
					while(ret == 0)
					{
						int cret = Compare(t_db.buf,dbuf,len);
						if(cret > -1)
						{
							t_db.m_addar.Add(dbuf);
							ret = 1;
						}
						else
						{
							if(bno<m_bar.Count)
							{
								t_db = (DocBlock)m_bar[bno];
								bno++;
							}
							else
							{
								t_db.m_addar.Add(dbuf);
								ret = 1;
							}
						}
					}
				}				
				// One thread per host saves that host's blocks, and all of them are joined before
				// ctl.dat is rewritten, because these threads fill the maxbuf key lists.
				ArrayList t_ar = GetSaveSubHostInfoById();
				for(ii=0;ii<t_ar.Count;ii++)
				{
					KeyDoc.SaveSubHostInfo t_sshi = (KeyDoc.SaveSubHostInfo)t_ar[ii];
					t_sshi.remote = (SubObject)ht[t_sshi.hid];
					t_sshi.m_dn = m_dn;
					t_sshi.m_co = m_co;
					t_sshi.m_table = m_table;
					t_sshi.m_skey = m_skey;
					t_sshi.t_bar = m_bar;
					t_sshi.m_minpos = m_minpos;
					t_sshi.m_maincount = m_maincount;
					t_sshi.tH = new Thread(new ThreadStart(t_sshi.ThreadWork));
					t_sshi.tH.Start();
				}
				for(ii=0;ii<t_ar.Count;ii++)
				{
					KeyDoc.SaveSubHostInfo t_sshi = (KeyDoc.SaveSubHostInfo)t_ar[ii];
					t_sshi.tH.Join();
				}

				// Rebuilds ctl.dat: each saved part of each block gets the next number n, a
				// dat-<n>.dat file, and an entry holding the part's key.
				fn = m_dn+"\\key"+m_skey+"\\ctl.dat";
				wdi = new WriteDbInfo(fn);
				WsString t_so = new WsString();
				t_so.Write("<top><subs>");
				for(ii=0;ii<m_bar.Count;ii++)
				{
					t_db = (DocBlock)m_bar[ii];
					int hid = GetSubHostId(t_ar,ii);
					SubObject t_so_sr = (SubObject)ht[hid];
					if(t_db.maxbuf != null)
					{
						for(jj=0;jj<t_db.maxbuf.Length;jj++)
						{
							// A part on a host with a SubObject in ht is fetched from that host,
							// written locally and recorded in ctl.xml with its host. A local part
							// is only renamed from tmp-<block>-<part>.dat and gets no sub element,
							// which later lookups read as host 0.
							if(t_so_sr != null)
							{
								t_so.Write("<sub><id>"+wdi.no.ToString()+"</id><host>"+hid.ToString()+"</host></sub>");
								byte[] t_dbuf = t_so_sr.GetTmpData(m_co,m_table,m_skey,ii,jj,wdi.no);
								string ffn = m_dn+"\\key"+m_skey+"\\dat-"+wdi.no.ToString()+".dat";
								FileStream dfs = new FileStream(ffn,FileMode.Create,FileAccess.ReadWrite);
								dfs.Write(t_dbuf,0,t_dbuf.Length);
								dfs.Close();
							}
							else
							{
								string tfn = m_dn+"\\key"+m_skey+"\\tmp-"+ii.ToString()+"-"+jj.ToString()+".dat";
								if(File.Exists(tfn))
								{
									string ffn = m_dn+"\\key"+m_skey+"\\dat-"+wdi.no.ToString()+".dat";
									System.IO.File.Move(tfn,ffn);
								}
								else
								{
									// A local part with no tmp file is skipped, so it gets no
									// number and no ctl.dat entry.
									continue;
								}									
							}
							wdi.WriteDb(t_db.maxbuf[jj],0);
						}
					}
				}
				// ctl.dat is closed before ctl.xml is written from the collected XML text.
				wdi.Save();
				t_so.Write("</subs></top>");
				string txdat = t_so.GetString();
				XmlDocument xdoc = new XmlDocument();
				xdoc.LoadXml(txdat);
				string cfn = m_dn+"\\key"+m_skey+"\\ctl.xml";
				xdoc.Save(cfn);
			}
			// m_bar is rebuilt from the new ctl.dat, so block indexes now follow the new
			// numbering.
			m_bar.Clear();
			ReadDats();
		}

		/// <summary>
		/// Same search as GetAddBlock, except that it returns -1 when datdat is greater than every
		/// block's key, since no block can hold it then.
		/// </summary>
		public int GetReadBlock(MemoryStream kmap, byte[] datdat)
		{
			DocBlock t_db = null;
			if(m_bar.Count == 0)
			{
				return -1;
			}
			int bgno = 0;
			int eno = m_bar.Count - 1;
			int ii = 0;
			int ef,bef;
			int dret = 0;
			while(dret == 0)
			{
				if((eno - bgno) < 20)
				{
					dret = 1;
				}
				else
				{
					ef = (bgno + eno) / 2;
					t_db = (DocBlock)m_bar[ef];
					bef = Compare(datdat,t_db.buf);
					if(bef == 0)
					{
						return ef;
					}
					else if(bef < 0)
					{
						eno = ef;
					}
					else
					{
						bgno = ef;
					}
				}
			}
			int ret = -1;
			for(ii=bgno;ii<eno+1;ii++)
			{
				t_db = (DocBlock)m_bar[ii];
				int cret = Compare(datdat,t_db.buf);
				if(cret < 1)
				{
					return ii;
				}
			}
			return ret;
		}

		/// <summary>
		/// The data of block db, read once and kept in m_lastbd until another block is asked for.
		/// The worker threads share it, so it is read and kept under this KeyDoc's lock.
		/// </summary>
		public BlockData GetLastBlockData(DocBlock db, Encoding enc)
		{
			lock(this)
			{
				// The cache is matched by block number, not by index in m_bar; asking for another
				// block replaces it, so jobs that alternate between blocks read each one again.
				if(db.no != m_lastbno)
				{
					m_lastbno = db.no;
					m_lastbd = db.ReadKeyBlockData(m_dn,m_skey,enc);
				}
				return m_lastbd;
			}
		}

		/// <summary>
		/// Returns the index of the first block whose key is not less than datdat, or -1 when there
		/// is none or m_bar is empty. With len &gt; -1, block keys longer than len are cut to their
		/// first len bytes, so a prefix finds the first block that can hold keys starting with it.
		/// An equal probe keeps halving to the left, which gives the first of several blocks
		/// sharing a prefix. Prefix AB with len 2 against keys AA9, ABC, ABZ, AC1 compares with AA,
		/// AB, AB, AC and returns 1.
		/// </summary>
		public int GetFBlock(byte[] datdat, int len)
		{
			DocBlock t_db;
			int bgno = 0;
			int eno = m_bar.Count - 1;
			int dret = 0;
			int ef,bef;
			while(dret == 0)
			{
				if((eno - bgno) < 20)
				{
					dret = 1;
				}
				else
				{
					ef = (bgno + eno) / 2;
					t_db = (DocBlock)m_bar[ef];
					if((len > -1)&&(t_db.buf.Length > len))
					{
						byte[] t_buf = ByteFunc.SubByte(t_db.buf,0,len);
						bef = Compare(datdat,t_buf);
					}
					else
					{
						bef = Compare(datdat,t_db.buf);
					}
					if(bef <= 0)
					{
						eno = ef;
					}
					else
					{
						bgno = ef;
					}
				}
			}
			for(int ii=bgno;ii<eno+1;ii++)
			{
				t_db = (DocBlock)m_bar[ii];
				if((len > -1)&&(t_db.buf.Length > len))
				{
					byte[] t_buf = ByteFunc.SubByte(t_db.buf,0,len);
					bef = Compare(datdat,t_buf);
				}
				else
				{
					bef = Compare(datdat,t_db.buf);
				}
				if(bef < 1)
				{
					return ii;
				}
			}
			return -1;
		}

		/// <summary>
		/// Parses one record: a type byte, a 2-byte key length and the key, then a type 0 single
		/// position, a type 1 count of 4-byte positions, or a type 2 or 3 byte count of packed
		/// positions. rd 1 means the file form, where a type 2 record carries its base int before
		/// the count, kept in ominpos. A null buffer leaves type at -1, which Add treats as a new
		/// key.
		/// </summary>
		public class ReadBufData
		{
			public int len = -1;
			public int type = -1;
			public byte[] rb = null;
			public int cnt = -1;
			public int rpos = -1;
			public int ominpos = -1;
			public ReadBufData()
			{
			}
			public ReadBufData(byte[] buf, int rd)
			{
				if(buf != null)
				{
					int ii=0;
					type = ByteFunc.SubByte(buf,ii);
					ii++;
					len = ByteFunc.SubShort(buf,ii);
					ii += 2;
					ii += len;
					if(type == 0)
					{
						rpos = ByteFunc.SubInt(buf,ii);
					}
					else if(type == 1)
					{
						cnt = ByteFunc.SubInt(buf,ii);
						ii += 4;
						rb = ByteFunc.SubByte(buf,ii,cnt*4);
					}
					else if(type == 2)
					{
						if(rd == 1)
						{
							ominpos = ByteFunc.SubInt(buf,ii);
							ii += 4;
						}
						cnt = ByteFunc.SubInt(buf,ii);
						ii += 4;
						rb = ByteFunc.SubByte(buf,ii,cnt);
					}
					else if(type == 3)
					{
						cnt = ByteFunc.SubInt(buf,ii);
						ii += 4;
						rb = ByteFunc.SubByte(buf,ii,cnt);
					}
				}
			}
			/// <summary>
			/// Builds a new record with mpos added, moving through the types as the list grows:
			/// none becomes 0, 0 becomes 1 with two positions, 1 becomes 2 once it already holds
			/// more than 100, and 2 and 3 stay packed. The key is copied from buf, except for a new
			/// record, which takes datdat. With a 2-byte key, type 0 takes 3 + 2 + 4 = 9 bytes, and
			/// the type 1 record after a second position takes 3 + 2 + 12 = 17.
			/// </summary>
			public byte[] Add(byte[] buf, byte[] datdat, int mpos, int minpos)
			{
				byte[] ret = null;
				int ii = 0;
				if(type == -1)
				{
					ret = new byte[3 + datdat.Length + 4];
					ByteFunc.SetByte((byte)0,ret,ii);
					ii++;
					ByteFunc.SetShort(datdat.Length,ret,ii);
					ii += 2;
					ByteFunc.SetByte(datdat,ret,ii,datdat.Length);
					ii += datdat.Length;
					ByteFunc.SetInt(mpos,ret,ii);
				}
				else if(type == 0)
				{
					// Type 0 becomes type 1 with count 2: the old position rpos, then mpos.
					ret = new byte[3 + len + 4 + 4 + 4];
					ByteFunc.SetByte((byte)1,ret,ii);
					ii++;
					ByteFunc.SetByte(buf,1,ret,ii,(2 + len));
					ii += (2 + len);
					ByteFunc.SetInt(2,ret,ii);
					ii += 4;
					ByteFunc.SetInt(rpos,ret,ii);
					ii += 4;
					ByteFunc.SetInt(mpos,ret,ii);
				}
				else if(type == 1)
				{
					if(cnt > 100)
					{
						byte[] wbb = ByteFunc.MakeIntByte(rb,mpos,minpos);
						ret = new byte[3 + len + 4 + wbb.Length];
						ByteFunc.SetByte((byte)2,ret,ii);
						ii++;
						ByteFunc.SetByte(buf,1,ret,ii,(2 + len));
						ii += (2 + len);
						ByteFunc.SetInt(wbb.Length,ret,ii);
						ii += 4;
						ByteFunc.SetByte(wbb,ret,ii,wbb.Length);
					}
					else
					{
						// mpos is appended at the end, so a type 1 list keeps the order in which
						// positions were added.
						ret = new byte[3 + len + 4 + (cnt + 1) * 4];
						ByteFunc.SetByte((byte)type,ret,ii);
						ii++;
						ByteFunc.SetByte(buf,1,ret,ii,(2 + len));
						ii += (2 + len);
						ByteFunc.SetInt(cnt+1,ret,ii);
						ii += 4;
						ByteFunc.SetByte(rb,ret,ii,rb.Length);
						ii += rb.Length;
						ByteFunc.SetInt(mpos,ret,ii);
					}

				}
				else if(type == 2)
				{
					byte[] wbb = ByteFunc.AddIntByte(rb,mpos,minpos);
					ret = new byte[3 + len + 4 + wbb.Length];
					// Types 2 and 3 keep buf's type byte, length and key unchanged; only the
					// packed list is rebuilt.
					ByteFunc.SetByte(buf,ret,ii,(3 + len));
					ii += (3 + len);
					ByteFunc.SetInt(wbb.Length,ret,ii);
					ii += 4;
					ByteFunc.SetByte(wbb,ret,ii,wbb.Length);
				}
				else if(type == 3)
				{
					byte[] wbb = ByteFunc.AddIntByte(rb,mpos);
					ret = new byte[3 + len + 4 + wbb.Length];
					ByteFunc.SetByte(buf,ret,ii,(3 + len));
					ii += (3 + len);
					ByteFunc.SetInt(wbb.Length,ret,ii);
					ii += 4;
					ByteFunc.SetByte(wbb,ret,ii,wbb.Length);
				}
				return ret;
			}
			/// <summary>
			/// Returns a new record without mpos, or null when no position is left. Types 1, 2
			/// and 3 keep their forms.
			/// </summary>
			public byte[] Delete(byte[] buf, byte[] datdat, int mpos, int minpos)
			{
				byte[] ret = null;
				int ii = 0;
				// Type 0: buf itself is returned when its only position differs from mpos, and
				// null when it equals it.
				if(type == 0)
				{
					if(rpos != mpos)
						ret = buf;
				}
				else if(type == 1)
				{
					// Type 1: every entry equal to mpos is dropped, and an empty list gives null.
					MemoryStream ms = new MemoryStream();
					for(int k = 0; k < cnt; k++)
					{
						if(ByteFunc.SubInt(rb,k * 4) != mpos)
							ms.Write(rb,k * 4,4);
					}
					byte[] wbb = ms.ToArray();
					if(wbb.Length > 0)
					{
						ret = new byte[3 + len + 4 + wbb.Length];
						ByteFunc.SetByte(buf,ret,ii,(3 + len));
						ii += (3 + len);
						ByteFunc.SetInt(wbb.Length / 4,ret,ii);
						ii += 4;
						ByteFunc.SetByte(wbb,ret,ii,wbb.Length);
					}
				}
				else if(type == 2)
				{
					// Types 2 and 3 return a rebuilt record whatever list GetIntArrayEx leaves;
					// type 2 is decoded and encoded with the caller's minpos, type 3 with base 0.
					byte[] wbb = ByteFunc.GetIntByte(ByteFunc.GetIntArrayEx(rb,minpos,mpos),minpos);
					ret = new byte[3 + len + 4 + wbb.Length];
					ByteFunc.SetByte(buf,ret,ii,(3 + len));
					ii += (3 + len);
					ByteFunc.SetInt(wbb.Length,ret,ii);
					ii += 4;
					ByteFunc.SetByte(wbb,ret,ii,wbb.Length);
				}
				else if(type == 3)
				{
					byte[] wbb = ByteFunc.GetIntByte(ByteFunc.GetIntArrayEx(rb,0,mpos));
					ret = new byte[3 + len + 4 + wbb.Length];
					ByteFunc.SetByte(buf,ret,ii,(3 + len));
					ii += (3 + len);
					ByteFunc.SetInt(wbb.Length,ret,ii);
					ii += 4;
					ByteFunc.SetByte(wbb,ret,ii,wbb.Length);
				}
				return ret;
			}
			/// <summary>
			/// Sets every position of the record in bmf; type 2 is decoded with ominpos when the
			/// record was read in file form, otherwise with minpos.
			/// </summary>
			public void SetBm(BmFunc bmf, int minpos)
			{
				if(type == 0)
				{
					bmf.Set(this.rpos);
				}
				else if(type == 1)
				{
					for(int ii=0;ii<rb.Length;ii+=4)
					{
						int no = ByteFunc.SubInt(rb,ii);
						bmf.Set(no);
					}
				}
				else if(type == 2)
				{
					if(ominpos > -1)
					{
						ByteFunc.SetIntByByte(bmf,rb,ominpos);
					}
					else
					{
						ByteFunc.SetIntByByte(bmf,rb,minpos);
					}
				}
				else if(type == 3)
				{
					ByteFunc.SetIntByByte(bmf,rb);
				}
			}
			/// <summary>
			/// Same walk as SetBm, appending the positions to af.m_ar in record order, which is how
			/// AddDat gathers the positions of two records.
			/// </summary>
			public void SetAr(ArFunc af, int minpos)
			{
				if(type == 0)
				{
					af.m_ar.Add(this.rpos);
				}
				else if(type == 1)
				{
					for(int ii=0;ii<rb.Length;ii+=4)
					{
						int no = ByteFunc.SubInt(rb,ii);
						af.m_ar.Add(no);
					}
				}
				else if(type == 2)
				{
					if(ominpos > -1)
					{
						ByteFunc.SetIntByByte(af.m_ar,rb,ominpos);
					}
					else
					{
						ByteFunc.SetIntByByte(af.m_ar,rb,minpos);
					}
				}
				else if(type == 3)
				{
					ByteFunc.SetIntByByte(af.m_ar,rb);
				}
			}
		}

		/// <summary>
		/// Reads records one at a time across tmp-&lt;bno&gt;.dat files, starting at bno and moving
		/// to the next file when one is used up. Each file is deleted as soon as it is loaded, so
		/// it can be read through only once.
		/// </summary>
		public class JReadBlock
		{
			public string m_dn = "";
			public string m_skey = "";
			public int m_len = -1;
			private byte[] m_buf = null;
			private int m_pos;
			public int bno = 0;
			public int m_chg = 0;
			public JReadBlock()
			{
			}

			/// <summary>
			/// Returns the whole file, or null when it does not exist, and deletes the file after
			/// reading it.
			/// </summary>
			public byte[] ReadBufData(string title, int bno)
			{
				byte[] ret = null;
				string fn = m_dn+"\\key"+m_skey+"\\"+title+"-"+bno.ToString()+".dat";
				if(File.Exists(fn))
				{
					FileStream rfs = new FileStream(fn,FileMode.Open,FileAccess.Read);
					ret = new byte[rfs.Length];
					rfs.Read(ret,0,(int)rfs.Length);
					rfs.Close();
					File.Delete(fn);
				}
				return ret;
			}

			/// <summary>
			/// Returns the next record, or null when the next tmp file is missing. m_chg is 1 only
			/// on a call that loaded a file other than number 0, and m_len holds the key length of
			/// the record returned.
			/// </summary>
			public byte[] Next()
			{
				m_chg = 0;
				if(m_buf == null)
				{
					m_buf = ReadBufData("tmp",this.bno);
					if(m_buf == null)
						return null;
					if(bno > 0)
					{
						m_chg = 1;
					}
					++bno;
					m_pos = 0;
				}
				byte[] ret = null;
				int sti = 0;
				int tlen = 0;
				if(m_pos < m_buf.Length)
				{
					sti = m_pos;
					int lno = ByteFunc.SubByte(m_buf,m_pos);
					m_pos++;
					m_len = ByteFunc.SubShort(m_buf,m_pos);
					m_pos += 2;
					m_pos += m_len;
					if(lno == 0)
					{
						m_pos += 4;
					}
					else if(lno == 1)
					{
						int lcnt = ByteFunc.SubInt(m_buf,m_pos);
						m_pos += 4;
						m_pos += lcnt * 4;
					}
					else if(lno == 2)
					{
						ByteFunc.SubInt(m_buf,m_pos);
						m_pos += 4;
						int lscnt = ByteFunc.SubInt(m_buf,m_pos);
						m_pos += 4;
						m_pos += lscnt;
					}
					else if(lno == 3)
					{
						int lscnt = ByteFunc.SubInt(m_buf,m_pos);
						m_pos += 4;
						m_pos += lscnt;
					}
					tlen = m_pos - sti;
					ret = ByteFunc.SubByte(m_buf,sti,tlen);
					// Dropping the buffer at its end makes the next call load the following file.
					if(m_pos >= m_buf.Length)
					{
						m_buf = null;
					}
				}
				return ret;
			}
		}


		/// <summary>
		/// Block range for a lookup: cno is the first block index, eno the end index (exclusive),
		/// and wpos the position of the first * or ? in the key, or -1.
		/// </summary>
		public class BlockDoc
		{
			public int cno = -1;
			public int eno = -1;
			public int wpos = -1;
			public BlockDoc()
			{
			}
		}

		/// <summary>
		/// Chooses the blocks a key pattern can touch, or returns null when no block can hold it.
		/// Without a wildcard it is the single block GetFBlock finds, and with a leading wildcard
		/// it is every block. Otherwise the text before the wildcard is a prefix: the range runs
		/// from the first block whose key prefix is not less than it to the first block whose key
		/// prefix is greater, that block included, since its earlier records can still start with
		/// the prefix. For AB* with keys AA9, ABC, ABZ, AC1 this gives cno 1 and eno 4.
		/// </summary>
		public BlockDoc GetBlockDoc(string dat)
		{
			DocBlock t_db;
			int cno = -1;
			int eno = -1;
			int si = -1;
			byte[] datdat = GetBytes(dat);
			int wpos = dat.IndexOfAny("*?".ToCharArray());
			if(wpos == -1)
			{
				cno = GetFBlock(datdat,-1);
				eno = cno + 1;
			}
			else if(wpos == 0)
			{
				cno = 0;
				eno = m_bar.Count;
			}
			else
			{
				string tdat = dat.Substring(0,wpos);
				byte[] tdatdat = GetBytes(tdat);
				cno = GetFBlock(tdatdat,tdatdat.Length);
				eno = m_bar.Count;
				for(int ii=cno+1;ii<m_bar.Count;ii++)
				{
					t_db = (DocBlock)m_bar[ii];
					byte[] t_buf = null;
					if(t_db.buf.Length > tdatdat.Length)
					{
						t_buf = ByteFunc.SubByte(t_db.buf,0,tdatdat.Length);
						si = Compare(tdatdat,t_buf);
					}
					else
					{
						si = Compare(tdatdat,t_db.buf);
					}
					if(si < 0)
					{
						eno = ii + 1;
						ii = m_bar.Count;
					}
				}
			}
			BlockDoc ret_bd = null;
			// A failed GetFBlock leaves cno at -1, so the result is null even though eno may be
			// set.
			if((cno > -1)&&(eno > -1))
			{
				ret_bd = new BlockDoc();
				ret_bd.cno = cno;
				ret_bd.eno = eno;
				ret_bd.wpos = wpos;
			}
			return ret_bd;
		}

		public class ParamGetKeyMap
		{
			public string dat = "";
			public int flg = -1;
			public int kcnt = -1;
			public ParamGetKeyMap()
			{
			}
		}

		/// <summary>
		/// Inputs for GetTreeDatasByDatas: each query's strings, their key bytes, and in bhno a
		/// {host id, block index} pair per query.
		/// </summary>
		public class ParamGetTreeDatasByDatas
		{
			public string[][] dat = null;
			public byte[][] datdat = null;
			public string[] dat1 = null;
			public int[][] bhno = null;
			public int cid = -1;
			public ParamGetTreeDatasByDatas()
			{
			}
		}

		/// <summary>
		/// Worker that takes block indexes from the shared km_no to km_eno range under a lock on
		/// t_kd until none are left. For each block it reads the positions for the pattern into a
		/// new bitmap and merges that bitmap into t_kd.km_map.
		/// </summary>
		public class KeyMPosThread
		{
			public Thread tH = null;
			public KeyDoc t_kd = null;
			public DocBlock t_db = null;
			public int t_kcnt;
			public int t_flg;
			public string t_dat;
			public System.Text.Encoding t_enc = null;
			private ByteFunc t_bf = new ByteFunc();
			private Regcmp t_reg = null;
			public KeyMPosThread(ByteFunc bf, int flg, string dat, System.Text.Encoding enc, Regcmp reg)
			{
				t_bf = bf;
				t_flg = flg;
				t_dat = dat;
				t_enc = enc;
				t_reg = reg;
			}
			public void ThreadWork()
			{
				int end = 0;
				while(end == 0)
				{
					t_db = null;
					lock(t_kd)
					{
						if(t_kd.km_no < t_kd.km_eno)
						{
							t_db = (DocBlock)t_kd.m_bar[t_kd.km_no];
							t_kd.km_no++;
						}
						else
						{
							end = 1;
						}
					}
					if(t_db != null)
					{
						// Only the capacity is set: the stream starts empty and ReadKeyMPos fills
						// it; t_kcnt/8+1 bytes, 13 for t_kcnt 100, is room for t_kcnt bits.
						MemoryStream t_mp = new MemoryStream(t_kcnt / 8 + 1);
						BlockData t_lbd = t_kd.GetLastBlockData(t_db,t_enc);
						if(t_lbd != null)
						{
							t_lbd.ReadKeyMPos(t_bf,t_mp,t_flg,t_dat,t_enc,t_reg);
						}
						// The first finished bitmap becomes km_map, and later ones are merged into
						// it with bm_or.
						lock(t_kd)
						{
							if(t_kd.km_map == null)
							{
						        t_kd.km_map = t_mp;
							}
							else
							{
								t_bf.bm_or(t_kd.km_map,t_mp,0);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Job for one host, running the operation named by func over the block indexes in bnos.
		/// Only GetKeyMap has a remote path; for the other operations a job with remote set returns
		/// at once. Results go into t_kd.km_map under a lock on t_kd, or into this job's own t_ht,
		/// which only this thread fills before the caller joins it.
		/// </summary>
		public class ExeSubHostInfo
		{
			public ParamGetKeyMap p_gkey = null;
			public ParamGetTreeDatasByDatas p_gtdbd = null;
			public Thread tH;
			public int hid = -1;
			public ArrayList bnos = new ArrayList();
			public SubObject remote = null;
			public GXdb t_gdb = null;
			public KeyDoc t_kd = null;
			public DocBlock t_db = null;
			public int t_flg;
			public string t_dat;
			public byte[] t_datdat = null;
			public System.Text.Encoding t_enc = null;
			public Regcmp t_reg = null;
			public string[] t_dats = null;
			public string func = "GetKeyMap";
			public string m_co = "";
			public string m_table = "";
			public string m_skey = "";
			public int m_hno = -1;
			public int t_kcnt = -1;
			public ByteFunc t_bf = new ByteFunc();
			public int m_mpos = -1;
			public ArrayList m_codes = new ArrayList();
			public HTable t_ht = new HTable();
			public int t_withmpos;
			public int t_len = -1;
			public ExeSubHostInfo()
			{
			}
			public void ThreadWork()
			{
				if(func == "GetKeyMap")
				{
					if(remote != null)
					{
						// The remote host gets all block indexes in one call and returns its
						// bitmap as bytes.
						int[] ia = new int[bnos.Count];
						for(int ii=0;ii<bnos.Count;ii++)
						{
							ia[ii] = (int)bnos[ii];
						}
						byte[] bm = remote.GetSubKeyMap(m_co,m_table,m_skey,ia,this.t_kcnt,t_dat,t_flg);
						lock(t_kd)
						{
							MemoryStream t_kl = new MemoryStream();
							t_kl.Write(bm,0,bm.Length);
							if(t_kd.km_map == null)
							{
								t_kd.km_map = t_kl;
							}
							else
							{
								t_bf.bm_or(t_kd.km_map,t_kl,0);
							}
						}
					}
					else
					{
						for(int ii=0;ii<bnos.Count;ii++)
						{
							int ino = (int)bnos[ii];
							lock(t_kd)
							{
								t_db = (DocBlock)t_kd.m_bar[ino];
							}
							// Each block gets a zeroed bitmap of t_kcnt/8+1 bytes, rewound so that
							// ReadKeyMPos writes from the start.
							MemoryStream t_kl = new MemoryStream();
							byte[] t_bm = new byte[this.t_kcnt / 8 + 1];
							t_kl.Write(t_bm,0,t_bm.Length);
							t_kl.Seek(0,SeekOrigin.Begin);
							// GetLastBlockData reads the block while holding the same lock on
							// t_kd, so block reads from all jobs run one at a time; only the
							// matching runs in parallel.
							BlockData t_lbd = t_kd.GetLastBlockData(t_db,t_enc);
							if(t_lbd != null)
							{
								t_lbd.ReadKeyMPos(t_bf,t_kl,t_flg,t_dat,t_enc,t_reg);
							}
							lock(t_kd)
							{
								if(t_kd.km_map == null)
								{
									t_kd.km_map = t_kl;
								}
								else
								{
									t_bf.bm_or(t_kd.km_map,t_kl,0);
								}
							}
						}
					}
				}
				else if(func == "GetKeyList")
				{
					if(remote != null)
					{
						return;
					}
					for(int ii=0;ii<bnos.Count;ii++)
					{
						int ino = (int)bnos[ii];
						lock(t_kd)
						{
							t_db = (DocBlock)t_kd.m_bar[ino];
						}
						BlockData t_lbd = t_kd.GetLastBlockData(t_db,t_enc);
						if(t_lbd != null)
						{
							t_lbd.ReadKeyList(t_bf,t_ht,t_flg,t_dat,this.t_withmpos,this.t_kcnt,t_enc,t_reg);
						}
					}
				}
				else if(func == "GetMapByOwnData")
				{
					if(remote != null)
					{
						return;
					}
					for(int ii=0;ii<bnos.Count;ii++)
					{
						int ino = (int)bnos[ii];
						lock(t_kd)
						{
							t_db = (DocBlock)t_kd.m_bar[ino];
						}
						BlockData t_lbd = t_kd.GetLastBlockData(t_db,t_enc);
						if(t_lbd != null)
						{
							t_lbd.ReadMapByOwnData(t_bf,t_ht,t_flg,t_dats,this.t_len,this.t_kcnt,t_enc,t_reg);
						}
					}
				}
				else if(func == "GetTreeDatasByDatas")
				{
					if(remote != null)
					{
						return;
					}
					int ino = -1;
					// Each job walks every query and handles only those whose block sits on its
					// host m_hno; ino is passed by reference from one query to the next.
					for(int ii=0;ii<this.p_gtdbd.bhno.Length;ii++)
					{
						if(this.p_gtdbd.bhno[ii][0] == this.m_hno)
						{
							t_db = (DocBlock)t_kd.m_bar[this.p_gtdbd.bhno[ii][1]];
							BlockData t_lbd = t_kd.GetLastBlockData(t_db,t_enc);
							if(t_lbd != null)
							{
								t_lbd.ReadKeyData(t_gdb,t_bf,t_flg,this.p_gtdbd.dat[ii],t_enc,t_reg,ref ino,p_gtdbd.cid);
							}
						}
					}
				}
				else if(func == "DeleteKey")
				{
					if(remote != null)
					{
						return;
					}
					for(int ii=0;ii<bnos.Count;ii++)
					{
						int ino = (int)bnos[ii];
						lock(t_kd)
						{
							t_db = (DocBlock)t_kd.m_bar[ino];
						}
						MemoryStream t_kl = new MemoryStream();
						byte[] t_bm = new byte[this.t_kcnt / 8 + 1];
						t_kl.Write(t_bm,0,t_bm.Length);
						t_kl.Seek(0,SeekOrigin.Begin);
						// The block has changed on disk, so the cached block data is dropped and
						// later reads load it again.
						t_db.DeleteKeyBlockData(t_kd.m_dn,t_kd.m_skey,t_datdat,m_mpos,t_enc);
						lock(t_kd)
						{
							t_kd.m_lastbno = -1;
							t_kd.m_lastbd = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns a host id for each of cnt block indexes: 0 unless ctl.xml in dn has a sub
		/// element with that id.
		/// </summary>
		public static int[] GetSubHostIds(string dn, int cnt)
		{
			int[] ret = new int[cnt];
			int ii=0;
			for(;ii<ret.Length;ii++)
			{
				ret[ii] = 0;
			}
			string tfn = dn+"\\ctl.xml";
			if(File.Exists(tfn))
			{
				System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
				xml.XmlResolver = null;
				xml.Load(tfn);
				System.Xml.XmlNode wn_no = xml.SelectSingleNode("/top/subs");
				for(ii=0;ii<wn_no.ChildNodes.Count;ii++)
				{
					System.Xml.XmlNode cwn = wn_no.ChildNodes[ii].SelectSingleNode("id");
					int bidx = Convert.ToInt32(cwn.InnerText);
					cwn = wn_no.ChildNodes[ii].SelectSingleNode("host");
					int hid = Convert.ToInt32(cwn.InnerText);
					ret[bidx] = hid;
				}
			}
			return ret;
		}

		/// <summary>
		/// Finds the job for host hid in ret or adds a new one with the shared search settings; an
		/// existing job keeps the settings it was created with.
		/// </summary>
		public KeyDoc.ExeSubHostInfo GetExeSubHostInfoById(ArrayList ret, int hid, ByteFunc bf, int flg, string dat, System.Text.Encoding enc, Regcmp reg)
		{
			KeyDoc.ExeSubHostInfo t_ex = null;
			for(int ii=0;ii<ret.Count;ii++)
			{
				t_ex = (KeyDoc.ExeSubHostInfo)ret[ii];
				if(t_ex.hid == hid)
				{
					return t_ex;
				}
			}
			t_ex = new ExeSubHostInfo();
			t_ex.hid = hid;
			t_ex.t_bf = bf;
			t_ex.t_flg = flg;
			t_ex.t_dat = dat;
			t_ex.t_enc = enc;
			t_ex.t_reg = reg;
			ret.Add(t_ex);
			return t_ex;
		}

		/// <summary>
		/// Groups block indexes sno to eno-1 into one job per host, the way GetSaveSubHostInfoById
		/// groups blocks for saves. Blocks without a sub element in ctl.xml go to host 0, as do all
		/// blocks when the file is missing.
		/// </summary>
		public ArrayList GetExeSubHostInfo(int sno, int eno, ByteFunc bf, int flg, string dat, System.Text.Encoding enc, Regcmp reg)
		{
			ArrayList ret = new ArrayList();
			string tfn = m_dn+"\\key"+m_skey+"\\ctl.xml";
			int ii;
			if(File.Exists(tfn))
			{
				System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
				xml.XmlResolver = null;
				xml.Load(tfn);
				System.Xml.XmlNode wn_no = xml.SelectSingleNode("/top/subs");
				for(ii=sno;ii<eno;ii++)
				{
					System.Xml.XmlNode cwn = wn_no.SelectSingleNode("sub[id='"+ii.ToString()+"']/host");
					if(cwn != null)
					{
						int hid = Convert.ToInt32(cwn.InnerText);
						ExeSubHostInfo esshi = GetExeSubHostInfoById(ret,hid,bf,flg,dat,enc,reg);
						esshi.bnos.Add(ii);
					}
					else
					{
						ExeSubHostInfo esshi = GetExeSubHostInfoById(ret,0,bf,flg,dat,enc,reg);
						esshi.bnos.Add(ii);
					}
				}
			}
			else
			{
				ExeSubHostInfo esshi = GetExeSubHostInfoById(ret,0,bf,flg,dat,enc,reg);
				esshi.hid = 0;
				for(ii=sno;ii<eno;ii++)
				{
					esshi.bnos.Add(ii);
				}
			}
			return ret;
		}

		/// <summary>
		/// Joins the keys every job collected, job by job, into rows of two strings with the key
		/// first; the second string stays null. Returns null when no job found a key.
		/// </summary>
		public string[][] MakeKeyListData(ArrayList shar)
		{
			string[][] ret = null;
			int spoint = 0;
			int ii,jj;
			for(ii=0;ii<shar.Count;ii++)
			{
				KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)shar[ii];
				spoint += t_esi.t_ht.hsidx.Count;
			}
			if(spoint > 0)
			{
				ret = new string[spoint][];
				int pss = 0;
				for(ii=0;ii<shar.Count;ii++)
				{
					KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)shar[ii];
					for(jj=0;jj<t_esi.t_ht.hsidx.Count;jj++)
					{
						HTable.HTableObj t_hto = (HTable.HTableObj)t_esi.t_ht.hsidx[jj];
						ret[pss] = new string[2];
						ret[pss][0] = t_hto.key;
						pss++;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Lists the keys matching dat in the blocks GetBlockDoc picks, with one GetKeyList job per
		/// host. The flag tells the block reader how to match: 0 for * (every key), 1 for an exact
		/// key, 2 for a wildcard pattern through a Regcmp. A pattern such as *AB starts with a
		/// wildcard but is not *, so it scans every block with flag 2. Remote hosts contribute
		/// nothing here.
		/// </summary>
		public string[][] GetKeyList(string dat, int withmpos, int getcount, Hashtable ht)
		{
			string[][] ret = null;
			BlockDoc t_bd = GetBlockDoc(dat);
			if(t_bd != null)
			{
				GetSubHostIds(m_dn+"\\key"+m_skey,m_bar.Count);
				ByteFunc bf = new ByteFunc();
				if(dat == "*")
				{
					ArrayList t_eshar = GetExeSubHostInfo(t_bd.cno,t_bd.eno,bf,0,null,null,null);
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.func = "GetKeyList";
						t_esi.remote = (SubObject)ht[t_esi.hid];
						t_esi.t_kd = this;
						t_esi.t_enc = m_enc;
						t_esi.m_co = m_co;
						t_esi.m_table = m_table;
						t_esi.m_skey = m_skey;
						t_esi.t_withmpos = withmpos;
						t_esi.t_kcnt = getcount;
						t_esi.tH = new Thread(new ThreadStart(t_esi.ThreadWork));
						t_esi.tH.Start();
					}
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.tH.Join();
					}
					ret = MakeKeyListData(t_eshar);
				}
				else if(t_bd.wpos == -1)
				{
					ArrayList t_eshar = GetExeSubHostInfo(t_bd.cno,t_bd.eno,bf,1,dat,m_enc,null);
					km_map = null;
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.func = "GetKeyList";
						t_esi.remote = (SubObject)ht[t_esi.hid];
						t_esi.t_kd = this;
						t_esi.m_co = m_co;
						t_esi.m_table = m_table;
						t_esi.m_skey = m_skey;
						t_esi.t_withmpos = withmpos;
						t_esi.t_kcnt = getcount;
						t_esi.tH = new Thread(new ThreadStart(t_esi.ThreadWork));
						t_esi.tH.Start();
					}
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.tH.Join();
					}
					ret = MakeKeyListData(t_eshar);
				}
				else
				{
					Regcmp t_reg = new Regcmp();
					ArrayList t_eshar = GetExeSubHostInfo(t_bd.cno,t_bd.eno,bf,2,dat,m_enc,t_reg);
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.func = "GetKeyList";
						t_esi.remote = (SubObject)ht[t_esi.hid];
						t_esi.t_kd = this;
						t_esi.m_co = m_co;
						t_esi.m_table = m_table;
						t_esi.m_skey = m_skey;
						t_esi.t_withmpos = withmpos;
						t_esi.t_kcnt = getcount;
						t_esi.tH = new Thread(new ThreadStart(t_esi.ThreadWork));
						t_esi.tH.Start();
					}
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.tH.Join();
					}
					ret = MakeKeyListData(t_eshar);
				}
			}
			return ret;
		}

		/// <summary>
		/// Flattens every job's table into pairs, the key's bytes from GetBytes and then its map,
		/// so n keys give 2n arrays. With jobs but no keys the array is empty, and with no jobs it
		/// is null.
		/// </summary>
		public byte[][] MakeMapByOwnData(ArrayList shar)
		{
			byte[][] ret = null;
			if(shar.Count > 0)
			{
				int spoint = 0;
				int ii,jj;
				for(ii=0;ii<shar.Count;ii++)
				{
					KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)shar[ii];
					spoint += t_esi.t_ht.hsidx.Count;
				}
				ret = new byte[spoint*2][];
				spoint = 0;
				for(ii=0;ii<shar.Count;ii++)
				{
					KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)shar[ii];
					for(jj=0;jj<t_esi.t_ht.hsidx.Count;jj++)
					{
						HTable.HTableByte t_hto = (HTable.HTableByte)t_esi.t_ht.hsidx[jj];
						ret[spoint++] = GetBytes(t_hto.key);
						ret[spoint++] = t_hto.map;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Runs GetMapByOwnData jobs over all blocks with flag 0, passing dats, len and kcnt to
		/// each block reader, and returns the key and map pairs.
		/// </summary>
		public byte[][] GetMapByOwnData(string[] dats, int len, int kcnt, Hashtable ht)
		{
			byte[][] ret = null;
			BlockDoc t_bd = GetBlockDoc("*");
			if(t_bd != null)
			{
				GetSubHostIds(m_dn+"\\key"+m_skey,m_bar.Count);
				ByteFunc bf = new ByteFunc();
				ArrayList t_eshar = GetExeSubHostInfo(t_bd.cno,t_bd.eno,bf,0,null,m_enc,null);
				for(int ii=0;ii<t_eshar.Count;ii++)
				{
					KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
					t_esi.func = "GetMapByOwnData";
					t_esi.remote = (SubObject)ht[t_esi.hid];
					t_esi.t_kd = this;
					t_esi.m_co = m_co;
					t_esi.m_table = m_table;
					t_esi.m_skey = m_skey;
					t_esi.t_dats = dats;
					t_esi.t_len = len;
					t_esi.t_kcnt = kcnt;
					t_esi.tH = new Thread(new ThreadStart(t_esi.ThreadWork));
					t_esi.tH.Start();
				}
				for(int ii=0;ii<t_eshar.Count;ii++)
				{
					KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
					t_esi.tH.Join();
				}
				ret = MakeMapByOwnData(t_eshar);
			}
			return ret;
		}

		/// <summary>
		/// Builds the bitmap of positions whose key matches dat and merges it into kmap; the return
		/// value is always null, and kmap is left untouched when GetBlockDoc finds no block. The
		/// same three flags as in GetKeyList choose every key, an exact key or a wildcard pattern.
		/// km_map is reset before the jobs start, so they build it afresh, and it is closed once
		/// merged into kmap.
		/// </summary>
		public byte[] GetKeyMap(MemoryStream kmap, int kcnt, string dat, Hashtable ht)
		{
			BlockDoc t_bd = GetBlockDoc(dat);
			if(t_bd != null)
			{
				GetSubHostIds(m_dn+"\\key"+m_skey,m_bar.Count);
				ByteFunc bf = new ByteFunc();
				if(dat == "*")
				{
					ArrayList t_eshar = GetExeSubHostInfo(t_bd.cno,t_bd.eno,bf,0,null,null,null);
					km_map = null;
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.remote = (SubObject)ht[t_esi.hid];
						t_esi.t_kd = this;
						t_esi.t_kcnt = kcnt;
						t_esi.m_co = m_co;
						t_esi.m_table = m_table;
						t_esi.m_skey = m_skey;
						t_esi.tH = new Thread(new ThreadStart(t_esi.ThreadWork));
						t_esi.tH.Start();
					}
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.tH.Join();
					}
					bf.bm_or(kmap,this.km_map,0);
					km_map.Close();
				}
				else if(t_bd.wpos == -1)
				{
					ArrayList t_eshar = GetExeSubHostInfo(t_bd.cno,t_bd.eno,bf,1,dat,m_enc,null);
					km_map = null;
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.remote = (SubObject)ht[t_esi.hid];
						t_esi.t_kd = this;
						t_esi.t_kcnt = kcnt;
						t_esi.m_co = m_co;
						t_esi.m_table = m_table;
						t_esi.m_skey = m_skey;
						t_esi.tH = new Thread(new ThreadStart(t_esi.ThreadWork));
						t_esi.tH.Start();
					}
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.tH.Join();
					}
					bf.bm_or(kmap,this.km_map,0);
					km_map.Close();
				}
				else
				{
					Regcmp t_reg = new Regcmp();
					ArrayList t_eshar = GetExeSubHostInfo(t_bd.cno,t_bd.eno,bf,2,dat,m_enc,t_reg);
					km_map = null;
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.remote = (SubObject)ht[t_esi.hid];
						t_esi.t_kd = this;
						t_esi.t_kcnt = kcnt;
						t_esi.m_co = m_co;
						t_esi.m_table = m_table;
						t_esi.m_skey = m_skey;
						t_esi.tH = new Thread(new ThreadStart(t_esi.ThreadWork));
						t_esi.tH.Start();
					}
					for(int ii=0;ii<t_eshar.Count;ii++)
					{
						KeyDoc.ExeSubHostInfo t_esi = (KeyDoc.ExeSubHostInfo)t_eshar[ii];
						t_esi.tH.Join();
					}
					bf.bm_or(kmap,this.km_map,0);
					km_map.Close();
				}
			}
			return null;
		}

		/// <summary>
		/// Looks up each query dat[i][0]: its block comes from GetBlockDoc and its host from
		/// ctl.xml (0 by default), stored as da[i] = {host, block}. One job per distinct host then
		/// runs ReadKeyData for the queries on that host, writing into gdb. The call returns once
		/// every job has been joined.
		/// </summary>
		public void GetTreeDatasByDatas(string[][] dat, Hashtable ht, GXdb gdb, int cid)
		{
			int[][] da = new int[dat.Length][];
			int ii,jj;
			string tfn = m_dn+"\\key"+m_skey+"\\ctl.xml";
			System.Xml.XmlDocument xml = null;
			System.Xml.XmlNode wn_no = null;
			if(File.Exists(tfn))
			{
				xml = new System.Xml.XmlDocument();
				xml.XmlResolver = null;
				xml.Load(tfn);
				wn_no = xml.SelectSingleNode("/top/subs");
			}

			ArrayList t_cmddh = new ArrayList();
			for(ii=0;ii<dat.Length;ii++)
			{
				da[ii] = new int[2];
				BlockDoc t_bd = GetBlockDoc(dat[ii][0]);
				if(t_bd != null)
				{
					if(wn_no != null)
					{
						System.Xml.XmlNode cwn = wn_no.SelectSingleNode("sub[id='"+t_bd.cno.ToString()+"']/host");
						if(cwn != null)
						{
							da[ii][0] = Convert.ToInt32(cwn.InnerText);
						}
						else
						{
							da[ii][0] = 0;
						}
					}
					else
					{
						da[ii][0] = 0;
					}
					da[ii][1] = t_bd.cno;
					// t_cmddh lists each host once, in the order first seen.
					if(t_cmddh.IndexOf(da[ii][0]) == -1)
					{
						t_cmddh.Add(da[ii][0]);
					}
				}
			}

			ArrayList mtar = new ArrayList();
			for(ii=0;ii<t_cmddh.Count;ii++)
			{
				int sst = (int)t_cmddh[ii];
				KeyDoc.ExeSubHostInfo t_cmds = new ExeSubHostInfo();
				t_cmds.func = "GetTreeDatasByDatas";
				t_cmds.p_gtdbd = new ParamGetTreeDatasByDatas();
				t_cmds.p_gtdbd.dat = dat;
				t_cmds.p_gtdbd.datdat = new byte[dat.Length][];
				for(jj=0;jj<dat.Length;jj++)
				{
					t_cmds.p_gtdbd.datdat[jj] = GetBytes(dat[jj][0]);
				}
				t_cmds.p_gtdbd.bhno = da;
				t_cmds.p_gtdbd.cid = cid;
				t_cmds.remote = (SubObject)ht[sst];
				t_cmds.t_kd = this;
				t_cmds.t_gdb = gdb;
				t_cmds.t_flg = 1;
				t_cmds.t_enc = m_enc;
				t_cmds.m_co = m_co;
				t_cmds.m_table = m_table;
				t_cmds.m_skey = m_skey;
				t_cmds.m_hno = sst;
				t_cmds.tH = new Thread(new ThreadStart(t_cmds.ThreadWork));
				t_cmds.tH.Start();
				mtar.Add(t_cmds);
			}
			for(ii=0;ii<mtar.Count;ii++)
			{
				KeyDoc.ExeSubHostInfo t_cmds = (KeyDoc.ExeSubHostInfo)mtar[ii];
				t_cmds.tH.Join();
			}
		}

		/// <summary>
		/// Writes a text dump of every block's dat file: a no= line per block, then one line per
		/// record with the key and its positions. Type 0 prints its single position and type 1 its
		/// ints. Type 2 prints its packed list decoded with the base int stored in the record, and
		/// type 3 its packed list decoded without a base.
		/// </summary>
		public void OutListToFile(string ofile)
		{
			if(File.Exists(ofile))
			{
				File.Delete(ofile);
			}
			StreamWriter sw = new StreamWriter(ofile,false,m_enc);
			int ii;
			for(ii=0;ii<m_bar.Count;ii++)
			{
				DocBlock t_db = (DocBlock)m_bar[ii];
				string fn = m_dn+"\\key"+m_skey+"\\dat-"+t_db.no.ToString()+".dat";
				FileStream rfs = new FileStream(fn,FileMode.Open,FileAccess.Read);
				byte[] t_buf = new byte[rfs.Length];
				rfs.Read(t_buf,0,t_buf.Length);
				rfs.Close();
				sw.Write("no="+t_db.no.ToString()+"\r\n");
			    int si = t_buf.Length;
			    int sii = 0;
				int ei,lno,sno,cnt,tii;
				for(;sii < si;)
				{
					lno = ByteFunc.SubByte(t_buf,sii);
					sii++;
					sno = ByteFunc.SubShort(t_buf,sii);
					sii += 2;
					string key = ByteFunc.SubString(t_buf,sii,sno,m_enc);
					sii += sno;
					sw.Write(key+" : ");
					if(lno == 0)
					{
						cnt = ByteFunc.SubInt(t_buf,sii);
						sii += 4;
						sw.Write(cnt.ToString());
					}
					else if(lno == 1)
					{
						cnt = ByteFunc.SubInt(t_buf,sii);
						sii += 4;
						for(ei=0;ei<cnt;ei++)
						{
							tii = ByteFunc.SubInt(t_buf,sii);
							sii += 4;
							sw.Write(tii.ToString()+" ");
						}
					}
					else if(lno == 2)
					{
						int m = ByteFunc.SubInt(t_buf,sii);
						sii += 4;
						cnt = ByteFunc.SubInt(t_buf,sii);
						sii += 4;
						byte[] b = ByteFunc.SubByte(t_buf,sii,cnt);
						sii += cnt;
						ArrayList t_ar = ByteFunc.GetIntArray(b,m);
						for(ei=0;ei<t_ar.Count;ei++)
						{
							int bp = (int)t_ar[ei];
							sw.Write(bp.ToString()+" ");
						}
					}
					else if(lno == 3)
					{
						int wci = ByteFunc.SubInt(t_buf,sii);
						sii += 4;
						byte[] wcb = ByteFunc.SubByte(t_buf,sii,wci);
						sii += wci;
						ArrayList t_ar = ByteFunc.GetIntArray(wcb);
						for(ei=0;ei<t_ar.Count;ei++)
						{
							int bp = (int)t_ar[ei];
							sw.Write(bp.ToString()+" ");
						}
					}
					sw.Write("\r\n");
				}
			}
			sw.Close();
		}
	}
}
