/*
 * Manages one key index stored under dn\key{skey}. ctrl.dat lists each block's boundary key, file
 * position, lengths and record count, followed by a list of free areas; data-N.dat files hold the
 * block bytes. Open reads ctrl.dat into m_bar (blocks in key order) and m_jar (free areas) without
 * loading any records. Queries choose a block range with GetBlockKen and load a block only when
 * fewer records are in memory than m_cnt. UpdateKeyData and DeleteKeyData change blocks in memory
 * and set m_upd, and Save, also called by Close, writes the blocks to tmp-N.dat, moves those files
 * into place and rewrites ctrl.dat.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
namespace EvsaVik
{
	public class KeyFile
	{
        private string m_dn="";
        private string m_skey="";
		/// <summary>
		/// Set to 1 by any change; Save writes only when it is 1 and resets it to 0 afterwards.
		/// </summary>
		private int m_upd;
		public int m_keytype;
		/// <summary>
		/// KeyBlocks in ascending key order; after Save, a block's index is also the number of its
		/// data file.
		/// </summary>
		private ArrayList m_bar= new ArrayList();
        /// <summary>
        /// Free areas available for reuse, kept as KeyBlocks that hold only m_pos and m_blen.
        /// </summary>
        private ArrayList m_jar= new ArrayList();
        /// <summary>
        /// Stream to the tmp file Save is writing; it is also passed to KeyBlock methods that read
        /// block bytes.
        /// </summary>
        public FileStream m_fs;
        /// <summary>
        /// Encoding that turns keys into bytes for every comparison with block boundaries and for
        /// reading stored keys.
        /// </summary>
        private Encoding m_enc= Encoding.GetEncoding("SHIFT-JIS");
        /// <summary>
        /// DivBlock uses this as a record count: a block splits once it holds 2*3000 = 6000
        /// records.
        /// </summary>
        private int blockmax=3000;//最大ブロックバイト数
        /// <summary>
        /// Passed unchanged to KeyBlock and MTable calls as their minpos argument.
        /// </summary>
        public int m_minpos=-1;
		public KeyFile()
		{
		}
        /// <summary>
        /// Loads ctrl.dat when it exists. It starts with a 4-byte block count; each block then has
        /// a 2-byte length with its boundary key bytes, 4-byte m_pos, m_len and m_blen, and a
        /// 2-byte record count. A 4-byte free-area count follows, with one 8-byte (position,
        /// length) pair per area. Blocks get m_bno equal to their index and no loaded records;
        /// without the file nothing is added.
        /// </summary>
        public void ReadCtrlData()
        {
            string fn=m_dn +"\\key"+m_skey+"\\ctrl.dat";
            if(File.Exists(fn)){
                FileStream fs= new FileStream(fn,FileMode.Open,FileAccess.Read);
                byte[] buf= new byte[fs.Length];
                fs.Read(buf,0,(int)fs.Length);
                fs.Close();
                int cp=0;
                int c=ByteFunc.SubInt(buf,cp);
                cp+=4;
                for(int i=0;i<c;i++){
                    KeyBlock kb= new KeyBlock();
                    kb.m_dmt.keytype=m_keytype;
                    int blen=ByteFunc.SubShort(buf,cp);cp+=2;
                    kb.m_buf=ByteFunc.SubByte(buf,cp,blen);cp+=blen;
                    kb.m_pos=ByteFunc.SubInt(buf,cp);cp+=4;
                    kb.m_len=ByteFunc.SubInt(buf,cp);cp+=4;
                    kb.m_blen=ByteFunc.SubInt(buf,cp);cp+=4;
                    kb.m_cnt=ByteFunc.SubShort(buf,cp);cp+=2;
                    kb.m_bno=i;
                    m_bar.Add(kb);
                }
                c=ByteFunc.SubInt(buf,cp);
                cp+=4;
                for(int i=0;i<c;i++){
                    KeyBlock kb= new KeyBlock();
                    kb.m_dmt.keytype=m_keytype;
                    kb.m_pos=ByteFunc.SubInt(buf,cp);cp+=4;
                    kb.m_blen=ByteFunc.SubInt(buf,cp);cp+=4;
                    m_jar.Add(kb);
                }
            }
        }
        /// <summary>
        /// Stores the directory and key name, creates the key directory when needed and reads
        /// ctrl.dat; any exception makes it return false.
        /// </summary>
        public bool Open(string dn,string skey)
        {
            try{
                m_dn=dn;
                m_skey=skey;
                string kdn=dn+"\\key"+skey;
                if(!Directory.Exists(kdn)){
                    Directory.CreateDirectory(kdn);
                }
                ReadCtrlData();
            }
            catch
            {
                return false;
            } 
            return true;
        }
        /// <summary>
        /// Finds the first run of adjacent free areas, in position order, whose total length
        /// reaches slen, and gives it to kb: kb.m_pos becomes the run start, kb.m_blen the whole
        /// run length, and the run's entries are removed from m_jar. kb.m_pos stays -1 when no run
        /// is long enough. Example: areas (0,100), (100,50), (300,500) with slen 120 give m_pos 0
        /// and m_blen 150.
        /// </summary>
        public void SearchArea(KeyBlock kb,int slen)
        {
            kb.m_pos=-1;
            BlockComparer bcp=new BlockComparer();
            m_jar.Sort(bcp);
            int tlen=0;
            int nfl=-1;
            int lp=0;
            ArrayList del=new ArrayList();
            for(int i=0;i<m_jar.Count;i++){
                KeyBlock cb=(KeyBlock)m_jar[i];
                if(nfl==-1){
                    nfl=cb.m_pos+cb.m_blen;
                    lp=cb.m_pos;
                    tlen=cb.m_blen;
                    del.Add(i);
                }else if(nfl==cb.m_pos){
                    nfl+=cb.m_blen;
                    tlen+=cb.m_blen;
                    del.Add(i);
                }else{
                    nfl=cb.m_pos+cb.m_blen;
                    lp=cb.m_pos;
                    tlen=cb.m_blen;
                    del.Clear();
                    del.Add(i);
                }
                if(tlen>=slen) break;
            }
            if(del.Count>0 && tlen>=slen){
                kb.m_pos=lp;
                kb.m_blen=tlen;
                // Removing from the highest index down keeps the lower stored indices valid.
                for(int i=del.Count-1;i>-1;i--){
                    int dp=(int)del[i];
                    m_jar.RemoveAt(dp);
                }
            }
        }

        /// <summary>
        /// Pairs a block with its serialised bytes and its position in m_bar while Save runs.
        /// </summary>
        public class MakeBlockRec
        {
            public KeyBlock kb;
            public byte[] bdata;
            public int no=-1;
        }
        /// <summary>
        /// Orders blocks by ascending m_pos; SearchArea sorts m_jar with it so that touching areas
        /// sit next to each other.
        /// </summary>
        public class BlockComparer : IComparer
        {
            public int Compare(object x,object y)
            {
                KeyBlock ka=(KeyBlock)x;
                KeyBlock kb=(KeyBlock)y;
                int ss=0;
                if(ka.m_pos > kb.m_pos) ss=1;
                else if(ka.m_pos < kb.m_pos) ss= -1;
                return ss;
            }
        }

        /// <summary>
        /// Starting at index no, serialises following blocks that were never written (m_len -1) and
        /// whose m_bno equals no, and adds them to bar so Save writes them into the same tmp file
        /// as the block before them. Blocks with m_len -1 and another m_bno are passed over; the
        /// first block with m_len other than -1 ends the scan. Returns how many blocks were added.
        /// </summary>
        public int AddSameMPosBlock(ArrayList bar,int mpos,int minpos,int no,StringUtil su,FileStream fs,Encoding enc,int keytype)
        {
            int icnt=0;
            for(int i=no;i<m_bar.Count;i++){
                KeyBlock kb=(KeyBlock)m_bar[i];
                if(kb.m_len==-1){
                    if(kb.m_bno==no){
                        MakeBlockRec mb= new MakeBlockRec();
                        mb.kb=kb;
                        mb.bdata=kb.MakeBlockData(su,fs,enc,keytype,minpos);
                        mb.no=i;
                        bar.Add(mb);
                        icnt++;
                    }
                }else{
                    i=m_bar.Count;
                }
            }
            return icnt;
        }
		/// <summary>
		/// Replaces the data files with the ones Save just wrote. All data-*.dat files are deleted
		/// first, because File.Move throws when the target exists; then tmp-i is renamed to data-i
		/// for each index of m_bar.
		/// </summary>
		public void ChangeNewData()
		{
			string dn=m_dn + "\\key"+m_skey;
            string tn="";
            string fn="";
			foreach(string f in Directory.GetFiles(dn,"data-*.dat")){
				File.Delete(f);
			}
			for(int i=0;i<m_bar.Count;i++){
				tn=m_dn +"\\key"+m_skey+"\\tmp-"+i.ToString()+".dat";
				fn=m_dn +"\\key"+m_skey+"\\data-"+i.ToString()+".dat";
				File.Move(tn,fn);
			}
		}
		/// <summary>
		/// Does nothing unless m_upd is 1. For each block it opens tmp-i for writing and, when the
		/// block has an m_bno, the old data file, so MakeBlockData can reread existing records. The
		/// block, plus any new blocks AddSameMPosBlock groups with it, is placed in tmp-i and
		/// described in ctrl.dat. After the loop, the tmp files replace the data files and the
		/// free-area list is appended in the layout ReadCtrlData expects.
		/// </summary>
		public void Save()
		{
			if(m_upd==1){
				byte[] tmp=new byte[4];
				string fn=m_dn +"\\key"+m_skey+"\\ctrl.dat";
				FileStream fs= new FileStream(fn,FileMode.OpenOrCreate,FileAccess.ReadWrite);
                StringUtil su= new StringUtil();
				// The block count comes first because ReadCtrlData reads it before the block
				// entries.
				ByteFunc.SetInt(m_bar.Count,tmp,0);
				fs.Write(tmp,0,4);
				String fni ="";
				for(int i=0;i<m_bar.Count;i++){
					MakeBlockRec rec= new MakeBlockRec();
					string fnc=m_dn +"\\key"+m_skey+"\\tmp-"+i.ToString()+".dat";
					rec.kb=(KeyBlock)m_bar[i];
					FileStream ofs=null;
					m_fs= new FileStream(fnc,FileMode.OpenOrCreate,FileAccess.ReadWrite);
					if(rec.kb.m_bno!=-1) {
						fni=m_dn +"\\key"+m_skey+"\\data-"+rec.kb.m_bno.ToString()+".dat";
						ofs= new FileStream(fni,FileMode.Open,FileAccess.ReadWrite);
					}
					rec.bdata=rec.kb.MakeBlockData(su,ofs,m_enc,m_keytype,m_minpos);
                    ArrayList bar= new ArrayList();
                    rec.no=i;
                    bar.Add(rec);
                    int icnt=AddSameMPosBlock(bar,rec.kb.m_pos,m_minpos,i+1,su,m_fs,m_enc,m_keytype);
					for(int c=0;c<bar.Count;c++){
						rec=(MakeBlockRec)bar[c];
						// A block never placed takes a free area large enough for its bytes, or is
						// appended at the end of the file.
						if(rec.kb.m_pos==-1) {
                            SearchArea(rec.kb,rec.bdata.Length);
                            if(rec.kb.m_pos==-1){
                                rec.kb.m_pos=(int)m_fs.Seek(0,SeekOrigin.End);
                                rec.kb.m_len=rec.bdata.Length;
                                rec.kb.m_blen=rec.bdata.Length;
                                m_fs.Write(rec.bdata,0,rec.bdata.Length);
                            }else{
					            rec.kb.m_pos=(int)m_fs.Seek(rec.kb.m_pos,SeekOrigin.Begin);
                                rec.kb.m_len=rec.bdata.Length;
					            m_fs.Write(rec.bdata,0,rec.bdata.Length);
                            }
						}else{
							// When the new bytes outgrow the reserved m_blen, the old area goes to
							// m_jar for reuse and a new place is found as for a new block;
							// otherwise the block is rewritten in place and keeps its m_blen.
							// Example: with m_blen 200 and 260 new bytes, the area (m_pos, 200) is
							// freed.
							if(rec.bdata.Length>rec.kb.m_blen) {
                                if(rec.kb.m_blen>-1){
                                    KeyBlock kbp=new KeyBlock();
                                    kbp.m_pos=rec.kb.m_pos;
                                    kbp.m_blen=rec.kb.m_blen;
                                    m_jar.Add(kbp);
                                }
                                SearchArea(rec.kb,rec.bdata.Length);
                                if(rec.kb.m_pos==-1){
                                    rec.kb.m_pos=(int)m_fs.Seek(0,SeekOrigin.End);
                                    rec.kb.m_len=rec.bdata.Length;
                                    rec.kb.m_blen=rec.bdata.Length;
                                    m_fs.Write(rec.bdata,0,rec.bdata.Length);
                                }else{
					                rec.kb.m_pos= (int)m_fs.Seek(rec.kb.m_pos,SeekOrigin.Begin);
                    				rec.kb.m_len=rec.bdata.Length;
					                m_fs.Write(rec.bdata,0,rec.bdata.Length);
                                }
							}else{
					            m_fs.Seek(rec.kb.m_pos,SeekOrigin.Begin);
        						rec.kb.m_len=rec.bdata.Length;
					            m_fs.Write(rec.bdata,0,rec.bdata.Length);
							}
						}
                        // data-i will hold this block's bytes once tmp-i is renamed.
                        rec.kb.m_bno=i;
                        int bufLen=rec.kb.m_buf.Length;
						// Each ctrl.dat entry is 16+bufLen bytes: key length, key, m_pos, m_len,
						// m_blen and a 2-byte record count. Example: a 6-byte key makes a 22-byte
						// entry.
						tmp=new byte[2+bufLen+4+4+4+2];
						int cp=0;
						ByteFunc.SetShort(bufLen,tmp,cp);cp+=2;
						ByteFunc.SetString(rec.kb.m_buf,tmp,cp,bufLen);cp+=bufLen;
						ByteFunc.SetInt(rec.kb.m_pos,tmp,cp);cp+=4;
						ByteFunc.SetInt(rec.kb.m_len,tmp,cp);cp+=4;
						ByteFunc.SetInt(rec.kb.m_blen,tmp,cp);cp+=4;
						ByteFunc.SetShort(rec.kb.m_dmt.m_ar.Count,tmp,cp);
						fs.Write(tmp,0,tmp.Length);
					}
					// Blocks already written as part of this group are skipped by the outer loop.
					i+=icnt;
					m_fs.Close();
					if(ofs!=null) ofs.Close();			
				}
				ChangeNewData();
				// tmp holds at least 4 bytes here, so its first 4 bytes carry the free-area count.
				ByteFunc.SetInt(m_jar.Count,tmp,0);
				fs.Write(tmp,0,4);
				for(int i=0;i<m_jar.Count;i++){
					KeyBlock kb= (KeyBlock)m_jar[i];
					tmp= new byte[8];
					ByteFunc.SetInt(kb.m_pos,tmp,0);
					ByteFunc.SetInt(kb.m_blen,tmp,4);
					fs.Write(tmp,0,8);
				}
				fs.Close();			
                m_upd=0;
			}
		}

		public void Close()
		{
            Save();
		}
		/// <summary>
		/// Deletes ctrl.dat and data.dat in the key directory; the block and free lists in memory
		/// are left as they are.
		/// </summary>
		public void NewKey()
		{
			string dn=m_dn + "\\key"+m_skey;
			string fn=dn +"\\ctrl.dat";
			string fn1=dn +"\\data.dat";
			if(File.Exists(fn)) File.Delete(fn);
			if(File.Exists(fn1)) File.Delete(fn1);
		}
		/// <summary>
		/// Removes the (dat, mpos) pair from the first block, in order, whose boundary key is not
		/// below dat's encoded bytes. If every boundary is smaller nothing is removed, but m_upd is
		/// still set.
		/// </summary>
		public void DeleteKeyData(string dat,int mpos)
		{
			KeyBlock kb=null;
			m_upd=1;
			byte[] buf=m_enc.GetBytes(dat);
			for(int i=0;i<m_bar.Count;i++){
				kb=(KeyBlock)m_bar[i];
				int cmp=ByteFunc.Compare(buf,kb.m_buf);
				if(cmp<1) {
					kb.m_dmt.DeleteMTable(dat,mpos);
					break;
				}
			}
		}
		/// <summary>
		/// Chooses the block a new key belongs to. It returns -1 when there are no blocks;
		/// otherwise it returns the first block whose boundary key is not below the key, or the
		/// last block checked when the key is above them all. A binary search narrows sp..ep until
		/// fewer than 20 blocks remain, returning at once on an exact boundary match, and a linear
		/// scan then decides. Example: with 5 blocks the scan covers 0..4, and a key larger than
		/// every boundary gives 4.
		/// </summary>
		public int GetAddBlock(string dat)
		{
			KeyBlock kb=null;
			if(m_bar.Count==0) return -1;
			int sp=0;
			int ep=m_bar.Count-1;
			int cmp;
            int ss=0;
			byte[] buf=m_enc.GetBytes(dat);
            while (ss==0){
				if(ep-sp<20) {
                    ss=1;
                    break;
				}
                int mp=(sp+ep)/2;
				kb=(KeyBlock)m_bar[mp];
				cmp=ByteFunc.Compare(buf,kb.m_buf);
				if(cmp==0){
					return mp;
				}else if(cmp<0){
					ep=mp;
				}else{
					sp=mp;
				}
			}
			int ret=-1;
			for(int i=sp;i<ep+1;i++){
				kb=(KeyBlock)m_bar[i];
				cmp=ByteFunc.Compare(buf,kb.m_buf);
				if(cmp<1){
					return i;
				}else {
					ret=i;
				}
			}
			return ret;
		}
		/// <summary>
		/// Adds (dat, mpos) to the block GetAddBlock picks and inserts any block DivBlock splits
		/// off right after it, which keeps m_bar in key order. bp also serves as the data file
		/// number if the block has to be loaded. With no blocks yet, a first block is created with
		/// dat as its boundary key and m_pos -1, so Save places it as new.
		/// </summary>
		public void UpdateKeyData(string dat,int mpos,int minpos)
		{
			KeyBlock kb=null;
			m_upd=1;
			int bp=GetAddBlock(dat);
			if(bp>-1){
				kb=(KeyBlock)m_bar[bp];
				kb.AddKeyRec(m_dn,m_skey,m_fs,bp,m_enc,dat,mpos,minpos,m_keytype);
				KeyBlock nkb=kb.DivBlock(blockmax,m_keytype,minpos);
				if(nkb!=null) m_bar.Insert(bp+1,nkb);
			}else{
				kb=new KeyBlock();
				kb.m_dmt.keytype=m_keytype;
				kb.m_upd=1;
				kb.m_buf=m_enc.GetBytes(dat);
				kb.m_dmt.AddMTable(dat,mpos,minpos);
				kb.m_cnt++;
				m_bar.Add(kb);
			}
		}
        /// <summary>
        /// Same as the overload above, with objs giving the entries stored for the key.
        /// </summary>
        public void UpdateKeyData(string dat,int mpos,int minpos,ArrayList objs)
		{
			KeyBlock kb=null;
			m_upd=1;
			int bp=GetAddBlock(dat);
			if(bp>-1){
				kb=(KeyBlock)m_bar[bp];
				kb.AddKeyRec(m_dn,m_skey,m_fs,bp,m_enc,dat,mpos,minpos,objs,m_keytype);
				KeyBlock nkb=kb.DivBlock(blockmax,m_keytype,minpos);
				if(nkb!=null) m_bar.Insert(bp+1,nkb);
			}else{
				kb=new KeyBlock();
				kb.m_dmt.keytype=m_keytype;
				kb.m_upd=1;
				kb.m_buf=m_enc.GetBytes(dat);
				kb.m_dmt.AddMTable(dat,mpos,minpos,objs);
				kb.m_cnt++;
				m_bar.Add(kb);
			}			
		}

		/// <summary>
		/// Loads only each block's key strings (ReadKeyBlock mode 2, which appends them to
		/// m_dmt.m_ar) and appends a "bno=i" line followed by the block's entries, one per line, to
		/// a text file named after no.
		/// </summary>
		public void ReadAllKeyValue(int flg,int no)
		{
            StringUtil su= new StringUtil();
            string fn="d:\\keyfile\\keylist-"+no.ToString()+".txt";
			for(int i=0;i<m_bar.Count;i++){
				KeyBlock kb=(KeyBlock)m_bar[i];
                kb.ReadKeyBlock(m_dn,m_skey,m_fs,i,m_enc,2,m_keytype ,0);
                WsString ws= new WsString();
                ws.Write("bno="+i.ToString()+"\r\n");
                for(int p=0;p<kb.m_dmt.m_ar.Count;p++){
                    ws.Write((string)kb.m_dmt.m_ar[p]+"\r\n");
                }
                su.AddFileString(fn,ws.GetString());
			}
            
		}
        /// <summary>
        /// Writes a text summary to a file named after mpos, replacing any earlier one. The header
        /// holds mpos as five digits and the block count; then each block gets a line with its
        /// index as four digits and its loaded record count. Example: mpos 42 with 3 blocks gives
        /// the header "00042 3".
        /// </summary>
        public void OutPutInfo(int mpos)
        {
            FileStream fs=new FileStream("d:\\keyfile\\D-"+mpos.ToString()+".txt",FileMode.Create,FileAccess.ReadWrite);
            string ss=mpos.ToString("00000")+" "+m_bar.Count.ToString()+"\r\n";
            byte[] buf=m_enc.GetBytes(ss);
            fs.Write(buf,0,buf.Length);
            for(int i=0;i<m_bar.Count;i++){
                KeyBlock kb=(KeyBlock)m_bar[i];
                ss="  "+i.ToString("0000")+" "+kb.m_dmt.m_ar.Count.ToString()+"\r\n";
                buf=m_enc.GetBytes(ss);
                fs.Write(buf,0,buf.Length);
            }
            fs.Close();
        }
        /// <summary>
        /// Returns the first block whose boundary key is not below datdat, or -1 when there is
        /// none. When len is not -1, boundaries longer than len are cut to their first len bytes,
        /// so the search compares prefixes. Unlike GetAddBlock it does not return early on
        /// equality: cmp&lt;=0 moves ep down, so the first such block stays in range.
        /// </summary>
        public int GetFBlock(byte[] datdat,int len)
        {
			KeyBlock kb=null;
			int sp=0;
			int ep=m_bar.Count-1;
			int cmp;

            byte[] buf;
			int ss=0;
			while (ss==0){
				if(ep-sp<20) {
					ss=1;
					break;
				}
				int mp=(sp+ep)/2;
				kb=(KeyBlock)m_bar[mp];
				if(len > -1 && kb.m_buf.Length >len ){
					buf=ByteFunc.SubByte(kb.m_buf,0,len);
					cmp=ByteFunc.Compare(datdat,buf);
				}else{
					cmp=ByteFunc.Compare(datdat,kb.m_buf);
				}
				if(cmp<=0){
					ep=mp;
				}else{
					sp=mp;
				}
			}
			for(int i=sp;i<ep+1;i++){
				kb=(KeyBlock)m_bar[i];
				if(len > -1 && kb.m_buf.Length >len ){
					buf=ByteFunc.SubByte(kb.m_buf,0,len);
					cmp=ByteFunc.Compare(datdat,buf);
				}else{
					cmp=ByteFunc.Compare(datdat,kb.m_buf);
				}
				if(cmp<1){
					return i;
				}
			}
			return -1;
        }
        /// <summary>
        /// Block range for a query: cno is the first block, eno the index after the last, and wpos
        /// the position of the first wildcard in the key, or -1.
        /// </summary>
        public class BlockKen
        {
            public int cno=-1;
            public int eno=-1;
            public int wpos=-1;
        }
        /// <summary>
        /// Works out which blocks can hold keys matching dat. A plain key needs one block and "*"
        /// needs all blocks. For a pattern with * or ?, the range runs from the first block whose
        /// boundary prefix reaches the text before the wildcard up to and including the first block
        /// whose prefix goes past it. Example: for "AB*" the boundaries are compared on their first
        /// two encoded bytes against "AB". Returns null when no block's boundary reaches the key.
        /// </summary>
        public BlockKen GetBlockKen(string dat)
        {
            int cc=-1;
            int cp=-1;
			KeyBlock kb=null;
			int cmp=-1;
			byte[] kbuf=m_enc.GetBytes(dat);
            int sid=dat.IndexOfAny("*?".ToCharArray());
            byte[] kdat;
            if(sid==-1){
                cc=GetFBlock(kbuf,-1);
                cp=cc+1;
            }else if(dat=="*"){
                cc=0;
                cp=m_bar.Count;
            }else{
                string ns=dat.Substring(0,sid);
                kdat=m_enc.GetBytes(ns);
                int len2=kdat.Length;
                cc=GetFBlock(kdat,len2);
                cp=m_bar.Count;
                for(int i=cc+1;i<m_bar.Count;i++){
                    kb=(KeyBlock)m_bar[i];
                    byte[] cdat=null;
                    if(kb.m_buf.Length>len2) {
                        cdat=ByteFunc.SubByte(kb.m_buf,0,len2);
                        cmp=ByteFunc.Compare(kdat,cdat);
                    }else{
                        cmp=ByteFunc.Compare(kdat,kb.m_buf);
                    }
                    if(cmp<0) {
                        // The block whose prefix first exceeds the search prefix is still
                        // included, because keys with the prefix can sit before its boundary.
                        cp=i+1;
                        i=m_bar.Count;
                    }
                }
            }
            BlockKen ret=null;
            // With an empty m_bar and "*", the range 0..0 is still returned and the callers' loops
            // do nothing.
            if(cc>-1 && cp>-1) {
                ret= new BlockKen();
                ret.cno=cc;
                ret.eno=cp;
                ret.wpos=sid;
            }
            return ret;
        }
        
        /// <summary>
        /// Marks in map the record numbers of every key matching dat. GetBlockKen chooses the
        /// blocks, and the pattern chooses the SetMPos mode: 0 for "*", 1 for a plain key, 2 for
        /// wildcards matched by Regcmp. Blocks not fully in memory are first loaded with their
        /// entry lists. The returned array is a zeroed 4096-byte buffer for keytype 1 and null
        /// otherwise.
        /// </summary>
        public byte[] GetKeyMap(MemoryStream map,string dat)
        {
            ByteFunc bf= new ByteFunc();
            byte[] mapb=null;
            if(m_keytype==1){
                mapb=new byte[4096];
                for(int i=0;i<mapb.Length;i++) mapb[i]=0;
            }
            int flg=1;
            BlockKen ken=GetBlockKen(dat);
            if(ken!=null){
                KeyBlock kb;
                if(dat=="*"){
                    for(int cc=ken.cno;cc<ken.eno;cc++){
                        kb=(KeyBlock)m_bar[cc];
                        if(flg==0) {
                            kb.ReadKeyMPos(bf,m_fs,map,0,null,null,null);
                        }else{
							// Loading only when fewer records are in memory than m_cnt avoids
							// rereading a block that is already held.
							if(kb.m_dmt.m_ar.Count<kb.m_cnt){
                             	kb.ReadKeyBlock(m_dn,m_skey,m_fs,cc,m_enc,0,m_keytype ,0);
							}
                            kb.SetMPos(bf,null,map,null,0,m_keytype ,mapb);
                        }
                    }
                }else if(ken.wpos==-1) {
                    for(int cc=ken.cno;cc<ken.eno;cc++){
                        kb=(KeyBlock)m_bar[cc];
                        if(flg==0) kb.ReadKeyMPos(bf,m_fs,map,1,dat,m_enc,null);
                        else {
							if(kb.m_dmt.m_ar.Count<kb.m_cnt){
                            	kb.ReadKeyBlock(m_dn,m_skey,m_fs,cc,m_enc,0,m_keytype ,0);
							}
                            kb.SetMPos(bf,null,map,dat,1,m_keytype ,mapb);
                        }
                    }
                }else{
                    Regcmp ck=new Regcmp();
                    for(int cc=ken.cno;cc<ken.eno;cc++){
                        kb=(KeyBlock)m_bar[cc];
                        if(flg==0) kb.ReadKeyMPos(bf,m_fs,map,2,dat,m_enc,ck);
                        else {
							if(kb.m_dmt.m_ar.Count<kb.m_cnt){
                            	kb.ReadKeyBlock(m_dn,m_skey,m_fs,cc,m_enc,0,m_keytype ,0);
							}
                            kb.SetMPos(bf,ck,map,dat,2,m_keytype,mapb);
                        }
                    }
                }
            }
            return mapb;
        }
        /// <summary>
        /// Uses the same block choice and loading as GetKeyMap, but collects the matching MTableRec
        /// objects into one list in block order.
        /// </summary>
        public ArrayList GetKeyArray(MemoryStream map,string dat)
        {
            ArrayList ret=new ArrayList();
            ByteFunc bf= new ByteFunc();
            BlockKen ken=GetBlockKen(dat);
            if(ken!=null){
                KeyBlock kb;
                if(dat=="*"){
                    for(int cc=ken.cno;cc<ken.eno;cc++){
                        kb=(KeyBlock)m_bar[cc];
						if(kb.m_dmt.m_ar.Count<kb.m_cnt){
                           	kb.ReadKeyBlock(m_dn,m_skey,m_fs,cc,m_enc,0,m_keytype ,0);
						}
                        kb.SetKeyArray(bf,null,map,null,0,m_keytype ,ret);
                    }
                }else if(ken.wpos==-1) {
                    for(int cc=ken.cno;cc<ken.eno;cc++){
                        kb=(KeyBlock)m_bar[cc];
						if(kb.m_dmt.m_ar.Count<kb.m_cnt){
                            kb.ReadKeyBlock(m_dn,m_skey,m_fs,cc,m_enc,0,m_keytype ,0);
						}
                        kb.SetKeyArray(bf,null,map,dat,1,m_keytype ,ret);
                    }
                }else{
                    Regcmp ck=new Regcmp();
                    for(int cc=ken.cno;cc<ken.eno;cc++){
                        kb=(KeyBlock)m_bar[cc];
						if(kb.m_dmt.m_ar.Count<kb.m_cnt){
                            kb.ReadKeyBlock(m_dn,m_skey,m_fs,cc,m_enc,0,m_keytype ,0);
						}
                        kb.SetKeyArray(bf,ck,map,dat,2,m_keytype,ret);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Builds a Hashtable mapping record numbers to int lists over the matching keys with
        /// SetKeyHash, which reads the bytes at each block's m_pos from m_fs instead of using
        /// loaded records. When ht is given it limits and intersects the results, and it is cleared
        /// before returning, so the caller's table ends up empty.
        /// </summary>
        public Hashtable GetKeyHash(MemoryStream map,string dat,Hashtable ht)
        {
            Hashtable ret= new Hashtable();
            ByteFunc bf= new ByteFunc();
            BlockKen ken=GetBlockKen(dat);
            if(ken!=null){
                KeyBlock kb;
                if(dat=="*"){
                    for(int cc=ken.cno;cc<ken.eno;cc++){
                        kb=(KeyBlock)m_bar[cc];
                        kb.SetKeyHash(m_fs,bf,null,null,0,m_keytype ,m_enc,ret,ht);
                    }
                }else if(ken.wpos==-1) {
                    for(int cc=ken.cno;cc<ken.eno;cc++){
                        kb=(KeyBlock)m_bar[cc];
                        kb.SetKeyHash(m_fs,bf,null,dat,1,m_keytype ,m_enc,ret,ht);
                    }
                }else{
                    Regcmp ck=new Regcmp();
                    for(int cc=ken.cno;cc<ken.eno;cc++){
                        kb=(KeyBlock)m_bar[cc];
                        kb.SetKeyHash(m_fs,bf,ck,dat,2,m_keytype,m_enc,ret,ht);
                    }
                }
            }
            if(ht!=null) ht.Clear();
            return ret;
        }
	}
}
