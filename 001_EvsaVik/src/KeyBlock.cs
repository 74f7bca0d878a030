/*
 * Reads, queries, grows, splits and re-serialises one block of an on-disk key index, keeping its
 * records in the MTable m_dmt. Each stored record is a 2-byte key length, the key in the given
 * encoding, a 4-byte entry count and the entries. An entry is a plain 4-byte record number, or for
 * keytype 1 a record number followed by a length-prefixed int array. Some readers load the records
 * into m_dmt first (ReadKeyBlock) and then query them (SetMPos, SetKeyArray). Others scan the raw
 * bytes at m_pos and m_len directly (ReadKeyMPos, SetKeyHash). Writers add records (AddKeyRec),
 * split a block that has grown too large (DivBlock) and turn the block back into bytes
 * (MakeBlockData).
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
namespace EvsaVik
{
	/// <summary>
	/// Pairs a key string with a list of int record numbers.
	/// </summary>
	public class KeyRec	{
		public string m_key="";
		public ArrayList m_par=new ArrayList();
		public KeyRec(){
		}
		/// <summary>
		/// Linear search that removes only the first element equal to mpos and leaves any later
		/// duplicates; it does nothing when none matches, and every element must be a boxed int or
		/// the cast throws.
		/// </summary>
		public void DeleteMPos(int mpos)
		{
			for (int i=0;i<m_par.Count;i++)
			{
				int imno	= (int)m_par[i];
				if (imno==mpos)
				{
					m_par.RemoveAt(i);
					return;
				}
			}
		}

	}
	public class KeyBlock
	{
		/// <summary>
		/// Boundary key bytes for the block: KeyFile compares encoded search keys against m_buf to
		/// choose a block, and AddKeyRec and DivBlock refresh it.
		/// </summary>
		public byte[] m_buf=null;
		/// <summary>
		/// Number of records the block holds; when m_dmt.m_ar.Count is below it, callers load the
		/// block with ReadKeyBlock before using the records.
		/// </summary>
		public int m_cnt=0;
		public int m_upd=0;
		/// <summary>
		/// Byte offset of the block in its data file, or -1 while the block has never been written;
		/// MakeBlockData and KeyFile.Save branch on -1.
		/// </summary>
		public int m_pos=-1;
		/// <summary>
		/// Bytes of serialised data at m_pos; -1 marks a block not yet written, which
		/// KeyFile.AddSameMPosBlock uses to group new blocks.
		/// </summary>
		public int m_len=-1;
		/// <summary>
		/// Bytes reserved at m_pos, which can exceed m_len; Save rewrites the block in place while
		/// its new data still fits.
		/// </summary>
		public int m_blen=-1;
		/// <summary>
		/// Number N of the data-N.dat file that holds the block, or -1 for a block created in
		/// memory.
		/// </summary>
		public int m_bno=-1;
        public MTable m_dmt = new MTable();
		public KeyBlock()
		{
		}
        /// <summary>
        /// Reads the whole of data-{bno}.dat and walks its records; fs is overwritten by a local
        /// stream, so the caller's stream is neither used nor closed. notreadmpos 0 parses each
        /// entry list, 1 skips the entries and passes an empty list, and 2 stores only the key
        /// strings in m_dmt.m_ar. In modes 0 and 1, AddMTables also receives the record's start
        /// offset and byte length, which MakeBlockData later uses to reread the original bytes.
        /// </summary>
        public void ReadKeyBlock(string dn, string skey, FileStream fs, int bno, Encoding enc, int notreadmpos, int keytype, int upd)
        {
            byte[] z		= null;
            int iret	= 0;
            // For dn "db", skey "3" and bno 2 this gives db\key3\data-2.dat.
            string fname= dn+"\\key"+skey+"\\data-"+bno.ToString()+".dat";
            fs			= new FileStream(fname,FileMode.Open,FileAccess.Read);
            z			= new byte[fs.Length];
            fs.Read(z,0,(int)fs.Length);
            iret		= (int)fs.Length;
            fs.Close();

            int pos		=0;
            pos			=0;
            while(pos<iret)
            {
                int spos	= pos;
                int kklen	= ByteFunc.SubShort(z,pos);
                pos		   +=2;
                string kkey	= ByteFunc.SubString(z,pos,kklen,enc);
                pos		   +=kklen;
                ArrayList mpos= new ArrayList();
                // kklen is reused here for the 4-byte entry count that follows the key.
                kklen		= ByteFunc.SubInt(z,pos);
                pos		   +=4;
                if (notreadmpos==2)
                {
                    m_dmt.m_ar.Add(kkey);
                    if (keytype!=1)
                    {
                        // Plain entries are fixed 4-byte record numbers, so count*4 skips them all
                        // in one step.
                        pos	+=4*kklen;
                    }
                    else
                    {
                        // keytype 1 entries vary in size: skip the 4-byte number, read the 4-byte
                        // length dz, then skip dz bytes.
                        for (int i=0;i<kklen;i++)
                        {
                            pos	 	  +=4;
                            int dz		= ByteFunc.SubInt(z,pos);
                            pos		   +=4;
                            pos	 	  +=dz;
                        }
                    }
                }
                else
                {
                    if (notreadmpos==0)
                    {
                        for (int i=0;i<kklen;i++)
                        {
                            if (keytype!=1)
                            {
                                int ikkmno	= ByteFunc.SubInt(z,pos);
                                pos	 	  +=4;
                                mpos.Add(ikkmno);
                            }
                            else
                            {
                                // Example: an entry holding mpos 7, dz 8 and 8 payload bytes
                                // advances pos by 16 and yields an MTableZKen whose snos come from
                                // GetIntArray.
                                MTable.MTableZKen zk	= new MTable.MTableZKen();
                                zk.mpos				= ByteFunc.SubInt(z,pos);
                                pos					+=4;
                                int dz				= ByteFunc.SubInt(z,pos);
                                pos				   +=4;
                                byte[] kbuf			= ByteFunc.SubByte(z,pos,dz);
                                pos				   +=dz;
                                zk.snos				= ByteFunc.GetIntArray(kbuf);
                                mpos.Add(zk);
                            }
                        }
                    }
                    else
                    {
                        if (keytype!=1)
                        {
                            pos	+=4*kklen;
                        }
                        else
                        {
                            for (int i=0;i<kklen;i++)
                            {
                                pos	 	  +=4;
                                int dz		= ByteFunc.SubInt(z,pos);
                                pos		   +=4;
                                pos	 	  +=dz;
                            }
                        }
                    }
                    // spos and pos-spos locate the whole record inside the file; upd is passed
                    // through unchanged.
                    m_dmt.AddMTables(kkey,mpos,keytype,spos,pos-spos,upd);
                }
            }
        }
		/// <summary>
		/// Scans the block's raw bytes at m_pos without loading m_dmt and sets, in the bitmap map,
		/// the record numbers of matching keys. flg 0 takes every key. flg 1 stops after the first
		/// key equal to dat. flg 2 takes keys for which reg.miRegcmp returns 0 and stops at the
		/// first positive result, which relies on keys being stored in ascending order. Only the
		/// plain 4-byte entry layout is parsed.
		/// </summary>
		public void ReadKeyMPos(ByteFunc bf,System.IO.FileStream fs,System.IO.MemoryStream map,int flg,string dat, Encoding enc,Regcmp reg)
		{
			fs.Seek(m_pos,System.IO.SeekOrigin.Begin);
			byte[] bz		= new byte[m_len];
			fs.Read(bz,0,m_len);
			int pos			= 0;
			pos				= 0;
			while(pos<m_len)
			{
				int klen	= ByteFunc.SubShort(bz,pos);
				pos		   +=2;
				int yes		= 0;
				if (flg==0)
				{
					pos		+=klen;
					yes		= 1;
				}
				else
					if (flg==1)
				{
					string kkey		= ByteFunc.SubString(bz,pos,klen,enc);
					pos		   +=klen;
					if (kkey==dat)
					{
						yes	= 1;
					}
				}
				else if (flg==2)
				{
					string kkey		= ByteFunc.SubString(bz,pos,klen,enc);
					pos		   +=klen;
					int mz	= reg.miRegcmp(dat,kkey);
					if (mz==0)
					{
						yes	= 1;
					}
					else
						if (mz>0)
					{
						// A positive result means no later key in this ordered block can match, so
						// the scan ends.
						return;
					}
				}
				// The 4-byte entry count follows the key; klen is reused to hold it.
				klen	= ByteFunc.SubInt(bz,pos);		
				pos	   +=4;	
				if (yes==1)
				{
					for (int j=0;j<klen;j++)
					{
						int kimpos	= ByteFunc.SubInt(bz,pos);
						pos		   +=4;
						// bm_qus tests the bit first, so each record number is set only once.
						if (bf.bm_qus(map,kimpos)==0)
						{
							bf.bm_set(map,kimpos);
						}
					}
					if (flg==1)
					{
						return;
					}
				}
				else
				{
					// Entries of keys that do not match are skipped as 4-byte values.
					pos		+=klen*4;
				}
			}
		}
		/// <summary>
		/// 키에 의해서 연결된 mpos레코드 목록을 읽어온다. (특수한 키로서 별도 관리)
		/// </summary>
		/// <param name="dn">데이터베이스 디렉토리</param>
		/// <param name="skey">데이터베이스 키명</param>
		/// <param name="bno">데이터 블럭 수</param>
		/// <returns>mpos 배열</returns>
		public ArrayList ReadKeyMPos(string dn,string skey,int bno)
		{
			// Reads m_len bytes at m_pos from data.dat, not a numbered data file, and returns each
			// entry's record number once, in first-seen order; a missing file gives an empty list.
			ArrayList relist	= new ArrayList();
			string fname		= dn+"\\key"+skey+"\\data.dat";
			if (File.Exists(fname)==true)
			{
				System.IO.FileStream fs	= new FileStream(fname,FileMode.Open,FileAccess.Read);
				fs.Seek(m_pos,System.IO.SeekOrigin.Begin);
				byte[] bz		= new byte[m_len];
				fs.Read(bz,0,m_len);
				fs.Close();
				int pos			= 0;
				pos				= 0;
				while(pos<m_len)
				{
					int keylen		= ByteFunc.SubShort(bz,pos);
					pos			   +=2;
					pos				+=keylen;
					keylen			= ByteFunc.SubInt(bz,pos);
					pos			   +=4;	
					for (int j=0;j<keylen;j++)
					{
						int kimpos	= ByteFunc.SubInt(bz,pos);
						pos		   +=4;
						// IndexOf scans the whole list, so removing duplicates costs time that
						// grows with the square of the entry count.
						if (relist.IndexOf(kimpos)==-1)
						{
							relist.Add(kimpos);
						}
					}
				}
			}
			return relist;
		}
		/// <summary>
		/// Sets bits in map for the record numbers of loaded records that match dat. It uses the
		/// same flg modes as ReadKeyMPos but works over m_dmt.m_ar, where each element is a byte[]
		/// record parsed into an MTableRec. For keytype 1, objs holds MTableZKen entries and only
		/// their mpos is marked.
		/// </summary>
		public void SetMPos(ByteFunc bf,Regcmp reg,System.IO.MemoryStream map,string dat,int flg,int keytype, byte[] smap)
		{
			int i,j;
			int swtop		= 0;
			int swbot		= m_dmt.m_ar.Count+1;
			int flgx		= 0;
			int swcomp;
			int swmidl		=-1;
			while(flgx==0)
			{
				int swmid	= (swtop+swbot)/2;
				if (swbot-swtop<20)
				{
					flgx	= 1;
				}
				else
				{
                    MTable.MTableRec mtr	= new MTable.MTableRec((byte[])m_dmt.m_ar[swmid],keytype);
                    if (flg == 1)
                    {
                        swmidl		   = dat.CompareTo(mtr.key);
                    }
                    else if (flg == 2)
                    {
                        swmidl		   = reg.miRegcmp(dat,mtr.key);
                    }
                    if (swmidl < 1)
                    {
                        swtop		= swmid;
                    }
                    else
                    {
                        swbot		= swmid;
                    }
				}
			}
			// The scan starts at record 0. flg 1 returns after the first equal key, and flg 2
			// returns at the first key for which miRegcmp gives a positive result.
			for (i=0;i<m_dmt.m_ar.Count;i++)
			{
				MTable.MTableRec mtr	= new MTable.MTableRec((byte[])m_dmt.m_ar[i],keytype,1,0,-1);
				if (flg==0)
				{
					for (j=0;j<mtr.objs.Count;j++)
					{
                        int kimpos		= 0;
                        if (keytype != 1)
                        {
                            kimpos = (int)mtr.objs[j];
                        }
                        else
                        {
                            MTable.MTableZKen zk = (MTable.MTableZKen)mtr.objs[j];
                            kimpos = zk.mpos;
                        }
							if (bf.bm_qus(map,kimpos)==0)
							{
								bf.bm_set(map,kimpos);
							}
					}
				}
				else
					if (flg==1)
				{
					if (mtr.key==dat)
					{
						for (j=0;j<mtr.objs.Count;j++)
						{
                            int kimpos	    = 0;
                            if (keytype != 1)
                            {
                                kimpos = (int)mtr.objs[j];
                            }
                            else
                            {
                                MTable.MTableZKen zk = (MTable.MTableZKen)mtr.objs[j];
                                kimpos = zk.mpos;
                            }
                            if (bf.bm_qus(map,kimpos)==0)
							{
								bf.bm_set(map,kimpos);
							}
						}
						return;
					}
				}
				else
					if (flg==2)
				{
					swcomp	= reg.miRegcmp(dat,mtr.key);
					if (swcomp==0)
					{
						for (j=0;j<mtr.objs.Count;j++)
						{
							int kimpos	    =0;
                            if (keytype!=1)
	                        {
                                kimpos	    = (int)mtr.objs[j];
                            }
                            else
                            {
                                MTable.MTableZKen zk = (MTable.MTableZKen)mtr.objs[j];
                                kimpos = zk.mpos;
                            }
                            if (bf.bm_qus(map,kimpos)==0)
							{
								bf.bm_set(map,kimpos);
							}
						}
					}
					else
						if (swcomp>0)
					{
						return;
					}
				}
			}
		}
        /// <summary>
        /// Uses the same matching as SetMPos, but appends each matching MTableRec to mar instead of
        /// setting bits and returns that same list. Example: with flg 1 and dat "K", the first
        /// record whose key equals "K" is appended and the method returns at once.
        /// </summary>
        public ArrayList SetKeyArray(ByteFunc bf, Regcmp reg, System.IO.MemoryStream map, string dat, int flg,int keytype, ArrayList mar )
        {
            int i;
            int swtop = 0;
            int swbot = m_dmt.m_ar.Count + 1;
            int flgx = 0;
            int swcomp;
            int swmidl = -1;
            while (flgx == 0)
            {
                int swmid = (swtop + swbot) / 2;
                if (swbot - swtop < 20)
                {
                    flgx = 1;
                }
                else
                {
                    MTable.MTableRec mtr = new MTable.MTableRec((byte[])m_dmt.m_ar[swmid], keytype);
                    if (flg == 1)
                    {
                        swmidl = dat.CompareTo(mtr.key);
                    }
                    else if (flg == 2)
                    {
                        swmidl = reg.miRegcmp(dat, mtr.key);
                    }
                    if (swmidl < 1)
                    {
                        swtop = swmid;
                    }
                    else
                    {
                        swbot = swmid;
                    }
                }
            }
            for (i = 0; i < m_dmt.m_ar.Count; i++)
            {
                MTable.MTableRec mtr = new MTable.MTableRec((byte[])m_dmt.m_ar[i],keytype, 1, 0, 0);
                if (flg == 0)
                {
                    mar.Add(mtr);
                }
                else if (flg == 1)
                {
                    if (mtr.key == dat)
                    {
                        mar.Add(mtr);
                        return mar;
                    }
                }
                else if (flg == 2)
                {
                    swcomp = reg.miRegcmp(dat, mtr.key);
                    if (swcomp == 0)
                    {
                        mar.Add(mtr);
                    }
                    else if (swcomp > 0)
                    {
                        return mar;
                    }
                }
            }
            return mar;
        }
		/// <summary>
		/// Intersects two lists of record numbers through two 4096-byte bitmaps: both lists are
		/// marked, bm_and combines b2 into b1, and the indices 0 to 4095 still set in b1 are
		/// returned in ascending order. Example: a1 {3,9,12} and a2 {9,12,40} give {9,12}.
		/// </summary>
		public ArrayList GetMPosAnd(ByteFunc bf,ArrayList a1,ArrayList a2)
		{
			ArrayList ar= new ArrayList();
			byte[] b1	= new byte[4096];
			byte[] b2	= new byte[4096];
			for (int i=0;i<a1.Count;i++)
			{
				int imno= (int)a1[i];
				bf.bm_set(b1,imno);
			}
			for (int i=0;i<a2.Count;i++)
			{
				int imno= (int)a2[i];
				bf.bm_set(b2,imno);
			}
			bf.bm_and(b1,b2,0);
			for (int i=0;i<4096;i++)
			{
				if (bf.bm_qus(b1,i)==1)
				{
					ar.Add(i);
				}
			}
			return ar;
		}
		/// <summary>
		/// Reads the block's raw bytes at m_pos and, for keys matching dat, fills mht with entries
		/// mapping a record number to an int list taken from keytype 1 entries (number, byte
		/// length, bytes). When ht is given, only numbers present in ht are stored, and each list
		/// is replaced by its intersection with ht[imno] unless that intersection is empty. A
		/// number seen under several matching keys keeps the value from the last one. Returns the
		/// mht it was given.
		/// </summary>
		public Hashtable SetKeyHash(System.IO.FileStream fs,ByteFunc bf,Regcmp reg,string dat,int flg,int keytype,Encoding enc,Hashtable mht,Hashtable ht)
		{
			fs.Seek(m_pos,System.IO.SeekOrigin.Begin);
			byte[] bz		= new byte[m_len];
			fs.Read(bz,0,m_len);
			int pos			= 0;
			pos				= 0;
			while(pos<m_len)
			{
				int keylen	= ByteFunc.SubShort(bz,pos);
				pos		   +=2;
				// flg 0 only advances past every entry of the record, adding nothing to mht.
				if (flg==0)
				{
					pos		+=keylen;
					keylen		= ByteFunc.SubInt(bz,pos);
					pos		   +=4;
					for (int i=0;i<keylen;i++)
					{
						pos		+=4;
						int imlen= ByteFunc.SubInt(bz,pos);
						pos		+=4;
						pos	   +=imlen;
					}
				}
				else 
					if (flg==1)
				{
					string kkey		= ByteFunc.SubString(bz,pos,keylen,enc);
					pos		   +=keylen;
					keylen		= ByteFunc.SubInt(bz,pos);
					pos		   +=4;	
					// Unlike flg 1 in ReadKeyMPos, an exact match does not end the scan, so later
					// records are still read.
					if (kkey==dat)
					{
						for (int i=0;i<keylen;i++)
						{
							int imno	= ByteFunc.SubInt(bz,pos);
							pos		+=4;
							int imlen	= ByteFunc.SubInt(bz,pos);
							pos		+=4;
							if (ht!=null)
							{
								if (ht[imno]!=null)
								{
									byte[] z		= ByteFunc.SubByte(bz,pos,imlen);
									pos			   +=imlen;
									ArrayList mps	= ByteFunc.GetIntArray(z);
									mht[imno]		= (object)mps;
									ArrayList ant	= GetMPosAnd(bf,(ArrayList)ht[imno],mps);
									if (ant.Count>0)
									{
										mht[imno]	= (object)ant;
									}
								}
								else
								{
									// Numbers absent from ht still have their payload skipped,
									// which keeps pos on the next entry.
									pos	   		   +=imlen;
								}
							}
							else
							{
								byte[] z		= ByteFunc.SubByte(bz,pos,imlen);
								pos				= pos+imlen;
								ArrayList mps	= ByteFunc.GetIntArray(z);
								mht[imno]		= (object)mps;
							}
						}
					}
					else
					{
						for (int i=0;i<keylen;i++)
						{
							pos		+=4;
							int imlen= ByteFunc.SubInt(bz,pos);
							pos		+=4;
							pos	   +=imlen;
						}
					}
				}
				else if (flg==2)
				{
					string kkey		= ByteFunc.SubString(bz,pos,keylen,enc);
					pos		   +=keylen;
					keylen		= ByteFunc.SubInt(bz,pos);
					pos		   +=4;
					int mz	= reg.miRegcmp(dat,kkey);
					if (mz==0)
					{
						for (int i=0;i<keylen;i++)
						{
							int imno	= ByteFunc.SubInt(bz,pos);
							pos		+=4;
							int imlen	= ByteFunc.SubInt(bz,pos);
							pos		+=4;

							if (ht!=null)
							{
								if (ht[imno]!=null)
								{
									byte[] z		= ByteFunc.SubByte(bz,pos,imlen);
									pos			   +=imlen;
									ArrayList mps	= ByteFunc.GetIntArray(z);
									mht[imno]		= (object)mps;
									ArrayList ant	= GetMPosAnd(bf,(ArrayList)ht[imno],mps);
									if (ant.Count>0)
									{
										mht[imno]	= (object)ant;
									}
								}
								else
								{
									pos	   		   +=imlen;
								}
							}
							else
							{
								byte[] z		= ByteFunc.SubByte(bz,pos,imlen);
								pos			   +=imlen;
								ArrayList mps	= ByteFunc.GetIntArray(z);
								mht[imno]		= (object)mps;
							}
						}
					}
					else
						if (mz>0)
					{
						// A positive miRegcmp result means later keys cannot match, so mht is
						// returned early.
						return mht;
					}
					else
					{
						for (int i=0;i<keylen;i++)
						{
							pos		+=4;
							int imlen= ByteFunc.SubInt(bz,pos);
							pos		+=4;
							pos	   +=imlen;
						}
					}
				}
			}
			return mht;
		}

        /// <summary>
        /// Adds one (dat, mpos) pair to the block. If fewer records are loaded than m_cnt says, the
        /// block is loaded first in mode 1 (keys and record offsets without entry lists) with upd
        /// 1. m_buf is then refreshed from GetMaxBuf, m_cnt is set to the loaded count, and m_upd
        /// marks the block for Save.
        /// </summary>
        public void AddKeyRec(string dn, string skey, FileStream fs, int bno, Encoding enc, string dat, int mpos, int minpos,int keytype)
        {
            m_upd		= 1;
            if (m_dmt.m_ar.Count <m_cnt)
            {
                ReadKeyBlock(dn,skey,fs,bno,enc,1,keytype,1);
            }
            m_dmt.AddMTable(dat,mpos,minpos);
            m_buf		= m_dmt.GetMaxBuf();
            m_cnt		= m_dmt.m_ar.Count;
        }
        /// <summary>
        /// Same as the overload above, but objs supplies the entries stored with the key.
        /// </summary>
        public void AddKeyRec(string dn, string skey, FileStream fs, int bno, Encoding enc, string dat, int mpos, int minpos,ArrayList objs,int keytype)
        {
            m_upd		= 1;
            if (m_dmt.m_ar.Count <m_cnt)
            {
                ReadKeyBlock(dn,skey,fs,bno,enc,1,keytype,1);
            }
            m_dmt.AddMTable(dat,mpos,minpos,objs);
            m_buf		= m_dmt.GetMaxBuf();
            m_cnt		= m_dmt.m_ar.Count;
        }
        /// <summary>
        /// Splits the block once it holds at least 2*bmax records: the first bmax stay, the rest
        /// move to a new block that is returned, and null is returned when no split is needed.
        /// Example: with bmax 3000, 6000 records leave 3000 here and move 3000, while 5999 records
        /// cause no split. The new block keeps the old m_buf, m_pos and m_bno, has m_len -1 and is
        /// marked updated. This block's m_buf becomes the key of record bmax-1, the last record it
        /// keeps.
        /// </summary>
        public KeyBlock DivBlock(int bmax, int keytype, int minpos)
		{
			KeyBlock nkb= null;

			if (m_dmt.m_ar.Count>=bmax*2)
			{
				byte[] obuf	= m_buf;
				byte[] midz	= (byte[])m_dmt.m_ar[bmax-1];
				MTable.MTableRec mtr= new MTable.MTableRec(midz,keytype,0,1,minpos);
				m_buf		= mtr.bbuf;
				// icnt uses m_cnt before it is reduced; AddKeyRec has just set it to the full
				// record count.
				int icnt	= m_cnt-bmax;
				m_cnt		= bmax;
		
				nkb			= new KeyBlock();
				nkb.m_dmt.keytype=keytype;
				nkb.m_upd	= 1;
				nkb.m_buf	= obuf;
				nkb.m_pos	= m_pos;
                nkb.m_bno   = m_bno;
				int i		= bmax;
				// i never advances: each RemoveAt shifts the next record into index i, so the loop
				// stops when exactly bmax records remain.
				while(i<m_dmt.m_ar.Count)
				{
					midz				= (byte[])m_dmt.m_ar[i];
					nkb.m_dmt.m_ar.Add(midz);
					m_dmt.m_ar.RemoveAt(i);
				}
				nkb.m_cnt	= icnt;
			}
			return nkb;
		}
		/// <summary>
		/// Turns all loaded records into one byte array for writing. For a block never written
		/// (m_pos -1), each record is rebuilt from its in-memory form. Otherwise a record with a
		/// disk copy (rpos &gt; -1) is reread from fs at m_pos+rpos and extended with its new
		/// entries, and a record with no disk copy comes from MTableRec.GetByte.
		/// </summary>
		public byte[] MakeBlockData(StringUtil su,FileStream fs,Encoding enc,int keytype,int minpos)
		{
			byte[] z		= null;
			byte[] np		= null;
			
			System.IO.MemoryStream ms	= new System.IO.MemoryStream();
			for (int i=0;i<m_dmt.m_ar.Count;i++)
			{
				if (m_pos==-1)
				{
					byte[] kz	= (byte[])m_dmt.m_ar[i];
					// In the in-memory record the key length is at offset 0, a 4-byte entry-byte
					// length at 10+dz and the entry bytes from 14+dz; for dz 5 that is offset 15
					// with data from 19. The output keeps the first 2+dz bytes (length and key)
					// and appends the bytes GetByteArray makes from GetIntArray(mzz, minpos).
					int dz		= ByteFunc.SubShort(kz,0);
					int mz		= ByteFunc.SubInt(kz,10+dz);
					byte[] mzz	= ByteFunc.SubByte(kz,14+dz,mz);
					ArrayList op= ByteFunc.GetIntArray(mzz,minpos);
					byte[] ip	= ByteFunc.GetByteArray(op);
					np			= new byte[2+dz+ip.Length];
					ByteFunc.SetByte(kz,0,np,0,2+dz);
					ByteFunc.SetByte(ip,np,2+dz,ip.Length);
				}
				else
				{
					MTable.MTableRec mtr		= new MTable.MTableRec((byte[])m_dmt.m_ar[i],keytype,1,1,minpos);
					if (mtr.rpos>-1)
					{
						fs.Seek(m_pos+mtr.rpos,SeekOrigin.Begin);
						byte[] preb				= new byte[mtr.rlen];
						fs.Read(preb,0,preb.Length);
						int itop				= 0;
						if (keytype!=1)
						{
							np						= new byte[preb.Length+mtr.objs.Count*4];
							int keylen				= ByteFunc.SubShort(preb,0);
							ByteFunc.SetString(preb,np,0,preb.Length);
							itop				   += preb.Length;
							// The stored count at 2+keylen is raised by the number of new entries,
							// which are appended after the old bytes. Example: keylen 3 with 2 old
							// entries makes a 17-byte record; one new entry gives 21 bytes with
							// count 3.
							int kcntp				= ByteFunc.SubInt(preb,2+keylen);
							ByteFunc.SetInt(kcntp+mtr.objs.Count,np,2+keylen);
							if (mtr.objs.Count>0)
							{
								for (int j=0;j<mtr.objs.Count;j++)
								{
									ByteFunc.SetInt((int)mtr.objs[j],np,itop);
									itop			+=4;
								}
							}
						}
						else
						{
							
							// This first pass sizes the buffer: each new keytype 1 entry adds 8
							// bytes (number and length) plus its encoded int array.
							int ilen	= preb.Length;
							for (int j=0;j<mtr.objs.Count;j++)
							{
								MTable.MTableZKen zk	= (MTable.MTableZKen)mtr.objs[j];
								byte[] ibyte			= ByteFunc.GetIntByte(zk.snos);
								ilen	=ilen +8+ibyte.Length;
							}
							np						= new byte[ilen];
							int keylen				= ByteFunc.SubShort(preb,0);
							ByteFunc.SetString(preb,np,0,preb.Length);
							itop				   += preb.Length;
							int kcntp				= ByteFunc.SubInt(preb,2+keylen);
							ByteFunc.SetInt(kcntp+mtr.objs.Count,np,2+keylen);
							if (mtr.objs.Count>0)
							{
								for (int j=0;j<mtr.objs.Count;j++)
								{
									MTable.MTableZKen zk	= (MTable.MTableZKen)mtr.objs[j];
									ByteFunc.SetInt(zk.mpos,np,itop);
									itop			+=4;
									byte[] ibyte			= ByteFunc.GetIntByte(zk.snos);
									ByteFunc.SetInt(ibyte.Length,np,itop);
									itop			+=4;
									ByteFunc.SetString(ibyte,np,itop,ibyte.Length);
									itop			   +=ibyte.Length;
								}
							}
						}


					}
					else
					{
						np			= mtr.GetByte(enc,0);
					}
				}

				ms.Write(np,0,np.Length);
			}
			// The stream is rewound and copied into z of exactly ms.Length bytes; a block with no
			// loaded records yields a zero-length array.
			ms.Seek(0,System.IO.SeekOrigin.Current);
			ms.Flush();
			z	= new byte[ms.Length];
			ms.Seek(0,System.IO.SeekOrigin.Begin);
			ms.Read(z,0,(int)ms.Length);
			ms.Close();
			ms.Dispose();
			return z;
		}


	}

}
