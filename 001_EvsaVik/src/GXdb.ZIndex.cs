/*
 * Builds and merges the key-index data of a GXdb table. The scanning methods read numbered
 * tab-separated "dat-N.dat" files in Shift-JIS and group each line's first field in an HTable by a
 * count taken from its second field. They then fold the grouped entries into code count tables,
 * either 16 levels of 22900 entries or one flat table of 8200, which the Reset methods write as
 * raw 4-byte integers. For keys of keytype 5, the card map methods report and update card info and
 * send per-card index files to a sub host. CdMapUnited merges the cards flagged with marge == 1
 * into one card under the first merged id: per level for leveled keys, or through HzFile segments
 * when the level is -1.
 */
namespace EvsaVik
{
	using System;
	using System.Collections;
	using System.Windows.Forms;


	// ------------------------------------------------------------------------------------------------
	public partial class GXdb{

		/// <summary>
		/// Walks the hsidx buckets from the last one backward and writes one object per line. The
		/// loop is capped at tcnt buckets, and the method returns as soon as more than tcnt lines
		/// have been written. With tcnt = 2, the third line written makes i = 3 &gt; 2, so the
		/// result holds 3 lines.
		/// </summary>
		public string GetTableKeyData(HTable ht, int tcnt){
			string rtxt = "";
			int i = 0;
			WsString ws = new WsString();
			for ( int ii = ht.hsidx.Count - 1 ; ii > -1 && ii > ht.hsidx.Count - tcnt - 1 ; ii-- ) {
				HTable.HTableNum htt = (HTable.HTableNum)ht.hsidx[ii];
				for ( int j = 0 ; j < htt.objs.Count ; j++ ) {
					ws.Write((string)htt.objs[j] + "\r\n");
					i++;
					if ( i > tcnt ) {
						rtxt = ws.GetString();
						return rtxt;
					}
				}
			}
			rtxt = ws.GetString();
			return rtxt;
		}
		/// <summary>
		/// Reads dat-0.dat, dat-1.dat and so on from dn, groups each entry by its hit count, and
		/// returns the text built by GetTableKeyData.
		/// </summary>
		public string GetKeyDatas(string dn, int tcnt){
			HTable ht = new HTable();
			System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift-JIS");
			StringUtil su = new StringUtil();
			for ( int i = 0 ; i < 9999999 ; i++ ) {
				string fl = dn + "\\dat-" + i.ToString() + ".dat";
				if ( System.IO.File.Exists(fl) ) {
					System.IO.StreamReader sr = new System.IO.StreamReader(fl, enc);
					string al = sr.ReadLine();
					while ( al != null ) {	
						string[] ss = al.Split('\t');
						// Lines with an empty first field are skipped. Any other line needs a tab,
						// because ss[1] is read.
						if ( ss[0] != "" ) {
							ArrayList pos = GetKeyIndexPos(su, ss[1]);
							int c = GetCountByKeyIndexPos(pos);
							ht.HTableAddNumObject(c, ss[0]);
						}
						al = sr.ReadLine();
					}
					sr.Close();
				} else i = 9999999;
			}
			string rtxt = GetTableKeyData(ht, tcnt);
			return rtxt;
		}
		// 全てのキーワードのヒットコードを作成する
		public int[][] GetKeys(string dn, int tcnt){
			// Uses the same file scan as GetKeyDatas, then spreads the objects of at most tcnt
			// buckets over a 16 x 22900 table through GetHitPCode.
			HTable ht = new HTable();
			System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift-JIS");
			StringUtil su = new StringUtil();
			for ( int i = 0 ; i < 9999999 ; i++ ) {
				string fl = dn + "\\dat-" + i.ToString() + ".dat";
				if ( System.IO.File.Exists(fl) ) {
					System.IO.StreamReader sr = new System.IO.StreamReader(fl, enc);
					string al = sr.ReadLine();
					while ( al != null ) {	
						string[] ss = al.Split('\t');
						if ( ss[0] != "" ) {
							ArrayList pos = GetKeyIndexPos(su, ss[1]);
							int c = GetCountByKeyIndexPos(pos);
							ht.HTableAddNumObject(c, ss[0]);
						}
						al = sr.ReadLine();
					}
					sr.Close();
				} else i = 9999999;
			}
			// カウントテーブルの作成
			int[][] lvlp = new int[16][];
			for ( int l = 0 ; l < 16 ; l++ ) {
				lvlp[l] = new int[22900];
				for ( int p = 0 ; p < 22900 ; p++ ) lvlp[l][p] = 0;
			}
			for ( int i = ht.hsidx.Count - 1 ; i > -1 && i > ht.hsidx.Count - tcnt - 1 ; i-- ) {
				HTable.HTableNum htt = (HTable.HTableNum)ht.hsidx[i];
				for ( int j = 0 ; j < htt.objs.Count ; j++ ) GetHitPCode(lvlp, (string)htt.objs[j]);
			}
			return lvlp;
		}
		/// <summary>
		/// Each ToPCode call yields one code. Only a code and type that are both non-negative are
		/// counted, and the loop ends only once pp.pos becomes -1.
		/// </summary>
		public void GetHitHPCode(int[] pcodes, string txt){
			PpCode pp = new PpCode(txt);
			pp.SetPropaty ( pp.NAKAGURO  | pp.YOUON | pp.OOMOJI |  pp.BAIKAKU );
			int pc = -1;
			while ( pp.pos != -1 ) {	
				pc = pp.ToPCode();
				if ( pc > -1 && pp.type > -1 ) pcodes[pc]++;
			}
		}
		/// <summary>
		/// Same scan as GetKeys, but the objects are counted into one flat 8200-entry table through
		/// GetHitHPCode.
		/// </summary>
		public int[] GetHKeys(string dn, int tcnt){
			HTable ht = new HTable();
			System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift-JIS");
			StringUtil su = new StringUtil();
			for ( int i = 0 ; i < 9999999 ; i++ ) {
				string fl = dn + "\\dat-" + i.ToString() + ".dat";
				if ( System.IO.File.Exists(fl) ) {
					System.IO.StreamReader sr = new System.IO.StreamReader(fl, enc);
					string al = sr.ReadLine();
					while ( al != null ) {	
						string[] ss = al.Split('\t');
						if ( ss[0] != "" ) {
							ArrayList pos = GetKeyIndexPos(su, ss[1]);
							int c = GetCountByKeyIndexPos(pos);
							ht.HTableAddNumObject(c, ss[0]);
						}
						al = sr.ReadLine();
					}
					sr.Close();
				} else i = 9999999;

			}

			// カウントテーブルの作成
			int[] lvlp = new int[8200];
			for ( int p = 0 ; p < 8200 ; p++ ) lvlp[p] = 0;
			for ( int i = ht.hsidx.Count - 1 ; i > -1 && i > ht.hsidx.Count - tcnt - 1 ; i-- ) {
				HTable.HTableNum htt = (HTable.HTableNum)ht.hsidx[i];
				for ( int j = 0 ; j < htt.objs.Count ; j++ ) GetHitHPCode(lvlp, (string)htt.objs[j]);
			}
			return lvlp;
		}

