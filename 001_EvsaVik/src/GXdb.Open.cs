/*
 * Opens a table kept in the directory m_dn\co\table, which holds a ctrl.xml control file and
 * per-key index files, and keeps those key indexes current as records change. The three open
 * methods follow one pattern: create the named read and write mutexes for the co/table pair, take
 * the read lock, check the directory, ctrl.xml and nextid, then load the data and build the key
 * structures, and release the lock in finally. m_mkey is a comma-separated list of colon-separated
 * key specs. The open methods turn each spec into an HTable, KeyDoc or KeyIndex, and UpdateKey
 * walks the same list in the same order. Key lines have the form <dat>key</dat><no>id,id</no>;
 * they are kept sorted and grouped into blocks of cdiv lines, and each block is filed under the
 * key of its last line.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Xml;

namespace EvsaVik
{
	public partial class GXdb
	{
		/// <summary>
		/// Builds a KeyDoc from one spec split on ':'. Field 0 is the key name and the optional
		/// field 1 becomes m_ffind. GetKeyType is called twice: in mode 0 only its return value is
		/// kept, and in mode 1 it also fills m_lvl and m_press. For keytype 5, m_skey is read after
		/// Open, and a zkey&lt;m_skey&gt; directory is created if needed with a gProDB opened on
		/// it.
		/// </summary>
		public KeyDoc ReadKeyDoc(string fdn, string[] ktmp)
		{
			KeyDoc kdoc = new KeyDoc() ;
			int lvl = 0 ;
			int press = 0 ;
			kdoc.m_type = GetKeyType(ktmp[0], 0, ref lvl, ref press) ;
			kdoc.m_keytype = GetKeyType(ktmp[0], 1, ref kdoc.m_lvl, ref kdoc.m_press) ;
			if (ktmp.Length > 1) {
				// Field 1 must be numeric text; Convert.ToInt32 throws FormatException otherwise,
				// and that includes an empty field.
				kdoc.m_ffind = Convert.ToInt32(ktmp[1]) ;
			}
			kdoc.m_sdo = GetKeySDO(ktmp[0]) ;
			kdoc.Open(fdn, ktmp[0]) ;
			kdoc.m_co = m_co ;
			kdoc.m_table = m_table ;
			if (kdoc.m_keytype == 5) {
				if (!Directory.Exists(m_dn+"\\"+m_co+"\\"+m_table+"\\zkey"+kdoc.m_skey)) {
					Directory.CreateDirectory(m_dn+"\\"+m_co+"\\"+m_table+"\\zkey"+kdoc.m_skey) ;
				}
				kdoc.m_gdb = new gProDB(m_dn, m_co+"\\"+m_table+"\\zkey"+kdoc.m_skey) ;
				kdoc.m_gdb.m_lvl = kdoc.m_lvl ;
			}
			return kdoc ;
		}

		public int GetLoadMemoryValue(string dname)
		{
			// Returns 0 when MemLoad.xml is missing; 0 is also the default passed for a missing
			// MemLoad element.
			int r = 0 ;
			string fname = dname + @"\MemLoad.xml" ;
			if (File.Exists(fname)) {
				System.Xml.XmlDocument doc = new XmlDocument() ;
				doc.Load(fname) ;
				System.Xml.XmlNode topn = doc.SelectSingleNode("/top") ;
				r = XmlUtil.GetInnerInt(topn, "MemLoad", 0) ;
			}
			return r ;
		}

		/// <summary>
		/// Follows the same steps as ReadKeyDoc, with two additions: a third spec field chooses
		/// where m_subobj lives, and keytype 5 gets an optional in-memory preload. An empty field 1
		/// is skipped here, not converted.
		/// </summary>
		public KeyIndex ReadKeyIndex(string fdn, string[] ktmp)
		{
			KeyIndex kdx = new KeyIndex() ;
			int lvl = 0 ;
			int press = 0 ;
			kdx.m_type = GetKeyType(ktmp[0], 0, ref lvl, ref press) ;
			kdx.m_keytype = GetKeyType(ktmp[0], 1, ref kdx.m_lvl, ref kdx.m_press) ;
			kdx.m_myhost = m_myhost ;
			if (ktmp.Length > 1) {
				if (ktmp[1] != "") {
					kdx.m_ffind = Convert.ToInt32(ktmp[1]) ;
				}
				if (ktmp.Length > 2) {
					if (ktmp[2] == "local") {
						kdx.m_subobj = new SubObject() ;
					} else {
						if (ktmp[2] != "") {
							string hostname = ktmp[2].Replace("/", ":") ;
							try {
								kdx.m_subobj = (SubObject)Activator.GetObject(typeof(SubObject), "tcp://"+hostname+"/SubObject") ;
							}
							catch {
								kdx.m_subobj = new SubObject() ;
							}
						}
					}
				}
			}
			kdx.m_sdo = GetKeySDO(ktmp[0]) ;
			kdx.Open(fdn, ktmp[0]) ;
			kdx.m_co = m_co ;
			kdx.m_table = m_table ;
			if (kdx.m_keytype == 5) {
				if (!Directory.Exists(m_dn+"\\"+m_co+"\\"+m_table+"\\zkey"+kdx.m_skey)) {
					Directory.CreateDirectory(m_dn+"\\"+m_co+"\\"+m_table+"\\zkey"+kdx.m_skey) ;
				}
				kdx.m_gdb = new gProDB(m_dn, m_co+"\\"+m_table+"\\zkey"+kdx.m_skey) ;
				kdx.m_gdb.m_lvl = kdx.m_lvl ;
				// A positive MemLoad value from the key's own zkey directory is passed to
				// LoadMemPcode; 0 or a missing file skips the preload.
				int lm = GetLoadMemoryValue(m_dn+"\\"+m_co+"\\"+m_table+"\\zkey"+kdx.m_skey) ;
				if (lm > 0) {
					kdx.m_gdb.LoadMemPcode(lm, "", kdx.m_gdb.m_lvl) ;
				}
			}
			return kdx ;
		}

		/// <summary>
		/// dbtype 1 fills m_keydoc and dbtype 2 fills m_keyindex, copying m_binary into each entry.
		/// Any other value, or an empty m_mkey, leaves both arrays untouched.
		/// </summary>
		public void ReadKey_new(string fdn, int dbtype)
		{
			if (dbtype == 1) {
				string[] vld = null ;
				if (m_mkey != "") {
					vld = m_mkey.Split(',') ;
					m_keydoc = new KeyDoc[vld.Length] ;
					for (int f = 0; f < m_keydoc.Length; f ++) {
						string[] ktmp = vld[f].Split(':') ;
						m_keydoc[f] = ReadKeyDoc(fdn, ktmp) ;
					}
				}
			} else if (dbtype == 2) {
				string[] vld = null ;
				if (m_mkey != "") {
					vld = m_mkey.Split(',') ;
					m_keyindex = new KeyIndex[vld.Length] ;
					for (int f = 0; f < m_keyindex.Length; f ++) {
						string[] ktmp = vld[f].Split(':') ;
						m_keyindex[f] = ReadKeyIndex(fdn, ktmp) ;
						m_keyindex[f].m_binary = m_binary ;
					}
				}
			}
		}

		/// <summary>
		/// Builds one HTable per key spec from key&lt;name&gt;.xml, with '/' in the name replaced
		/// by '-'. Each group of cdiv lines is added under the key of its last line, with a KyRec
		/// holding the group's start and end byte offsets. A missing or unopenable file leaves that
		/// slot as an empty HTable.
		/// </summary>
		public void ReadKey(string fdn)
		{
			string[] vld = null ;
			if (m_mkey != "") {
				vld = m_mkey.Split(',') ;
				m_hkey = new HTable[vld.Length] ;
				for (int f=0; f < m_hkey.Length; f++) {
					string[] ktmp = vld[f].Split(':') ;
					m_hkey[f] = new HTable() ;
					string fname = fdn+"\\key"+ktmp[0].Replace('/','-')+".xml" ;
					if (File.Exists(fname)) {
						LineFile lf = new LineFile() ;
						if (lf.Open(fname, enc)) {
							int ppos = 0 ;
							int lpos ;
							int cnt = 0 ;
							int kpos = -1 ;
							string pline = null ;
							string line = lf.ReadLine() ;
							while (line != null) {
								// ppos holds curPos from before this line was read, so at a
								// group's first line it marks where the group starts.
								if (cnt%cdiv == 0) {
									kpos = ppos ;
								} else {
									if (cnt%cdiv == cdiv-1) {
										// By now curPos is past the group's last line, which gives
										// the group's end. Substring(5, ...) skips the five
										// characters of "<dat>", so every line must start with
										// that tag and contain </dat>.
										int ll = line.IndexOf("</dat>") ;
										string kdat = line.Substring(5, ll-5) ;
										lpos = lf.curPos ;
										KyRec rec = new KyRec(kpos, lpos, null, this) ;
										m_hkey[f].HTableAddObject(kdat, rec) ;
									}
								}
								pline = line ;
								ppos = lf.curPos ;
								cnt ++ ;
								line = lf.ReadLine() ;
							}
							if ((pline != null)&&(cnt%cdiv != 0)) {
								int ll = pline.IndexOf("</dat>") ;
								string kdat = pline.Substring(5, ll-5) ;
								KyRec rec = new KyRec(kpos, (int)lf.Length, null, this) ;
								m_hkey[f].HTableAddObject(kdat, rec) ;
							}
							lf.Close() ;
						}
					}
				}
			}
		}

		/// <summary>
		/// Mode 0 takes the read mutex, mode 1 the write mutex, and mode 2 both, write first; any
		/// other mode does nothing. The mutexes are named per co and table, so every process that
		/// opens the same table shares them. Unlock with the same mode on the same thread, because
		/// only the owning thread can release a Mutex.
		/// </summary>
		public void MemLock(int rw)
		{
			if (rw == 0) {
				mu.WaitOne() ;
			} else if (rw == 1) {
				wmu.WaitOne() ;
			} else if (rw == 2) {
				wmu.WaitOne() ;
				mu.WaitOne() ;
			}
		}

		public void MemUnLock(int rw)
		{
			if (rw == 0) {
				mu.ReleaseMutex() ;
			} else if (rw == 1) {
				wmu.ReleaseMutex() ;
			} else if (rw == 2) {
				mu.ReleaseMutex() ;
				wmu.ReleaseMutex() ;
			}
		}

		/// <summary>
		/// Returns 0 on success, -1 if the directory is missing, -2 if ctrl.xml is missing, and -3
		/// if CnvInt yields -1 for /top/sys/nextid. m_co and m_table are set even when the open
		/// fails.
		/// </summary>
		public int Open(string co, string table)
		{
			mu = new Mutex(false, "Read-"+co+"-"+table) ;
			wmu = new Mutex(false, "Write-"+co+"-"+table) ;

			MemLock(0) ;
			m_co = co ;
			m_table = table ;

			int retv = 0 ;
			try {
			string fdn = m_dn+"\\"+co+"\\"+table ;
			if (Directory.Exists(fdn)) {
				string fname = fdn + "\\ctrl.xml" ;
				if (File.Exists(fname)) {
					System.Xml.XmlDocument doc = new XmlDocument() ;
					doc.Load(fname) ;
					System.Xml.XmlNode topn ;
					topn = doc.SelectSingleNode("/top/sys/nextid") ;
					nextid = CnvInt(topn, -1) ;
					if (nextid != -1) {
						ReadData(fdn) ;
						ReadKey(fdn) ;
					} else {
						retv = -3 ;
					}
				} else {
					retv = -2 ;
				}
			} else {
				retv = -1 ;
			}

			} finally {
				MemUnLock(0) ;
			}

			return retv ;
		}
		/// <summary>
		/// Uses the same checks and return codes as Open, but loads through ReadData_new and builds
		/// KeyIndex objects (dbtype 2).
		/// </summary>
		public int OpenCoTable(string co, string table)
		{
			mu = new Mutex(false, "Read-"+co+"-"+table) ;
			wmu = new Mutex(false, "Write-"+co+"-"+table) ;

			MemLock(0) ;
			m_co = co ;
			m_table = table ;

			int retv = 0 ;
			try {
			string fdn = m_dn+"\\"+co+"\\"+table ;
			if (Directory.Exists(fdn)) {
				string fname = fdn + "\\ctrl.xml" ;
				if (File.Exists(fname)) {
					System.Xml.XmlDocument doc = new XmlDocument() ;
					doc.Load(fname) ;
					System.Xml.XmlNode topn ;
					topn = doc.SelectSingleNode("/top/sys/nextid") ;
					nextid = CnvInt(topn, -1) ;
					if (nextid != -1) {
						ReadData_new() ;
						ReadKey_new(fdn, 2) ;
					} else {
						retv = -3 ;
					}
				} else {
					retv = -2 ;
				}
			} else {
				retv = -1 ;
			}

			} finally {
				MemUnLock(0) ;
			}

			return retv ;
		}

		/// <summary>
		/// Uses the same checks and return codes as Open, but loads through ReadData_new and builds
		/// KeyDoc objects (dbtype 1).
		/// </summary>
		public int Open_new(string co, string table)
		{
			mu = new Mutex(false, "Read-"+co+"-"+table) ;
			wmu = new Mutex(false, "Write-"+co+"-"+table) ;

			MemLock(0) ;
			m_co = co ;
			m_table = table ;

			int retv = 0 ;
			try {
			string fdn = m_dn+"\\"+co+"\\"+table ;
			if (Directory.Exists(fdn)) {
				string fname = fdn + "\\ctrl.xml" ;
				if (File.Exists(fname)) {
					System.Xml.XmlDocument doc = new XmlDocument() ;
					doc.Load(fname) ;
					System.Xml.XmlNode topn ;
					topn = doc.SelectSingleNode("/top/sys/nextid") ;
					nextid = CnvInt(topn, -1) ;
					if (nextid != -1) {
						ReadData_new() ;
						ReadKey_new(fdn, 1) ;
					} else {
						retv = -3 ;
					}
				} else {
					retv = -2 ;
				}
			} else {
				retv = -1 ;
			}

			} finally {
				MemUnLock(0) ;
			}

			return retv ;
		}

		/// <summary>
		/// Closes the HTable and KeyDoc arrays and sets them to null, so UpdateKey and BeginTohCd
		/// no longer reach them.
		/// </summary>
		public void Close()
		{
			CloseMemBase() ;
			m_txts.Close() ;
			m_txts = null ;
			m_infos.Clear() ;

			if (m_hkey != null) {
				for (int f = 0; f < m_hkey.Length; f ++) {
					m_hkey[f].Close() ;
				}
				m_hkey = null ;
			}
			if (m_keydoc != null) {
				for (int f = 0; f < m_keydoc.Length; f ++) {
					m_keydoc[f].Close() ;
				}
				m_keydoc = null ;
			}
		}

		/// <summary>
		/// Forwards the call to each key's gProDB together with that key's level, skipping keys
		/// without one. When m_keyindex is non-null, the KeyDoc array is not visited.
		/// </summary>
		public void BeginTohCd(int id, int max, string cdn)
		{
			if (m_keyindex != null) {
				for (int b = 0; b < m_keyindex.Length; b ++) {
					if (m_keyindex[b].m_gdb != null) {
						m_keyindex[b].m_gdb.BeginTohCd(id, max, m_keyindex[b].m_lvl, cdn) ;
					}
				}
			} else if (m_keydoc != null) {
				for (int b = 0; b < m_keydoc.Length; b ++) {
					if (m_keydoc[b].m_gdb != null) {
						m_keydoc[b].m_gdb.BeginTohCd(id, max, m_keydoc[b].m_lvl, cdn) ;
					}
				}
			}
		}

		public void ReadAllKeyData(int flg)
		{
		}

		public bool IsNosById(string nos, string id)
		{
			// Matches exact strings, so "12" does not match "012" or "1".
			string[] idtmp = nos.Split(',') ;
			foreach (string wk in idtmp) {
				if (wk == id) {
					return true ;
				}
			}
			return false ;
		}

		/// <summary>
		/// Appends id to the &lt;no&gt; list if it is absent, then rebuilds the line from key,
		/// dropping anything outside the two tags. Example:
		/// "&lt;dat&gt;ab&lt;/dat&gt;&lt;no&gt;3,5&lt;/no&gt;" with id 7 becomes
		/// "&lt;dat&gt;ab&lt;/dat&gt;&lt;no&gt;3,5,7&lt;/no&gt;"; with id 5 it is unchanged.
		/// </summary>
		public string MakeLinePos(string line, string key, int id)
		{
			int a = line.IndexOf("<no>") ;
			int b = line.IndexOf("</no>") ;
			string nos = line.Substring(a+4, b-a-4) ;
			if (nos == "") {
				nos = id.ToString();
			} else {
				if (!IsNosById(nos, id.ToString())) {
					nos = nos + "," + id.ToString() ;
				}
			}
			line = "<dat>"+key+"</dat><no>"+nos+"</no>" ;
			return line;
		}

		/// <summary>
		/// Removes every occurrence of id and returns null when no ids remain. Example: "3,5" minus
		/// 3 gives "5", and "3" minus 3 gives null.
		/// </summary>
		public string DeleteLinePos(string line, string key, int id)
		{
			int a = line.IndexOf("<no>") ;
			int b = line.IndexOf("</no>") ;
			string nos = line.Substring(a+4, b-a-4) ;
			if (nos != "") {
				string[] ids = nos.Split(',') ;
				string idstr = id.ToString() ;
				nos = "" ;
				for (int f=0; f < ids.Length; f ++) {
					if (ids[f] != idstr) {
						if (nos != "") {
							nos += "," ;
						}
						nos += ids[f] ;
					}
				}
			}
			if (nos == "") {
				line = null ;
			} else {
				line = "<dat>"+key+"</dat><no>"+nos+"</no>" ;
			}
			return line;
		}

		/// <summary>
		/// len is an end offset, not a length: pos 4 and len 10 copy bytes 4 through 9, which is 6
		/// bytes.
		/// </summary>
		public byte[] GetDivBuffer(byte[] buf, int pos, int len)
		{
			MemoryStream ms = new MemoryStream(buf) ;
			byte[] dbuf = new byte[len-pos] ;
			ms.Position = pos ;
			ms.Read(dbuf, 0, len-pos) ;
			ms.Close() ;
			return dbuf ;
		}

		public KyRec[] DivKyRec(byte[] buf, ref string key1, ref string key2)
		{
			KyRec[] rec = new KyRec[2] ;
			int cnt = 0 ;
			WsString ws = new WsString() ;
			MemoryStream ms = new MemoryStream(buf) ;
			StreamReader br = new StreamReader(ms, enc) ;
			string pline ;
			string line = br.ReadLine() ;
			pline = null ;
			while (line != null) {
				if ((cnt != 0)&&(cnt == cdiv)) {
					if (pline != null) {
						int a = pline.IndexOf("</dat>") ;
						key1 = pline.Substring(5, a-5) ;
					}
					rec[0] = new KyRec(0, 0, ws.GetBuffer(), this) ;
					ws = new WsString() ;
				}
				ws.Write(line+"\r\n") ;
				cnt ++ ;
				pline = line ;
				line = br.ReadLine() ;
			}
			if (pline != null) {
				int a = pline.IndexOf("</dat>") ;
				key2 = pline.Substring(5, a-5) ;
			}
			br.Close() ;
			rec[1] = new KyRec(0, 0, ws.GetBuffer(), this) ;
			return rec ;
		}

		public void WriteBufDebug(string fname, byte[] buf)
		{
			FileStream fs = new FileStream(fname, FileMode.Create, FileAccess.ReadWrite) ;
			fs.Write(buf, 0, buf.Length) ;
			fs.Close() ;
		}

		/// <summary>
		/// GetHsKeyNo picks the block to use. Results above -1 and -2 both use hno, while -1 falls
		/// back to the last block. An empty table starts a new block holding only this line.
		/// </summary>
		public void UpdateKeyData(HTable ht, string tag, string dat, int id)
		{
			string kfname = m_dn+"\\"+m_co+"\\"+m_table+"\\key"+tag.Replace('/','-')+".xml" ;
			int hno = -2 ;
			int ren = ht.GetHsKeyNo(dat, ref hno, 1) ;
			int hsi = -1 ;
			if (ren > -1) {
				hsi = hno ;
			} else if (ren == -2) {
				hsi = hno ;
			} else if (ren == -1) {
				hsi = -1 ;
				if (ht.hsidx.Count > 0) {
					hsi = ht.hsidx.Count-1 ;
				}
			}
			if (hsi > -1) {
				KyRec rec = GetChildRec(kfname, ht, hsi) ;
				if (rec != null) {
					WsString ws = new WsString() ;
					MemoryStream ms = new MemoryStream(rec.buf) ;
					StreamReader br = new StreamReader(ms, enc) ;
					int cnt = 0 ;
					string nline ;
					// Merges dat into the block's lines, which are ordered by string.CompareTo, in
					// one pass. An equal key gains the id, smaller keys are copied, and at the
					// first larger key the new line goes in front of it. Once dat is null every
					// later line compares as smaller and is copied unchanged.
					for (nline = br.ReadLine();  nline != null; nline = br.ReadLine()) {
						int a;
						a = nline.IndexOf("</dat>") ;
						string fdat = nline.Substring(5, a-5) ;
						if (dat != null) {
							ren = fdat.CompareTo(dat) ;
						} else {
							ren = -1 ;
						}
						if (ren == 0) {
							nline = this.MakeLinePos(nline, fdat, id) ;
							ws.Write(nline+"\r\n") ;
							dat = null ;
							cnt ++ ;
						} else if (ren < 0) {
							ws.Write(nline+"\r\n") ;
							cnt ++ ;
						} else if (ren > 0) {
							ws.Write("<dat>"+dat+"</dat><no>"+id.ToString()+"</no>\r\n") ;
							cnt ++ ;
							dat = null ;
							ws.Write(nline+"\r\n") ;
							cnt ++ ;
						}
					}
					// dat is larger than every line, so it is appended and the block's key is
					// raised to it, keeping the block filed under its last line.
					if (dat != null) {
						HTable.HTableObj htobj = (HTable.HTableObj)ht.hsidx[hsi] ;
						if (htobj.key.CompareTo(dat) == -1) {
							htobj.key = dat ;
						}
						ws.Write("<dat>"+dat+"</dat><no>"+id.ToString()+"</no>\r\n") ;
						cnt ++ ;
					}
					br.Close() ;
					ms.Close() ;
					rec.buf = ws.GetBuffer() ;
					// A block that reaches 2*cdiv lines is split. This record keeps the first cdiv
					// lines under key1, and the rest become a new entry under key2; with cdiv 3,
					// the sixth line splits the block 3 and 3.
					if (cnt >= cdiv*2) {
						string key1 = "" ;
						string key2 = "" ;
						KyRec[] nrec = DivKyRec(rec.buf, ref key1, ref key2) ;
						HTable.HTableObj htobj = (HTable.HTableObj)ht.hsidx[hsi] ;
						htobj.key = key1 ;
						rec.buf = nrec[0].buf ;
						ht.HTableAddObject(key2, nrec[1]) ;
					}
				}
			} else {
				WsString ws = new WsString() ;
				ws.Write("<dat>"+dat+"</dat><no>"+id.ToString()+"</no>\r\n") ;
				KyRec crec = new KyRec(0, 0, ws.GetBuffer(), this) ;
				ht.HTableAddObject(dat, crec) ;
			}
		}

		/// <summary>
		/// Keytype 3 takes 3-grams from txt and keytype 4 from actxt; a null text or a failed Open
		/// adds nothing. The words collected in sa go to the KeyDoc at index i, and each call's
		/// returned count is passed into the next call.
		/// </summary>
		public void UpdateZIndex(int keytype, string txt, string actxt, MemInfo mi, int i)
		{
			if (keytype == 3) {
				if (txt != null) {
					NGram ng = new NGram() ;
					ng.NUM = 3 ;
					if (ng.Open(txt)) {
						SimpleArray sa = new SimpleArray() ;
						sa.SetInc(0) ;
						int ngn = ng.Read() ;
						while (ngn > -1) {
							if (ng.word != null) {
								sa.IncAdd(ng.word) ;
							}
							ngn = ng.Read() ;
						}
						ng.Close() ;
						int cnt = 0 ;
						for (int h = 0; h < sa.GetCount(); h ++) {
							string ngw = (string)sa.Get(h) ;
							cnt = m_keydoc[i].UpdateKeyData(ngw, mi.id, m_minpos, cnt) ;
						}
					}
				}
			} else if (keytype == 4) {
				if (actxt != null) {
					NGram ng = new NGram() ;
					ng.NUM = 3 ;
					if (ng.Open(actxt)) {
						SimpleArray sa = new SimpleArray() ;
						sa.SetInc(0) ;
						int ngn = ng.Read() ;
						while (ngn > -1) {
							if (ng.word != null) {
								sa.IncAdd(ng.word) ;
							}
							ngn = ng.Read() ;
						}
						ng.Close() ;
						int cnt = 0 ;
						for (int h = 0; h < sa.GetCount(); h ++) {
							string ngw = (string)sa.Get(h) ;
							cnt = m_keydoc[i].UpdateKeyData(ngw, mi.id, m_minpos, cnt) ;
						}
					}
				}
			}
		}

		/// <summary>
		/// Does the same 3-gram indexing as the MemInfo overload, using the BinaryInfo id.
		/// </summary>
		public void UpdateZIndex(int keytype, string txt, string actxt, BinaryInfo bi, int i)
		{
			if (keytype == 3) {
				if (txt != null) {
					NGram ng = new NGram() ;
					ng.NUM = 3 ;
					if (ng.Open(txt)) {
						SimpleArray sa = new SimpleArray() ;
						sa.SetInc(0) ;
						int ngn = ng.Read() ;
						while (ngn > -1) {
							if (ng.word != null) {
								sa.IncAdd(ng.word) ;
							}
							ngn = ng.Read() ;
						}
						ng.Close() ;
						int cnt = 0 ;
						for (int h = 0; h < sa.GetCount(); h ++) {
							string ngw = (string)sa.Get(h) ;
							cnt = m_keydoc[i].UpdateKeyData(ngw, bi.id, m_minpos, cnt) ;
						}
					}
				}
			} else if (keytype == 4) {
				if (actxt != null) {
					NGram ng = new NGram() ;
					ng.NUM = 3 ;
					if (ng.Open(actxt)) {
						SimpleArray sa = new SimpleArray() ;
						sa.SetInc(0) ;
						int ngn = ng.Read() ;
						while (ngn > -1) {
							if (ng.word != null) {
								sa.IncAdd(ng.word) ;
							}
							ngn = ng.Read() ;
						}
						ng.Close() ;
						int cnt = 0 ;
						for (int h = 0; h < sa.GetCount(); h ++) {
							string ngw = (string)sa.Get(h) ;
							cnt = m_keydoc[i].UpdateKeyData(ngw, bi.id, m_minpos, cnt) ;
						}
					}
				}
			}
		}

		/// <summary>
		/// Updates every key for record mi, and sets m_minpos from the first id seen while it is
		/// still -1. For spec f it uses m_keyindex, else m_hkey, else m_keydoc, so those arrays
		/// must follow m_mkey's order. Values come from GetDataFromXml on mi.txt and on the old
		/// text xdat, with tabs separating multiple values.
		/// </summary>
		public void UpdateKey(MemInfo mi, int flg, string xdat, string txt, string actxt, Hashtable sht)
		{
			if (m_minpos == -1) {
				m_minpos = mi.id ;
			}
			string[] vld = null ;
			if (m_mkey != "") {
				vld = m_mkey.Split(',') ;
				for (int f=0; f < vld.Length; f ++) {
					string[] ktmp = vld[f].Split(':') ;
					if (m_keyindex != null) {
						if (m_keyindex[f] != null) {
							if (m_keyindex[f].m_keytype == 0) {
								string npr = GetDataFromXml(ktmp[0], mi.txt) ;
								if (xdat != null) {
									string opr = GetDataFromXml(ktmp[0], xdat) ;
									// Only a changed value does any work: all old values are
									// deleted, then the new ones are added. Example: old "a\tb"
									// and new "b\tc" deletes a and b, then adds b and c.
									if ((opr != null)&&(npr != opr)) {
										string[] cnky = opr.Split('\t') ;
										for (int g=0; g < cnky.Length; g ++) {
											m_keyindex[f].DeleteKeyData(cnky[g], mi.id) ;
										}
										if ((npr != null)&&(npr != "")) {
											string[] iky = npr.Split('\t') ;
											for (int g=0; g < iky.Length; g ++) {
												m_keyindex[f].UpdateKeyData(iky[g], mi.id) ;
											}
										}
									}
								} else {
									if ((npr != null)&&(npr != "")) {
										string[] iky = npr.Split('\t') ;
										for (int g=0; g < iky.Length; g ++) {
											m_keyindex[f].UpdateKeyData(iky[g], mi.id) ;
										}
									}
								}
							} else {
								// Key types 3 and 4 index the given txt or actxt by 3-grams
								// instead of by tag value.
								if (m_keyindex[f].m_keytype == 3) {
									UpdateZIndex(3, txt, actxt, mi, f) ;
								}
								if (m_keyindex[f].m_keytype == 4) {
									UpdateZIndex(4, txt, actxt, mi, f) ;
								}
								
							}
						}
					} else if (m_hkey != null) {
						if (m_hkey[f] != null) {
							string npr = GetDataFromXml(ktmp[0], mi.txt) ;
							if (xdat != null) {
								string opr = GetDataFromXml(ktmp[0], xdat) ;
								if ((opr != null)&&(npr != opr)) {
									string[] cnky = opr.Split('\t') ;
									for (int g=0; g < cnky.Length; g ++) {
										if (cnky[g] != "") {
											this.DeleteKeyData(m_hkey[f], ktmp[0], cnky[g], mi.id) ;
										}
									}
								}
							}
							// New values are added here even when unchanged. MakeLinePos adds an
							// id to an existing line only once, and empty tab fields are skipped.
							if (npr != null) {
								string[] iky = npr.Split('\t') ;
								for (int g=0; g < iky.Length; g ++) {
									if (iky[g] != "") {
										this.UpdateKeyData(m_hkey[f], ktmp[0], iky[g], mi.id) ;
									}
								}
							}
						}
					} else if (m_keydoc != null) {
						if (m_keydoc[f] != null) {
							// The KeyDoc receives the current m_minpos before it is updated.
							m_keydoc[f].m_minpos = m_minpos ;
							if (m_keydoc[f].m_keytype == 0) {
								string npr = GetDataFromXml(ktmp[0], mi.txt) ;
								if (xdat != null) {
									string opr = GetDataFromXml(ktmp[0], xdat) ;
									if ((opr != null)&&(npr != opr)) {
										string[] cnky = opr.Split('\t') ;
										for (int g=0; g < cnky.Length; g ++) {
											m_keydoc[f].DeleteKeyData(cnky[g], mi.id, m_minpos, 0) ;
										}
										if (npr != null) {
											string[] iky = npr.Split('\t') ;
											for (int g=0; g < iky.Length; g ++) {
												m_keydoc[f].UpdateKeyData(iky[g], mi.id, m_minpos, 0) ;
											}
										}
									}
								} else {
									if (npr != null) {
										string[] iky = npr.Split('\t') ;
										for (int g=0; g < iky.Length; g ++) {
											m_keydoc[f].UpdateKeyData(iky[g], mi.id, m_minpos, 0) ;
										}
									}
								}
							} else {
								if (m_keydoc[f].m_keytype == 3) {
									UpdateZIndex(3, txt, actxt, mi, f) ;
								}
								if (m_keydoc[f].m_keytype == 4) {
									UpdateZIndex(4, txt, actxt, mi, f) ;
								}
							}
						}
					}
				}
			}
		}

	}
}
