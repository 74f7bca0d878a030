/*
 * Looks up one block of index entries and turns its matches into record-position results. Each
 * entry in the shared sorted list holds an encoded key and its record positions, packed in one of
 * four layouts chosen by its type. A caller picks a mode: every entry, one exact key found by
 * binary search, or a regex scan. The matching positions are then set as bits in a map, collected
 * per key into an HTable, or used to fetch and render records as XML. GetBytes and Compare apply
 * the block's key kind, so search keys must be encoded the same way as stored keys.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;

namespace EvsaVik
{
	/// <summary>
	/// One block of the index; m_type sets how keys are encoded and compared for every entry in
	/// kar.
	/// </summary>
	public class BlockData {
		/// <summary>
		/// kar holds BufData entries that GetBdKeyNo expects to be sorted ascending under Compare,
		/// since its search and early exit rely on that order.
		/// </summary>
		public int m_type;public ArrayList kar = new ArrayList();
		public BlockData(int type) {
			m_type=type;
		}
		//各種バッファのセット
		public byte[] GetBytes(Encoding enc,string dat) {
			byte[] da=null;
			if(m_type==(int)BLOCK_M.Hash)		{da=enc.GetBytes(dat);}
			else if(m_type==(int)BLOCK_M.Array)	{
				try{
					int id=Convert.ToInt32(dat); //変数の値をInt32型に変換して返す
					da=new byte[4];
					ByteFunc.SetInt(id,da,0);
				}catch{da=null;}
			}
			return da;
		}
 	
		/// <summary>
		/// Returns a signed result from the ByteFunc routine for this block's key kind; callers
		/// read 0 as a match and a negative value as search key before entry key.
		/// </summary>
		public int Compare(byte[] datdat,byte[] buf) {
			int r=0;
			if(m_type==(int)BLOCK_M.Hash)		{r=ByteFunc.Compare(datdat,buf);}
			else if(m_type==(int)BLOCK_M.Array)	{r=ByteFunc.CompareInt(datdat,buf);}

			return r;
		}

		/// <summary>
		/// Passes the length through only for Hash keys; Array keys are compared as ints and ignore
		/// it.
		/// </summary>
		public int Compare(byte[] datdat,byte[] buf,int len) {
			//長さ指定あり。
			int r=0;
			if(m_type==(int)BLOCK_M.Hash)		{r=ByteFunc.Compare(datdat,buf,3,len);}
			else if(m_type==(int)BLOCK_M.Array)	{r=ByteFunc.CompareInt(datdat,buf,3);}
			return r;
		}


		//キー1つ指定で、mapを見つける　二分探索法
		public BufData GetBdKeyNo(byte[] datdat,Encoding enc,Regcmp reg) {
			BufData r;
			int s=0;int e=kar.Count-1;
			for(;;){
				if(e-s<20) {
					for(int i=s;i<e+1;i++){
						r=(BufData)kar[i];
						//一致するかしないかが分かる
						int ret=Compare(datdat,r.key);
						if(ret==0) 	{return r;}	//一致
						else if(ret<0)	{return null; }else{;}
					}
					return null;
				}
				else {
					int c=s+(e-s)/2;
					r=(BufData)kar[c];
					int ret=Compare(datdat,r.key);
					if(ret==0) 	{return r;} //sとeに挟まれるような番地に見つかった時は返却
					else if (ret<0) {e=c;}else{s=c;}
				}
			}
		}

		/// <summary>
		/// Sets map bits for the record positions of matching entries; flg 0 takes every entry, 1
		/// one exact key, 2 keys matched by regex.
		/// </summary>
		public void ReadKeyMPos(ByteFunc bf,MemoryStream map,int flg,string dat,Encoding enc,Regcmp reg) {
			
			byte[] kdat=null;
			if(flg==0){//全件
			}
			else if(flg==1) {//指定character
				kdat=GetBytes(enc,dat);
			}
			else if(flg==2) {//指定regex
			}

			// The exact-key path uses the binary search and returns here, so the scan below only
			// runs for modes 0 and 2.
			if(flg==1) {
				if(kar.Count>0) {
					BufData r=GetBdKeyNo(kdat,enc,reg);
					if(r!=null) {
						// AryBytes stores a single position directly in cnt.
						if(r.type==(int)BF_TYPE.AryBytes) {//mapのindexをbytesの配列で
							int ptr=r.cnt;
							// Bits already set are left alone; bm_qus is checked before bm_set.
							if(bf.bm_qus(map,ptr)==0){bf.bm_set(map,ptr);}
						}
						else if(r.type==(int)BF_TYPE.AryInt) {//mapのindexをintの配列で
							// AryInt packs cnt positions as consecutive 4-byte ints in mbuf.
							for(int i=0;i<r.cnt;i++) {
								int ptr=ByteFunc.SubInt(r.mbuf,i*4);
								if(bf.bm_qus(map,ptr)==0){bf.bm_set(map,ptr);}
							}
						}
						else if(r.type==(int)BF_TYPE.FlexInt) {//差分展開のmapのindexをintでレンジで
							// The packed ranges are expanded into a buffer the size of map and
							// merged with OR, so bits set earlier stay set.
							MemoryStream buf=ByteFunc.GetIntByte((int)map.Length,r.mbuf,r.minpos);
							if(buf!=null){
								bf.bm_or(map,buf,0);
								buf.Close();
							}
						}
						else if(r.type==(int)BF_TYPE.ExtInt) {//中間に拡張されるmapのindexをintでレンジで
							MemoryStream buf=ByteFunc.GetIntByte((int)map.Length,r.mbuf);
							if(buf!=null){
								bf.bm_or(map,buf,0);	
								buf.Close();
							}
						}
					}
				}
				return;
			}

			for(int idx=0;idx<kar.Count;idx++) {
				BufData r=(BufData)kar[idx];
				int ef=0;
				if(flg==0){ef=1;}
				else if(flg==1) {
					int ret=Compare(kdat,r.key);
					if(ret==0) {ef=1;}
				}
				else if (flg==2) {
					string s=enc.GetString(r.key);
					// A result of 0 marks a match; a positive result ends the whole scan at once.
					int ret=reg.miRegcmp(dat,s);
					if(ret==0) {ef=1;}
					else if(ret>0){return;}
				}
				else {}

				//上のcompareでeb=1にされた時に、他の条件があまりないなのでここでindex作っちゃいますね
				//type==0または1で、map.bm_qus(map,cnt)
				if(r.type==(int)BF_TYPE.AryBytes) {//mapのindexをbytesの配列で
					if(ef==1) {
						int ptr=r.cnt;
						if(bf.bm_qus(map,ptr)==0){
							bf.bm_set(map,ptr);
						}
					}
				}
				else if(r.type==(int)BF_TYPE.AryInt) {//mapのindexをintの配列で
					if(ef==1) {
						for(int i=0;i<r.cnt;i++) {
							int ptr=ByteFunc.SubInt(r.mbuf,i*4);
							if(bf.bm_qus(map,ptr)==0){bf.bm_set(map,ptr);}
						}
					}
				}
				else if(r.type==(int)BF_TYPE.FlexInt) {//差分展開のmapのindexをintでレンジで
					if(ef==1) {
						// In the scan path, the same range layouts are expanded into a list of
						// positions and set one at a time.
						ArrayList ay=ByteFunc.GetIntArray(r.mbuf,r.minpos);
						for(int i=0;i<ay.Count;i++) {
							int ptr=(int)ay[i];
							if(bf.bm_qus(map,ptr)==0){bf.bm_set(map,ptr);}
						}
					}
				}
				else if(r.type==(int)BF_TYPE.ExtInt) {//中間に拡張されるmapのindexをintでレンジで
					if(ef==1) {
						ArrayList ay=ByteFunc.GetIntArray(r.mbuf);
						for(int i=0;i<ay.Count;i++) {
							int ptr=(int)ay[i];
							if(bf.bm_qus(map,ptr)==0){bf.bm_set(map,ptr);}
						}
					}
				}

				if(ef==1 && flg==1) {return;}	//1件1件見てるscanの時は、1件見つかったら早くリターン
			}
		}


		///////////////////////////////////////　カーソル回収系
		public void ReadKeyList(ByteFunc bf,HTable ht,int flg,string dat,int withmpos,int getcount,Encoding enc,Regcmp reg) {
			
			byte[] kdat=null;
			if(flg==0){//全件
			}
			else if(flg==1) {//指定character
				kdat=GetBytes(enc,dat);
			}
			else if(flg==2) {//指定regex
			}

			////////////////////////indexのmposはintの配列
			if(flg==1) {
				if(kar.Count>0) {
					BufData r=GetBdKeyNo(kdat,enc,reg);
					if(r!=null) {
						if(r.type==(int)BF_TYPE.AryBytes) {
							ArrayList aw=new ArrayList();
							// When withmpos is not 1, the key is still added with an empty
							// position list.
							if(withmpos==1) {
								int d=r.cnt;
								aw.Add(d);
							}

							//Vbの方へ渡す　まとめて
							string strin=enc.GetString(r.key);
							ht.HTableAddObjects(strin,aw);
						}
						else if(r.type==(int)BF_TYPE.AryInt) {
							ArrayList aw=new ArrayList();
							if(withmpos==1) {
								for(int i=0;i<r.cnt;i++) {
									int d=ByteFunc.SubInt(r.mbuf,i*4);
									aw.Add(d);
								}
							}

							//Vbの方へ渡す　まとめて
							string strin=enc.GetString(r.key);
							ht.HTableAddObjects(strin,aw);
						}
						else if(r.type==(int)BF_TYPE.FlexInt) {
							ArrayList aw=new ArrayList();
							if(withmpos==1) {
								ArrayList array1=ByteFunc.GetIntArray(r.mbuf,r.minpos);
								for(int i=0;i<array1.Count;i++) {
									int d=(int)array1[i];
									aw.Add(d);
								}
							}

							//Vbの方へ渡す　まとめて
							string strin=enc.GetString(r.key);
							ht.HTableAddObjects(strin,aw);
						}
						else if(r.type==(int)BF_TYPE.ExtInt) {
							ArrayList aw=new ArrayList();
							if(withmpos==1) {
								ArrayList array1=ByteFunc.GetIntArray(r.mbuf);
								for(int i=0;i<array1.Count;i++) {
									int d=(int)array1[i];
									aw.Add(d);
								}
							}

							//Vbの方へ渡す　まとめて
							//キーを文字列に変換。
							string strin=enc.GetString(r.key);
							ht.HTableAddObjects(strin,aw);
						}
						return;
					}
				}
				return;
			}

			for(int idx=0;idx<kar.Count;idx++) {
				BufData r=(BufData)kar[idx];
				int ef=0;
				if(flg==0){ef=1;}
				else if(flg==1) {
					//一致するかしないかが分かる
					int ret=Compare(kdat,r.key);
					if(ret==0){ef=1;}	//一致
				}
				else if (flg==2) {
					string s=enc.GetString(r.key);
					int ret=reg.miRegcmp(dat,s);
					if(ret==0){ef=1;}
					else if(ret>0){return;}
				}
				else {}



				//////////////上のcompareでeb=1にされた時に、他の条件があまりないなのでここでindex作っちゃいますね
				//次はtype==0または1で、map.bm_qus(map,cnt)
				if(r.type==(int)BF_TYPE.AryBytes) {
					// In a scan, each match adds a separate ht entry, so several keys can produce
					// several entries.
					if(ef==1) {
						//mposはintの配列
						ArrayList mpos=new ArrayList();
						if(withmpos==1) {
							int d=r.cnt;
							mpos.Add(d);
						}

						//Vbの方へ渡す　まとめて
						string strin=enc.GetString(r.key);
						ht.HTableAddObjects(strin,mpos);
					}
				}
				else if(r.type==(int)BF_TYPE.AryInt) {
					if(ef==1) {
						ArrayList mpos=new ArrayList();
						if(withmpos==1) {
							for(int i=0;i<r.cnt;i++) {
								int d=ByteFunc.SubInt(r.mbuf,i*4);
								mpos.Add(d);
							}
						}

						//Vbの方へ渡す　まとめて
						//キーを文字列に変換。
						string strin=enc.GetString(r.key);
						ht.HTableAddObjects(strin,mpos);
					}
				}
				else if(r.type==(int)BF_TYPE.FlexInt) {
					if(ef==1) {
						ArrayList mpos=new ArrayList();
						if(withmpos==1) {
							//Vbの方へ渡す　まとめて
							//キーを文字列に変換。
							ArrayList array1=ByteFunc.GetIntArray(r.mbuf,r.minpos);
							for(int i=0;i<array1.Count;i++) {
								int d=(int)array1[i];
								mpos.Add(d);
							}
						}
						string strin=enc.GetString(r.key);
						ht.HTableAddObjects(strin,mpos);
					}
				}
				else if(r.type==(int)BF_TYPE.ExtInt) {
					if(ef==1) {
						ArrayList mpos=new ArrayList();
						if(withmpos==1) {
							ArrayList array1=ByteFunc.GetIntArray(r.mbuf);

							//Vbの方へ渡す　まとめて
							//キーを文字列に変換。
							for(int i=0;i<array1.Count;i++) {
								int d=(int)array1[i];
								mpos.Add(d);
							}
						}
						string strin=enc.GetString(r.key);
						ht.HTableAddObjects(strin,mpos);
					}
				}

				if(ef==1 && flg==1) {return;}	//1件1件見てるscanの時は
			}
		}


		/// <summary>
		/// Puts into dat[cid] the records of key dat[0], one line of XML each. It runs on worker
		/// threads while the caller holds the table's mutex, so it reads through the non-locking
		/// readers; ino keeps the data division last read.
		/// </summary>
		public void ReadKeyData(GXdb gdb,ByteFunc bf,int flg,string[] dat,Encoding enc,Regcmp reg,ref int ino,int cid) {
			HTable ht=new HTable();
			// Exact-key lookup with positions on; only the first ht entry's positions are read
			// below.
			ReadKeyList(bf,ht,flg,dat[0],1,0,enc,reg);
			if(ht.hsidx.Count>0) {
				WsString ws=new WsString();
				ArrayList poss=((HTable.HTableObj)ht.hsidx[0]).objs;
				for(int i=0;i<poss.Count;i++) {
					int pos=(int)poss[i];
					// Each position is loaded from the division 0 data and rendered as its outer
					// XML under the base node, one line per record.
					MemInfo m=(MemInfo)gdb.GetDataToArray(0,pos);
					ws.Write(gdb.GetRXmlNode(gdb.GetOuterXml(m,pos,ref ino),gdb.m_baseNode.InnerXml)+"\r\n");
				}
				// If no key matched, dat[cid] is left as it was.
				dat[cid]=ws.GetString();
			}
		}

		////vb.netの方のbindexで作ったものを、内部からidxを作り捕獲できるように改造
		public string MakeOwnKey(string key,int len) {
			string ret=key;
			if(len>-1){
				try{
					if(len<key.Length) {
						ret=key.Substring(0,len);
					}
				}
				catch{
				}
			}
			return ret;
		}

		/// <summary>
		/// Groups entries by their shortened key into bitmaps stored in ht. Entries whose keys
		/// share a prefix set bits in the same buffer, so the buffer ends up as the union of their
		/// positions.
		/// </summary>
		public void ReadMapByOwnData(ByteFunc bf,HTable ht,int flg,string[] dats,int len,int kcnt,Encoding enc,Regcmp reg) {
			for(int idx=0;idx<kar.Count;idx++) {
				BufData r=(BufData)kar[idx];
				int ef=1;
				if(r.type==(int)BF_TYPE.AryBytes) {
					if(ef==1) {
						string str=enc.GetString(r.key);
						str=MakeOwnKey(str,len);
						byte[] mmem=ht.GetHsKeyByte(str);
						if(mmem==null)	{
							// A new bitmap is sized kcnt/8+1 bytes, e.g. kcnt 100 gives 13 bytes;
							// it is added to ht only after its first bits are set.
							mmem=new byte[kcnt/8+1];
							int ptr=r.cnt;
							bf.bm_set(mmem,ptr);
							ht.HTableAddByte(str,mmem);
						}
						else {
							// The buffer from ht is written in place, so no second HTableAddByte
							// is needed.
							int ptr=r.cnt;
							bf.bm_set(mmem,ptr);
						}
					}
				}
				else if(r.type==(int)BF_TYPE.AryInt) {
					if(ef==1) {
						string str=enc.GetString(r.key);
						str=MakeOwnKey(str,len);
						byte[] mmem=ht.GetHsKeyByte(str);
						if(mmem==null)	{
							mmem=new byte[kcnt/8+1];
							for(int i=0;i<r.cnt;i++) {
								int ptr=ByteFunc.SubInt(r.mbuf,i*4);
								bf.bm_set(mmem,ptr);
							}
							ht.HTableAddByte(str,mmem);
						}
						else {
							for(int i=0;i<r.cnt;i++) {
								int ptr=ByteFunc.SubInt(r.mbuf,i*4);
								bf.bm_set(mmem,ptr);
							}
						}
					}
				}
				else if(r.type==(int)BF_TYPE.FlexInt) {
					if(ef==1) {
						string str=enc.GetString(r.key);
						str=MakeOwnKey(str,len);
						byte[] mmem=ht.GetHsKeyByte(str);
						if(mmem==null)	{
							mmem=new byte[kcnt/8+1];
							// FlexInt entries are expanded with minpos; ExtInt entries below are
							// expanded without it.
							ArrayList ay=ByteFunc.GetIntArray(r.mbuf,r.minpos);
							for(int i=0;i<ay.Count;i++) {
								int ptr=(int)ay[i];
								bf.bm_set(mmem,ptr);
							}
							ht.HTableAddByte(str,mmem);
						}
						else {
							ArrayList ay=ByteFunc.GetIntArray(r.mbuf,r.minpos);
							for(int i=0;i<ay.Count;i++) {
								int ptr=(int)ay[i];
								bf.bm_set(mmem,ptr);
							}
						}
					}
				}
				else if(r.type==(int)BF_TYPE.ExtInt) {
					if(ef==1) {
						string str=enc.GetString(r.key);
						str=MakeOwnKey(str,len);
						byte[] mmem=ht.GetHsKeyByte(str);
						if(mmem==null)	{
							mmem=new byte[kcnt/8+1];
							ArrayList ay=ByteFunc.GetIntArray(r.mbuf);
							for(int i=0;i<ay.Count;i++) {
								int ptr=(int)ay[i];
								bf.bm_set(mmem,ptr);
							}
							ht.HTableAddByte(str,mmem);
						}
						else {
							ArrayList ay=ByteFunc.GetIntArray(r.mbuf);
							for(int i=0;i<ay.Count;i++) {
								int ptr=(int)ay[i];
								bf.bm_set(mmem,ptr);
							}
						}
					}
				}
				// flg is only read here; ef is always 1 in this method.
				if(ef==1 && flg==1) {return;}	//1件1件見てるscanの時は
			}
		}
	}
}