		/// <summary>
		/// Regroups every cell of lvlp by its value, labelled "level,code", for example "3,120". It
		/// then returns the labels from the last bucket backward and stops after exactly tcnt
		/// labels when there are enough. Each row must hold at least 22900 entries.
		/// </summary>
		public ArrayList GetTopPcode(int[][] lvlp, int tcnt){
			HTable ht = new HTable();
			for ( int i = 0 ; i < lvlp.Length ; i++ ) {
				for ( int j = 0 ; j < 22900 ; j++ ) ht.HTableAddNumObject(lvlp[i][j], i.ToString()+","+j.ToString());
			}
			ArrayList rar = new ArrayList();
			for ( int i = ht.hsidx.Count - 1 ; i > -1 ; i-- ) {
				HTable.HTableNum htt = (HTable.HTableNum)ht.hsidx[i];
				for ( int j = 0 ; j < htt.objs.Count ; j++ ) {
					rar.Add((string)htt.objs[j]);
					if ( rar.Count > tcnt - 1 ) return rar;
				}
			}
			return rar;
		}
		/// <summary>
		/// 32800 bytes is 8200 four-byte slots, so pcodes[3] lands in bytes 12 to 15.
		/// FileMode.Create replaces any existing CountHTable.dat.
		/// </summary>
		public void ResetCountHTable(string dn, int[] pcodes){
			string fl = dn + "\\CountHTable.dat";
			byte[] b = new byte[32800];
			for ( int i = 0 ; i < pcodes.Length ; i++ ) ByteFunc.SetInt(pcodes[i], b, i * 4);
			System.IO.FileStream crt = new System.IO.FileStream(fl, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
			crt.Write(b, 0, b.Length);
			crt.Close();
		}
		/// <summary>
		/// Writes one CountTable-N.dat per level, each 91600 bytes (22900 x 4).
		/// </summary>
		public void ResetCountTable(string dn, int[][] lvlp){
			for ( int i = 0 ; i < lvlp.Length ; i++ ) {
				string fl = dn + "\\CountTable-" + i.ToString() + ".dat";
				byte[] b = new byte[91600];
				for ( int j = 0 ; j < lvlp[i].Length ; j++ ) ByteFunc.SetInt(lvlp[i][j], b, j * 4);
				System.IO.FileStream crt = new System.IO.FileStream(fl, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
				crt.Write(b, 0, b.Length);
				crt.Close();
			}
		}
		
		// 再読みこみ処理
		public void ReadZindex(string key, string andn, string xdn){
			// Rebuilds the count files only when m_newdb is 2. A key with a level gets per-level
			// tables; a key with level -1 gets the flat table.
			if ( m_newdb == 2 ) {
				KeyIndex ki = GetKeyIndex(key);
				if ( ki.m_lvl > -1 ) {
					int[][] lvlp=GetKeys(andn,10000);
					string kdn = ki.m_dn +"\\zkey" + ki.m_skey;
					ResetCountTable(kdn, lvlp);
				}else{
					int[] lvlp=GetHKeys(andn,10000);
					string kdn = ki.m_dn +"\\zkey" + ki.m_skey;
					ResetCountHTable(kdn, lvlp);
				}
			}
		}
		/// <summary>
		/// Lists up to the top 10000 hit buckets from the key's "ki" directory. Returns an empty
		/// string when m_newdb is not 2.
		/// </summary>
		public string GetKeyDataByHit(string key){
			if ( m_newdb == 2 ) {
				KeyIndex ki = GetKeyIndex(key);
				string ds = GetKeyDatas(ki.m_dn + "\\ki" + ki.m_skey, 10000);
				return ds;
			}
			return "";
		}
		// カード管理情報の更新
		public string[][] UpdateCdMapInfo(string key, string[] lines){
			// Stays null unless the key is of keytype 5.
			string[][] reta = null;
			KeyIndex ki = GetKeyIndex(key);
			if ( ki.m_keytype == 5 ) {
				Hashtable sht = new Hashtable();
				// Keys each line by its first comma field, so a later line with the same id
				// replaces an earlier one.
				for ( int i = 0 ; i < lines.Length ; i++ ) {
					string[] ss = lines[i].Split(',');
					sht[ss[0]] = ss;
				}
				reta = ki.m_gdb.UpdateCdMapInfo(m_dn + "\\" + m_co + "\\" + m_table + "\\zkey" + key, sht);
			}
			return reta;
		}
		/// <summary>
		/// Sends the file in 1000-byte sections. s is 1 only on the first section sent, which marks
		/// where the file starts. Reading stops when a read returns fewer than 1000 bytes: an empty
		/// file sends nothing, and a file of exactly 2000 bytes ends on a third, empty read that
		/// sends nothing.
		/// </summary>
		public void SendFileRemote(SubObject remote, string fname, string key, string cdid, int lvl, string ext){
			int len = 1000;
			System.IO.FileStream fs = new System.IO.FileStream(fname, System.IO.FileMode.Open);
			byte[] buff = new byte[len];
			int e = 0;
			int s = 1; // セクション化番号
			while ( e == 0 ) {
				int vlen = fs.Read(buff, 0, len);
				if ( vlen > 0 ) {
					remote.SendZIndexFunc(m_co, m_table, key, cdid, lvl, buff, vlen, ext, s);
					s = 0;
				}
				if ( vlen < len ) e = 1;
			}
			fs.Close();
		}
		/// <summary>
		/// For each level from 0 below m_gdb.m_lvl, sends the card's .idx file, or its .pdx file
		/// together with the matching .ppc file when no .idx exists. Nothing is sent unless the key
		/// is keytype 5 and subhostid is in m_sht. Returns -1 in every case.
		/// </summary>
		public int SendZIndex(string key, string cdid, string subhostid, Hashtable m_sht) {
			KeyIndex ki = GetKeyIndex(key);

			// サブホストからのリクエストなので、サブホストキーの場合には相手がいない
			if ( ki.m_keytype == 5 && m_sht[subhostid] != null ) {

				if ( ki.m_gdb.m_lvl > -1 ) {
					for ( int lvl = 0 ; lvl < ki.m_gdb.m_lvl ; lvl++ ) {
						string fname = m_dn + "\\" + m_co + "\\" + m_table + "\\zkey" + key + "\\cd-" + cdid + "-" + lvl + ".idx";
						string fname2 = "";
						string ext = ".idx";
						if ( System.IO.File.Exists(fname) == false ) {
							fname = m_dn + "\\" + m_co + "\\" + m_table + "\\zkey" + key + "\\cd-" + cdid + "-" + lvl + ".pdx";
							ext = ".pdx";
							fname2 = m_dn + "\\" + m_co + "\\" + m_table + "\\zkey" + key + "\\cd-" + cdid + "-" + lvl + ".ppc";
						}
						SendFileRemote((SubObject )m_sht[subhostid], fname, key, cdid, lvl, ext);
						if (fname2 != "" ) SendFileRemote((SubObject )m_sht[subhostid], fname2, key, cdid, lvl, ".ppc");
					}
				}
			}
			return -1;
		}
		// カード管理情報
		public string[] CdMapInfo(string key){
			// Formats each card as "id\tcount\tsub\tcd". Returns null for other key types or when
			// no cards exist.
			KeyIndex ki = GetKeyIndex(key);

			if ( ki.m_keytype == 5 ) {
				int mid = 0;
				ArrayList ar = ki.m_gdb.GetCdMapInfo( m_dn + "\\" + m_co + "\\" + m_table + "\\zkey" + key, ref mid );
				if ( ar.Count > 0 ) {
					string[] cs = new string[ar.Count];
					for ( int i = 0 ; i < ar.Count ; i++ ) {
						CdMapInfo cap = (CdMapInfo )ar[i];
						cs[i] = cap.id + "\t" + cap.count + "\t" + cap.sub + "\t" + cap.cd;
					}
					return cs;
				}
			}
			return null;
		}
		// ---------------------------------------------
		public int CdMapUnitedInfo(string dn, ArrayList ar, ref int mcnt, ref int mid){
			// Sums the counts of the merged cards, counts them in mcnt, and takes mid from the
			// first merged card in list order. With (id 4, count 10, merged), (id 7, count 5, not
			// merged) and (id 9, count 3, merged), the result is mcnt 2, mid 4, return 13.
			mid = -1; mcnt = 0;
			int c = 0;
			ByteFunc bf = new ByteFunc();
			for ( int i = 0 ; i < ar.Count ; i++ ) {
				CdMapInfo cap = (CdMapInfo )ar[i];
				if ( cap.marge == 1 ) {	
					mcnt++;
					c += cap.count;
					if ( mid == -1 ) mid = cap.id;
				}
			}
			return c;
		}
		/// <summary>
		/// A .pdx file is checked first, so when both files exist the result is 1. If neither
		/// exists, the caller's press value is returned.
		/// </summary>
		public int CheckPressType(string dn, int press) {
			string fl = dn + ".pdx";
			if ( System.IO.File.Exists(fl) == true ) return 1;
			fl = dn + ".idx";
			if ( System.IO.File.Exists(fl) == true ) return 0;
			return press; // 閉じだとパスが無いしなー
		}
		public bool IsExit(ArrayList ar, int id){
			for ( int i = 0 ; i < ar.Count ; i++ ) {
				CdMapInfo cap = (CdMapInfo )ar[i];
				if ( cap.id == id ) return true;
			}
			return false;
		}
		/// <summary>
		/// Linear search that returns the first card with the id, or null.
		/// </summary>
		public CdMapInfo GetCdMapInfo(ArrayList ar, int id){
			for ( int i = 0 ; i < ar.Count ; i++ ) {
				CdMapInfo cap = (CdMapInfo )ar[i];
				if ( cap.id == id ) return cap;
			}
			return null;
		}
		/// <summary>
		/// Opens an HzFile for each merged card in the order the cards appear in idcount.dat, not
		/// in ar's order. The first tab field of each line must parse as an integer.
		/// </summary>
		public ArrayList BackOpenHZenFiles(string dn, ArrayList ar){
			ArrayList rstr = new ArrayList();
			string cfile = dn + "\\idcount.dat";
			if ( System.IO.File.Exists(cfile) == true ) {
				System.IO.StreamReader st = new System.IO.StreamReader(cfile);
				
				string lined = st.ReadLine();
				while ( lined != null ) {
					string[] ss = lined.Split('\t');
					int cd = System.Convert.ToInt32(ss[0]);
					CdMapInfo cap = GetCdMapInfo(ar, cd);
					if ( cap != null ) {
						if ( cap.marge == 1 ) {
							HzFile hzf = new HzFile();
							hzf.BackOpen(dn, cd);
							rstr.Add(hzf);
						}
					}
					lined = st.ReadLine();
				}
				
				st.Close();
			}
			return rstr;
		}
		public void CloseFiles(ArrayList hzar){
			for ( int i = 0 ; i < hzar.Count ; i++ ) {
				HzFile hz = (HzFile )hzar[i];
				hz.Close();
			}
		}
		/// <summary>
		/// At least one merged card must be listed in idcount.dat, since hzar[0] names the output.
		/// For each of 8200 codes, the code's segments from every file are concatenated in hzar
		/// order.
		/// </summary>
		public void HZenUnited(string dn, ArrayList ar, int mcount, int mcnt, int mid, int press){
			ByteFunc bf = new ByteFunc();
			ArrayList hzar = BackOpenHZenFiles(dn, ar);
			HzFile h = (HzFile )hzar[0];
			System.IO.FileStream fs = new System.IO.FileStream(dn + "\\cd-" + h.m_cdno.ToString() + ".jmp", System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
			// 8 bytes per code (8200 x 8). The first int holds the stored length; the second holds
			// the uncompressed length, or 0 when the data is stored raw. No offsets are kept, so
			// code i starts at the sum of the stored lengths before it.
			byte[] idir = new byte[65600]; // 出力用ディレクトリ
			for ( int i = 0 ; i < 8200 ; i++ ) {
				int t = 0;
				for ( int j = 0 ; j < hzar.Count ; j++ ) { // サイズの計算
					HzFile ihz = (HzFile )hzar[j];
					t += ihz.m_hp[i].m_len;
				}
				byte[] tb = new byte[t]; // サイズの変更
				int s = 0;
				for ( int j = 0 ; j < hzar.Count ; j++ ) { // データの書き込み
					HzFile ihz = (HzFile )hzar[j];
					ihz.m_fs.Seek(ihz.m_hp[i].m_pos, System.IO.SeekOrigin.Begin);
					ihz.m_fs.Read(tb, s, ihz.m_hp[i].m_len);
					s += ihz.m_hp[i].m_len;
				}
				if ( press == 0 ) {
					// データをファイルに書き出し
					fs.Write(tb, 0, t);
					// 書き出し先をidirにアドレス設定して書き込み
					ByteFunc.SetInt(t, idir, i * 8);
					ByteFunc.SetInt(0, idir, i * 8 + 4);
				} else {
					byte[] tbc = bf.Compress(tb);
					// Compressed data is used only when it is smaller. For example, segments of 30
					// and 20 bytes give t = 50: if compression yields 40, idir gets 40 and 50;
					// otherwise it gets 50 and 0.
					if ( tbc.Length < tb.Length ) {
						// データをファイルに書き出し
						fs.Write(tbc, 0, tbc.Length);
						// 書き出し先をidirにアドレス設定して書き込み
						ByteFunc.SetInt(tbc.Length, idir, i * 8);
						ByteFunc.SetInt(t, idir, i * 8 + 4);
					} else {
						fs.Write(tb, 0, t);
						// 書き出し先をidirにアドレス設定して書き込み
						ByteFunc.SetInt(t, idir, i * 8);
						ByteFunc.SetInt(0, idir, i * 8 + 4);
					}
				}	
			}
			fs.Close();
			// ディレクトリファイルの書き込み
			fs = new System.IO.FileStream(dn + "\\cd-" + h.m_cdno.ToString() + ".jpl", System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
			fs.Write(idir, 0, idir.Length);
			fs.Close();
			// ファイルを閉じます
			CloseFiles(hzar);
		}
		/// <summary>
		/// Merges one level. Every merged card's bitmap for a code is concatenated into one record,
		/// and the record is written under mid.
		/// </summary>
		public void CdMapUnitedLevel(string dn, int lvl, ArrayList ar, int mcount, int mcnt, int mid, int press) { 
			int i, j;
			ByteFunc bf = new ByteFunc();
			if ( mcnt > 0 ) {
				System.IO.FileStream[] sfs = new System.IO.FileStream[mcnt];
				System.IO.FileStream[] pfs = new System.IO.FileStream[mcnt];

				// データを開く
				int k = 0;
				for ( i = 0 ; i < ar.Count ; i++ ) {
					CdMapInfo cap = (CdMapInfo )ar[i];
					if ( cap.marge == 1 ) {	
						string fl = "";
						string fln = "";
						string flp = "";
						string flpn = ""; // ファイル名
						if ( cap.press == 1 ) {
							fl  = dn + "\\cd-" + cap.id + "-" + lvl + ".pdx";
							fln = dn + "\\cd-" + cap.id + "-" + lvl + ".pdx$$$";
							flp = dn + "\\cd-" + cap.id + "-" + lvl + ".ppc";
							flpn= dn + "\\cd-" + cap.id + "-" + lvl + ".ppc$$$";
							// The inputs are renamed to "$$$" first because mid is one of the
							// merged ids, so the output file would otherwise reuse an open input's
							// name. The renamed files are not removed here.
							System.IO.File.Move(fl, fln);
							System.IO.File.Move(flp, flpn);
							sfs[k] = new System.IO.FileStream(fln, System.IO.FileMode.Open);
							pfs[k] = new System.IO.FileStream(flpn, System.IO.FileMode.Open);
						} else {
							fl  = dn + "\\cd-" + cap.id + "-" + lvl + ".idx";
							fln = dn + "\\cd-" + cap.id + "-" + lvl + ".idx$$$";
							System.IO.File.Move(fl, fln);
							sfs[k] = new System.IO.FileStream(fln, System.IO.FileMode.Open);
						}

						k++;
					}
				}
				System.IO.FileStream norfs = null;
				System.IO.FileStream presfs = null;
				byte[] presm = null;
				long presp = 0;
				if ( press == 0 ) {
					norfs = new System.IO.FileStream(dn + "\\cd-" + mid.ToString() + "-" + lvl.ToString() + ".idx", System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
				}else{
					norfs = new System.IO.FileStream(dn + "\\cd-" + mid.ToString() + "-" + lvl.ToString() + ".pdx", System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
					// 13 bytes per code: a flag byte, a long offset and an int length, matching
					// the layout read from each .ppc file below.
					presm = new byte[22900 * 13]; // byte + long + int
				}
				for ( j = 0 ; j < 22900 ; j++ ) {
					// One bit per item across all merged cards, so mcount 13 needs (13 - 1) / 8 +
					// 1 = 2 bytes.
					byte[] rec = new byte[( mcount - 1 ) / 8 + 1];
					for ( i = 0 ; i < rec.Length ; i++ ) rec[i] = 0;
					int I = 0;
					k = 0;
					for ( i = 0 ; i < ar.Count ; i++ ) {
						CdMapInfo cap = (CdMapInfo )ar[i];
						if ( cap.marge == 1 ) {	
							if ( cap.press == 1 ) {
								byte[] tm = new byte[13];
								// Index entries are read sequentially, one per code, and then the
								// data is fetched at the stored offset. Flag 1 means the data must
								// be decompressed to the card's byte length.
								pfs[k].Read(tm, 0, tm.Length);
								int flg = ByteFunc.SubByte(tm, 0);
								long ofsp = ByteFunc.SubLong(tm, 1);
								int ofsl = ByteFunc.SubInt(tm, 9);
								tm = new byte[ofsl];
								sfs[k].Seek(ofsp, System.IO.SeekOrigin.Begin);
								sfs[k].Read(tm, 0, ofsl);
								if ( flg == 1 ) tm = bf.DeCompress(tm, ( cap.count - 1 ) / 8 + 1);
								for ( int h = 0 ; h < cap.count ; h++ ) {
									if ( bf.bm_qus(tm, h) == 1 ) bf.bm_set(rec, h + I);
								}

							} else {
								// The first card's bits start at offset 0, so its bytes can be
								// read straight into rec.
								if ( k == 0 ) {
									sfs[k].Read(rec, 0, ( cap.count  - 1 ) / 8 + 1);
								} else {
									// An uncompressed file holds fixed-size records in code order,
									// so reading sequentially stays in step with j.
									byte[] tm = new byte[( cap.count  - 1 ) / 8 + 1];
									sfs[k].Read(tm, 0, tm.Length);

									for ( int h = 0 ; h < cap.count ; h++ ) {
										if ( bf.bm_qus(tm, h) == 1 ) bf.bm_set(rec, h + I);
									}
								}
							}
							I += cap.count;
							k++;
						}
					}
					if ( press == 0 ) {
						norfs.Write(rec, 0, rec.Length);
					}else {
						// presp is the running output offset. Two codes stored as 5 and then 12
						// bytes get offsets 0 and 5.
						byte[] crec = bf.Compress(rec);
						if ( crec.Length < rec.Length ) {
							norfs.Write(crec, 0, crec.Length);
							ByteFunc.SetByte(1, presm, j * 13); // ステータス
							ByteFunc.SetLong(presp, presm, j * 13 + 1); // オフセット
							ByteFunc.SetInt(crec.Length, presm, j * 13 + 9); // 長さ
							presp += crec.Length;
						}else {
							norfs.Write(rec, 0, rec.Length);
							ByteFunc.SetByte(0, presm, j * 13); // ステータス
							ByteFunc.SetLong(presp, presm, j * 13 + 1); // オフセット
							ByteFunc.SetInt(rec.Length, presm, j * 13 + 9); // 長さ
							presp += rec.Length;
						}
					}
				}
				// データを切る
				for ( i = 0 ; i < sfs.Length ; i++ ) {
					sfs[i].Close();
					if ( pfs[i] != null ) pfs[i].Close();
				}
				// An uncompressed merge has no .ppc file to write.
				if ( press == 0 ) {
					 norfs.Close();
				return ;
					}
				norfs.Close();
				presfs = new System.IO.FileStream(dn + "\\cd-" + mid.ToString() + "-" + lvl.ToString() + ".ppc", System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
				presfs.Write(presm, 0, presm.Length);
				presfs.Close();
			}
		}
		public string[] CdMapUnited(string key, int[] cds){
			// Only keys of keytype 5 are merged; otherwise null is returned. After the merge,
			// MenteIdCount updates the card counts for mid.
			KeyIndex ki = GetKeyIndex(key);

			if ( ki.m_keytype == 5 ) {
				ArrayList ar= ki.m_gdb.GetCdMapInfo(this.m_dn + "\\" + this.m_co + "\\" + this.m_table + "\\zkey" + key, cds);
				int mid = -1;
				int mcnt = -1;
				int mcount = CdMapUnitedInfo( this.m_dn + "\\" + this.m_co + "\\" + this.m_table + "\\zkey" + key, ar, ref mcnt, ref mid);
				
				// 新しいzindexの作成処理
				if ( ki.m_lvl == -1 ) {
					// Level -1 marks an HzFile-based key, which has no per-level files.
					HZenUnited( this.m_dn + "\\" + this.m_co + "\\" + this.m_table + "\\zkey" + key , ar, mcount, mcnt, mid, ki.m_press);
				} else {
					for ( int lvl = 0 ; lvl < ki.m_lvl ; lvl++ ) {
						CdMapUnitedLevel( this.m_dn + "\\" + this.m_co + "\\" + this.m_table + "\\zkey" + key , lvl, ar, mcount, mcnt, mid, ki.m_press);
					}
				}

				string[] rs = ki.m_gdb.MenteIdCount(this.m_dn + "\\" + this.m_co + "\\" + this.m_table + "\\zkey" + key, ar, mcount, mid );
				return rs;
			}
			return null;
		}
		
		public int ReLoadZKey(string key) {
			// Reloads the key's codes into memory only when GetLoadMemoryValue reports a positive
			// count. Otherwise, or for other key types, returns -1.
			KeyIndex ki = GetKeyIndex(key);
			if ( ki.m_keytype == 5 ) {
				int cnt = GetLoadMemoryValue(this.m_dn + "\\" + this.m_co + "\\" + this.m_table + "\\zkey" + ki.m_skey);
				if ( cnt > 0 ) {
					int r = ki.m_gdb.LoadMemPcode(cnt, "", ki.m_gdb.m_lvl); 
					return r;	
				}
			}
			return -1;
		}
	}
}
