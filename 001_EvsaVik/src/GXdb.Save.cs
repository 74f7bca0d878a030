/*
 * Reads, saves, updates and deletes the records of an in-memory store; each record is either an
 * XML text (MemInfo) or a string array (BinaryInfo), as chosen by m_binary. Reads run under
 * MemLock(0) and read slot list 0; writes run under MemLock(2), first open the working copy of
 * membase.dat through OpenTFileBase, and then write slot list 1. Lookups by column value go to a
 * KeyIndex or KeyDoc bitmap when one exists for the column, and scan every record otherwise. Saves
 * build a record with SetMemInfoData, store it, refresh the keys with UpdateKey, and call
 * CommitFunc once GetUpdCount() reaches autocommit.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Security.Principal;


namespace EvsaVik
{
	public partial class GXdb
	{
		/// <summary>
		/// Returns the columns named in paths for record number no. In text mode an empty XML
		/// string gives null; in binary mode the array comes straight from GetOuterXml.
		/// </summary>
		public string[] GetDataByNo(string[][] paths, int no)
		{
			MemLock(0);
			string[]  dat = null;
			int       xmlerr = -1;
			if (m_binary == 0) {
				MemInfo mo = (MemInfo)GetDataToArray(0, no);
				string  xml = GetOuterXml(mo, no, ref xmlerr);
				if (xml != "") {
					dat = GetDataByXml(mo, xml, paths);
				}
			} else {
				BinaryInfo mo = (BinaryInfo)GetDataToArray(0, no);
				dat = GetOuterXml(mo, no, paths, ref xmlerr); 
			}
			MemUnLock(0);
			return dat;
		}

		/// <summary>
		/// Fills each non-null row of dat in place: column sid holds the search value, and every
		/// other column is copied from the matching record. It tries a KeyIndex first, then a
		/// KeyDoc, then an HTable, and scans all records only when none of these exists. When
		/// several records match, the last one read wins.
		/// </summary>
		public void GetDatasByDatas(string[][] paths, string[][] dat, int sid, Hashtable sht)
		{
			MemLock(0);
			ArrayList mbase = new ArrayList();
			Regcmp regcmp = new Regcmp();
			MemInfo mo;
			BinaryInfo mb;
			int xmlerr = -1;

			ByteFunc bf = new ByteFunc();
			int      kcnt = -1;
			int      i, no, e;
			KeyIndex ki = GetKeyIndex(paths[sid][1]);

			if (ki != null) {
				System.IO.MemoryStream ms = GetBaseMsMap(ref kcnt);
				for (i = 0; i < dat.Length; i++) {
					if (dat[i] != null) {
						// The map ms is reused for every row, so each bit is cleared after it is
						// read (bm_unset). This stops the next row from seeing this row's matches.
						ki.GetKeyMap(null, ms, kcnt, dat[i][sid]);
						for (no = 0; no < kcnt; no++) {
							if (bf.bm_qus(ms, no) == 1) {
								if (m_binary == 0) {
									mo = (MemInfo)GetDataToArray(0, no);
									string xml = GetOuterXml(mo, no, ref xmlerr);
									if (xml != "") {
										string[] rdat = GetDataByXml(mo, xml, paths);
										for (e = 0; e < dat[i].Length; e++) {
											if (e != sid) {
												dat[i][e] = rdat[e];
											}
										}
									}
								} else {
									mb = (BinaryInfo)GetDataToArray(0, no);
									string[] xml = GetOuterXml(mb, no, paths, ref xmlerr);
									if (xml != null) {
										for (e = 0; e < dat[i].Length; e++) {
											if (e != sid) {
												dat[i][e] = xml[e];
											}
										}
									}
								}
								bf.bm_unset(ms, no);
							}
						}
					}
				}
				ms.Close();
			} else {
				KeyDoc kf = GetKeyDoc(paths[sid][1]);
				if (kf != null) {
					System.IO.MemoryStream ms = GetBaseMsMap(ref kcnt);
					for (i = 0; i < dat.Length; i++) {
						if (dat[i] != null) {
							kf.GetKeyMap(ms, kcnt, dat[i][sid], sht);
							for (no = 0; no < kcnt; no++) {
								if (bf.bm_qus(ms, no) == 1) {
									mo = (MemInfo)GetDataToArray(0, no);
									string xml = GetOuterXml(mo, no, ref xmlerr);
									if (xml != "") {
										string[] rdat = GetDataByXml(mo, xml, paths);
										for (e = 0; e < dat[i].Length; e++) {
											if (e != sid) {
												dat[i][e] = rdat[e];
											}
										}
									}
									bf.bm_unset(ms, no);
								}
							}
						}
					}
					ms.Close();
				} else {
					// The hash table path reads only the first record number found for the value
					// (nob[0]), so later duplicates are ignored.
					HTable ht = GetHTable(paths[sid][1]);
					if (ht != null) {
						for (i = 0; i < dat.Length; i++) {
							if (dat[i] != null) {
								ArrayList nob = GetKeyAr(ht, paths[sid][1], dat[i][sid]);
								if (nob != null && nob.Count > 0) {
									no = (int)nob[0];
									mo = (MemInfo)GetDataToArray(0, no);
									string xml = GetOuterXml(mo, no, ref xmlerr);
									if (xml != "") {
										string[] rdat = GetDataByXml(mo, xml, paths);
										for (e = 0; e < dat[i].Length; e++) {
											if (e != sid) {
												dat[i][e] = rdat[e];
											}
										}
									}
								}
							}
						}
					} else {
						XmlDocument xd = new XmlDocument();
						Byte[] okey = new byte[12];
						// Full scan: every stored record is compared against every row by plain
						// string equality in column sid. Negative record numbers are skipped.
						for (i = 0; i < MemBaseCount(0); i++) {
							okey = GetMemBase(0, i);
							int ono = ByteFunc.SubInt(okey, 0);
							if (ono > -1) {
								mo = (MemInfo)GetDataToArray(0, ono);
								string xml = GetOuterXml(mo, ono, ref xmlerr);
								if (xml != "") {
									string[] rdat = GetDataByXml(mo, xml, paths);
									for (no = 0; no < dat.Length; no++) {
										if (dat[no] != null && dat[no][sid] == rdat[sid]) {
											for (e = 0; e < dat[no].Length; e++) {
												if (e != sid) {
													dat[no][e] = rdat[e];
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			MemUnLock(0);
			return;
		}

		/// <summary>
		/// Puts into column cid of each row the records found by its key in column 0, through the
		/// key index or key doc named by column sid.
		/// </summary>
		public void GetTreeDatasByDatas(string[][] paths, string[][] dat, int sid, int cid, Hashtable sht)
		{
			MemLock(0);
			KeyIndex ki = GetKeyIndex(paths[sid][1]);
			// If neither a key index nor a key doc exists for the name, dat is left unchanged.
			if (ki != null) {
				ki.GetTreeDatasByDatas(null, dat, sht, this, cid);
			} else {
				KeyDoc kf = GetKeyDoc(paths[sid][1]);
				if (kf != null) {
					kf.GetTreeDatasByDatas(dat, sht, this, cid);
				}
			}
			MemUnLock(0);
		}

		/// <summary>
		/// All-or-nothing: returns null as soon as any listed column has no KeyDoc. An empty sid
		/// gives an empty array, not null.
		/// </summary>
		public KeyDoc[] GetKeyDocAnd(string[][] paths, int[]  sid)
		{
			KeyDoc[] kfs = new KeyDoc[sid.Length];
			for (int i = 0; i < sid.Length; i++) {
				kfs[i] = GetKeyDoc(paths[sid[i]][1]);
				if (kfs[i] == null) {
					return null;
				}
			}
			return kfs;
		}

		/// <summary>
		/// Same rule as GetKeyDocAnd, but for KeyIndex: one missing index makes the whole result
		/// null.
		/// </summary>
		public KeyIndex[] GetKeyIndexAnd(string[][] paths, int[]  sid)
		{
			KeyIndex[] kfs = new KeyIndex[sid.Length];
			for (int i = 0; i < sid.Length; i++) {
				kfs[i] = GetKeyIndex(paths[sid[i]][1]);
				if (kfs[i] == null) {
					return null;
				}
			}
			return kfs;
		}

		/// <summary>
		/// Builds one bitmap per key column and ANDs them into the first one, so only records
		/// matching every column stay set. For example, with sid = {2, 5} a bit survives only if
		/// the record matches both dat[2] and dat[5]. An empty sid returns null, and callers skip
		/// that case.
		/// </summary>
		public MemoryStream GetKeyMapAnd(ByteFunc bf, KeyDoc[] kfs, int kcnt, string[] dat, int[]  sid, Hashtable sht)
		{
			MemoryStream my = null;
			MemoryStream ma;
			for (int i = 0; i < sid.Length; i++) {
				if (my == null) {
					my = GetBaseMap(kcnt);
					kfs[i].GetKeyMap(my, kcnt, dat[sid[i]], sht);
				} else {
					ma = GetBaseMap(kcnt);
					kfs[i].GetKeyMap(ma, kcnt, dat[sid[i]], sht);
					bf.bm_and(my, ma, 0);
				}
			}
			return my;
		}

		public MemoryStream GetKeyMapAnd(ByteFunc bf, KeyIndex[] kis, int kcnt, string[] dat, int[]  sid, Hashtable sht)
		{
			MemoryStream my = null;
			MemoryStream ma;
			for (int i = 0; i < sid.Length; i++) {
				if (my == null) {
					my = GetBaseMap(kcnt);
					kis[i].GetKeyMap(null, my, kcnt, dat[sid[i]]);
				} else {
					ma = GetBaseMap(kcnt);
					kis[i].GetKeyMap(null, ma, kcnt, dat[sid[i]]);
					bf.bm_and(my, ma, 0);
				}
			}
			return my;
		}

		//*** make key data buffer
		public bool SetKenData(string[][]  dat,
							  string[]    ddat,
							  int[]       sid,
							  int[]       sflg)
		{
			int i, j, k;
			for (i = 0; i < dat.Length; i++) {
				if (dat[i] == null) {
					sflg[i] = 1;
					continue;
				}
				j = 1;
				for (k = 0; k < sid.Length; k++) {
					if (dat[i][sid[k]] != ddat[sid[k]]) {
						// Setting k past the end ends the key comparison at the first mismatch.
						j = 0; k = sid.Length;	
					}
				}
				if (j == 1) {
					sflg[i] = 1;
					for (k = 0; k < ddat.Length; k++) {
						if (!StringUtil.IsAttrs(sid, k)) {
							dat[i][k] = ddat[k];
						}
					}
				}
			}
			for (i = 0; i < sflg.Length; i++) {
				if (sflg[i] == 0) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Joins the sid columns with "-". For example, dat = {"a","b","c"} and sid = {2,0} gives
		/// "c-a". An empty sid gives "".
		/// </summary>
		public string MakeKeyData(string[] dat, int[] sid)
		{
			string datb = "";
			for (int k = 0; k < sid.Length; k++) {
				if (k > 0) {
					datb += "-";
				}
				datb += dat[sid[k]];
			}
			return datb; 
		}

		//*** make hash table class
		public HTable MakeHTableDat(string[][]     dat,
									int[]          sid)
		{
			HTable ht = new HTable();
			for (int i = 0; i < dat.Length; i++) {
				string datb = MakeKeyData(dat[i], sid);
				ht.HTableAddObject(datb, dat[i]);
			}
			return ht;
		}

		/// <summary>
		/// Multi-column form of GetDatasByDatas: a record matches a row only if every sid column is
		/// equal, using the AND of the per-column bitmaps. The fallback scan uses SetKenData, which
		/// lets it stop early.
		/// </summary>
		public void GetDatasByDatasAnd(string[][] paths, string[][] dat, int[]  sid, Hashtable sht)
		{
			MemLock(0);
			ArrayList mbase = new ArrayList();
			Regcmp regcmp = new Regcmp();
			MemInfo mo;
			int xmlerr = -1;
			int no;

			ByteFunc bf = new ByteFunc();
			int       kcnt;
			int       i, e;

			KeyIndex[] ki = GetKeyIndexAnd(paths, sid);
			if (ki != null) {
				kcnt = MemBaseCount(0);
				for (i = 0; i < dat.Length; i++)
					if (dat[i] != null) {
						MemoryStream ms = GetKeyMapAnd(bf, ki, kcnt, dat[i], sid, sht);
						if (ms != null) {
							for (no = 0; no < kcnt; no++) {
								if (bf.bm_qus(ms, no) == 1) {
									mo = (MemInfo)GetDataToArray(0, no);
									string xml = GetOuterXml(mo, no, ref xmlerr);
									if (xml != "") {
										string[] rdat = GetDataByXml(mo, xml, paths);
										for (e = 0; e < dat[i].Length; e++) {
											if (!StringUtil.IsAttrs(sid, e)) {
												dat[i][e] = rdat[e];
											}
										}
									}
								}
							}
							ms.Close();
						}
					}
			} else {
				KeyDoc[] kf = GetKeyDocAnd(paths, sid);
				if (kf != null) {
					kcnt = MemBaseCount(0);
					for (i = 0; i < dat.Length; i++)
						if (dat[i] != null) {
							MemoryStream ms = GetKeyMapAnd(bf, kf, kcnt, dat[i], sid, sht);
							if (ms != null) {
								for (no = 0; no < kcnt; no++) {
									if (bf.bm_qus(ms, no) == 1) {
										mo = (MemInfo)GetDataToArray(0, no);
										string xml = GetOuterXml(mo, no, ref xmlerr);
										if (xml != "") {
											string[] rdat = GetDataByXml(mo, xml, paths);
											for (e = 0; e < dat[i].Length; e++) {
												if (!StringUtil.IsAttrs(sid, e)) {
													dat[i][e] = rdat[e];
												}
											}
										}
									}
								}
								ms.Close();
							}
						}
				} else {
					int[] sflg = new int[dat.Length];
					for (i = 0; i < dat.Length; i++) {
						sflg[i] = 0;
					}
					for (i = 0; i < MemBaseCount(0); i++) {
						Byte[] okey = GetMemBase(0, i);
						int ono = ByteFunc.SubInt(okey, 0);
						if (ono > -1) {
							mo = (MemInfo)GetDataToArray(0, ono);
							string xml = GetOuterXml(mo, ono, ref xmlerr);
							if (xml != "") {
								string[] rdat = GetDataByXml(mo, xml, paths);
								if (!SetKenData(dat, rdat, sid, sflg)) {
									// Every row is filled, so the loop index is pushed to the end
									// to stop scanning.
									i = MemBaseCount(0);
								}
							}
						}
					}
				}
			}
			MemUnLock(0);
			return;
		}

		/// <summary>
		/// Returns 1 when the first tag name in m1 sorts after the first in m2, and 0 otherwise
		/// (also when m2 is null). GetRanking uses this value as the year offset expected between
		/// the two tag groups.
		/// </summary>
		public int CheckMaeYear(string[] m1, string[] m2)
		{
			int myear = 0;
			if (m2 != null && m1[0].CompareTo(m2[0]) > 0) {
				myear = 1;
			}
			return myear;
		}

		/// <summary>
		/// Returns 0 only when y1 plus myear equals y2. For example, y1 "2020" with myear 1 passes
		/// only for y2 "2021". Convert.ToInt32 throws if either string is not an integer.
		/// </summary>
		public int YearCheck(int myear, string y1, string y2)
		{
			int ret = 0;
			int Year1 = Convert.ToInt32(y1);
			int Year2 = Convert.ToInt32(y2);
			if (Year1 + myear != Year2) {
				ret = -1;
			}
			return ret;
		}

		/// <summary>
		/// Keeps ar sorted in descending order of val, holding at most nn entries. Because the test
		/// uses strict &gt;, a value equal to existing ones goes after them. Example: nn = 2 and ar
		/// = [5, 3]; adding 4 gives [5, 4, 3], and then the 3 is dropped.
		/// </summary>
		public void AddRanking(ArrayList ar, double ff, string xdat, int nn)
		{
			RunkDat d1 = new RunkDat();
			d1.val = ff;
			d1.xdat = xdat;
			//降順に挿入
			for (int i = 0; i < ar.Count; i++) {
				RunkDat d2 = (RunkDat)ar[i];
				if (ff > d2.val) {
					ar.Insert(i, d1);
					d1 = null;
					i = ar.Count;
				}
			}
			if (d1 != null) {
				ar.Add(d1);
			}
			//格納数上限チェック
			if (ar.Count > nn) {
				// Only one entry is removed per call, so the limit holds only if ar was already
				// within nn before the call.
				ar.RemoveAt(ar.Count-1);
			}
		}

		/// <summary>
		/// Ranks records by a ratio and returns their XML nodes, each carrying an mx-rank
		/// attribute. Only flg 11 is handled, and it needs at least three comma-separated tag names
		/// in both tag and tag1. Any other flg returns an empty result.
		/// </summary>
		public string GetRanking(int flg, int nn, string tag, string tag1)
		{
			MemLock(0);
			Byte[] okey = null;
			MemInfo mo;
			ArrayList ar = new ArrayList();
			int xmlerr = -1;
			string[] tp = null;
			if (tag != null) {
				tp = tag.Split(',');
			}
			string[] tp1 = null;
			if (tag1 != null) {
				tp1 = tag1.Split(',');
			}
			int myear = CheckMaeYear(tp, tp1);
			for (int i = 0; i < MemBaseCount(0); i++) {
				okey = GetMemBase(0, i);
				int ono = ByteFunc.SubInt(okey, 0);
				if (ono > -1) {
					mo = (MemInfo)GetDataToArray(0, ono);
					string xml = GetOuterXml(mo, ono, ref xmlerr);
					switch (flg) {
						case 11:
							string ella1 = GetDataFromXml(tp[0], xml);
							string ella2 = GetDataFromXml(tp[1], xml);
							string ella3 = GetDataFromXml(tp[2], xml);
							string ella  = GetDataFromXml(tp1[0], xml);
							string hokk  = GetDataFromXml(tp1[1], xml);
							string kaiy  = GetDataFromXml(tp1[2], xml);
							if (ella1 != "" && ella != "" && ella2 != "" && hokk != "" && ella3 != ""  && kaiy != ""  && 
								YearCheck(myear, ella1, ella) == 0) {
								// Computes (hokk / ella3) / (ella2 / ella3). For example, hokk 30,
								// ella3 10 and ella2 60 give 3 / 6 = 0.5. Only records whose year
								// values pass YearCheck and whose six values are all non-empty are
								// ranked.
								double nuum = Convert.ToDouble(hokk) / Convert.ToDouble(ella3) / (Convert.ToDouble(ella2) / Convert.ToDouble(ella3));
								AddRanking(ar, nuum, xml, nn);
							}
							break;
						default:
							break;
					}
				}
			}
			WsString sw = new WsString();
			for (int i = 0; i < ar.Count; i++) {
				RunkDat d1 = (RunkDat)ar[i];
				string mstr = GetRXmlNode(d1.xdat, m_baseNode.InnerXml);
				// Puts the rank attribute just before the first '>'. For example, <data id="4">
				// becomes <data id="4" mx-rank="0.5">.
				int gg = mstr.IndexOf('>');
				if (gg > -1) {
					sw.Write(mstr.Substring(0,gg) + " mx-rank=\"" + d1.val.ToString() + "\"" + mstr.Substring(gg) + "\r\n");
				} else {
					sw.Write(mstr + "\r\n");
				}
			}
			string sb = sw.GetString();
			MemUnLock(0);
			return sb;
		}

		/// <summary>
		/// Chooses the number for a new record. If m_delbase has entries, it reuses the first one
		/// (without removing it here). If m_newnextid is 0, it takes the first slot in list 1 whose
		/// key number is -1, or the slot count when none is free. Otherwise it returns nextid and
		/// then increments it.
		/// </summary>
		public int GetNewId()
		{
			int nid = nextid;
			Byte[] okey = null;
			if (m_delbase.Count > 0) {
				return (int)m_delbase[0];
			}
			if (m_newnextid == 0) {
				int i;
				for (i = 0; i < MemBaseCount(1); i++) {
					okey = GetMemBase(1, i);
					int iid = ByteFunc.SubInt(okey, 0);
					if (iid == -1) {
						return i;
					}
				}
				return i;
			} else {
				nextid++;
				return nid;
			}
		}

		public int SetMemInfoData(object mobj, string[][] paths, string[] dat)
		{
			int id = -1;
			if (m_binary == 1) {
				BinaryInfo mo = (BinaryInfo)mobj;
				mo.upd = 1;
				mo.dat = new string[paths.Length];
				for (int i = 0; i < paths.Length; i++) {
					if (paths[i][0] != "") {
						if (paths[i][0].Substring(0, 1) == "@") {
							if (paths[i][0] == "@id") {
								id = CnvInt(dat[i], -1);
								if (id == -1) {
									mo.id = GetNewId();
								} else {
									mo.id = id;
								}
								mo.dat[i] = mo.id.ToString();
							} else {
								mo.dat[i] = "";
							}
						} else {
							// In binary mode an element column is stored at the slot named by its
							// key plus 2, not at its position in paths.
							int ll = StringUtil.ToIntKBan(paths[i][1])+2;
							mo.dat[ll] = dat[i];
						}
					}
				}
			} else {
				MemInfo mo = (MemInfo)mobj;
				mo.upd = 1;
				// The "<data" start tag is closed inside the "@id" branch, so paths must list
				// "@id" before any element column. With paths {"@id","id"},{"name","name"} and dat
				// {"7","Ann"}, the result is <data id="7"><name>Ann</name></data> and the return
				// value is 7.
				mo.txt = "<data";
				for (int i = 0; i < dat.Length; i++) {
					if (paths[i][0] != "") {
						if (paths[i][0].Substring(0, 1) == "@") {
							if (paths[i][0] == "@id") {
								id = CnvInt(dat[i], -1);
								if (id == -1) {
									mo.id = GetNewId();
								} else {
									mo.id = id;
								}
								mo.txt += " id=\"" + mo.id.ToString() + "\">";
							}
						} else {
							// Values marked Xdb.DbNull, including those set by ExchangeSpageData,
							// produce no element at all.
							if (dat[i] != "Xdb.DbNull") {
								mo.txt += "<" + paths[i][1] + ">" + dat[i] + "</" + paths[i][1] + ">";
							}
						}
					}
				}
				mo.txt += "</data>";
			}
			return id;
		}

				/// <summary>
				/// Runs only when m_mkey is set. For each record number it reads the record, splits
				/// m_mkey on commas, and takes each entry's path before the ':'. It removes every
				/// tab-separated value at that path from the matching m_keyindex entry, and then
				/// deletes the record from the array. Always returns 0.
				/// </summary>
				public int DeleteByNos(int[][] nos)
		{
			MemLock(2);
			OpenTFileBase();
			int xmlerr = -1;
			if (m_mkey != null) {
				string[] ss = m_mkey.Split(',');
				for (int i = 0; i < nos.Length; i++) {
					for (int no = 0; no < nos[i].Length; no++) {
						if (m_binary == 0) {
							MemInfo mb = (MemInfo)GetDataToArray(1, nos[i][no]);
							string xml = GetOuterXml(mb, nos[i][no], ref xmlerr);
							for (int e = 0; e < ss.Length; e++) {
								string[] pp = ss[e].Split(':');
								if (m_keyindex != null) {
									if (m_keyindex[e] != null) {
										string vv = GetDataFromXml(pp[0], xml);
										if (vv != null) {
											string[] rr = vv.Split('\t');  
											for (int l = 0; l < rr.Length; l++) {
												m_keyindex[e].DeleteKeyData(rr[l], mb.id);
											}
										}
									}
								}
								DeleteDataToArray(nos[i][no]);
							}
						} else {
							BinaryInfo mb = (BinaryInfo)GetDataToArray(1, nos[i][no]);
							string[] xml = GetOuterXml(mb, nos[i][no], null, ref xmlerr);
							for (int e = 0; e < ss.Length; e++) {
								string[] pp = ss[e].Split(':');
								if (m_keyindex != null) {
									if (m_keyindex[e] != null) {
										string vv = GetDataFromXml(pp[0], xml);
										if (vv != null) {
											string[] rr = vv.Split('\t');  
											for (int l = 0; l < rr.Length; l++) {
												m_keyindex[e].DeleteKeyData(rr[l], mb.id);
											}
										}
									}
								}
								DeleteDataToArray(nos[i][no]);
							}
						}
					}
				}
			}
			MemUnLock(2);
			return 0;
		}

		/// <summary>
		/// When m_space is 1, empty values from column 3 onward become Xdb.DbNull, so
		/// SetMemInfoData leaves those elements out. Columns 0 to 2 are never changed.
		/// </summary>
		public void ExchangeSpageData(string[] dat)
		{
			if (m_space == 1) {
				for (int i = 3; i < dat.Length; i++) {
					if (dat[i] == "") {
						dat[i] = "Xdb.DbNull";
					}
				}
			}
		}
		/// <summary>
		/// Saves one record and returns its number. The result is -1 when dat is null, and -2 when
		/// the uniq column's value already exists. The record is stored in slot list 1 before
		/// UpdateKey runs. A commit happens once the pending update count reaches autocommit.
		/// </summary>
		public int SaveData(string[][] paths, string[] dat, string txt, string actxt, Hashtable sht)
		{
			int ret = -1;
			//SAVE START
			MemLock(2);
			OpenTFileBase();
			if (dat != null) {
				//*** IS DISALLOW OVERLAP KEY DATA
				if (IsUniq(paths, dat) == 0) {
					ExchangeSpageData(dat);
					int xmlerr = -1;
					if (m_binary == 0) {
						MemInfo mo = new MemInfo();
						//*** SET BUFFER
						int iid = SetMemInfoData(mo, paths, dat);
						ret = mo.id;
						string xml = null;
						//***  make xml data
						if (iid > -1) {
							xml = GetOuterXml(mo, mo.id, ref xmlerr);
						}
						SetDataToArray(1, mo.id, mo);
						UpdateKey(mo, 0, xml, txt, actxt, sht);
					} else {
						BinaryInfo mo = new BinaryInfo();
						//*** SET BUFFER
						int iid = SetMemInfoData(mo, paths, dat);
						ret = mo.id;
						string[] xml = null;
						//***  make xml data
						if (iid > -1) {
							xml = GetOuterXml(mo, mo.id, null, ref xmlerr);
						}
						SetDataToArray(1, mo.id, mo);
						UpdateKey(mo, 0, xml, txt, actxt, sht);
					}
					if (GetUpdCount() >= autocommit) {
						CommitFunc(sht);
					}
				} else {
					ret = -2; //*** keydata is overlap
				}
			}
			//SAVE END
			MemUnLock(2);
			return ret;
		}

		/// <summary>
		/// Like the overload above, but it checks no uniq column and does not convert empty values
		/// to Xdb.DbNull. It builds the XML with GetHDXml and passes sdotxt to UpdateKey.
		/// </summary>
		public int SaveData(string[][] paths, string[] dat, string[][] sdotxt, Hashtable sht)
		{
			int ret = -1;
			//SAVE START
			MemLock(2);
			OpenTFileBase();
			if (dat != null) {
				int xmlerr = -1;
				if (m_binary == 0) {
					MemInfo mo = new MemInfo();
					//*** SET BUFFER
					int iid = SetMemInfoData(mo, paths, dat);
					ret = mo.id;
					string xml = null;
					//***  make xml data
					if (iid > -1) {
						xml = GetHDXml(mo, mo.id, ref xmlerr);
					}
					SetDataToArray(1, mo.id, mo);
					UpdateKey(mo, 0, xml, sdotxt, sht);
				} else {
					BinaryInfo mo = new BinaryInfo();
					//*** SET BUFFER
					int iid = SetMemInfoData(mo, paths, dat);
					ret = mo.id;
					string[] xml = null;
					//***  make xml data
					if (iid > -1) {
						xml = GetHDXml(mo, mo.id, ref xmlerr);
					}
					SetDataToArray(1, mo.id, mo);
					UpdateKey(mo, 0, xml, sdotxt, paths, sht);
				}
				if (GetUpdCount() >= autocommit) {
					CommitFunc(sht);
				}
			}
			//SAVE END
			MemUnLock(2);
			return ret;
		}

		/// <summary>
		/// Returns the first column whose option field (index 4) contains "uniq", or -1. Only that
		/// one column is checked for duplicates.
		/// </summary>
		public int GetUniqKey(string[][] paths)
		{
			for (int i = 0; i < paths.Length; i++) {
				if (paths[i][4].IndexOf("uniq") > -1) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns 1 when a stored record already has the uniq column's value, and 0 when it does
		/// not or when no column is marked uniq.
		/// </summary>
		public int IsUniq(string[][] paths, string[] dat)
		{
			int ik = GetUniqKey(paths);
			if (ik > -1) {
				int ii = GetId(paths[ik][1], dat[ik]);
				if (ii > -1) {
					return 1;
				}
			}
			return 0;
		}

		/// <summary>
		/// Opens the store file only once, while m_tfilebase is null. It first copies membase.dat
		/// over membase.dat$$$ in m_tdn, so that writes go to that copy and not to the original.
		/// </summary>
		public void OpenTFileBase()
		{
			if (m_tfilebase == null) {
				string tfile = m_tdn + @"\membase.dat";
				string tfile2 = m_tdn + @"\membase.dat$$$";
				if (File.Exists(tfile)) {
					File.Copy(tfile, tfile2, true);
				}
				m_tfilebase = new FileStream(tfile2, FileMode.OpenOrCreate, FileAccess.ReadWrite);
			}
		}

		public int GetMBInfoId(object mobj)
		{
			if (m_binary == 0) {
				MemInfo mo = (MemInfo)mobj;
				return mo.id;
			} else {
				BinaryInfo mo = (BinaryInfo)mobj;
				return mo.id;
			}
		}

		/// <summary>
		/// Builds and stores one record for the batch saves and returns its number. A reupd other
		/// than 0 skips building the XML and storing the record, and calls only UpdateKey, with
		/// null XML.
		/// </summary>
		public int UpdateKeyFunc(string[][] paths, string[] dat, Hashtable sht, ref int xmlerr, int reupd)
		{
			int ret = -1;
			MemInfo mo = null;
			BinaryInfo mb = null;
			if (m_binary == 0) {
				mo = new MemInfo();
				int iid = SetMemInfoData(mo, paths, dat);
				ret = mo.id;
				string xml = null;
				if (reupd == 0) {
					//***  make xml data
					if (iid > -1) {
						xml = GetHDXml(mo, mo.id, ref xmlerr);
					}
					SetDataToArray(1, mo.id, mo);
				}
				UpdateKey(mo, 0, xml, null, sht);
			} else {
				mb = new BinaryInfo();
				int iid = SetMemInfoData(mb, paths, dat);
				ret = mb.id;
				string[] xml = null;
				if (reupd == 0) {
					//***  make xml data
					if (iid > -1) {
						xml = GetHDXml(mb, mb.id, ref xmlerr);
					}
					SetDataToArray(1, mb.id, mb);
				}
				UpdateKey(mb, 0, xml, null, paths, sht);
			}
			return ret;
		}

		/// <summary>
		/// Saves each non-null row and returns, by position, each record's number. Rows that are
		/// null or whose uniq value already exists keep -1. The commit check runs once after the
		/// whole batch.
		/// </summary>
		public int[] SaveDatas(string[][] paths, string[][] dat, Hashtable sht)
		{
			int[] nos = null;
			int xmlerr = -1;
			MemLock(2);
			if (dat != null) {
				OpenTFileBase();
				nos = new int[dat.Length];
				for (int i = 0; i < dat.Length; i++) {
					nos[i] = -1;
				}
				for (int ln = 0; ln < dat.Length; ln++) {
					if (dat[ln] != null) {
						//*** IS DISALLOW OVERLAP KEY DATA
						if (IsUniq(paths, dat[ln]) == 0) {
							ExchangeSpageData(dat[ln]);
							nos[ln] = UpdateKeyFunc(paths, dat[ln], sht, ref xmlerr, 0);
						}
					}
				}
				if (GetUpdCount() >= autocommit) {
					CommitFunc(sht);
				}
			}
			MemUnLock(2);
			return nos;
		}

		/// <summary>
		/// Same as the array overload, but the rows come from an ArrayList of string arrays.
		/// </summary>
		public int[] SaveDatas(string[][] paths, ArrayList dats, Hashtable sht)
		{
			int[]  nos = null;
			int xmlerr = -1;
			MemLock(2);
			if (dats != null) {
				OpenTFileBase();
				nos = new int[dats.Count];
				for (int i = 0; i < dats.Count; i++) {
					nos[i] = -1;
				}
				for (int ln = 0; ln < dats.Count; ln++) {
					string[] dat = (string[])dats[ln];
					if (dat != null) {
						//*** IS DISALLOW OVERLAP KEY DATA
						if (IsUniq(paths, dat) == 0) {
							ExchangeSpageData(dat);
							nos[ln] = UpdateKeyFunc(paths, dat, sht, ref xmlerr, 0);
						}
					}
				}
				if (GetUpdCount() >= autocommit) {
					CommitFunc(sht);
				}
			}
			MemUnLock(2);
			return nos;
		}

		/// <summary>
		/// Reads one value by path from record no in slot list 0. Returns null when the record is
		/// missing or has no XML. The record is cast as MemInfo, so this works on text-mode
		/// records.
		/// </summary>
		public string GetKeyValueByNo(string path, int no)
		{
			string val = null;
			int xmlerr = -1;
			MemLock(0);
			MemInfo mo = (MemInfo)GetDataToArray(0, no);
			if (mo != null) {
				string xml = GetOuterXml(mo, no, ref xmlerr);
				if (xml != "") {
					val = GetDataFromXml(path, xml);
				}
			}
			MemUnLock(0);
			return val;
		}

		/// <summary>
		/// Replaces the value at path in record no, marks the record updated, stores it back into
		/// slot list 1, and refreshes its keys with UpdateKey.
		/// </summary>
		public int SaveKeyValueByNo(string path, string val, int no)
		{
			int ret = -1;
			int xmlerr = -1;
			MemLock(2);
			OpenTFileBase();
			MemInfo mo = (MemInfo)GetDataToArray(1, no);
			if (mo != null) {
				string xml = GetOuterXml(mo, no, ref xmlerr);
				if (xml != "") {
					mo.txt = SetDataFromXml(path, val, xml);
					mo.upd = 1;
					SetDataToArray(1, mo.id, mo);
					UpdateKey(mo, 0, null, null, null);
				}
			}
			MemUnLock(2);
			return ret;
		}

		/// <summary>
		/// Increments an integer value in place and returns its new text. For example, "41" with
		/// rout "D4" gives "0042". A value that cannot be parsed or formatted returns null, and the
		/// record is left unchanged.
		/// </summary>
		public string IncKeyValueByNo(string path, string rout, int no)
		{
			string val = null;
			int xmlerr = -1;
			MemLock(2);
			OpenTFileBase();
			MemInfo mo = (MemInfo)GetDataToArray(1, no);
			if (mo != null) {
				string xml = GetOuterXml(mo, no, ref xmlerr);
				if (xml != "") {
					string vv = GetDataFromXml(path, xml);
					if (vv != null) {
						try {
							val = (Convert.ToInt32(vv) + 1).ToString(rout);
						} catch {
							val = null;
						}
						if (val != null) {
							mo.txt = SetDataFromXml(path, val, xml);
							mo.upd = 1;
							SetDataToArray(1, mo.id, mo);
							UpdateKey(mo, 0, null, null, null);
						}
					}
				}
			}
			MemUnLock(2);
			return val;
		}

		/// <summary>
		/// Returns 1 if any record in the block from sm up to the smaller of cnt and sm + mdiv has
		/// upd set, and 0 otherwise. For example, sm 100, mdiv 50 and cnt 120 check records 100 to
		/// 119.
		/// </summary>
		public int UpdateDivData(ArrayList m_infos, int sm, int cnt)
		{
			for (int i = sm; i < cnt && i < sm + mdiv; i++) {
				if (m_binary == 0) {
					MemInfo mo = (MemInfo)GetDataToArray(1, i);
					if (mo.upd > 0) {
						return 1;
					}
				} else {
					BinaryInfo mo = (BinaryInfo)GetDataToArray(1, i);
					if (mo.upd > 0) {
						return 1;
					}
				}
			}
			return 0;
		}
	}
}
