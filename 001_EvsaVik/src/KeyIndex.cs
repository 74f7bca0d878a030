/*
 * Keeps a sorted key index that maps each key string to a list of record positions. On disk the
 * index lives in a "ki"+key directory under the data directory: ctr.dat holds one head line per
 * block, and each dat-N.dat holds that block's keys. Lookups, key lists and bitmap building go
 * through the BlockHead entries in m_bheads, which Open loads and which read their block file on
 * demand. UpdateKeyData and DeleteKeyData only queue changes in m_uht and m_dht, and Save applies
 * those queues to the files. The merge, delete and sub-object synchronisation paths work on
 * KeyIndexBlock entries in m_block instead, whose records are MyArray lists written as base-62
 * text or as length-prefixed binary. Position lists are kept as ascending runs, each a single
 * position or an inclusive range.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Resources;
using System.Data;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Drawing.Design;
using xdbrtlib;
using EvsaVik;

namespace EvsaVik
{
public class KeyIndex
{
	/// <summary>
	/// Result of GetBlockDoc: the half-open range [cno, eno) of block indexes a lookup must visit,
	/// and wpos, the index of the first '*' or '?' in the search text, or -1 for an exact key, or
	/// -2 for the pattern "*" alone.
	/// </summary>
	public class BlockDoc{
		public byte[] wdatdat;
		public int cno = -1;
		public int eno = -1;
		public int wpos = -1;
	}
	/// <summary>
	/// Key representation: 0 stores keys as Shift-JIS bytes and 1 as 4-byte integers through
	/// ByteFunc. With any other value GetBytes returns null and Compare reports every pair of keys
	/// as equal.
	/// </summary>
	public int m_type;
	public gProDB m_gdb;
	public SubObject m_subobj;
	public int m_lvl;
	public int m_press;
	public int[][] m_paddr;
	/// <summary>
	/// Block file format used by ReadBlock and SaveBlock: 0 means one tab-separated text line per
	/// key; any other value means length-prefixed binary records.
	/// </summary>
	public int m_binary;

	Encoding m_enc = Encoding.GetEncoding("SHIFT-JIS");

	/// <summary>
	/// KeyIndexBlock list used by the merge and sync paths, kept in ascending order of each block's
	/// m_dat, which holds the largest key in that block. It is rebuilt from ctr.dat by OpenBlocks
	/// and cleared again at the end of each SO sync call.
	/// </summary>
	public MyArray m_block = new MyArray();
	/// <summary>
	/// BlockHead list in ctr.dat order. The position of an entry is its block number unless
	/// MargeBlock renumbers it, and its key is the upper bound that GetFBlock and GetBlockHead
	/// search on.
	/// </summary>
	public System.Collections.ArrayList m_bheads = new System.Collections.ArrayList();
	public System.Collections.ArrayList m_openblk = new System.Collections.ArrayList();
	/// <summary>
	/// Split threshold: a block that grows past 2 * m_divblock records (4000 by default) is
	/// divided, and DivArray(m_divblock) moves part of its records into a new block.
	/// </summary>
	public int m_divblock = 2000;
	public string m_dn = "";
	/// <summary>
	/// When non-empty, ReadBlock and ReadSaveDataSO read block and control files from the local
	/// tree m_subdn\m_co\m_table instead of asking the remote object.
	/// </summary>
	public string m_subdn = "";
	public string m_skey = "";
	public string m_co = "";
	public string m_table = "";
	/// <summary>
	/// Shortcut mode tried before the binary search in GetKeyIndexBlock and GetKeyIndexRec: 1
	/// checks the last entry, 2 the last accessed one, 3 the first one, and 12, 13 and 23 combine
	/// two of these. Any other value goes straight to the search.
	/// </summary>
	public int m_ffind = -1;
	public int m_keytype = -1;
	public string m_sdo = "";
	public MyArray m_uds = new MyArray();
	public MyArray m_dds = new MyArray();
	/// <summary>
	/// Queue of pending additions, key to positions, filled by LocalUpdateKeyData and merged into
	/// the block files by Save.
	/// </summary>
	public HTable m_uht = new HTable();
	/// <summary>
	/// Queue of pending deletions, filled by LocalDeleteKeyData and applied by Save before the
	/// additions.
	/// </summary>
	public HTable m_dht = new HTable();
	public string m_myhost = "local";
	public int KB_LAST = -2;
	public KeyIndex()
	{
	}
	/// <summary>
	/// One block of the file-backed index. key is the largest key the block covers, bno is the
	/// number of its dat file, and ht holds the block's keys only while it is loaded. m_bposs
	/// summarises every position in the block, and count is the number of keys at the last
	/// SaveBlock, or -1 if the block has not been saved since Open.
	/// </summary>
	public class BlockHead
	{
		/// <summary>
		/// Writes the loaded keys to dn\lkey\dat-bno.dat, creating the directory if needed. It
		/// rebuilds m_bposs as the union of all positions, records the key count, and then replaces
		/// ht with an empty table, so the block must be read again before its next use.
		/// </summary>
		public void SaveBlock(StringUtil su,string dn,string lkey,Encoding enc){
			string fn = dn + "\\" + lkey;
			if(!System.IO.Directory.Exists(fn)){
				System.IO.Directory.CreateDirectory(fn);
			}
			// m_bposs is rebuilt from scratch so that positions removed since the last save do not
			// stay in the block summary written to ctr.dat.
			m_bposs.Clear();
			WsString ws = new WsString();
			for(int i=0;i<ht.hsidx.Count;i++){
				HTable.HTableObj hto = (HTable.HTableObj)ht.hsidx[i];
				ht.m_mpa.AddMPosArray(m_bposs,hto.objs);
				string post = ht.m_mpa.GetMPosArrayString(hto.objs);
				ws.Write(hto.key + "\t" + post + "\r\n");
			}
			ws.Save(fn + "\\dat-" + bno.ToString() + ".dat");
			count = ht.hsidx.Count;
			ht = new HTable();
		}
		/// <summary>
		/// Loads the block's key lines into ht. ob is "" for the live file or "$$$" for the copy
		/// parked by MoveBlock(-1) during MargeBlock.
		/// </summary>
		public void ReadBlock(StringUtil su,string dn,string lkey,Encoding enc,string ob){
			// A block a lookup left loaded is read afresh, not appended to.
			ht = new HTable();
			string fn = dn + "\\" + lkey + "\\dat-" + bno.ToString() + ".dat" + ob;
			StreamReader sr = new StreamReader(fn,enc);
			string tmp = "";
			tmp = sr.ReadLine();
			while(tmp != null){
				string[] buf = tmp.Split('\t');
				HTable.HTableObj hto = new HTable.HTableObj();
				hto.key = buf[0];
				ht.m_mpa.SetMPosArray(hto.objs,buf[1]);
				ht.hsidx.Add(hto);
				tmp = sr.ReadLine();
			}
			sr.Close();
		}
		/// <summary>
		/// Two-step rename used while renumbering. With nbno -1, dat-bno.dat is parked as
		/// dat-bno.dat$$$. Otherwise the parked file becomes dat-nbno.dat and the head adopts nbno.
		/// Parking every block first means a move never overwrites a file that has not been moved
		/// yet. For example, if block 0 splits, old block 1 becomes dat-2 while old dat-2 is still
		/// waiting to be moved.
		/// </summary>
		public void MoveBlock(string dn,string lkey,int nbno){
			string sfn = "";
			string dfn = "";
			if(nbno == -1){
				sfn = dn + "\\" + lkey + "\\dat-" + bno.ToString() + ".dat";
				dfn = dn + "\\" + lkey + "\\dat-" + bno.ToString() + ".dat$$$";
				System.IO.File.Move(sfn,dfn);
			}else{
				sfn = dn + "\\" + lkey + "\\dat-" + bno.ToString() + ".dat$$$";
				dfn = dn + "\\" + lkey + "\\dat-" + nbno.ToString() + ".dat";
				System.IO.File.Move(sfn,dfn);
				bno = nbno;
			}
		}

		/// <summary>
		/// Removes the block file with suffix ob if it exists. MargeBlock calls it with "$$$" to
		/// drop parked copies that were not renamed.
		/// </summary>
		public void DeleteBlock(string dn,string lkey,string ob){
			string fn = dn + "\\" + lkey + "\\dat-" + bno.ToString() + ".dat" + ob;
			if(System.IO.File.Exists(fn)){
				System.IO.File.Delete(fn);
			}
		}

		public string key = "";
		public int bno = -1;
		public int count = -1;
		public HTable ht = new HTable();
		public int ncnt = 1;
		public System.Collections.ArrayList m_bposs = new System.Collections.ArrayList();
	}
	/// <summary>
	/// Groups the request rows of GetTreeDatasByDatas by block index, so that each block file is
	/// read once for all keys that fall in it.
	/// </summary>
	public class TreeDataBy{
		public int cno = -1;
		public System.Collections.ArrayList ar = new System.Collections.ArrayList();
	}
	/// <summary>
	/// Turns each control line into a BlockHead numbered by line order, with the key before the tab
	/// and an optional position summary after it. The line order must therefore match the dat-N
	/// file numbers. Heads are appended, and m_bheads is not cleared first.
	/// </summary>
	public void OpenSub(StreamReader sr)
	{
		string tmp = "";
		int i = 0;
		tmp = sr.ReadLine();
		while(tmp != null){
			string[] buf = tmp.Split('\t');
			BlockHead bh = new BlockHead();
			bh.bno = i;
			bh.key = buf[0];
			if(buf.Length > 1){
				bh.ht.m_mpa.SetMPosArray(bh.m_bposs,buf[1]);
			}
			m_bheads.Add(bh);
			i++;
			tmp = sr.ReadLine();
		}
	}
	/// <summary>
	/// A missing ctr.dat leaves m_bheads unchanged, so every lookup then finds no block.
	/// </summary>
	public void Open(string dn,string skey){
		m_dn = dn;
		m_skey = skey;
		string fn = m_dn + "\\" + "ki" + m_skey + "\\" + "ctr.dat";
		if(File.Exists(fn) ==  true){
			StreamReader sr = new StreamReader(fn,m_enc);
			OpenSub(sr);
			sr.Close();
		}
	}
	/// <summary>
	/// Same as the directory form, but the control file content comes from a byte buffer such as
	/// one fetched from a remote object.
	/// </summary>
	public void Open(byte[] rb){
		System.IO.MemoryStream ms = new System.IO.MemoryStream(rb);
		StreamReader sr = new StreamReader(ms,m_enc);
		OpenSub(sr);
		sr.Close();
	}
	/// <summary>
	/// Finds the block that can hold key: bisection narrows the window to fewer than 20 heads, then
	/// a linear scan returns the first head whose key is at or above key. It returns -1 when key is
	/// above every head or there are no heads.
	/// </summary>
	public int GetFBlock(string key){
		BlockHead bh;
		int s = 0;
		int e = m_bheads.Count -1;
		int c = 0;
		int f,hit;
		while(c == 0){
			// The bounds move to f rather than f±1; while e - s >= 20, f lies strictly inside the
			// window, so the window still shrinks.
			if(e - s < 20){
				c = 1;
			}else{
				f = (s + e) / 2;
				bh = (BlockHead)m_bheads[f];
				hit = key.CompareTo(bh.key);
				if(hit == 0){
					return f;
				}else if(hit < 0){
					e = f;
				}else{
					s = f;
				}
			}
		}
		// Example with heads "b","f","k" and key "d": "d" is after "b", then before "f", so block
		// 1 is returned.
		for(int i=s;i<(e+1);i++){
			bh = (BlockHead)m_bheads[i];
			hit = key.CompareTo(bh.key);
			if(hit < 1){
				return i;
			}
		}
		return -1;
	}
	/// <summary>
	/// Maps a key or a wildcard pattern to a range of blocks. It returns null when no block can
	/// hold the text, for example an exact key that is larger than every head.
	/// </summary>
	public BlockDoc GetBlockDoc(string dat){
		int cno = -1;
		int eno = -1;
		int rpos = -1;
		int wpos = dat.IndexOfAny("*?".ToCharArray());
		// No wildcard: only the single block found by GetFBlock is visited.
		if(wpos == -1){
			cno = GetFBlock(dat);
			eno = cno + 1;
		}else if(wpos == 0){
			cno = 0;
			eno = m_bheads.Count;
			if(dat == "*"){
				wpos = -2;
			}
		}else{
			// Text before the first wildcard is the literal prefix. The range starts at the block
			// for that prefix and runs past each following block whose head, cut to the prefix
			// length, is not above the prefix. It also includes the first block whose cut head is
			// greater, because the lower keys in that block can still start with the prefix.
			string key = dat.Substring(0,wpos);
			cno = GetFBlock(key);
			eno = cno + 1;
			// Example for prefix "ab" with heads "aa","abc","abz","ac","ba": the start is block 1;
			// "abz" cuts to "ab" and is kept; "ac" is greater, so the range ends after it, giving
			// [1,4).
			for(int i=cno+1;i<m_bheads.Count;i++){
				BlockHead bh = (BlockHead)m_bheads[i];
				string cmp = bh.key;
				if(cmp.Length > key.Length){
					cmp = cmp.Substring(0,key.Length);
				}
				rpos = key.CompareTo(cmp);
				if(rpos < 0){
					eno = i+1;
					i = m_bheads.Count;
				}else{
					eno = i+1;
				}
			}
		}
		BlockDoc bd = null;
		if(cno > -1 && eno > -1){
			bd = new BlockDoc();
			bd.cno = cno;
			bd.eno = eno;
			bd.wpos = wpos;
		}
		return bd;
	}

	public bool IsSubObject()
	{
		bool ret = false;
		if(m_subobj != null){
			ret = m_subobj.IsSubObject();
		}
		return ret;
	}
	/// <summary>
	/// Sets bits in kmap for the positions of keys in block kib that match dat. With blockall it
	/// uses the head's position summary and opens no file. Otherwise it reads the block, takes the
	/// position lists of matching keys, and unloads the block again.
	/// </summary>
	public void ReadKeyIndexBlock(StringUtil su,ByteFunc bf,Encoding enc,MemoryStream kmap,BlockHead kib,string dat,int kcnt,bool blockall){
		if(blockall == true){
			kib.ht.m_mpa.SetMapByMPos(bf,kmap,kib.m_bposs);
		}else{
			kib.ReadBlock(su,m_dn,"ki" + m_skey,enc,"");
			ArrayList tar = kib.ht.KensakuMPosArray(dat);
			if(tar != null){
				for(int i=0;i<tar.Count;i++){
					kib.ht.m_mpa.SetMapByMPos(bf,kmap,(ArrayList)tar[i]);
				}
			}
			// The table is dropped so that each block is held in memory only while it is being
			// searched.
			kib.ht = new HTable();
		}
	}


	/// <summary>
	/// The result is the set of bits in kmap, and the return value is null in every path. When a
	/// sub-object is attached, nothing is searched here.
	/// </summary>
	public byte[] GetKeyMap(RtObject remote,MemoryStream kmap,int kcnt,string dat)
	{
		if(IsSubObject() == false){
			StringUtil su = new StringUtil();
			ByteFunc bf = new ByteFunc();

			Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
			BlockDoc bd = GetBlockDoc(dat);
			if(bd != null){
				for(int i = bd.cno;i < bd.eno;i++){
					BlockHead kib = (BlockHead)m_bheads[i];
					if(kib != null){
						// For a plain prefix pattern (literal text ending in one '*'), blocks
						// strictly between the first and the last ones are taken whole from the
						// position summary in their head, without reading their file. All other
						// blocks are opened and searched. For "*" every block is taken whole.
						bool blockall = false;
						if(dat == "*"){
							blockall = true;
						}else if(bd.wpos > 0 && bd.wpos == dat.Length - 1 && dat[bd.wpos] == '*'
							&& bd.cno < i && i < bd.eno - 1){
							// Example for "ab*" over blocks [1,4): blocks 1 and 3 are opened and
							// searched, and block 2 is taken whole.
							blockall = true;
						}
						ReadKeyIndexBlock(su,bf,enc,kmap,kib,dat,kcnt,blockall);
					}
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Appends dat to the group for block cno, creating the group at the end if none exists, so
	/// groups keep the order in which their blocks were first seen.
	/// </summary>
	public void AddTreeArray(System.Collections.ArrayList tar,int cno,string[] dat){
		TreeDataBy by = null;
		for(int i=0;i<tar.Count;i++){
			by = (TreeDataBy)tar[i];
			if(by.cno == cno){
				by.ar.Add(dat);
				return;
			}
		}
		by = new TreeDataBy();
		by.cno = cno;
		by.ar.Add(dat);
		tar.Add(by);
	}

	/// <summary>
	/// Returns the records already held by kib, or else reads them from the block file without
	/// storing them in kib.
	/// </summary>
	public MyArray GetKeyRec(RtObject remote,KeyIndexBlock kib){
		MyArray block = kib.m_rec;
		if(block == null){
			block = ReadBlock(remote,kib.m_bno);
		}
		return block;
	}

	/// <summary>
	/// Binary search by byte key over a sorted record array, narrowed to fewer than 20 entries and
	/// then scanned for an exact match. It returns null when there is no match.
	/// </summary>
	public KeyIndexRec GetKeyIndexRec(MyArray mrec,string dat){
		byte[] datdat = GetBytes(dat);
		KeyIndexRec kir;
		int r = 0;
		int e = mrec.Count - 1;
		int f = 0;
		int c = 0;
		int hit;
		while(c == 0){
			if(e - r < 20){
				c = 1;
			}else{
				f = (r + e) / 2;
				kir = (KeyIndexRec)mrec.Get(f);
				hit = Compare(datdat,kir.m_dat);
				if(hit == 0){
					return kir;
				}else if(hit < 0 ){
					e = f;
				}else{
					r = f;
				}
			}
		}
		for(int i=r;i<e+1;i++){
			kir = (KeyIndexRec)mrec.Get(i);
			hit = Compare(datdat,kir.m_dat);
			if(hit == 0){
				return kir;
			}else if(hit < -1){
				return null;
			}
		}
		return null;
	}
	/// <summary>
	/// Builds one line of transformed XML for each position in poss; a range b-e gives e - b + 1
	/// lines, each fetched from gdb and passed through GetRXmlNode with the base node's inner XML.
	/// </summary>
	public string GetXmlDataByMposArray(ByteFunc bf,ArrayList poss,GXdb gdb){
		WsString ws = new WsString();
		for(int i=0;i<poss.Count;i++){
			KeyIndexPos kip = (KeyIndexPos)poss[i];
			// m_epos of -1 marks a single position rather than a range.
			if(kip.m_epos == -1){
				MemInfo m = (MemInfo)gdb.GetDataToArray(0,kip.m_bpos);
				int blen = -1;
				string xml = gdb.GetOuterXml(m,kip.m_bpos,ref blen);
				ws.Write(gdb.GetRXmlNode(xml,gdb.m_baseNode.InnerXml) + "\r\n");
			}else{
				for(int pos = kip.m_bpos;pos < kip.m_epos+1;pos++){
					MemInfo m = (MemInfo)gdb.GetDataToArray(0,pos);
					int blen = -1;
					string xml = "";
					xml = gdb.GetOuterXml(m,pos,ref blen);
					ws.Write(gdb.GetRXmlNode(xml,gdb.m_baseNode.InnerXml) + "\r\n");
				}
			}
		}
		string ret = ws.GetString();

		return ret;
	}
	/// <summary>
	/// Each row of dat carries its key in column 0. For each key found, its XML is written into
	/// column cid of that same row array, so the caller reads the results in place. Rows whose key
	/// has no block or no entry are left as they were.
	/// </summary>
	public void GetTreeDatasByDatas(RtObject remote,string[][] dat,Hashtable ht,GXdb gdb,int cid){
		if(dat != null){
			ByteFunc bf = new ByteFunc();
			//ブロック毎にソート
			System.Collections.ArrayList tar = new System.Collections.ArrayList();
			for(int i=0;i<dat.Length;i++){
				BlockDoc bd = GetBlockDoc(dat[i][0]);
				if(bd != null){
					AddTreeArray(tar,bd.cno,dat[i]);
				}
			}
			for(int i=0;i<tar.Count;i++){//ブロック毎にループ
				TreeDataBy by = (TreeDataBy)tar[i];
				if(by.cno > -1){
					BlockHead kib = (BlockHead)m_bheads[by.cno];
					// Each block file is loaded once for all the keys grouped under it. The loaded
					// table is not cleared here.
					kib.ReadBlock(new StringUtil(),m_dn,"ki" + m_skey,m_enc,"");
					for(int j=0;j<by.ar.Count;j++){
						string[] temp = (string[])by.ar[j];
						ArrayList poss = kib.ht.GetHsKeyObject(temp[0]);
						if(poss != null){
							temp[cid] = GetXmlDataByMposArray(bf,poss,gdb);
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Lists keys from a KeyIndexBlock. wpos -2 takes every key, -1 only the exact key, and a value
	/// of 0 or more matches dat as a pattern with Regcmp, where 0 means a match and a positive
	/// result means the scan has passed the pattern. Each hit is a two-element array whose second
	/// slot is left unset.
	/// </summary>
	public ArrayList GetKeyListRec(RtObject remote,KeyIndexBlock kib,string dat,byte[] datdat,int wpos,int withmpos,int fflg){
		Regcmp rc = null;
		ByteFunc bf = new ByteFunc();
		ArrayList tar = new ArrayList();
		if(wpos > -1){
			rc = new Regcmp();
		}
		MyArray block = kib.m_rec;
		if(block == null){
			block = ReadBlock(remote,kib.m_bno);
		}
		if(block != null){
			int spos = 0;
			int epos = block.Count - 1;
			KeyIndexRec kir = null;
			int ino = -1;
			// With fflg 1 and no leading wildcard, the scan starts at the first record not below
			// datdat, found by GetFRecord; otherwise it starts at record 0.
			if(wpos == -1 || wpos > 0){
				if(fflg == 1){
					spos = GetFRecord(block,datdat,ref ino);
				}
			}
			if(spos > -1){
				for(int i = spos;i < epos + 1;i++){
					kir = (KeyIndexRec)block.Get(i);
					// Keys that decode to an empty string are left out of every result.
					if(wpos == -2){
						string[] temp = new string[2];
						temp[0] = GetString(kir.m_dat);
						if(temp[0] != ""){
							tar.Add(temp);
						}
					}else if(wpos == -1){
						int hitc = Compare(datdat,kir.m_dat);
						if(hitc < 0){
							return tar;
						}else if(hitc == 0){
							string[] temp = new string[2];
							temp[0] = GetString(kir.m_dat);
							if(temp[0] != ""){
								tar.Add(temp);
							}
							return tar;
						}
					}else if(wpos > -1){
						string dc = GetString(kir.m_dat);
						int hitc = rc.miRegcmp(dat,dc);
						if(hitc == 0){//一致
							string[] temp = new string[2];
							temp[0] = GetString(kir.m_dat);
							if(temp[0] != ""){
								tar.Add(temp);
							}
						}else if(hitc > 0){//超えた
							return tar;
						}
					}
				}
			}
		}
		return tar;
	}
	/// <summary>
	/// Lists matching keys from a BlockHead. The block file is read only when its table is empty,
	/// and the table stays loaded afterwards, so later calls reuse it. A search with no hits gives
	/// an empty list, not null.
	/// </summary>
	public ArrayList GetKeyListRec(BlockHead kib,string dat,int wpos,int withmpos)
	{
		ByteFunc bf = new ByteFunc();
		Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
		StringUtil su = new StringUtil();
		ArrayList tar = new ArrayList();
		if(kib.ht.hsidx.Count == 0){
			kib.ReadBlock(su,m_dn,"ki" + m_skey,enc,"");
		}
		if(kib.ht.hsidx.Count > 0){
			ArrayList kar = kib.ht.KensakuKeyData(dat);
			if(kar != null){
				tar = kar;
			}
		}
		return tar;
	}
	/// <summary>
	/// Reports whether any position in mpos has its bit set in map; ranges are checked position by
	/// position, inclusive. A null map means no filter and gives true.
	/// </summary>
	public bool IsMap(byte[] map,ArrayList mpos)
	{
		if(map != null){
			ByteFunc bf = new ByteFunc();
			for(int i=0;i<mpos.Count;i++){
				MPosArray.MPosArraayRec mar = (MPosArray.MPosArraayRec)mpos[i];
				if(mar.m_epos == -1){
					if(bf.bm_qus(map,mar.m_bpos) == 1){
						return true;
					}
				}else{
					for(int pos=mar.m_bpos;pos < mar.m_epos + 1; pos++){
						if(bf.bm_qus(map,pos) == 1){
							return true;
						}
					}
				}
			}
			return false;
		}
		return true;
	}
	/// <summary>
	/// Adds every key of the block that passes the map filter to kht. When datalen &gt; 0, a key
	/// longer than datalen is cut to its first datalen characters.
	/// </summary>
	public void GetKeyAllListRec(RtObject remote,HTable kht,KeyIndexBlock kib,int datalen,byte[] map)
	{
		MyArray block = kib.m_rec;
		if(block == null){
			block = ReadBlock(remote,kib.m_bno);
		}
		if(block != null){
			for(int i=0; i < block.Count; i++){
				KeyIndexRec kir = (KeyIndexRec)block.Get(i);
				if(IsMap(map,kir.m_poss)){
					string t = GetString(kir.m_dat);
					if(datalen > 0 && t.Length > (datalen)){
						t = t.Substring(0,datalen);
					}
					kht.HTableAdd(t,t);
				}
			}
		}
	}
	/// <summary>
	/// Same as the KeyIndexBlock form, but for a BlockHead; the block file is read only if its
	/// table is empty, and it stays loaded.
	/// </summary>
	public void GetKeyAllListRec(RtObject remote,HTable kht,BlockHead kib,int datalen,byte[] map)
	{
		StringUtil su = new StringUtil();
		Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
		if(kib.ht.hsidx.Count == 0){
			kib.ReadBlock(su,m_dn,"ki" + m_skey,enc,"");
		}
		for(int i=0; i < kib.ht.hsidx.Count; i++){
			HTable.HTableObj kir = (HTable.HTableObj)kib.ht.hsidx[i];
			if(IsMap(map,kir.objs)){
				string t = kir.key;
				if(datalen > 0 && t.Length > (datalen)){
					t = t.Substring(0,datalen);
				}
				kht.HTableAdd(t,t);
			}
		}
	}
	/// <summary>
	/// Joins the per-block lists into one array in block order; the result is null when the lists
	/// hold no entries at all.
	/// </summary>
	public string[][] MakeKeyListByArray(ArrayList[] tar){
		string[][] ret = null;
		int i,j;
		int cnt = 0;
		for(i=0;i<tar.Length;i++){
			ArrayList part = tar[i];
			cnt += part.Count;
		}
		if(cnt > 0){
			ret = new string[cnt][];
			int p = 0;
			for(i=0;i<tar.Length;i++){
				ArrayList part = tar[i];
				for(j=0;j<part.Count;j++){
					ret[p] = (string[])part[j];
					p++;
				}
			}
		}
		return ret;
	}
	/// <summary>
	/// Collects matching keys from every block in the range given by GetBlockDoc, one list per
	/// block, then joins them; the result is null when the text maps to no block or nothing
	/// matches.
	/// </summary>
	public string[][] GetKeyList(RtObject remote,string dat,int withmpos,int getcount){
		string[][] ret = null;
		BlockDoc bd = GetBlockDoc(dat);
		if(bd != null){
			int i;
			ArrayList[] tar = new ArrayList[bd.eno - bd.cno];
			int tp = 0;
			for(i=bd.cno;i<bd.eno;i++){
				BlockHead kib = (BlockHead)m_bheads[i];
				tar[tp] = GetKeyListRec(kib,dat,bd.wpos,withmpos);
				tp++;
			}
			ret = MakeKeyListByArray(tar);
		}
		return ret;
	}


	/// <summary>
	/// Walks every block and gathers the filtered, possibly shortened keys into one table. It
	/// returns them in table order, or null when none pass.
	/// </summary>
	public string[] GetKeyAllData(RtObject remote,int datalen,byte[] map){
		string[] ret = null;
		HTable kht = new HTable();
		for(int i=0;i<m_bheads.Count;i++){
			BlockHead kib = (BlockHead)m_bheads[i];
			GetKeyAllListRec(remote,kht,kib,datalen,map);
		}
		if(kht.hsidx.Count > 0){
			ret = new string[kht.hsidx.Count];
			for(int i=0;i<kht.hsidx.Count;i++){
				HTable.HTableDat hsd = (HTable.HTableDat)kht.hsidx[i];
				ret[i] = hsd.key;
			}
		}
		return ret;
	}
	/// <summary>
	/// Builds a bitmap of kcnt/8+1 bytes with one bit per position; for kcnt 20 that is 3 bytes,
	/// room for bits 0 to 23.
	/// </summary>
	public byte[] GetMposMap(ByteFunc bf,ArrayList poss,int kcnt){
		byte[] map = new byte[kcnt/8+1];
		for(int i=0;i < poss.Count;i++){
			KeyIndexPos kip = (KeyIndexPos)poss[i];
			if(kip.m_epos == -1){
				bf.bm_set(map,kip.m_bpos);
			}else{
				for(int pos = kip.m_bpos;pos < kip.m_epos+1;pos++){
					bf.bm_set(map,pos);
				}
			}
		}
		return map;
	}
	/// <summary>
	/// When dats is null, every block is read and the result interleaves each key's bytes with its
	/// position bitmap: entry 2n is the key of the n-th key and entry 2n+1 its bitmap. When dats is
	/// not null, the result is null.
	/// </summary>
	public byte[][] GetMapByOwnData(RtObject remote,string[] dats,int len,int kcnt,Hashtable ht){
		ByteFunc bf = new ByteFunc();
		byte[][] ret = null;
		if(dats == null){
			ArrayList[] tar = new ArrayList[m_bheads.Count];
			for(int i=0;i<m_bheads.Count;i++){
				BlockHead kib = (BlockHead)m_bheads[i];
				kib.ReadBlock(new StringUtil(),m_dn,"ki" + m_skey,m_enc,"");
				tar[i] = new ArrayList();
				foreach(HTable.HTableObj hto in kib.ht.hsidx){
					tar[i].Add(new byte[][]{GetBytes(hto.key),GetMposMap(bf,hto.objs,kcnt)});
				}
			}
			int cnt = 0;
			for(int i=0;i<tar.Length;i++){
				cnt += tar[i].Count;
			}
			if(cnt > 0){
				ret = new byte[cnt*2][];
				int c = 0;
				for(int i=0;i<tar.Length;i++){
					for(int j=0;j<tar[i].Count;j++){
						byte[][] temp = (byte[][])tar[i][j];
						ret[c] = temp[0];
						c++;
						ret[c] = temp[1];
						c++;
					}
				}
			}
		}
		return ret;
	}

	public int GetMPosLength(BbFunc bf)
	{
		int cnt = 0;
		if(bf.ms != null){
			cnt = (int)bf.ms.Length;
		}
		return cnt;	
	}

	/// <summary>
	/// A 4-byte buffer holds a single integer, which is stored in mpos, and the result is null. Any
	/// other length is read as 8-byte pairs (no, to), so 16 bytes give two BmRec entries.
	/// </summary>
	public ArrayList ReadBrList(byte[] mbuf,ref int mpos)
	{
		ArrayList ar = null;
		if(mbuf.Length == 4 ){
			mpos = ByteFunc.SubInt(mbuf,0);
		}else{
			ar = new ArrayList();
			for(int i = 0;i < mbuf.Length;i += 8){
				int no = ByteFunc.SubInt(mbuf,i);
				int to = ByteFunc.SubInt(mbuf,i+4);
				BmRec bmrec = new BmRec(no);
				bmrec.m_to = to;
				ar.Add(bmrec);
			}
		}
		return ar;
	}

	/// <summary>
	/// Inverse of the pair form of ReadBrList: 8 bytes per record, number first, then target.
	/// </summary>
	public byte[] WriteBrList(ArrayList bar)
	{
		byte[] bmrecb = new byte[bar.Count*8];
		for(int i = 0;i < bar.Count;i++){
			BmRec bmrec = (BmRec)bar[i];
			ByteFunc.SetInt(bmrec.m_no,bmrecb,i*8);
			ByteFunc.SetInt(bmrec.m_to,bmrecb,i*8+4);
		}
		return bmrecb;
	}
	/// <summary>
	/// Turns key text into comparable bytes: Shift-JIS for type 0, or a 4-byte integer for type 1.
	/// Text that does not parse as an int gives null, and so does any other type.
	/// </summary>
	public byte[] GetBytes(string dat)
	{
		byte[] ret = null;
		if(m_type == 0){
			ret = m_enc.GetBytes(dat);
		}else if(m_type == 1){
			// Convert.ToInt32 throws on text that is not numeric or does not fit in an int; the
			// catch turns either case into null.
			try{
				int t = Convert.ToInt32(dat);
				ret = new byte[4];
				ByteFunc.SetInt(t,ret,0);
			}catch{
				ret = null;
			}
		}
		return ret;
	}
	/// <summary>
	/// Inverse of GetBytes, except that every type other than 0 is read as a 4-byte integer.
	/// </summary>
	public string GetString(byte[] dat)
	{
		string ret = "";
		if(m_type == 0){
			ret = m_enc.GetString(dat);
		}else{
			ret = ByteFunc.SubInt(dat,0).ToString();
		}
		return ret;
	}
	/// <summary>
	/// Key ordering used throughout: byte order for text keys and integer order for type 1. Any
	/// other type compares as 0, meaning equal.
	/// </summary>
	public int Compare(byte[] datdat,byte[] buf)
	{
		int ret = 0;
		if(m_type == 0){
			ret = ByteFunc.Compare(datdat,buf);
		}else if(m_type == 1){
			ret = ByteFunc.CompareInt(datdat,buf);
		}
		return ret;
	}
	public int CompareL(byte[] datdat,byte[] buf)
	{
		int ret = 0;
		if(m_type == 0){
			ret = ByteFunc.CompareL(datdat,buf);
		}else if(m_type == 1){
			ret = ByteFunc.CompareInt(datdat,buf);
		}
		return ret;
	}
	public KeyIndexBlock GetKeyIndexBlock(MyArray block,byte[] datdat)
	{
		KeyIndexBlock ret = GetKeyIndexBlock(block,datdat,1);
		return ret;
	}
	/// <summary>
	/// Finds the block a key belongs in, the first block whose largest key is at or above it. flg 1
	/// is add mode: a key above every block is placed in the last block, whose m_dat is raised to
	/// the key. flg 0 is lookup mode: such a key gives null.
	/// </summary>
	public KeyIndexBlock GetKeyIndexBlock(MyArray block,byte[] datdat,int flg)
	{
		int spos = 0;
		int epos = block.Count - 1;
		int space = 2;
		// The last block ends the key range, so a key at or above it is settled by this one
		// comparison.
		if(m_ffind == 1){
			KeyIndexBlock kib = (KeyIndexBlock)block.GetLast();
			int hitc = Compare(datdat,kib.m_dat);
			if(flg == 1){//追加
				if(hitc >= 0){
					kib.m_dat = datdat;
					return kib;
				}
			}else if(flg == 0){//参照
				if(hitc == 0){
					return kib;
				}else if(hitc > 0){
					return null;
				}
			}
		}
		if(m_ffind == 2){
			KeyIndexBlock kib = (KeyIndexBlock)block.GetLastAccess();
			int hitc = Compare(datdat,kib.m_dat);
			if(hitc == 0){
				return kib;
			}
		}
		if(m_ffind == 3){
			KeyIndexBlock kib = (KeyIndexBlock)block.GetTop();
			int hitc = Compare(datdat,kib.m_dat);
			if(hitc == 0){
				return kib;
			}
		}
		if(m_ffind == 12){
			KeyIndexBlock kib = (KeyIndexBlock)block.GetLast();
			int hitc = Compare(datdat,kib.m_dat);
			if(flg == 1){//追加
				if(hitc >= 0){
					kib.m_dat = datdat;
					return kib;
				}
			}else if(flg == 0){//参照
				if(hitc == 0){
					return kib;
				}else if(hitc > 0){
					return null;
				}
			}
			kib = (KeyIndexBlock)block.GetLastAccess();
			hitc = Compare(datdat,kib.m_dat);
			if(hitc == 0){
				return kib;
			}
		}
		if(m_ffind == 13){
			KeyIndexBlock kib = (KeyIndexBlock)block.GetLast();
			int hitc = Compare(datdat,kib.m_dat);
			if(flg == 1){//追加
				if(hitc >= 0){
					kib.m_dat = datdat;
					return kib;
				}
			}else if(flg == 0){//参照
				if(hitc == 0){
					return kib;
				}else if(hitc > 0){
					return null;
				}
			}
			kib = (KeyIndexBlock)block.GetTop();
			hitc = Compare(datdat,kib.m_dat);
			if(hitc == 0){
				return kib;
			}
		}
		if(m_ffind == 23){
			KeyIndexBlock kib = (KeyIndexBlock)block.GetLastAccess();
			int hitc = Compare(datdat,kib.m_dat);
			if(hitc == 0){
				return kib;
			}
			kib = (KeyIndexBlock)block.GetTop();
			hitc = Compare(datdat,kib.m_dat);
			if(hitc == 0){
				return kib;
			}
		}
		// Probe search: the window narrows while it holds 20 or more blocks, and an exact hit
		// returns at once.
		int c = 0;
		int addp;
		KeyIndexBlock tempkib = null;
		while(c == 0){
			if((epos - spos) < 20){
				c = 1;
			}else{
				addp = (epos - spos)/space + spos;
				tempkib = (KeyIndexBlock)block.Get(addp);
				int hitc = Compare(datdat,tempkib.m_dat);
				if(hitc == 0){
					return tempkib;
				}else if(hitc < 0){
					epos = addp;
					space = 2;
				}else{
					spos = addp;
					if(space > 2){
						if((epos - spos) > 100000){
							space = 5000;
						}else if((epos - spos) > 10000){
							space = 500;
						}else{
							space = 20;
						}
					}
				}
			}
		}
		// Example with block keys "c","g": key "e" stops at "g" and goes into that block. Key "k"
		// passes both, so add mode raises the "g" block's key to "k".
		for(int i=spos;i<(epos+1);i++){
			tempkib = (KeyIndexBlock)block.Get(i);
			int hitc = Compare(datdat,tempkib.m_dat);
			if(hitc < 0){
				return tempkib;
			}else if(hitc == 0){
				return tempkib;
			}
		}
		if(flg == 1){
			tempkib = (KeyIndexBlock)block.GetLast();
			tempkib.m_dat = datdat;
		}else if(flg == 0){
			tempkib = null;
		}
		return tempkib;
	}
	/// <summary>
	/// Loads block bno into a new record array. It prefers the parked dat-bno.dat$$$ copy when one
	/// exists, reads through the remote object when one is given, or reads from the m_subdn tree
	/// when that path is set.
	/// </summary>
	public MyArray ReadBlock(RtObject remote,int bno)
	{
		StringUtil gu = new StringUtil();
		MyArray block = new MyArray();
		string fn = m_dn + "\\ki" + m_skey + "\\dat-" + bno.ToString() + ".dat";
		// Text format: key, a tab, then comma-separated positions in base 62, where "b-e" is an
		// inclusive range. A line "key\tA,B-C" gives one single position and one range.
		if(m_binary == 0){
			StreamReader sr = null;
			if(remote != null){
				byte[] outb = null;
				if(m_subdn != ""){
					outb = GetFileData(m_subdn + "\\" + m_co + "\\" + m_table + "\\ki"
						+ m_skey + "\\dat-" + bno.ToString() + ".dat");
				}else{
					outb = remote.GetFileData(fn + "$$$");
					if(outb == null){
						outb = remote.GetFileData(fn);
					}
				}
				System.IO.MemoryStream ms = new System.IO.MemoryStream(outb);
				sr = new StreamReader(ms,m_enc);
			}else{
				if(File.Exists(fn + "$$$") == true){
					fn = fn + "$$$";
				};
				sr = new StreamReader(fn,m_enc);
			}
			string tmp = "";
			tmp = sr.ReadLine();
			while(tmp != null){
				string[] buf = tmp.Split('\t');
				KeyIndexRec kir = new KeyIndexRec();
				kir.m_dat = GetBytes(buf[0]);
				foreach(string spos in buf[1].Split(',')){
					string[] ebuf;
					ebuf = spos.Split('-');
					if(ebuf.Length == 1){
						kir.m_poss.Add(new KeyIndexPos(gu.ToNumInteger62(ebuf[0])));
					}else{
						kir.m_poss.Add(new KeyIndexPos(gu.ToNumInteger62(ebuf[0]),gu.ToNumInteger62(ebuf[1])));
					}
				}
				block.Add(kir);
				tmp = sr.ReadLine();
			}
			sr.Close();
		}else{
			// Binary format: each record is an 8-byte length N followed by N bytes. Those bytes
			// are a 2-byte key length k, k key bytes, then entries of a 4-byte start and a flag
			// byte, with a further 4-byte end when the flag is 1.
			Stream fs = null;
			if(remote != null){
				byte[] outb = null;
				if(m_subdn != ""){
					outb = GetFileData(m_subdn + "\\" + m_co + "\\" + m_table + "\\ki"
						+ m_skey + "\\dat-" + bno.ToString() + ".dat");
				}else{
					outb = remote.GetFileData(fn + "$$$");
					if(outb == null){
						outb = remote.GetFileData(fn);
					}
				}
				fs = new System.IO.MemoryStream(outb);
			}else{
				if(File.Exists(fn + "$$$") == true){
					fn = fn + "$$$";
				};
				fs = new FileStream(fn,FileMode.Open,FileAccess.Read);
			}
			if(fs != null){
				byte[] lenb = new byte[8];
				long recLen = 0;
				long pos = 0;
				while(pos < fs.Length){
					fs.Read(lenb,0,8);
					pos += 8;
					recLen = ByteFunc.SubLong(lenb,0);
					byte[] buf = new byte[recLen];
					fs.Read(buf,0,(int)recLen);
					pos += recLen;

					KeyIndexRec kir = new KeyIndexRec();
					int keylen = ByteFunc.SubShort(buf,0);
					kir.m_dat = ByteFunc.SubByte(buf,2,keylen);
					int mp = 2 + keylen;
					// Example: a 3-byte key with one single position and one range has N = 2 + 3 +
					// 5 + 9 = 19, so the record takes 27 bytes with its length prefix.
					while(mp < buf.Length){
						int b = ByteFunc.SubInt(buf,mp);
						mp += 4;
						int t = ByteFunc.SubByte(buf,mp);
						mp++;
						if(t == 1){
							int e = ByteFunc.SubInt(buf,mp);
							mp += 4;
							kir.m_poss.Add(new KeyIndexPos(b,e));
						}else{
							kir.m_poss.Add(new KeyIndexPos(b));
						}
					}
					block.Add(kir);
				}
				fs.Close();
			}
		}
		return block;
	}

	/// <summary>
	/// Reads a 4-byte integer at an absolute offset. It moves the stream position, so callers must
	/// not rely on the position afterwards.
	/// </summary>
	public int SubIntMs(System.IO.MemoryStream ms,int pos){
		byte[] buf = new byte[4];
		ms.Seek(pos,SeekOrigin.Begin);
		ms.Read(buf,0,4);
		int ret = ByteFunc.SubInt(buf,0);
		return ret;
	}	

	/// <summary>
	/// Reads len bytes at an absolute offset and moves the stream position as SubIntMs does.
	/// </summary>
	public byte[] SubByteMs(MemoryStream ms,int pos,int len){
		byte[] buf = new byte[len];
		ms.Seek(pos,SeekOrigin.Begin);
		ms.Read(buf,0,len);
		return buf;
	}
	/// <summary>
	/// Returns the index of the first record whose key is at or above datdat, which is where a scan
	/// starts, or -1 when every record is smaller.
	/// </summary>
	public int GetFRecord(MyArray mrec,byte[] datdat,ref int ino)
	{
		KeyIndexRec kir;
		int r = 0;
		int e = mrec.Count - 1;
		ino = -1;
		int f = 0;
		int c = 0;
		int hit;
		while(c == 0){
			if(e - r < 20){
				c = 1;
			}else{
				f = (r + e) / 2;
				kir = (KeyIndexRec)mrec.Get(f);
				hit = Compare(datdat,kir.m_dat);
				if(hit == 0){
					ino = f;
					return f;
				}else if(hit < 0 ){
					e = f;
				}else{
					r = f;
				}
			}
		}
		for(int i=r;i<e+1;i++){
			kir = (KeyIndexRec)mrec.Get(i);
			hit = Compare(datdat,kir.m_dat);
			if(hit < 1){
				ino = hit;
				return i;
			}
		}
		return -1;
	}
	/// <summary>
	/// Sets one bit per position; ranges are inclusive, so 5-7 sets bits 5, 6 and 7.
	/// </summary>
	public void SetMapByMPos(ByteFunc bf,MemoryStream kmap,ArrayList poss){
		for(int i=0;i < poss.Count;i++){
			KeyIndexPos kip = (KeyIndexPos)poss[i];
			if(kip.m_epos == -1){
				bf.bm_set(kmap,kip.m_bpos);
			}else{
				for(int pos = kip.m_bpos;pos <= kip.m_epos;pos++){
					bf.bm_set(kmap,pos);
				}
			}
		}

	}
	/// <summary>
	/// Sets kmap bits for the keys of one KeyIndexBlock that match. The wpos modes are the same as
	/// in the list form of GetKeyListRec: -2 takes all keys, -1 the exact datdat, and 0 or more the
	/// Regcmp pattern. The optional start index is found with wdatdat.
	/// </summary>
	public void ReadKeyIndexRec(RtObject remote,MemoryStream kmap,
		KeyIndexBlock kib,string dat,byte[] datdat,int wpos,byte[] wdatdat,int kcnt,int fflg){
		Regcmp rc = null;
		ByteFunc bf = new ByteFunc();
		MyArray block = kib.m_rec;
		if(wpos > -1){
			rc = new Regcmp();
		}
		if(block == null){
			block = ReadBlock(remote,kib.m_bno);
		}
		if(block != null){
			int spos = 0;
			int epos = block.Count - 1;
			KeyIndexRec kir = null;
			int ino = -1;
			if(wpos == -1 || wpos > 0){
				if(fflg == 1){
					spos = GetFRecord(block,wdatdat,ref ino);
				}
			}
			if(spos > -1){
				for(int i = spos;i < epos + 1;i++){
					kir = (KeyIndexRec)block.Get(i);
					if(wpos == -2){
						SetMapByMPos(bf,kmap,kir.m_poss);
					}else if(wpos == -1){
						int hitc = Compare(datdat,kir.m_dat);
						if(hitc < 0){
							return;
						}else if(hitc == 0){
							SetMapByMPos(bf,kmap,kir.m_poss);
							return;
						}
					}else if(wpos > -1){
						string dc = GetString(kir.m_dat);
						int hitc = rc.miRegcmp(dat,dc);
						if(hitc == 0){//一致
							SetMapByMPos(bf,kmap,kir.m_poss);
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Finds datdat in the block's records, loading them into kib.m_rec first and keeping them
	/// there. On a hit, ino is the record index. On a miss, ino is the index where the key should
	/// be inserted, or -1 when it belongs after the last record, so callers append. The m_ffind
	/// shortcuts are tried only when addflg is 0.
	/// </summary>
	public KeyIndexRec GetKeyIndexRec(RtObject remote,KeyIndexBlock kib,byte[] datdat,ref int ino,
		int addflg){
		if(kib.m_rec == null){
			kib.m_rec = ReadBlock(remote,kib.m_bno);
		}
		int spos = 0;
		int epos = kib.m_rec.Count - 1;
		int space = 2;
		if(addflg == 0){
			if(m_ffind == 1){
				KeyIndexRec kir = (KeyIndexRec)kib.m_rec.GetLast();
				int hitc = Compare(datdat,kir.m_dat);
				// A key above the last record cannot be in the block; ino keeps the caller's
				// value, -1 from the usual callers, which leads to an append.
				if(hitc > 0){
					return null;
				}else if(hitc == 0){
					ino = kib.m_rec.GetLastAccessNo();
					return kir;
				}
			}
			if(m_ffind == 2){
				KeyIndexRec kir = (KeyIndexRec)kib.m_rec.GetLastAccess();
				if(kir != null){
					int hitc = Compare(datdat,kir.m_dat);
					if(hitc == 0){
						ino = kib.m_rec.GetLastAccessNo();
						return kir;
					}
				}
			}
			if(m_ffind == 3){
				KeyIndexRec kir = (KeyIndexRec)kib.m_rec.GetTop();
				int hitc = Compare(datdat,kir.m_dat);
				// A key below the first record belongs at the front, so the insertion index is 0.
				if(hitc < 0){
					ino = 0;
					return null;
				}else if(hitc == 0){
					ino = kib.m_rec.GetLastAccessNo();
					return kir;
				}
			}
			if(m_ffind == 12){
				KeyIndexRec kir = (KeyIndexRec)kib.m_rec.GetLast();
				int hitc = Compare(datdat,kir.m_dat);
				if(hitc > 0){
					return null;
				}else if(hitc == 0){
					ino = kib.m_rec.GetLastAccessNo();
					return kir;
				}
				kir = (KeyIndexRec)kib.m_rec.GetLastAccess();
				if(kir != null){
					hitc = Compare(datdat,kir.m_dat);
					if(hitc == 0){
						ino = kib.m_rec.GetLastAccessNo();
						return kir;
					}
				}
			}
			if(m_ffind == 13){
				KeyIndexRec kir = (KeyIndexRec)kib.m_rec.GetLast();
				int hitc = Compare(datdat,kir.m_dat);
				if(hitc > 0){
					return null;
				}else if(hitc == 0){
					ino = kib.m_rec.GetLastAccessNo();
					return kir;
				}
				kir = (KeyIndexRec)kib.m_rec.GetTop();
				hitc = Compare(datdat,kir.m_dat);
				if(hitc < 0){
					ino = 0;
					return null;
				}else if(hitc == 0){
					ino = kib.m_rec.GetLastAccessNo();
					return kir;
				}
			}
			if(m_ffind == 23){
				int hitc = -1;
				KeyIndexRec kir = (KeyIndexRec)kib.m_rec.GetLastAccess();
				if(kir != null){
					hitc = Compare(datdat,kir.m_dat);
					if(hitc == 0){
						ino = kib.m_rec.GetLastAccessNo();
						return kir;
					}
				}
				kir = (KeyIndexRec)kib.m_rec.GetTop();
				hitc = Compare(datdat,kir.m_dat);
				if(hitc < 0){
					ino = 0;
					return null;
				}else if(hitc == 0){
					ino = kib.m_rec.GetLastAccessNo();
					return kir;
				}
			}
		}
		ino = -1;
		int c = 0;
		int addp;
		KeyIndexRec tempkir;
		while(c == 0){
			if((epos - spos) < 20){
				c = 1;
			}else{
				addp = (epos - spos)/space + spos;
				tempkir = (KeyIndexRec)kib.m_rec.Get(addp);
				int hitc = Compare(datdat,tempkir.m_dat);
				if(hitc == 0){
					ino = addp;
					return tempkir;
				}else if(hitc < 0){
					epos = addp;
					space = 2;
				}else{
					spos = addp;
					if(space > 2){
						if((epos - spos) > 100000){
							space = 5000;
						}else if((epos - spos) > 10000){
							space = 500;
						}else{
							space = 20;
						}
					}
				}
			}
		}
		// Example with records "b","d","f": key "c" stops at "d", giving null and ino 1; key "g"
		// passes all three, giving null with ino -1.
		for(int i=spos;i<(epos+1);i++){
			tempkir = (KeyIndexRec)kib.m_rec.Get(i);
			int hitc = Compare(datdat,tempkir.m_dat);
			if(hitc < 0){
				ino = i;
				return null;
			}else if(hitc == 0){
				ino = i;
				return tempkir;
			}
		}
		return null;
	}
	public KeyIndexRec GetKeyIndexRec(RtObject remote,KeyIndexBlock kib,byte[] datdat,ref int ino)
	{
		KeyIndexRec ret = GetKeyIndexRec(remote,kib,datdat,ref ino,0);
		return ret;
	}
	/// <summary>
	/// Tries to put pos into run kip. It returns 0 if pos is absorbed, either by extending the run
	/// by one or because it is already inside; 1 if pos lies beyond the run with a gap; and -1 if
	/// pos lies before it. For single run 5: 6 makes 5-6 and gives 0, 8 gives 1, 5 gives 0, 3 gives
	/// -1.
	/// </summary>
	public int AddTail(KeyIndexPos kip,int pos){
		if(kip.m_epos == -1){
			if(kip.m_bpos + 1 == pos){
				kip.m_epos = pos;
				return 0;
			}else if(kip.m_bpos + 1 < pos){
				return 1;
			}else if(kip.m_bpos == pos){
				return 0;
			}
		}else{
			if(kip.m_epos + 1 == pos){
				kip.m_epos = pos;
				return 0;
			}else if(kip.m_epos + 1 < pos){
				return 1;
			}else if(kip.m_bpos <= pos && pos <= kip.m_epos){
				return 0;
			}

		}
		return -1;
	}
	/// <summary>
	/// Joins the next run mkip onto kip when kip ends just before it. For example, 5-6 and 7-9
	/// become 5-9, and the caller removes mkip.
	/// </summary>
	public bool MargePos(KeyIndexPos kip,KeyIndexPos mkip){
		if(mkip == null){
			return false;
		}
		if(kip.m_epos + 1 == mkip.m_bpos){
			if(mkip.m_epos == -1){
				kip.m_epos = mkip.m_bpos;
			}else{
				kip.m_epos = mkip.m_epos;
			}
			return true;
		}else{
			return false;
		}
	}
	/// <summary>
	/// Extends run mkip down by one when pos lies just before it. For example, single 7 with pos 6
	/// becomes 6-7.
	/// </summary>
	public bool AddHead(int pos,KeyIndexPos mkip){
		if(mkip != null){
			if(mkip.m_epos == -1){
				if(mkip.m_bpos == pos + 1){
					mkip.m_epos = mkip.m_bpos;
					mkip.m_bpos = pos;
					return true;
				}
			}else{
				if(mkip.m_bpos == pos + 1){
					mkip.m_bpos = pos;
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Adds one position while keeping the list ascending with no touching runs. It walks from the
	/// last run down, and bkip is the run just after the one being tried. An empty list, or a
	/// position before every run, gets a new single run at the front.
	/// </summary>
	public void AddPosArray(ArrayList poss,int mpos){
		KeyIndexPos bkip = null;
		// Example on [1-4, 6-7] adding 5: 6-7 reports -1, then 1-4 extends to 1-5 and merges with
		// 6-7 into 1-7. Adding 4 to [1-3, 7] instead gives [1-4, 7].
		for(int i=poss.Count-1;i > -1;i--){
			KeyIndexPos kip = (KeyIndexPos)poss[i];
			int hit = AddTail(kip,mpos);
			if(hit == 0){
				if(MargePos(kip,bkip) == true){
					poss.Remove(bkip);
				}
				return;
			}else if(hit == 1){
				if(AddHead(mpos,bkip) == false){
					poss.Insert(i+1,new KeyIndexPos(mpos));
				}
				return;
			}
			bkip = kip;
		}
		//３　頭に追加
		poss.Insert(0,new KeyIndexPos(mpos));
	}
	/// <summary>
	/// Classifies mpos against a run: 0 equals a single position, 1 is a range start, 2 a range
	/// end, 3 strictly inside a range, 9 the run lies wholly after mpos, and -1 the run lies wholly
	/// before it.
	/// </summary>
	public int HitRangePos(KeyIndexPos kip,int mpos){
		if(kip.m_epos == -1){
			if(kip.m_bpos == mpos){
				return 0;
			}
			if(mpos < kip.m_bpos){
				return 9;
			}
		}else{
			if(mpos == kip.m_bpos){
				return 1;
			}else if(mpos == kip.m_epos){
				return 2;
			}else if(mpos > kip.m_bpos && mpos < kip.m_epos){
				return 3;
			}else if(mpos < kip.m_bpos){
				return 9;
			}
		}
		return -1;
	}
	/// <summary>
	/// Removes one position from an ascending run list. Runs ending before it are skipped, and the
	/// first run that touches it or lies after it ends the walk. When a range shrinks to one
	/// position it is turned back into a single run.
	/// </summary>
	public void DeletePosArray(ArrayList poss,int mpos){
		for(int i=0;i<poss.Count;i++){
			KeyIndexPos kip = (KeyIndexPos)poss[i];
			int hit = HitRangePos(kip,mpos);
			if(hit < 9){
				if(hit == 0){
					poss.Remove(kip);
				}else if(hit == 1){
					kip.m_bpos++;
					if(kip.m_bpos == kip.m_epos){
						kip.m_epos = -1;//シングルポジション
					}
				}else if(hit == 2){
					kip.m_epos--;
					if(kip.m_bpos == kip.m_epos){
						kip.m_epos = -1;//シングルポジション
					}
				}else if(hit == 3){
					// Cutting out an inner position splits the range. For example, removing 3 from
					// 1-5 leaves 1-2 and inserts 4-5 after it; removing 2 from 1-3 leaves single 1
					// and single 3.
					int mepos = kip.m_epos;
					kip.m_epos = mpos - 1;
					if(kip.m_bpos == kip.m_epos){
						kip.m_epos = -1;//シングルポジション
					}
					KeyIndexPos nkip = null;
					if((mpos + 1) == mepos){
						nkip = new KeyIndexPos(mpos + 1);
					}else{
						nkip = new KeyIndexPos(mpos + 1,mepos);
					}
					poss.Insert(i+1,nkip);
				}else{
					continue;
				}
			}
			return;
		}
	}
	/// <summary>
	/// Adds position mpos under key dat directly in the in-memory m_block. The first key creates
	/// the first block, and a new key is inserted at the index GetKeyIndexRec reports. A block that
	/// grows too large is split, and both halves take their last key as m_dat.
	/// </summary>
	public void UpdateKeyDataReal(RtObject remote,string dat,int mpos){
		byte[] datdat = GetBytes(dat);
		if(m_block.Count == 0){
			KeyIndexBlock kib = new KeyIndexBlock();
			kib.m_dat = datdat;
			KeyIndexRec kir = new KeyIndexRec();
			kir.m_dat = datdat;
			AddPosArray(kir.m_poss,mpos);
			kib.m_rec = new MyArray();
			kib.m_rec.Add(kir);
			m_block.Add(kib);
			return;
		}
		KeyIndexBlock tempkib = GetKeyIndexBlock(m_block,datdat);
		if(tempkib != null){
			int no = -1;
			KeyIndexRec tempkir = GetKeyIndexRec(remote,tempkib,datdat,ref no);
			if(tempkir != null){
				AddPosArray(tempkir.m_poss,mpos);
				return;
			}
			tempkir = new KeyIndexRec();
			tempkir.m_dat = datdat;
			AddPosArray(tempkir.m_poss,mpos);
			// no is the insertion point from GetKeyIndexRec; -1 means the key sorts after every
			// record in the block.
			if(no > -1){
				tempkib.m_rec.Insert(no,tempkir);
			}else{
				tempkib.m_rec.Add(tempkir);
			}
			//ブロック内のレコードが制限値を超えたらブロックを分割
			if(tempkib.m_rec.Count > (m_divblock * 2)){
				KeyIndexBlock okib = new KeyIndexBlock();
				okib.m_rec = tempkib.m_rec.DivArray(m_divblock);
				tempkir = (KeyIndexRec)okib.m_rec.GetLast();
				okib.m_dat = tempkir.m_dat;
				m_block.Add(okib);
				tempkir = (KeyIndexRec)tempkib.m_rec.GetLast();
				tempkib.m_dat = tempkir.m_dat;
			}
		}
	}
	/// <summary>
	/// Only queues the change; the block files stay unchanged until Save runs.
	/// </summary>
	public void LocalUpdateKeyData(string dat,int mpos){
		m_uht.HTableAddObject(dat,mpos);
	}
	public void UpdateKeyData(string dat,int mpos){
		LocalUpdateKeyData(dat,mpos);
	}

	public void UpdateKeyDatasReal(RtObject remote,KeyIndexBlock kib){
		KeyIndexRec kir = (KeyIndexRec)kib.m_rec.GetFirst();
		while(kir != null){
			kir = (KeyIndexRec)kib.m_rec.GetNext();
		}
	}
	public void SaveKeyBlock(KeyIndexBlock kib,int no){
		if(m_block.Count == 0){
			SaveBlock(kib,no);
		}
	}
	/// <summary>
	/// 自分が入るブロックを返す
	/// </summary>
	/// <param name="mrec">検索開始位置</param>
	/// <param name="dat">検索データ</param>
	/// <returns>ヒットブロック</returns>
	public MyArray.MyRec GetHitBlock(MyArray block,MyArray.MyRec mrec,byte[] dat,ref int bno,
		System.IO.StreamWriter sw){
		// Moves forward from mrec to the first block whose largest key is at or above dat, or
		// stops at the last block. Incoming keys arrive in ascending order, so the walk never has
		// to go back.
		int fg = 0;
		fg = 0;
		while(fg == 0){
			KeyIndexBlock kib = (KeyIndexBlock)mrec.Val;
			int hit = Compare(kib.m_dat,dat);
			if(hit >= 0){//条件に達したらヒットと判定、このブロックに入る
				return mrec;
			}else if(mrec.nRec == null){
				return mrec;
			}else{
				mrec = block.GetNextRec();
			}
		}
		return null;
	}
	/// <summary>
	/// Adds each position of kir into mkir one at a time, so a range 5-9 costs five AddPosArray
	/// calls and the result keeps the run invariants.
	/// </summary>
	public void MargeMPosArray(KeyIndexRec mkir,KeyIndexRec kir){
		for(int i=0;i < kir.m_poss.Count;i++){
			KeyIndexPos kip = (KeyIndexPos)kir.m_poss[i];
			if(kip.m_epos == -1){
				AddPosArray(mkir.m_poss,kip.m_bpos);
			}else{
				for(int pos = kip.m_bpos;pos < kip.m_epos + 1; pos++){
					AddPosArray(mkir.m_poss,pos);
				}
			}
		}

	}
	/// <summary>
	/// Merges the incoming blocks in lblock into m_block and rewrites ctr.dat and every block file.
	/// ctr.dat is opened for overwrite before any merging starts.
	/// </summary>
	public void SaveKeyBlocks(MyArray lblock){
		string cfn = m_dn + "\\ki" + m_skey + "\\ctr.dat";
		StreamWriter sw = new StreamWriter(cfn,false,m_enc);
		// With no existing blocks, the incoming blocks are taken over as they are and numbered 0,
		// 1, 2, … in order.
		if(m_block.Count == 0){
			//新規No指定
			KeyIndexBlock tokib;
			int bno = 0;
			for(tokib = (KeyIndexBlock)lblock.GetFirst();tokib != null;
				tokib = (KeyIndexBlock)lblock.GetNext()){
				WriteBlockHead(sw,tokib.m_dat,bno);
				SaveBlock(tokib,bno);
				m_block.Add(tokib);
				bno++;
			}
		}else{
			MyArray.MyRec tomr =  m_block.GetFirstRec();
			KeyIndexBlock kib = null;
			int bno = 0;
			KeyIndexBlock frkib;
			KeyIndexRec frkir;
			for(frkib = (KeyIndexBlock)lblock.GetFirst();frkib != null;
				frkib = (KeyIndexBlock)lblock.GetNext()){
				for(frkir = (KeyIndexRec)frkib.m_rec.GetFirst();frkir != null;
					frkir = (KeyIndexRec)frkib.m_rec.GetNext()){
					// Once the walk reaches the last block, every later key falls into it, so no
					// further search is needed.
					if(tomr.nRec != null){
						tomr = GetHitBlock(m_block,tomr,frkir.m_dat,ref bno,sw);
					}
					kib = (KeyIndexBlock)tomr.Val;
					int no = -1;
					KeyIndexRec tokir = GetKeyIndexRec(null,kib,frkir.m_dat,ref no);
					//重複判定
					if(tokir != null){//完全一致
						MargeMPosArray(tokir,frkir);
					}else{
						// Appending after the last record makes the new key the block's largest,
						// so m_dat is raised to it.
						if(no > -1){
							kib.m_rec.Insert(no,frkir);
						}else{
							kib.m_rec.Add(frkir);
							kib.m_dat = frkir.m_dat;
						}
						//制限値を超えたらブロックを分割
						if(kib.m_rec.Count > (m_divblock *2)){
							KeyIndexBlock okib = new KeyIndexBlock();
							okib.m_rec = kib.m_rec.DivArray(m_divblock);
							//キーをセットする
							tokir = (KeyIndexRec)okib.m_rec.GetLast();
							okib.m_dat = tokir.m_dat;
							m_block.InsertAfter(-2,okib);
							tokir = (KeyIndexRec)kib.m_rec.GetLast();
							kib.m_dat = tokir.m_dat;
						}
					}
				}
			}
			//　↑　一括反映
			SaveAllBlocks(sw);
		}
		sw.Close();
	}
	/// <summary>
	/// Renumbers the blocks consecutively from 0 in list order, writing each head line and then the
	/// block itself. Unloaded blocks are handled by SaveBlock renaming their parked file.
	/// </summary>
	private void SaveAllBlocks(StreamWriter sw){
		int bno = 0;
		for(KeyIndexBlock kib = (KeyIndexBlock)m_block.GetFirst();kib != null;
			kib = (KeyIndexBlock)m_block.GetNext()){
			WriteBlockHead(sw,kib.m_dat,bno);
			SaveBlock(kib,bno);
			bno++;
		}
	}
	/// <summary>
	/// Each incoming block goes to the attached sub-object when there is one; otherwise it is
	/// handled locally.
	/// </summary>
	public void UpdateKeyDatas(MyArray lblock){
		for(KeyIndexBlock kib = (KeyIndexBlock)lblock.GetFirst();kib != null;
			kib = (KeyIndexBlock)lblock.GetNext()){
			if(m_subobj != null){
				m_subobj.UpdateKeyDatas(m_dn,m_skey,kib,m_myhost,m_ffind,m_type);
			}else{
				UpdateKeyDatasReal(null,kib);
			}
		}
	}
	/// <summary>
	/// Removes every position of kir from mkir, expanding ranges into single positions.
	/// </summary>
	public void DeleteMPosArray(KeyIndexRec mkir,KeyIndexRec kir){
		for(int i=0;i < kir.m_poss.Count;i++){
			KeyIndexPos kip = (KeyIndexPos)kir.m_poss[i];
			if(kip.m_epos == -1){
				DeletePosArray(mkir.m_poss,kip.m_bpos);
			}else{
				for(int pos = kip.m_bpos;pos < kip.m_epos + 1; pos++){
					DeletePosArray(mkir.m_poss,pos);
				}
			}
		}

	}
	/// <summary>
	/// Applies the deletions in lblock to m_block with the same forward walk as SaveKeyBlocks. A
	/// record whose list becomes empty is removed, and all blocks are then rewritten.
	/// </summary>
	public void DeleteKeyBlocks(MyArray lblock){
		string cfn = m_dn + "\\ki" + m_skey + "\\ctr.dat";
		StreamWriter sw = new StreamWriter(cfn,false,m_enc);
		if(m_block.Count > 0){
			MyArray.MyRec tomr = m_block.GetFirstRec();
			KeyIndexBlock tokib;
			KeyIndexRec tokir;
			KeyIndexBlock frkib;
			KeyIndexRec frkir;
			int bno = 0;
			for(frkib = (KeyIndexBlock)lblock.GetFirst();frkib != null;
				frkib = (KeyIndexBlock)lblock.GetNext()){
				for(frkir = (KeyIndexRec)frkib.m_rec.GetFirst();frkir != null;
					frkir = (KeyIndexRec)frkib.m_rec.GetNext()){
					if(tomr.nRec != null){
						tomr = GetHitBlock(m_block,tomr,frkir.m_dat,ref bno,sw);
					}
					tokib = (KeyIndexBlock)tomr.Val;
					int no = -1;
					tokir = GetKeyIndexRec(null,tokib,frkir.m_dat,ref no);
					//重複判定
					if(tokir != null){//KeyHit
						DeleteMPosArray(tokir,frkir);
						if(tokir.m_poss.Count == 0){
							tokib.m_rec.RemoveAt(no);
						}
					}
				}
			}
			SaveAllBlocks(sw);
		}
		sw.Close();
	}
	/// <summary>
	/// Queues the deletion in m_dht and also records it in the m_dds block array, using the same
	/// insert and split rules as UpdateKeyDataReal.
	/// </summary>
	public void LocalDeleteKeyData(string dat,int mpos){
		m_dht.HTableAddObject(dat,mpos);
		byte[] datdat = GetBytes(dat);
		if(m_dds.Count == 0){
			KeyIndexBlock kib = new KeyIndexBlock();
			kib.m_dat = datdat;
			KeyIndexRec kir = new KeyIndexRec();
			kir.m_dat = datdat;
			AddPosArray(kir.m_poss,mpos);
			kib.m_rec = new MyArray();
			kib.m_rec.Add(kir);
			m_dds.Add(kib);
			return;
		}
		KeyIndexBlock tempkib = GetKeyIndexBlock(m_dds,datdat);
		if(tempkib != null){
			int no = -1;
			KeyIndexRec tempkir = GetKeyIndexRec(null,tempkib,datdat,ref no);
			if(tempkir != null){
				AddPosArray(tempkir.m_poss,mpos);
				return;
			}
			tempkir = new KeyIndexRec();
			tempkir.m_dat = datdat;
			AddPosArray(tempkir.m_poss,mpos);
			if(no > -1){
				tempkib.m_rec.Insert(no,tempkir);
			}else{
				tempkib.m_rec.Add(tempkir);
			}
			//ブロック内のレコードが制限値を超えたらブロックを分割
			if(tempkib.m_rec.Count > (m_divblock * 2)){
				KeyIndexBlock okib = new KeyIndexBlock();
				okib.m_rec = tempkib.m_rec.DivArray(m_divblock);
				//キーをセットする
				tempkir = (KeyIndexRec)okib.m_rec.GetLast();
				okib.m_dat = tempkir.m_dat;
				m_dds.InsertAfter(-2,okib);
				tempkir = (KeyIndexRec)tempkib.m_rec.GetLast();
				tempkib.m_dat = tempkir.m_dat;
			}
		}
	}
	public void DeleteKeyData(string dat,int mpos){
		LocalDeleteKeyData(dat,mpos);
	}
	/// <summary>
	/// Serialises one record in the binary block format: 10 bytes of header, then 5 bytes per
	/// single position and 9 per range. The length prefix excludes its own 8 bytes.
	/// </summary>
	public byte[] GetBmRecByte(KeyIndexRec kir)
	{
		byte[] ret = null;
		long ttlen = 10 + kir.m_dat.Length;
		for(int i = 0;i < kir.m_poss.Count;i++){
			KeyIndexPos kip = (KeyIndexPos)kir.m_poss[i];
			if(kip.m_epos == -1){
				ttlen += 5;
			}else{
				ttlen += 9;
			}
		}
		int tt = 0;
		ret = new byte[ttlen];
		ByteFunc.SetLong(ttlen - 8,ret,0);
		tt += 8;
		ByteFunc.SetShort(kir.m_dat.Length,ret,tt);
		tt += 2;
		ByteFunc.SetByte(kir.m_dat,ret,tt,kir.m_dat.Length);
		tt += kir.m_dat.Length;
		for(int i = 0;i < kir.m_poss.Count;i++){
			KeyIndexPos kip = (KeyIndexPos)kir.m_poss[i];
			if(kip.m_epos == -1){
				ByteFunc.SetInt(kip.m_bpos,ret,tt);
				tt += 4;
				ByteFunc.SetByte((byte)0,ret,tt);
				tt++;
			}else{
				ByteFunc.SetInt(kip.m_bpos,ret,tt);
				tt += 4;
				ByteFunc.SetByte((byte)1,ret,tt);
				tt++;
				ByteFunc.SetInt(kip.m_epos,ret,tt);
				tt += 4;
			}
		}
		return ret;
	}
	/// <summary>
	/// Writes positions as comma-separated base-62 numbers with "b-e" for ranges, the form
	/// ReadBlock parses. An empty list gives "".
	/// </summary>
	public string GetBmRecString(StringUtil su,ArrayList poss)
	{
		if(su == null){
			su = new StringUtil();
		}
		string ret = "";
		if(poss.Count == 1){
			KeyIndexPos kip = (KeyIndexPos)poss[0];
			if(kip.m_epos == -1){
				ret = su.ToNumString62(kip.m_bpos);
			}else{
				ret = su.ToNumString62(kip.m_bpos) + "-" + su.ToNumString62(kip.m_epos);
			}
		}else{
			WsString ws = new WsString();
			for(int i = 0;i < poss.Count;i++){
				KeyIndexPos kip = (KeyIndexPos)poss[i];
				if(i > 0){
					ws.Write(",");
				}
				if(kip.m_epos == -1){
					ws.Write(su.ToNumString62(kip.m_bpos));
				}else{
					ws.Write(su.ToNumString62(kip.m_bpos) + "-" + su.ToNumString62(kip.m_epos));
				}
			}
			ret = ws.GetString();
		}
		return ret;
	}
	/// <summary>
	/// Writes block kib as dat-no.dat, then unloads it by setting m_rec to null and sets m_bno to
	/// no.
	/// </summary>
	public void SaveBlock(KeyIndexBlock kib,int no){
		//ローカルブロックの場合
		if(kib.m_rec == null){
			// A block whose records were never loaded still has its content in the parked file of
			// its old number, so that file is renamed to the new number instead of being
			// rewritten.
			string fn = m_dn + "\\ki" + m_skey + "\\dat-" + kib.m_bno.ToString() + ".dat" + "$$$";
			string fn2 = m_dn + "\\ki" + m_skey + "\\dat-" + no.ToString() + ".dat";
			if(File.Exists(fn) == true){
				System.IO.File.Move(fn,fn2);
			}
			kib.m_bno = no;
			return;
		}
		// The parked copy under the old number is out of date once the loaded records are written,
		// so it is removed. File.Delete does not fail on a missing file.
		if(kib.m_bno > -1){
			string fn = m_dn + "\\ki" + m_skey + "\\dat-" + kib.m_bno.ToString() + ".dat" + "$$$";
			System.IO.File.Delete(fn);
		}

		if(m_binary == 0){
			StreamWriter sw = new StreamWriter(
				m_dn + "\\ki" + m_skey + "\\dat-" + no.ToString() + ".dat",false,m_enc);
			StringUtil su = new StringUtil();
			for(int k=0;k<kib.m_rec.Count;k++){
				KeyIndexRec kir = (KeyIndexRec)kib.m_rec.Get(k);
				sw.WriteLine(GetString(kir.m_dat) + "\t" + GetBmRecString(su,kir.m_poss));
			}
			sw.Close();
		}else{
			FileStream fs = new System.IO.FileStream(m_dn + "\\ki" + m_skey + "\\dat-" + no.ToString() + ".dat",
				System.IO.FileMode.Create,System.IO.FileAccess.ReadWrite);
			StringUtil su = new StringUtil();
			for(int k=0;k<kib.m_rec.Count;k++){
				KeyIndexRec kir = (KeyIndexRec)kib.m_rec.Get(k);
				byte[] outb = GetBmRecByte(kir);
				fs.Write(outb,0,outb.Length);
			}
			fs.Close();
		}
		kib.m_rec.Clear();
		kib.m_bno = no;
		kib.m_rec = null;
	}
	/// <summary>
	/// In-memory form of SaveBlock for sync. Entry 0 is the block's old number as 4 bytes. Entry 1
	/// is the text content, or null for an unloaded block, which tells SaveSubData to rename the
	/// parked file instead.
	/// </summary>
	public byte[][] SaveBlockData(KeyIndexBlock kib,int no){
		//ローカルブロックの場合
		byte[][] ret = null;
		if(kib.m_rec == null){
			ret = new byte[2][];
			ret[0] = new byte[4];
			ByteFunc.SetInt(kib.m_bno,ret[0],0);
		}else{
			ret = new byte[2][];
			ret[0] = new byte[4];
			ByteFunc.SetInt(kib.m_bno,ret[0],0);

			WsString ws = new WsString();
			StringUtil su = new StringUtil();
			for(int k=0;k<kib.m_rec.Count;k++){
				KeyIndexRec kir = (KeyIndexRec)kib.m_rec.Get(k);
				ws.Write(GetString(kir.m_dat) + "\t" + GetBmRecString(su,kir.m_poss) + "\r\n");
			}
			ret[1] = ws.GetBuffer();
			ws.Close();

			kib.m_rec.Clear();
			kib.m_bno = no;
			kib.m_rec = null;
		}
		return ret;
	}
	public void WriteBlockHead(WsString ws,byte[] dat,int no){
		string t = GetString(dat);
		ws.Write(t + "\r\n");
	}
	public void WriteBlockHead(StreamWriter sw,byte[] dat,int no){
		string t = GetString(dat);
		sw.WriteLine(t);
	}
	/// <summary>
	/// Like GetHitBlock, but each block the walk passes is finished: its head line is written to ws
	/// and its data is added to bar under the next consecutive number.
	/// </summary>
	public MyArray.MyRec GetHitBlockSO(System.Collections.ArrayList bar,
		MyArray block,MyArray.MyRec mrec,byte[] dat,ref int bno,WsString ws){
		int fg = 0;
		fg = 0;
		while(fg == 0){
			KeyIndexBlock kib = (KeyIndexBlock)mrec.Val;
			int hit = Compare(kib.m_dat,dat);
			if(hit >= 0){//条件に達したらヒットと判定、このブロックに入る
				return mrec;
			}else if(mrec.nRec == null){
				return mrec;
			}else{
				WriteBlockHead(ws,kib.m_dat,bno);
				byte[][] outb = SaveBlockData(kib,bno);
				bar.Add(outb);
				++bno;
				mrec = block.GetNextRec();
			}
		}
		return null;
	}
	/// <summary>
	/// Parses the buffer written by MakeSendData. It holds a block count, and per block its number,
	/// key length, key and record count, then per record its key length, key, position count and
	/// 8-byte (start, end) pairs.
	/// </summary>
	public MyArray MakeReciveData(byte[] sb){
		MyArray lblock = new MyArray();
		int p = 0;
		int tcount =  ByteFunc.SubInt(sb,0);
		p += 4;
		for(int i=0;i<tcount;i++){
			KeyIndexBlock kib = new KeyIndexBlock();
			kib.m_bno = ByteFunc.SubInt(sb,p);
			p += 4;
			int keylen = ByteFunc.SubInt(sb,p);
			p += 4;
			kib.m_dat = new byte[keylen];
			ByteFunc.SubByte(kib.m_dat,sb,p,keylen);
			p += keylen;
			int reccount = ByteFunc.SubInt(sb,p);
			p += 4;
			// A block sent with 0 records stays unloaded, with m_rec null.
			if(reccount > 0){
				kib.m_rec = new MyArray();
				for(int j=0;j<reccount;j++){
					KeyIndexRec kir = new KeyIndexRec();
					keylen = ByteFunc.SubInt(sb,p);
					p += 4;
					kir.m_dat = new byte[keylen];
					ByteFunc.SubByte(kir.m_dat,sb,p,keylen);
					p += keylen;
					int bmcount = ByteFunc.SubInt(sb,p);
					p += 4;
					for(int k=0;k<bmcount;k++){
						int bpos = ByteFunc.SubInt(sb,p);
						p += 4;
						int epos = ByteFunc.SubInt(sb,p);
						p += 4;
						KeyIndexPos bmrec = new KeyIndexPos(bpos,epos);
						kir.m_poss.Add(bmrec);
					}
					kib.m_rec.Add(kir);
				}
			}
			lblock.Add(kib);
		}
		return lblock;
	}

	/// <summary>
	/// Writes sync output under maindb\m_co\m_table\ki+key, creating the directories. rb[0] becomes
	/// ctr.dat, and each pair rb[i], rb[i+1] is block (i-1)/2. For example, with rb.Length 5, block
	/// 0 uses entries 1 and 2 and block 1 uses entries 3 and 4. Nothing happens when maindb is
	/// empty.
	/// </summary>
	public void SaveSubData(string maindb,byte[][] rb){
		if(maindb != ""){
			//ディレクトリを作っておく
			if(System.IO.Directory.Exists(maindb + "\\" + m_co) == false){
				System.IO.Directory.CreateDirectory(maindb + "\\" + m_co);
			}
			if(System.IO.Directory.Exists(maindb + "\\" + m_co + "\\" + m_table) == false){
				System.IO.Directory.CreateDirectory(maindb + "\\" + m_co + "\\" + m_table);
			}
			if(System.IO.Directory.Exists(maindb + "\\" + m_co + "\\" + m_table + "\\" + "ki" + m_skey) == false){
				System.IO.Directory.CreateDirectory(maindb + "\\" + m_co + "\\" + m_table + "\\" + "ki" + m_skey);
			}
			string fn = maindb + "\\" + m_co + "\\" + m_table + "\\" + "ki" + m_skey + "\\" + "ctr.dat";
			if(System.IO.File.Exists(fn) == true){
				System.IO.File.Delete(fn);
			}
			FileStream fs  = null;
			if(rb[0] != null){
				fs = new System.IO.FileStream(fn,System.IO.FileMode.Create,System.IO.FileAccess.ReadWrite);
				fs.Write(rb[0],0,rb[0].Length);
				fs.Close();
			}
			for(int i = 1;i < rb.Length; i += 2){
				// No content means the block was not loaded, so its parked file under the old
				// number is renamed to the new one.
				if(rb[i+1] == null){
					int no = ByteFunc.SubInt(rb[i],0);
					string fnold = maindb + "\\" + m_co + "\\" + m_table + "\\" + "ki" + m_skey + "\\dat-" + no.ToString() + ".dat" + "$$$";
					string fnnew = maindb + "\\" + m_co + "\\" + m_table + "\\" + "ki" + m_skey + "\\dat-" + ((i - 1)/2).ToString() + ".dat";
					if(System.IO.File.Exists(fnold) == true){
						System.IO.File.Move(fnold,fnnew);
					}
				}else{
					// With new content, the parked old copy is removed and the content is written
					// under the new number.
					int no = ByteFunc.SubInt(rb[i],0);
					if(no > -1){
						string fnold = maindb + "\\" + m_co + "\\" + m_table + "\\" + "ki" + m_skey + "\\dat-" + no.ToString() + ".dat" + "$$$";
						System.IO.File.Delete(fnold);
					}
					string fnnew = maindb + "\\" + m_co + "\\" + m_table + "\\" + "ki" + m_skey + "\\dat-" + ((i - 1)/2).ToString() + ".dat";
					fs = new System.IO.FileStream(fnnew,System.IO.FileMode.Create,System.IO.FileAccess.ReadWrite);
					fs.Write(rb[i+1],0,rb[i+1].Length);
					fs.Close();
				}
			}
		}
	}
	/// <summary>
	/// Takes the last two path segments; for "a\b\c", m_co is "b" and m_table is "c".
	/// </summary>
	public void SetCoTable(string dn){
		string[] work = dn.Split('\\');
		m_co = work[work.Length - 2];
		m_table = work[work.Length - 1];
	}
	/// <summary>
	/// Loads heads from control bytes and adds an unloaded KeyIndexBlock for each head added by
	/// this call, so block records are read only when first needed.
	/// </summary>
	private void OpenBlocks(byte[] rb){
		int s = m_bheads.Count;
		Open(rb);
		for(int i=s;i<m_bheads.Count;i++){
			BlockHead bh = (BlockHead)m_bheads[i];
			KeyIndexBlock kib = new KeyIndexBlock();
			kib.m_bno = bh.bno;
			kib.m_dat = GetBytes(bh.key);
			m_block.Add(kib);
		}
	}
	/// <summary>
	/// Returns the whole file as bytes, or null when the file does not exist.
	/// </summary>
	public byte[] GetFileData(string fname){
		byte[] ret = null;
		if(File.Exists(fname) == true){
			System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Open);
			ret = new byte[fs.Length];
			fs.Read(ret,0,ret.Length);
			fs.Close();
		}
		return ret;
	}
	/// <summary>
	/// Merges the incoming serialised additions sb into the index at dn, read from the remote
	/// object or from the maindb tree. It returns the rebuilt control and block data in the
	/// SaveSubData layout, or null when dreturn is 1.
	/// </summary>
	public byte[][] ReadSaveDataSO(RtObject remote,string dn,string skey,byte[] sb,
		string maindb,int dreturn){
		byte[] inb = null;
		{
			SetCoTable(dn);
			m_subdn = maindb;
			if(m_subdn == ""){
				//下位がリモートの時
				inb = remote.GetFileData(dn + "\\ki" + skey + "\\ctr.dat");
			}else{
				//ローカルの時
				inb = GetFileData(m_subdn + "\\" + m_co + "\\" + m_table + "\\ki" + skey + "\\ctr.dat");
			}
			if(inb != null){
				OpenBlocks(inb);
			}
		}
		byte[][] rb = null;
		MyArray lblock = MakeReciveData(sb);
		// No existing index: every incoming block is numbered in order and written out as it is.
		if(m_block.Count == 0){
			rb = new byte[lblock.Count * 2 + 1][];
			KeyIndexBlock tokib;
			WsString ws = new WsString();
			int bno = 0;
			for(tokib = (KeyIndexBlock)lblock.GetFirst();tokib != null;
				tokib = (KeyIndexBlock)lblock.GetNext()){
    			WriteBlockHead(ws,tokib.m_dat,bno);
				byte[][] outb = SaveBlockData(tokib,bno);
				rb[bno * 2 +1] = outb[0];
				rb[bno * 2 +1 + 1] = outb[1];
				bno++;
			}
			rb[0] = ws.GetBuffer();
			ws.Close();

			SaveSubData(maindb,rb);
			if(dreturn == 1){
				rb = null;
			}
		}else{
			MyArray.MyRec tomr =  m_block.GetFirstRec();
			WsString ws = new WsString();
			System.Collections.ArrayList bar = new System.Collections.ArrayList();
			byte[][] outb = null;
			int bno = 0;
			KeyIndexBlock frkib;
			KeyIndexRec frkir;
			KeyIndexBlock tokib;
			KeyIndexRec tokir;
			for(frkib = (KeyIndexBlock)lblock.GetFirst();frkib != null;
				frkib = (KeyIndexBlock)lblock.GetNext()){
				for(frkir = (KeyIndexRec)frkib.m_rec.GetFirst();frkir != null;
					frkir = (KeyIndexRec)frkib.m_rec.GetNext()){
					// Blocks the walk leaves behind are finished at once by GetHitBlockSO, so
					// output stays in block order.
					if(tomr.nRec != null){
						tomr = GetHitBlockSO(bar,m_block,tomr,frkir.m_dat,ref bno,ws);
					}
					tokib = (KeyIndexBlock)tomr.Val;
					int no = -1;
					tokir = GetKeyIndexRec(remote,tokib,frkir.m_dat,ref no);
					//重複判定
					if(tokir != null){//完全一致
						MargeMPosArray(tokir,frkir);
					}else{
						if(no > -1){
							tokib.m_rec.Insert(no,frkir);
						}else{
							tokib.m_rec.Add(frkir);
							tokib.m_dat = frkir.m_dat;
						}
						//制限値を超えたらブロックを分割
						if(tokib.m_rec.Count > (m_divblock * 2)){
							KeyIndexBlock okib = new KeyIndexBlock();
							okib.m_rec = tokib.m_rec.DivArray(m_divblock);
							//キーをセットする
							tokir = (KeyIndexRec)okib.m_rec.GetLast();
							okib.m_dat = tokir.m_dat;
							m_block.InsertAfter(-2,okib);
							tokir = (KeyIndexRec)tokib.m_rec.GetLast();
							tokib.m_dat = tokir.m_dat;
							// After a split, if the block's new largest key is below the incoming
							// key, the walk has already passed that block, so it is finished now
							// and the cursor moves to the next block.
							if(Compare(tokib.m_dat,frkir.m_dat) < 0){
								WriteBlockHead(ws,tokib.m_dat,bno);
								outb = SaveBlockData(tokib,bno);
								bar.Add(outb);
								++bno;
								tomr = m_block.GetNextRec();
							}
						}
					}
				}
			}
			//保存　For同期
			// The block the walk ends on and every block after it have not been written yet, so
			// they are flushed here.
			for(MyArray.MyRec mr = tomr;mr != null;mr = mr.nRec){
				tokib = (KeyIndexBlock)mr.Val;
				WriteBlockHead(ws,tokib.m_dat,bno);
				outb = SaveBlockData(tokib,bno);
				bar.Add(outb);
				++bno;
			}
			rb = new byte[bar.Count * 2 + 1][];

			rb[0] = ws.GetBuffer();
			for(int i=0;i<bar.Count;i++){
				outb = (byte[][])bar[i];
				rb[i * 2 +1] = outb[0];
				rb[i * 2 +1 + 1] = outb[1];
			}
			ws.Close();

			// Each renumbered local block file is parked as $$$ before SaveSubData runs, because
			// SaveSubData looks up old blocks by their parked names.
			if(maindb != ""){
				for(int i=0;i<bar.Count;i++){
					outb = (byte[][])bar[i];
					int ono = ByteFunc.SubInt(outb[0],0);
					if(ono > -1){
						string ofn = m_subdn + "\\" + m_co + "\\" + m_table + "\\ki" + m_skey + "\\dat-" + ono.ToString() + ".dat";
						System.IO.File.Move(ofn,ofn + "$$$");
					}
				}
			}
			SaveSubData(maindb,rb);
			if(dreturn == 1){
				rb = null;
			}
		}
		// The block list is dropped so the next sync starts from a fresh read of ctr.dat.
		m_block.Clear();
		m_block = new MyArray();
		return rb;
	}
	/// <summary>
	/// Deletion counterpart of ReadSaveDataSO: control data always comes from the remote object,
	/// records left with no positions are removed, and the result is returned without being written
	/// to disk. It is null when the index has no blocks.
	/// </summary>
	public byte[][] ReadDeleteDataSO(RtObject remote,string dn,string skey,byte[] sb,
		string maindb,int dreturn){
		byte[] inb = remote.GetFileData(dn + "\\ki" + skey + "\\ctr.dat");
		if(inb != null){
			OpenBlocks(inb);
		}
		byte[][] rb = null;
		MyArray lblock = MakeReciveData(sb);
		if(m_block.Count > 0){
			MyArray.MyRec tomr = m_block.GetFirstRec();
			KeyIndexBlock tokib;
			KeyIndexRec tokir;
			KeyIndexBlock frkib;
			KeyIndexRec frkir;
			WsString ws = new WsString();
			System.Collections.ArrayList bar = new System.Collections.ArrayList();
			byte[][] outb = null;
			int bno = 0;
			for(frkib = (KeyIndexBlock)lblock.GetFirst();frkib != null;
				frkib = (KeyIndexBlock)lblock.GetNext()){
				for(frkir = (KeyIndexRec)frkib.m_rec.GetFirst();frkir != null;
					frkir = (KeyIndexRec)frkib.m_rec.GetNext()){
					if(tomr.nRec != null){
						tomr = GetHitBlockSO(bar,m_block,tomr,frkir.m_dat,ref bno,ws);
					}
					tokib = (KeyIndexBlock)tomr.Val;
					int no = -1;
					tokir = GetKeyIndexRec(remote,tokib,frkir.m_dat,ref no);
					//重複判定
					if(tokir != null){//完全一致
						DeleteMPosArray(tokir,frkir);
						if(tokir.m_poss.Count == 0){
							tokib.m_rec.RemoveAt(no);
						}
					}
				}
			}
			for(MyArray.MyRec mr = tomr;mr != null;mr = mr.nRec){
				tokib = (KeyIndexBlock)mr.Val;
				WriteBlockHead(ws,tokib.m_dat,bno);
				outb = SaveBlockData(tokib,bno);
				bar.Add(outb);
				++bno;
			}
			rb = new byte[bar.Count * 2 + 1][];
			rb[0] = ws.GetBuffer();
			for(int i=0;i<bar.Count;i++){
				outb = (byte[][])bar[i];
				rb[i * 2 +1] = outb[0];
				rb[i * 2 +1 + 1] = outb[1];
			}
			ws.Close();
		}
		m_block.Clear();
		m_block = new MyArray();
		return rb;
	}
	/// <summary>
	/// Serialises blocks in the layout MakeReciveData reads; every position is sent as a (start,
	/// end) pair, with end -1 for a single position.
	/// </summary>
	public byte[] MakeSendData(MyArray uds){
		byte[] ret = null;
		System.IO.MemoryStream ms = new MemoryStream();
		byte[] intb = new byte[8];
		ByteFunc.SetInt(uds.Count,intb,0);
		ms.Write(intb,0,4);
		KeyIndexBlock tokib;
		KeyIndexRec tokir;
		int i;
		KeyIndexPos bmrec;
		for(tokib = (KeyIndexBlock)uds.GetFirst();tokib != null;
			tokib = (KeyIndexBlock)uds.GetNext()){
			ByteFunc.SetInt(tokib.m_bno,intb,0);
			ms.Write(intb,0,4);
			ByteFunc.SetInt(tokib.m_dat.Length,intb,0);
			ms.Write(intb,0,4);
			ms.Write(tokib.m_dat,0,tokib.m_dat.Length);
			// An unloaded block is sent with a record count of 0, and the receiver keeps it
			// unloaded.
			if(tokib.m_rec == null){
				ByteFunc.SetInt(0,intb,0);
				ms.Write(intb,0,4);
			}else{
				ByteFunc.SetInt(tokib.m_rec.Count,intb,0);
				ms.Write(intb,0,4);
				for(tokir = (KeyIndexRec)tokib.m_rec.GetFirst();tokir != null;
					tokir = (KeyIndexRec)tokib.m_rec.GetNext()){
					ByteFunc.SetInt(tokir.m_dat.Length,intb,0);
					ms.Write(intb,0,4);
					ms.Write(tokir.m_dat,0,tokir.m_dat.Length);
					ByteFunc.SetInt(tokir.m_poss.Count,intb,0);
					ms.Write(intb,0,4);
					for(i = 0;i < tokir.m_poss.Count;i++){
						bmrec = (KeyIndexPos)tokir.m_poss[i];
						ByteFunc.SetInt(bmrec.m_bpos,intb,0);
						ByteFunc.SetInt(bmrec.m_epos,intb,4);
						ms.Write(intb,0,8);
					}
				}
			}
		}
		ms.Flush();
		ms.Seek(0,SeekOrigin.Begin);
		ret = new byte[ms.Length];
		ms.Read(ret,0,ret.Length);
		ms.Close();
		return ret;
	}
	/// <summary>
	/// Rewrites ctr.dat as one "key\tsummary" line per head in m_bheads order. With no heads, the
	/// old file is deleted and none is written.
	/// </summary>
	public void WriteCtrlDat(StringUtil su,string dn,string lkey,Encoding enc){
		string fn = dn + "\\" + lkey + "\\ctr.dat"; 
		if(File.Exists(fn)){
			File.Delete(fn);
		}
		if(m_bheads.Count > 0){
			StreamWriter sw = new StreamWriter(fn,false,enc);
			for(int i =0;i < m_bheads.Count;i++){
				BlockHead bh = (BlockHead)m_bheads[i];
				sw.WriteLine(bh.key + "\t" + bh.ht.m_mpa.GetMPosArrayString(bh.m_bposs));
			}
			sw.Close();
		}
	}

	/// <summary>
	/// Returns the first head whose key is at or above key. A key beyond every head goes to the
	/// last block, whose key is raised so that it covers the new key.
	/// </summary>
	public BlockHead GetBlockHead(string key){
		BlockHead rbh = null;
		for(int i =0;i < m_bheads.Count;i++){
			rbh = (BlockHead)m_bheads[i];
			int hit = rbh.key.CompareTo(key);
			if(hit >= 0){
				return rbh;
			}
		}
		rbh = (BlockHead)m_bheads[m_bheads.Count - 1];
		rbh.key = key;
		return rbh;
	}
	/// <summary>
	/// Merges the queued additions in ht into the block files, then renumbers the blocks and splits
	/// large ones, and finally rewrites ctr.dat.
	/// </summary>
	public void MargeBlock(StringUtil su,string dn,string key,HTable ht,Encoding enc){
		int bno = 0;
		// A new index is cut into blocks of 2000 keys in table order, each head taking the last
		// key it holds.
		if(m_bheads.Count == 0){
			BlockHead bh = new BlockHead();
			for(int i = 0;i < ht.hsidx.Count;i++){
				HTable.HTableObj hto = (HTable.HTableObj)ht.hsidx[i];
				HTable.HTableObj ohto = ht.ConvertMPosArrayObj(hto);
				bh.ht.hsidx.Add(ohto);
				bh.key = hto.key;
				if(bh.ht.hsidx.Count == 2000){
					bh.bno = bno++;
					bh.SaveBlock(su,dn,key,enc);
					m_bheads.Add(bh);
					bh = new BlockHead();
				}
			}
			if(bh.ht.hsidx.Count > 0){
				bh.bno = bno++;
				bh.SaveBlock(su,dn,key,enc);
				m_bheads.Add(bh);
			}
		}else{
			// For an existing index, consecutive additions that fall into the same block share one
			// load; moving to a different block saves the current one and reads the next.
			BlockHead bh = null;
			for(int i = 0;i < ht.hsidx.Count;i++){
				HTable.HTableObj hto = (HTable.HTableObj)ht.hsidx[i];
				BlockHead bkbh = GetBlockHead(hto.key);
				if(bh != null){
					if(bh.bno != bkbh.bno){
						bh.SaveBlock(su,dn,key,enc);
						bkbh.ReadBlock(su,dn,key,enc,"");
						bh = bkbh;
					}
				}else{
					bkbh.ReadBlock(su,dn,key,enc,"");
					bh = bkbh;
				}
				bh.ht.HTableAddArray(hto.key,hto.objs);
			}
			if(bh != null){
				bh.SaveBlock(su,dn,key,enc);
			}
			// Every block is parked as $$$ before any renumbering, so the moves and split writes
			// below cannot overwrite a file still waiting.
			System.Collections.ArrayList outbhs = new System.Collections.ArrayList();
			for(int i =0;i < m_bheads.Count;i++){
				bh = (BlockHead)m_bheads[i];
				bh.MoveBlock(dn,key,-1);
			}
			for(int i =0;i < m_bheads.Count;i++){
				bh = (BlockHead)m_bheads[i];
				// count is -1 for a head loaded by Open and not saved in this merge, so only
				// blocks touched here can be split.
				if(bh.count >= 4000){
					// Chunk size is count / bsize + bsize. For 4500 keys, bsize is 2 and chunks
					// hold 2252 then 2248; for 6100 keys, bsize is 3 and chunks hold 2036, 2036
					// and 2028.
					int bsize = bh.count / 2000;
					int deviceSize = bh.count / bsize + bsize ;
					bh.ReadBlock(su,dn,key,enc,"$$$");
					BlockHead tbh = new BlockHead();
					for(int j =0;j < bh.ht.hsidx.Count;j++){
						HTable.HTableObj hto = (HTable.HTableObj)bh.ht.hsidx[j];
						tbh.ht.hsidx.Add(hto);
						tbh.key = hto.key;
						if(tbh.ht.hsidx.Count == deviceSize){
							tbh.bno = bno;
							tbh.SaveBlock(su,dn,key,enc);
							bno++;
							outbhs.Add(tbh);
							tbh.ht = new HTable();
							tbh = new BlockHead();
						}
					}
					if(tbh.ht.hsidx.Count > 0){
						tbh.bno = bno;
						tbh.SaveBlock(su,dn,key,enc);
						outbhs.Add(tbh);
						bno++;
					}
					bh.DeleteBlock(dn,key,"$$$");
				}else{
					bh.MoveBlock(dn,key,bno);
					outbhs.Add(bh);
					bno++;
				}
			}
			// Parked copies that were renamed no longer exist; this removes whatever is left.
			for(int i =0;i < m_bheads.Count;i++){
				bh = (BlockHead)m_bheads[i];
				bh.DeleteBlock(dn,key,"$$$");
			}
			m_bheads = outbhs;
		}
		WriteCtrlDat(su,dn,key,enc);
	}

	/// <summary>
	/// Takes the positions queued in ht out of their keys in the block files under dn\key; a
	/// key left with none is dropped.
	/// </summary>
	public void DeleteBlockData(StringUtil su,string dn,string key,HTable ht,Encoding enc){
		// Blocks are switched as in MargeBlock: the block in hand is saved before the next one is
		// read. ctr.dat is rewritten only when at least one block was touched.
		BlockHead bh = null;
		for(int i = 0;i < ht.hsidx.Count;i++){
			HTable.HTableObj hto = (HTable.HTableObj)ht.hsidx[i];
			int bno = GetFBlock(hto.key);
			if(bno > -1){
				if(bh != m_bheads[bno]){
					if(bh != null){
						bh.SaveBlock(su,dn,key,enc);
					}
					bh = (BlockHead)m_bheads[bno];
					bh.ReadBlock(su,dn,key,enc,"");
				}
				int ins = -1;
				int no = bh.ht.GetHsKeyNo(hto.key,ref ins,0);
				if(no > -1){
					HTable.HTableObj bhto = (HTable.HTableObj)bh.ht.hsidx[no];
					ArrayList left = new ArrayList();
					foreach(MPosArray.MPosArraayRec r in bhto.objs){
						// Each stored run is expanded into single positions; Math.Max covers a
						// single position whose end is -1. For example, stored 3-6 with 4 queued
						// leaves 3, 5 and 6, which AddMPosArray turns back into runs.
						for(int pos = r.m_bpos;pos <= Math.Max(r.m_bpos,r.m_epos);pos++){
							if(hto.objs.IndexOf(pos) == -1){
								left.Add(pos);
							}
						}
					}
					bhto.objs.Clear();
					bh.ht.m_mpa.AddMPosArray(bhto.objs,left);
					if(left.Count == 0){
						bh.ht.hsidx.RemoveAt(no);
					}
				}
			}
		}
		if(bh != null){
			bh.SaveBlock(su,dn,key,enc);
			WriteCtrlDat(su,dn,key,enc);
		}
	}

	/// <summary>
	/// Takes every queued deletion out of the block files and merges every queued addition into
	/// them, then empties the queues. A failure inside MargeBlock leaves the additions intact.
	/// </summary>
	public void Save(){
		StringUtil su = new StringUtil();
		Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
		// Deletions are applied before additions, so a position that is both deleted and added in
		// one batch ends up present.
		DeleteBlockData(su,m_dn,"ki" + m_skey,m_dht,enc);
		m_dht = new HTable();
		MargeBlock(su,m_dn,"ki" + m_skey,m_uht,enc);
		m_uht = new HTable();
	}
}}
