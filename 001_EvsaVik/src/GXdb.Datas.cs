/*
 * Queries the records in memory area 0, each fetched by position with GetDataToArray and read as
 * XML text through GetOuterXml, or straight into a row of strings when m_binary is not 0. The
 * fullest lookups (GetDatas, GetData) try a KeyIndex bitmap, then a KeyDoc bitmap, then an HTable
 * position list, and finally a scan of the memory-base slots that compares the tag value from
 * GetDataFromXml with dat through RegcmpArray; the other lookups use a subset of these in the same
 * order. Results come back as bitmaps with one bit per record, position lists in groups of nn,
 * rows chosen by paths, or node text. Most record-reading methods hold MemLock(0) until just
 * before they return.
 */
using System;
using System.IO;
using System.Data;
using System.Windows.Forms;
using System.Text;
using System.Collections;
using System.ServiceProcess;
using System.Xml;
using xdbrtlib;

namespace EvsaVik {
    /// <summary>
    /// GXdb? ?Download?̗v?̓l?[?????ɂȂ?B
    /// </summary>
    public partial class GXdb {
        /// <summary>
        /// ?L?[?ƃI?u?W?F?N?g?̑Ή?
        /// ?L?[???Ƃ̃I?u?W?F?N?g?̃n?b?V?????B
        /// ??A?ȊO?͕K?v?ɂȂ????ȂǁA?@?\?͓??ݏo?????B
        /// </summary>
        public byte[][] MakeMapByOwnData(HTable ht) {
            // Flattens the HTable into alternating entries: even slots hold the key encoded with
            // enc, odd slots hold that key's bitmap. An HTable with 3 entries gives an array of 6.
            // Returns null rather than an empty array when hsidx is empty.
            byte[][] ss = null;
            if (ht.hsidx.Count > 0) {
                ss = new byte[ht.hsidx.Count * 2][];
                int cnt = 0;
                for (int i = 0; i < ht.hsidx.Count; i++) {
                    HTable.HTableByte kvp = (HTable.HTableByte)ht.hsidx[i];
                    ss[cnt++] = enc.GetBytes(kvp.key);
                    ss[cnt++] = kvp.map;
                }
            }
            return ss;
        }
        public byte[][] GetMapsByOwnData(string tag, string[] dats, int len, Hashtable sht, int[] tcd) {
            // Builds one bitmap per distinct value of tag, as key/bitmap pairs. It delegates to
            // the KeyIndex or KeyDoc when the tag has one, and scans the memory base here only
            // when neither exists.
            MemLock(0);
            byte[][] ss = null;
            ArrayList ar = new ArrayList();
            Regcmp rg = new Regcmp();
            MemInfo mi;
            int np = -1;
            ByteFunc bf = new ByteFunc();
            KeyIndex ki = GetKeyIndex(tag);
            if (ki != null) {
                int cnt;
                cnt = GetCount();
                ss = ki.GetMapByOwnData(null, dats, len, cnt, sht);
            } else {
                KeyDoc kf = GetKeyDoc(tag);
                if (kf != null) {
                    int cnt;
                    cnt = GetCount();
                    ss = kf.GetMapByOwnData(dats, len, cnt, sht);
                } else {
                    // Scan fallback: hts maps each shaped key to its bitmap, and every bitmap is
                    // sized from GetCount(), so all of them share one width.
                    BlockData bd = new BlockData(0);
                    HTable hts = new HTable();
                    XmlDocument xd = new XmlDocument();
                    byte[] mem;
                    int i;
                    int cnt = GetCount();
                    for (i = 0; i < MemBaseCount(0); i++) {
                        mem = GetMemBase(0, i);
                        // The int read at offset 0 of the slot is the record position. A negative
                        // value marks the slot as empty, and that slot is skipped.
                        int p = ByteFunc.SubInt(mem, 0);
                        if (p > -1) {
                            mi = (MemInfo)GetDataToArray(0, p);
                            string xdat = GetOuterXml(mi, p, ref np);
                            if (xdat != "") {
                                string strkey;
                                strkey = GetDataFromXml(tag, xdat);
                                if (strkey != null) {
                                    // MakeOwnKey shapes the raw value with len before it becomes
                                    // the hash key, so values that shape to the same key share one
                                    // bitmap.
                                    strkey = bd.MakeOwnKey(strkey, len);
                                    byte[] cs = hts.GetHsKeyByte(strkey);
                                    if (cs == null) {
                                        // A new key gets a zeroed bitmap of (cnt - 1) / 8 + 1
                                        // bytes, one bit per record; cnt = 10 gives 2 bytes. The
                                        // bit that is set is the slot index i, not the record
                                        // position p.
                                        cs = new byte[(cnt - 1) / 8 + 1];
                                        bf.bm_set(cs, i);
                                        hts.HTableAddByte(strkey, cs);
                                    } else {
                                        // The array returned by GetHsKeyByte is changed in place,
                                        // so the bit lands in the bitmap already stored in hts.
                                        bf.bm_set(cs, i);
                                    }
                                }
                            }
                        }
                    }
                    // Pairs are built only after the scan ends, from the bitmaps stored in hts.
                    ss = MakeMapByOwnData(hts);
                }
            }

            // The lock is released once after all three branches, so the KeyIndex and KeyDoc paths
            // also run under it.
            MemUnLock(0);
            return ss;
        }
        public byte[] GetMapSetMid(string tag, string dat, int kcnt, string ktag, string xdn) {
            // Maps the records that match dat on the KeyIndex of tag to a bitmap over kcnt bits,
            // where each set bit is the integer stored under ktag in a matched record. The map is
            // sized before the lock is taken; kcnt = 20 gives 3 bytes. With no KeyIndex for tag,
            // the map comes back all zero.
            byte[] ss = new byte[(kcnt - 1) / 8 + 1];
            MemLock(0);
            ByteFunc bf = new ByteFunc();
            int cnt;
            int np = -1;
            KeyIndex ki = GetKeyIndex(tag);
            if (ki != null) {
                int bm = -1;
                // GetBaseMsMap supplies a blank stream and reports its bit count in bm. GetKeyMap
                // then marks the records that match dat, and bm bounds the loop below.
                MemoryStream ms = GetBaseMsMap(ref bm);
                ki.GetKeyMap(null, ms, bm, dat);
                for (cnt = 0; cnt < bm; cnt++) {

                    if (bf.bm_qus(ms, cnt) == 1) {
                        MemInfo mi = (MemInfo)GetDataToArray(0, cnt);
                        string xdat = GetOuterXml(mi, cnt, ref np);
                        if (xdat != "") {
                            string dat1 = GetDataFromXml(ktag, xdat);
                            // Any exception from converting the ktag value or setting its bit is
                            // swallowed, so that record adds nothing. If GetDataFromXml returns
                            // null, Convert.ToInt32 yields 0 and bit 0 is set.
                            try {
                                int dat2 = Convert.ToInt32(dat1);
                                bf.bm_set(ss, dat2);
                            } catch {
                            }
                        }
                    }
                }

            }
            MemUnLock(0);
            return ss;
        }
        public string[][] GetDatas(string[][] paths, string tag, string dat, Hashtable sht) {
            // Returns one row per matching record, each holding the values that paths select, or
            // null when nothing matches. A null tag returns every occupied record. Otherwise the
            // lookup falls through KeyIndex, KeyDoc and HTable, and ends in a scan that compares
            // the tag value with dat.
            MemLock(0);
            string[][] ssstr = null;
            ArrayList ar = new ArrayList();
            Regcmp rg = new Regcmp();
            MemInfo mi;
            BinaryInfo bi;
            int i, cnt = -1;
            // With no tag, every occupied slot yields a row, without checking whether its XML text
            // is empty.
            if (tag == null) {
                byte[] mem = null;
                for (i = 0; i < MemBaseCount(0); i++) {
                    mem = GetMemBase(0, i);
                    int p = ByteFunc.SubInt(mem, 0);
                    if (p > -1) {

                        mi = (MemInfo)GetDataToArray(0, p);
                        string xdat = GetOuterXml(mi, p, ref cnt);
                        string[] s = GetDataByXml(mi, xdat, paths);
                        ar.Add(s);
                    }
                }
            } else {
                ByteFunc bf = new ByteFunc();
                KeyIndex ki = GetKeyIndex(tag);
                if (ki != null) {
                    int bm = -1;
                    // For an indexed tag, DatRonri parses dat into a logic expression (ronri) and
                    // its operands (rpar). Each operand becomes a bitmap, and r0 combines them
                    // through the CalcAnd and CalcOr handlers.
                    DatRonri dr = new DatRonri(dat);
                    myCalcRonri r0 = new myCalcRonri(dr.ronri);
                    r0.CalcAnd += new myCalcRonri.myCalcRonriCalcAnd(mycr_CalcAnd);
                    r0.CalcOr += new myCalcRonri.myCalcRonriCalcAnd(mycr_CalcOr);
                    for (i = 0; i < dr.rpar.Count; i++) {
                        byte[] ms0 = null;
                        // Key type 0 converts the operand with GuiConvert against m_skey and reads
                        // the KeyIndex map. Key type 5 asks m_gdb.Kensaku and takes the range from
                        // GetCount(). For any other key type the operand map stays null.
                        if (ki.m_keytype == 0) {
                            string gstr = GuiConvert((string)ki.m_skey, (string)dr.rpar[i]);
                            MemoryStream ms = GetBaseMsMap(ref bm);
                            ki.GetKeyMap(null, ms, bm, gstr);
                            ms0 = bf.ReadMap(ms);
                        } else if (ki.m_keytype == 5) {
                            ms0 = ki.m_gdb.Kensaku((string)dr.rpar[i], null, GetCount(), sht,null,m_zcount,m_zload);
                            // bm is reassigned for each operand, so after the loop it holds the
                            // value from the last operand and bounds the record loop below.
                            bm = GetCount();
                        }
                        // Operand maps are stored under their index in rpar, which is how the
                        // expression refers to them.
                        r0.SetObject(i, ms0);
                    }
                    // A null result from GoCalc yields no rows.
                    byte[] lm01 = (byte[])r0.GoCalc();
                    if (lm01 != null) {
                        for (i = 0; i < bm; i++) {
                            if (bf.bm_qus(lm01, i) == 1) {
                                // m_binary selects the record form. With 0, a MemInfo is read and
                                // its XML text is parsed. With any other value, a BinaryInfo is
                                // read and GetOuterXml turns it directly into a row.
                                if (m_binary == 0) {
                                    mi = (MemInfo)GetDataToArray(0, i);
                                    string xdat = GetOuterXml(mi, i, ref cnt);
                                    if (xdat != "") {
                                        string[] s = GetDataByXml(mi, xdat, paths);
                                        ar.Add(s);
                                    }
                                } else {
                                    bi = (BinaryInfo)GetDataToArray(0, i);
                                    string[] s = GetOuterXml(bi, i, paths, ref cnt);
                                    ar.Add(s);
                                }
                            }
                        }
                    }
                } else {

                    KeyDoc kf = GetKeyDoc(tag);
                    if (kf != null) {
                        int bm = -1;
                        MemoryStream ms = GetBaseMsMap(ref bm);
                        // KeyDoc path: the key map is filled with sht passed through, and each set
                        // bit below bm is taken as a record position.
                        kf.GetKeyMap(ms, bm, dat, sht);

                        for (i = 0; i < bm; i++) {
                            if (bf.bm_qus(ms, i) == 1) {
                                mi = (MemInfo)GetDataToArray(0, i);
                                string xdat = GetOuterXml(mi, i, ref cnt);
                                if (xdat != "") {
                                    string[] s;
                                    s = GetDataByXml(mi, xdat, paths);
                                    ar.Add(s);
                                }
                            }
                        }
                        ms.Close();
                    } else {

                        HTable ht = GetHTable(tag);
                        if (ht != null) {
                            // HTable path: GetKeyAr lists the positions of records whose key
                            // matches dat. Sorting makes the rows follow record order.
                            ArrayList par1 = GetKeyAr(ht, tag, dat);
                            if (par1 != null) {
                                par1.Sort();
                                for (i = 0; i < par1.Count; i++) {
                                    int p = (int)par1[i];
                                    mi = (MemInfo)GetDataToArray(0, p);
                                    string xdat = GetOuterXml(mi, p, ref cnt);
                                    if (xdat != "") {
                                        string[] s = GetDataByXml(mi, xdat, paths);
                                        ar.Add(s);
                                    }
                                }
                            }
                        } else {

                            // Last resort: every slot is scanned, and a record is kept when its
                            // tag value passes RegcmpArray against dat with tab passed as
                            // separator. A result of 0 means a match.
                            byte[] mem = null;
                            for (i = 0; i < MemBaseCount(0); i++) {
                                mem = GetMemBase(0, i);
                                int p = ByteFunc.SubInt(mem, 0);
                                if (p > -1) {
                                    if (m_binary == 0) {
                                        mi = (MemInfo)GetDataToArray(0, p);
                                        string xdat = GetOuterXml(mi, p, ref cnt);
                                        if (xdat != "") {
                                            string strkey = GetDataFromXml(tag, xdat);
                                            if (strkey != null) {
                                                if (RegcmpArray(rg, dat, strkey, '\t') == 0) {
                                                    string[] s = GetDataByXml(mi, xdat, paths);
                                                    ar.Add(s);
                                                }
                                            }
                                        }
                                    } else {
                                        bi = (BinaryInfo)GetDataToArray(0, p);
                                        string[] xdat = GetOuterXml(bi, p, paths, ref cnt);
                                        // In binary mode GetOuterXml already returns the row, so
                                        // the matched array is added as it is instead of being
                                        // parsed again.
                                        if (xdat != null) {
                                            string strkey = GetDataFromXml(tag, xdat);
                                            if (strkey != null) {
                                                if (RegcmpArray(rg, dat, strkey, '\t') == 0) {
                                                    ar.Add(xdat);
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
            // The ArrayList is copied to a jagged array. An empty list leaves ssstr null, so
            // callers must handle null rather than an empty array.
            if (ar.Count > 0) {
                ssstr = new string[ar.Count][];
                for (i = 0; i < ar.Count; i++) {
                    ssstr[i] = (string[])ar[i];
                }
            }
            MemUnLock(0);
            return ssstr;
        }
        /// <summary>
        /// ?؍\?[?X?̃m?[?h?𓾂???B
        /// </summary>
        public string GetNodesByMap(byte[] map) {
            // Joins the node text of every record whose bit is set in map, each followed by CRLF.
            // The bit index is used directly as the record position, and only the first
            // MemBaseCount(0) bits are read.
            MemLock(0);

            WsString outs = new WsString();
            MemInfo mi;
            int cnt = -1;
            ByteFunc bf = new ByteFunc();
            string xdat;
            for (int i = 0; i < MemBaseCount(0); i++) {
                if (bf.bm_qus(map, i) == 1) {
                    mi = (MemInfo)GetDataToArray(0, i);
                    xdat = GetOuterXml(mi, i, ref cnt);
                    // GetRXmlNode combines the record XML with the inner XML of m_baseNode before
                    // the result is written out.
                    string outxml = GetRXmlNode(xdat, m_baseNode.InnerXml);
                    outs.Write(outxml + "\r\n");
                }
            }
            MemUnLock(0);
            string outstrs = outs.GetString();
            return outstrs;
        }
        public bool IsReturnData(ref int cnt, int pagestart, int pagecnt) {
            // Paging filter for a stream of matches. With a pagestart below 0, every call returns
            // true and cnt is left alone. Otherwise only calls whose cnt lies in [pagestart,
            // pagestart + pagecnt) pass. Example: pagestart = 10 and pagecnt = 5 pass the 11th
            // through 15th calls, where cnt runs from 10 to 14.
            bool b = true;
            if (pagestart > -1) {
                if (cnt < pagestart || cnt >= (pagestart + pagecnt)) {
                    b = false;
                }
                // cnt advances whether or not the match is returned, so it counts every match seen
                // so far, not only the ones kept.
                cnt++;
            }
            return b;
        }
        /// <summary>
        /// map?ɉ????ɍ???????Ă????Ƃ??Ă????f?[?^?𓾂???B
        /// </summary>
        public string[][] GetDatasByMap(string[][] paths, byte[] map, int pagestart, int pagecnt) {
            // Returns the rows for records whose bit is set in map, limited to one page by
            // IsReturnData, or null when no row is produced.
            MemLock(0);

            string[][] ssstr = null;
            ArrayList ar = new ArrayList();
            MemInfo mi;
            BinaryInfo bi;
            int cnt = -1;
            ByteFunc bf = new ByteFunc();
            WsString ws = new WsString();
            int rcnt = 0;
            for (int i = 0; i < MemBaseCount(0); i++) {
                // The && keeps IsReturnData from running on clear bits, so rcnt counts set bits
                // only. A paged record that yields no row (empty XML, or null in binary mode)
                // still uses up its page slot, so a page can hold fewer than pagecnt rows.
                if (bf.bm_qus(map, i) == 1 && IsReturnData(ref rcnt, pagestart, pagecnt)) {
                    if (m_binary == 0) {
                        mi = (MemInfo)GetDataToArray(0, i);
                        string xdat = GetOuterXml(mi, i, ref cnt);
                        if (xdat != "") {
                            string[] s = GetDataByXml(mi, xdat, paths);
                            ar.Add(s);
                        }
                    } else {
                        bi = (BinaryInfo)GetDataToArray(0, i);
                        string[] s = GetOuterXml(bi, i, paths, ref cnt);
                        if (s != null) {
                            ar.Add(s);
                        }
                    }
                }
            }
            if (ar.Count > 0) {
                ssstr = new string[ar.Count][];
                for (int i = 0; i < ar.Count; i++) {
                    ssstr[i] = (string[])ar[i];
                }
            }
            MemUnLock(0);
            return ssstr;
        }
        /// <summary>
        /// ?L?[?Ƃ???Ή????Ȃ??f?[?^??Ԃ???B
        /// ??g?p?̏ꍇ.ParInt.Parent.GetId(getName,cInt,getParName)
        /// </summary>
        public int GetId(string tag, string dat) {
            // Returns a record number for tag and dat, or -1. With an HTable it is the id of the
            // lowest matching position. Otherwise the scan returns the position p of the first
            // matching slot, not the MemInfo id. It takes no MemLock of its own.
            Regcmp rg = new Regcmp();
            MemInfo mi;
            BinaryInfo bi;
            int cnt = -1;
            HTable ht = GetHTable(tag);
            if (ht != null) {
                ArrayList par1 = GetKeyAr(ht, tag, dat);
                if (par1 != null) {
                    par1.Sort();
                    // The loop returns on its first pass, so only the smallest sorted position is
                    // read.
                    for (int i = 0; i < par1.Count; i++) {
                        int p = (int)par1[i];
                        mi = (MemInfo)GetDataToArray(0, p);
                        return mi.id;
                    }
                }
            } else {
                XmlDocument xd = new XmlDocument();
                byte[] mem = null;
                for (int i = 0; i < MemBaseCount(0); i++) {
                    mem = GetMemBase(0, i);
                    int p = ByteFunc.SubInt(mem, 0);
                    if (p > -1) {
                        if (m_binary == 0) {
                            mi = (MemInfo)GetDataToArray(0, p);
                            string xdat = GetOuterXml(mi, p, ref cnt);
                            if (xdat != "") {
                                string strkey = GetDataFromXml(tag, xdat);
                                if (strkey != null) {
                                    if (RegcmpArray(rg, dat, strkey, '\t') == 0) {
                                        return p;
                                    }
                                }
                            }
                        } else {
                            bi = (BinaryInfo)GetDataToArray(0, p);
                            // paths is null here because only the tag value is needed from the
                            // binary record.
                            string[] xdat = GetOuterXml(bi, p, null, ref cnt);
                            if (xdat != null) {
                                string strkey = GetDataFromXml(tag, xdat);
                                if (strkey != null) {
                                    if (RegcmpArray(rg, dat, strkey, '\t') == 0) {
                                        return p;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return -1;
        }
        public int[] MakeInts(ArrayList ar) {
            // Unboxes an ArrayList of ints into an int array of the same length. An empty list
            // gives an empty array, and any element that is not a boxed int throws
            // InvalidCastException.
            int[] v2 = new int[ar.Count];
            for (int i = 0; i < ar.Count; i++) {
                v2[i] = (int)ar[i];
            }
            return v2;
        }
        /// <summary>
        /// ?L?[?Ƃ???Ή????Ȃ??f?[?^?𓾂???B
        /// key?͌`??????t?H?[??Ή?
        /// </summary>
        public int[][] GetNos(string key, string dat, int nn) {
            // Collects matching record numbers in chunks of nn; 7 matches with nn = 3 give chunks
            // of 3, 3 and 1. A null key takes every occupied slot. If nn is 0 or negative no chunk
            // ever fills, so all matches land in one chunk at the final flush.
            MemLock(0);
            Regcmp rg = new Regcmp();
            int[][] vss = null;
            ArrayList ar = new ArrayList();
            ArrayList group = new ArrayList();
            byte[] mem = new byte[12];
            int cnt = -1;
            if (key != null) {
                HTable ht = GetHTable(key);
                if (ht != null) {
                    // Positions from GetKeyAr are kept in the order returned, unlike GetDatas and
                    // GetData, which sort them.
                    ArrayList par1 = GetKeyAr(ht, key, dat);
                    if (par1 != null) {
                        for (int i = 0; i < par1.Count; i++) {
                            int p = (int)par1[i];
                            group.Add(p);
                            if (group.Count == nn) {
                                int[] vs = MakeInts(group);
                                ar.Add(vs);
                                group.Clear();
                            }
                        }
                    }
                } else {
                    for (int i = 0; i < MemBaseCount(0); i++) {
                        mem = GetMemBase(0, i);
                        int p = ByteFunc.SubInt(mem, 0);
                        if (p > -1) {
                            if (m_binary == 0) {
                                MemInfo mi = (MemInfo)GetDataToArray(0, p);
                                string xdat = GetOuterXml(mi, p, ref cnt);
                                if (xdat != "") {
                                    string strkey = GetDataFromXml(key, xdat);
                                    if (strkey != null) {
                                        if (RegcmpArray(rg, dat, strkey, '\t') == 0) {
                                            // The scan records the slot index i, while the HTable
                                            // path records positions p from GetKeyAr.
                                            group.Add(i);
                                            if (group.Count == nn) {
                                                int[] vs = MakeInts(group);
                                                ar.Add(vs);
                                                group.Clear();
                                            }
                                        }
                                    }
                                }
                            } else {
                                BinaryInfo bi = (BinaryInfo)GetDataToArray(0, p);
                                string[] xdat = GetOuterXml(bi, p, null, ref cnt);
                                // In binary mode only the part of key before the first ':' names
                                // the field. The text branch uses key whole.
                                string[] keys = key.Split(':');
                                string strkey = GetDataFromXml(keys[0], xdat);
                                if (strkey != null) {
                                    if (RegcmpArray(rg, dat, strkey, '\t') == 0) {
                                        group.Add(i);
                                        if (group.Count == nn) {
                                            int[] vs = MakeInts(group);
                                            ar.Add(vs);
                                            group.Clear();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } else {
                for (int i = 0; i < MemBaseCount(0); i++) {
                    mem = GetMemBase(0, i);
                    int p = ByteFunc.SubInt(mem, 0);
                    if (p > -1) {
                        group.Add(i);
                        if (group.Count == nn) {
                            int[] vs = MakeInts(group);
                            ar.Add(vs);
                            group.Clear();
                        }
                    }
                }
            }
            // Flushes the last partial chunk, so only the final chunk can be shorter than nn.
            if (group.Count > 0) {
                int[] vs = MakeInts(group);
                ar.Add(vs);
            }
            // No matches leave vss null.
            if (ar.Count > 0) {
                vss = new int[ar.Count][];
                for (int i = 0; i < ar.Count; i++) {
                    vss[i] = (int[])ar[i];
                }
            }
            MemUnLock(0);
            return vss;
        }
        public KeyIndex[] GetKeyIndexs(string[] keys) {
            // All or nothing: returns null as soon as one key has no KeyIndex, so the caller falls
            // back to another lookup for the whole key set.
            KeyIndex[] kis = new KeyIndex[keys.Length];
            for (int i = 0; i < keys.Length; i++) {
                kis[i] = GetKeyIndex(keys[i]);
                if (kis[i] == null) {
                    return null;
                }
            }
            return kis;
        }
        public KeyDoc[] GetKeyDocs(string[] keys) {
            // Same all-or-nothing rule as GetKeyIndexs, for KeyDoc lookups.
            KeyDoc[] kdf = new KeyDoc[keys.Length];
            for (int i = 0; i < keys.Length; i++) {
                kdf[i] = GetKeyDoc(keys[i]);
                if (kdf[i] == null) {
                    return null;
                }
            }

            return kdf;
        }
        public MemoryStream GetKeyMap(ByteFunc bf, KeyIndex[] kis, string[] keys, string[] dats, int ao, int kcnt, Hashtable sht) {
            // Combines one bitmap per key, where dats[i] pairs with kis[i]. The first non-null map
            // becomes the result, and later maps are merged into it with bm_and when ao is 0 and
            // bm_or otherwise. A type 5 key whose KensakuZIndex returns null is left out, so it
            // neither narrows an AND nor widens an OR. If every key yields null, the result is
            // null.
            MemoryStream ms = null;
            for (int i = 0; i < kis.Length; i++) {
                if (ms == null) {
                    if (kis[i].m_keytype == 5) {
                        byte[] mmap = KensakuZIndex(kis[i].m_gdb, bf, dats[i], null, sht);
                        if (mmap != null) {
                            ms = new MemoryStream(mmap);
                        }
                    } else {
                        // GetBaseMap(kcnt) supplies a blank map sized for kcnt records, which the
                        // index then fills.
                        ms = GetBaseMap(kcnt);
                        kis[i].GetKeyMap(null, ms, kcnt, dats[i]);
                    }
                } else {
                    if (kis[i].m_keytype == 5) {
                        byte[] mmap = KensakuZIndex(kis[i].m_gdb, bf, dats[i], null, sht);
                        if (mmap != null) {
                            MemoryStream cms = new MemoryStream(mmap);
                            if (ao == 0) {
                                // The merge writes into ms, which stays the running result.
                                bf.bm_and(ms, cms, 0);
                            } else {
                                bf.bm_or(ms, cms, 0);
                            }
                        }
                    } else {
                        MemoryStream cms = GetBaseMap(kcnt);
                        kis[i].GetKeyMap(null, cms, kcnt, dats[i]);
                        if (ao == 0) {
                            bf.bm_and(ms, cms, 0);
                        } else {
                            bf.bm_or(ms, cms, 0);
                        }
                    }
                }
            }
            return ms;
        }
        public MemoryStream GetKeyMap(ByteFunc bf, KeyDoc[] kfs, string[] keys, string[] dats, int ao, int kcnt, Hashtable sht) {
            // Same merge as the KeyIndex overload but for KeyDoc keys, with sht passed to each
            // lookup and no null case. An empty kfs returns null.
            MemoryStream ms = null;
            for (int i = 0; i < kfs.Length; i++) {
                if (ms == null) {
                    ms = GetBaseMap(kcnt);
                    kfs[i].GetKeyMap(ms, kcnt, dats[i], sht);
                } else {
                    MemoryStream cms = GetBaseMap(kcnt);
                    kfs[i].GetKeyMap(cms, kcnt, dats[i], sht);
                    if (ao == 0) {
                        bf.bm_and(ms, cms, 0);
                    } else {
                        bf.bm_or(ms, cms, 0);
                    }
                }
            }
            return ms;
        }
        public bool CheckDataFormxml(Regcmp reg, string xdat, string[] keys, string[] dats, int ao) {
            // Tests one record's XML against key/value pairs. With ao of 0, every key must be
            // present and match its dats entry. Otherwise one present, matching key is enough, and
            // absent keys are skipped. An empty keys array gives true for ao 0 and false
            // otherwise.
            bool b = true;
            int i;
            if (ao == 0) {
                for (i = 0; i < keys.Length; i++) {
                    string strkey = GetDataFromXml(keys[i], xdat);
                    if (strkey != null) {
                        if (RegcmpArray(reg, dats[i], strkey, '\t') != 0) {
                            return false;
                        }
                    } else {
                        return false;
                    }
                }
            } else {
                b = false;
                for (i = 0; i < keys.Length; i++) {
                    string strkey = GetDataFromXml(keys[i], xdat);
                    if (strkey != null) {
                        if (RegcmpArray(reg, dats[i], strkey, '\t') == 0) {
                            return true;
                        }
                    }
                }
            }
            return b;
        }
        public byte[] MakeBc() {
            // Returns a new 8-byte table where entry k is 1 << k: one mask per bit of a byte,
            // lowest bit first.
            byte[] bc = new byte[8];
            bc[0] = (byte)1;
            bc[1] = (byte)2;
            bc[2] = (byte)4;
            bc[3] = (byte)8;
            bc[4] = (byte)16;
            bc[5] = (byte)32;
            bc[6] = (byte)64;
            bc[7] = (byte)128;
            return bc;
        }
        /// <summary>
        /// ?L?[?A?f?[?^?Ō????B
        /// ?O???[?v????Ԃ???B
        /// </summary>
        /// <param name="ao">0 and</param>
        public int[][] GetNos(string[] keys, string[] dats, int ao, int nn, Hashtable sht) {
            // Multi-key search. It uses KeyIndex maps when every key has one, else KeyDoc maps
            // when every key has one, else it scans records with CheckDataFormxml. An ao of 0
            // means AND. Results are slot indexes, chunked in groups of nn as in the single-key
            // GetNos. A null keys array returns every occupied slot.
            MemLock(0);
            Regcmp rg = new Regcmp();
            ByteFunc bf = new ByteFunc();
            int[][] vss = null;
            ArrayList ar = new ArrayList();
            ArrayList ar1 = new ArrayList();
            byte[] mem = new byte[12];
            int cnt = -1;
            if (keys != null) {
                KeyIndex[] kis = GetKeyIndexs(keys);
                if (kis != null) {
                    // The bitmaps span MemBaseCount(0) records, so bit i stands for slot i.
                    int kcnt = MemBaseCount(0);
                    MemoryStream ms = GetKeyMap(bf, kis, keys, dats, ao, kcnt, sht);
                    // ms is null when every type 5 key found nothing, and then the loop adds no
                    // numbers.
                    for (int i = 0; ms != null && i < kcnt; i++) {
                        if (bf.bm_qus(ms, i) == 1) {
                            ar1.Add(i);
                            if (ar1.Count == nn) {
                                int[] vs = MakeInts(ar1);
                                ar.Add(vs);
                                ar1.Clear();
                            }
                        }
                    }
                } else {
                    KeyDoc[] kfs = GetKeyDocs(keys);
                    if (kfs != null) {
                        int kcnt = MemBaseCount(0);
                        MemoryStream ms = GetKeyMap(bf, kfs, keys, dats, ao, kcnt, sht);
                        for (int i = 0; i < kcnt; i++) {
                            if (bf.bm_qus(ms, i) == 1) {
                                ar1.Add(i);
                                if (ar1.Count == nn) {
                                    int[] vs = MakeInts(ar1);
                                    ar.Add(vs);
                                    ar1.Clear();
                                }
                            }
                        }
                    } else {
                        // A key set that mixes index keys and document keys fails both lookups
                        // above and lands here.
                        for (int i = 0; i < MemBaseCount(0); i++) {
                            mem = GetMemBase(0, i);
                            int p = ByteFunc.SubInt(mem, 0);
                            if (p > -1) {
                                MemInfo mi = (MemInfo)GetDataToArray(0, p);
                                string xdat = GetOuterXml(mi, p, ref cnt);
                                if (xdat != "") {
                                    if (CheckDataFormxml(rg, xdat, keys, dats, ao)) {
                                        ar1.Add(i);
                                        if (ar1.Count == nn) {
                                            int[] vs = MakeInts(ar1);
                                            ar.Add(vs);
                                            ar1.Clear();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } else {
                for (int i = 0; i < MemBaseCount(0); i++) {
                    mem = GetMemBase(0, i);
                    int p = ByteFunc.SubInt(mem, 0);
                    if (p > -1) {
                        ar1.Add(i);
                        if (ar1.Count == nn) {
                            int[] vs = MakeInts(ar1);
                            ar.Add(vs);
                            ar1.Clear();
                        }
                    }
                }
            }
            if (ar1.Count > 0) {
                int[] vs = MakeInts(ar1);
                ar.Add(vs);
            }
            if (ar.Count > 0) {
                vss = new int[ar.Count][];
                for (int i = 0; i < ar.Count; i++) {
                    vss[i] = (int[])ar[i];
                }
            }
            MemUnLock(0);
            return vss;
        }
        public int[][] GetNosByMap(byte[] map, int nn) {
            // Chunks the set bits of map into groups of nn without reading any record or taking
            // the lock. Every bit of the array is tested, so a 2-byte map covers indexes 0 to 15.
            // Returns null when no bit is set.
            int[][] vss = null;
            ArrayList ar = new ArrayList();
            ArrayList ar1 = new ArrayList();
            ByteFunc bf = new ByteFunc();
            for (int i = 0; i < map.Length * 8; i++) {
                if (bf.bm_qus(map, i) == 1) {
                    ar1.Add(i);
                    if (ar1.Count == nn) {
                        int[] vs = MakeInts(ar1);
                        ar.Add(vs);
                        ar1.Clear();
                    }
                }
            }
            if (ar1.Count > 0) {
                int[] vs = MakeInts(ar1);
                ar.Add(vs);
            }
            if (ar.Count > 0) {
                vss = new int[ar.Count][];
                for (int i = 0; i < ar.Count; i++) {
                    vss[i] = (int[])ar[i];
                }
            }
            return vss;
        }
        /// <summary>
        /// </?????̖???ɂȂ???
        /// </summary>
        public string GetTagEnd(char[] ss, ref int i) {
            // Called with i on a '<'. It collects the characters after it up to '>' and returns
            // them, leaving i on the '>' so the caller's loop steps past it. Without a '>', it
            // returns the rest of the array and i ends at ss.Length.
            string buf = "";
            i = i + 1;
            while (i < ss.Length) {
                if (ss[i] == '>') return buf;
                buf = buf + ss[i];
                i = i + 1;
            }
            return buf;
        }
        /// <summary>
        /// taglinecom???l?ɂ???B
        /// c01(X)->c01(0)??
        /// </summary>
        public bool TagCom(char[] endtag, char[] ss, int sp) {
            // Reports whether endtag appears in ss starting at sp. It reads endtag.Length
            // characters from sp, so that range must lie within ss, or an IndexOutOfRangeException
            // is thrown.
            for (int i = 0; i < endtag.Length; i++) {
                if (endtag[i] != ss[sp + i]) return false;
            }
            return true;
        }

        public string[] GetTagLine(char[] ss, ref int i) {
            // Reads one element starting at its '<'. st[0] takes the text up to '>', then st[1]
            // collects characters until the matching closing tag begins. Returns null if that
            // closing tag never appears. For <a>xy</a> it returns {a, xy} and leaves i on the '<'
            // of </a>.
            string[] st=new string[2]{"",""};
            int kind=0;
            char[] endtag = null;
            i = i + 1; 
            while (i < ss.Length) {
                if (kind == 0) {
                    if (ss[i] == '>') {
                        kind=1;
                        // The closing tag is built from the exact name text read, so it must match
                        // character for character.
                        endtag = ("</" + st[0] + ">").ToCharArray();
                    } else {
                        st[0]=st[0]+ss[i];
                    }
                } else  if(kind==1) {
                    if (TagCom(endtag, ss,i)) {
                        return st;
                    }
                    // Content is kept raw, so nested markup stays inside st[1] and is not split
                    // into further entries.
                    st[1]=st[1]+ss[i];
                }
                i = i + 1;
            }
            return null;
        }

        public string[] GetDataByXml(MemInfo mi,string xdat,string[][] paths) {
            // Turns one record's XML into a row. The first tag is skipped as the outer element.
            // Each later element is stored in sht by name with its raw content, and a later
            // duplicate overwrites an earlier one. Each path then picks a value: @id gives mi.id,
            // @system and @filter give an empty string, and any other path looks up paths[i][1],
            // which is null when absent.
            string[] strs=new string[paths.Length];
            char[] ss = xdat.ToCharArray();
            Hashtable sht=new Hashtable();
            int kind=0;
            int i;
            for (i = 0; i < ss.Length; i++) {
                if (kind == 0) {
                    if (ss[i] == '<') {
                        // Trace for <r><a>1</a></r>: this call leaves i on the '>' after r, and
                        // the loop's i++ reaches the '<' of <a>.
                        GetTagEnd(ss, ref i);
                        kind = 1;
                    }
                } else if (kind == 1) {
                    if (ss[i] == '<') {
                        // GetTagLine leaves i on the '<' of the closing tag, and the loop then
                        // steps over '/', the name and '>', since none of them is '<'. The outer
                        // closing tag reads as a name starting with '/', whose end tag is never
                        // found, so it yields null and the scan ends.
                        string[] ss0 = GetTagLine(ss, ref i);
                        if (ss0 != null) {
                            sht[ss0[0]] = ss0[1];
                        }
                    }
                }
            }
            for (i = 0; i < paths.Length; i++) {
                // Only [0] is tested for the @ markers, and only [1] is used to look up an
                // element.
                if(paths[i][0]=="@id"){
                    strs[i]=mi.id.ToString();
                } else if (paths[i][0] == "@system") {
                    strs[i] = "";
                } else if (paths[i][0] == "@filter") {
                    strs[i] = "";
                } else {
                    strs[i] = (string)sht[paths[i][1]];
                }
            }
            return strs;
        }
        /// <summary>
        /// ?l?Ԃ̃m?[?h?𓾂???B
        /// </summary>
        public string GetNodeByNo(int no) {
            // Returns the node text for record position no, or an empty string when no is negative
            // or the record's XML is empty.
            string outstr="";
            MemLock(0);
            int cnt = -1;
            if (no > -1) {
                MemInfo mi = (MemInfo)GetDataToArray(0, no);
                string outxml = GetOuterXml(mi, no, ref cnt);
                if (outxml != "") {
                    outstr = GetRXmlNode(outxml, m_baseNode.InnerXml);
                }
            }
            MemUnLock(0);
            return outstr;
        }
        /// <summary>
        /// vs)???b?N?????Ă????Ƃ????????ŌĂ??Ƃ?
        /// </summary>
        /// <returns>String</returns>
        public string GetNodesByNos(int[] nos) {
            // Like GetNodesByMap, but for an explicit list of positions, kept in the given order
            // with duplicates repeated. Records with empty XML are skipped.
            MemLock(0);
            WsString outs = new WsString();
            int i;
            int cnt=-1;
            MemInfo mi;
            string xdat;
            for (i = 0; i < nos.Length; i++) {
                mi = (MemInfo)GetDataToArray(0, nos[i]);
                xdat = GetOuterXml(mi, nos[i], ref cnt);
                if (xdat != "") {
                    string outxml = GetRXmlNode(xdat, m_baseNode.InnerXml);
                    outs.Write(outxml + "\r\n");
                }
            }
            MemUnLock(0);
            string outstrs = outs.GetString();
            return outstrs;
        }
        /// <summary>
        /// nos???f?[?^?𓾂?b?N?????Ă????Ƃ????????ŌĂ??Ƃ?
        /// </summary>
        public string[][] GetDatasByNos(string[][] paths, int[] nos) {
            MemLock(0);
            // Returns one row per entry of nos, in the same order. The result always has
            // nos.Length slots, and a slot stays null when the record's XML is empty in text mode.
            string[][] strs = new string[nos.Length][];
            MemInfo mi;
            BinaryInfo bi;
            int i;
            int cnt = -1;
            for (i = 0; i < nos.Length; i++) {
                if (m_binary == 0) {
                    mi = (MemInfo)GetDataToArray(0, nos[i]);
                    string xdat = GetOuterXml(mi, nos[i], ref cnt);
                    if (xdat != "") {
                        strs[i] = GetDataByXml(mi, xdat, paths);
                    }
                } else {
                    bi = (BinaryInfo)GetDataToArray(0, nos[i]);
                    strs[i] = GetOuterXml(bi, nos[i], paths, ref cnt);
                }
            }
            MemUnLock(0);
            return strs;
        }
        /// <summary>
        /// ?f?[?^?𓾂?B
        /// ?L?[?̎?ނɂ????ꏈ?̎d?????ς?????B
        /// </summary>
        public string[] GetData(string[][] paths, string tag, string dat, Hashtable sht) {
            // Returns the row of the first matching record, or null. Every return inside releases
            // the lock first, so any new exit path must also call MemUnLock(0) before returning.
            MemLock(0);
            ArrayList ar = new ArrayList();
            Regcmp rg = new Regcmp();
            MemInfo mi;
            BinaryInfo bi;
            int cnt = -1;
            if (tag == null) {
                Hashtable htds=GetHTables(dat);
                if (htds != null) {
                    CalcLineHTable(null,rg,htds,dat);
                }else{
                    // Without a tag, dat is treated as an expression. When GetKeyDocs(dat) finds
                    // keys, CalcLineKeyDoc yields a map, and the lowest set bit below GetCount()
                    // picks the record.
                    Hashtable htk = GetKeyDocs(dat);
                    if (htk != null) {
                        ByteFunc bf = new ByteFunc();
                        GXdb.CalcResult cr = CalcLineKeyDoc(bf, null, rg, htk, dat, sht);
                        if (cr.map != null) {
                            int i = bf.bm_first(cr.map, GetCount());
                            if (i > -1) {
                                mi = (MemInfo)GetDataToArray(0, i);
                                string xdat = GetOuterXml(mi, i, ref cnt);
                                if (xdat != "") {
                                    string[] s = GetDataByXml(mi, xdat, paths);
                                    MemUnLock(0);
                                    return s;
                                }
                            }
                        }
                    } else {
                        // Otherwise each occupied record is tested with CalcLine against dat. If
                        // building its row throws, that record is skipped and the scan goes on.
                        XmlDocument xd = new XmlDocument();
                        byte[] mem = null;
                        for (int i = 0; i < MemBaseCount(0); i++) {
                            mem = GetMemBase(0, i);
                            int p = ByteFunc.SubInt(mem, 0);
                            if (p > -1) {
                                mi = (MemInfo)GetDataToArray(0, p);
                                string xdat = GetOuterXml(mi, p, ref cnt);
                                if (xdat != "") {
                                    GXdb.CalcResult cr = CalcLine(null, rg, xdat, dat);
                                    if(cr.b){
                                        try{
                                        string[] s=GetDataByXml(mi,xdat,paths);
                                        MemUnLock(0);
                                        return s;
                                        }catch{
                                            continue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } else {
                
                KeyIndex ki = GetKeyIndex(tag);
                if (ki != null) {
                    int bm = -1;
                    MemoryStream ms = GetBaseMsMap(ref bm);
                    ki.GetKeyMap(null, ms, bm, dat);
                    if (ms != null) {
                        ByteFunc bf = new ByteFunc();
                        // bm_first gives the lowest set position below bm, or -1 when there is
                        // none, so the record with the smallest position wins.
                        int i = bf.bm_first(ms, bm);
                        if (i > -1) {
                            if (m_binary == 0) {
                                mi = (MemInfo)GetDataToArray(0, i);
                                string xdat = GetOuterXml(mi, i, ref cnt);
                                if (xdat != "") {
                                    string[] s = GetDataByXml(mi, xdat, paths);
                                    ms.Close();
                                    MemUnLock(0);
                                    return s;
                                }
                            } else {
                                bi = (BinaryInfo)GetDataToArray(0, i);
                                string[] xdat = GetOuterXml(bi, i, paths, ref cnt);
                                ms.Close();
                                MemUnLock(0);
                                return xdat;
                            }
                        }
                    }
                    ms.Close();
                } else {
                    KeyDoc kf = GetKeyDoc(tag);
                    if (kf != null) {
                        ByteFunc bf = new ByteFunc();
                        int bm = -1;
                        MemoryStream ms = GetBaseMsMap(ref bm);
                        kf.GetKeyMap(ms, bm, dat, sht);
                        if (ms != null) {
                            int i = bf.bm_first(ms, bm);
                            if (i > -1) {
                                mi = (MemInfo)GetDataToArray(0, i);
                                string xdat = GetOuterXml(mi, i, ref cnt);
                                if (xdat != "") {
                                    string[] s = GetDataByXml(mi, xdat, paths);
                                    ms.Close();
                                    MemUnLock(0);
                                    return s;
                                }
                            }
                        }
                        ms.Close();
                    } else {

                        HTable ht = GetHTable(tag);
                        if (ht != null) {
                            ArrayList par1 = GetKeyAr(ht, tag, dat);
                            if (par1 != null) {
                                // Sorted so that the lowest position whose XML is not empty is
                                // returned.
                                par1.Sort();
                                for (int i = 0; i < par1.Count; i++) {
                                    int p = (int)par1[i];
                                    mi = (MemInfo)GetDataToArray(0, p);
                                    string xdat = GetOuterXml(mi, p, ref cnt);
                                    if (xdat != "") {
                                        string[] s = GetDataByXml(mi, xdat, paths);
                                        MemUnLock(0);
                                        return s;
                                    }
                                }
                            }
                        } else {
                            XmlDocument xd = new XmlDocument();
                            byte[] mem = null;
                            // The scan returns the first slot, in memory-base order, whose tag
                            // value matches dat.
                            for (int i = 0; i < MemBaseCount(0); i++) {
                                mem = GetMemBase(0, i);
                                int p = ByteFunc.SubInt(mem, 0);
                                if (p > -1) {
                                    mi = (MemInfo)GetDataToArray(0, p);
                                    string xdat = GetOuterXml(mi, p, ref cnt);
                                    if (xdat != "") {
                                        string strkey = GetDataFromXml(tag, xdat);
                                        if (strkey != null) {
                                            if (RegcmpArray(rg, dat, strkey, '\t') == 0) {
                                                string[] s = GetDataByXml(mi, xdat, paths);
                                                MemUnLock(0);
                                                return s;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached when no branch returned a row. The lock is released and null signals that
            // nothing matched.
            MemUnLock(0);

            return null;
        }
    }
}
