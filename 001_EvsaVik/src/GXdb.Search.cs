/*
 * Searches the records held in memory table 0 and reports hits as XML text, data numbers, counts
 * or bitmaps. Each slot of the table begins with an int that is -1 when the slot is empty and
 * otherwise is the record's data number, which GetDataToArray and GetOuterXml turn into the
 * record's XML. A query either scans every occupied slot, or goes through an index kept for the
 * queried field: HTable key lists, KeyIndex or KeyDoc bitmaps, or a gProDB Kensaku search. A scan
 * tests each record with the expression evaluator CalcLine or with RegcmpArray patterns on one
 * field. Bitmaps are sized at one bit per slot, (count-1)/8+1 bytes, and are combined with
 * ByteFunc's bm_and and bm_or. GetNode, GetNodes, GetAllMap, GetAllNos, GetLinkMap and GetMap hold
 * MemLock(0) while they read the table.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;


namespace EvsaVik
{
    public partial class GXdb
    {

        /// <summary>
        /// Returns the first record that matches dat, as the text GetRXmlNode builds from the
        /// record XML and m_baseNode's inner XML, or "" when nothing matches. With a null tag, dat
        /// is a full expression that CalcLine evaluates against each record. With a tag that has an
        /// HTable, dat holds tab-separated key values looked up in that table. Otherwise the tag
        /// field of each record is pattern-matched against dat. The HTable path is taken whenever
        /// the tag has one, so the slower field scan only runs for unindexed tags.
        /// </summary>
        public string GetNode(string tag, string dat)
        {

            // Every return below is preceded by MemUnLock(0), so any new exit path added to this
            // method must release the lock as well.
            MemLock(0);

            Regcmp reg = new Regcmp();

            MemInfo minf;

            // baseno is passed by ref to every GetOuterXml call, so its value carries over from
            // one record to the next within a single call.
            int baseno = -1;
            string xml, rxml;
            int r;

            if (tag == null)
            {
                Hashtable hts = null;

                if (hts == null)
                {
                    XmlDocument doc = new XmlDocument();
                    byte[] bytes = null;
                    int i;
                    // The scan visits slots in ascending order, so "first" means the occupied slot
                    // with the lowest position. A slot whose leading int is -1 holds no record and
                    // is skipped before any data is read.
                    for (i = 0; i < MemBaseCount(0); i++)
                    {
                        bytes = GetMemBase(0, i);
                        int dataNo = ByteFunc.SubInt(bytes, 0);
                        if (dataNo > -1)
                        {
                            minf = (MemInfo)GetDataToArray(0, dataNo);
                            xml = GetOuterXml(minf, dataNo, ref baseno);
                            if (xml != "")
                            {
                                // CalcLine gets a null car list for every record, so it builds a
                                // fresh list and group results from one record never reach the
                                // next.
                                CalcResult calcr = CalcLine(null, reg, xml, dat);
                                if (calcr.b)
                                {
                                    rxml = GetRXmlNode(xml, m_baseNode.InnerXml);
                                    MemUnLock(0);
                                    return rxml;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                HTable ht = GetHTable(tag);
                if (ht != null)
                {
                    ArrayList keyar = null;
                    // Each tab-separated piece of dat is looked up on its own, and the key lists
                    // are merged into the first non-null list. A dat of "a\tb" therefore finds
                    // records keyed by either value.
                    string[] datars = dat.Split('\t');
                    for (r = 0; r < datars.Length; r++)
                    {
                        ArrayList nwqr = GetKeyAr(ht, tag, datars[r]);
                        if (keyar == null)
                        {
                            keyar = nwqr;
                        }
                        else
                        {
                            AddArrayList(keyar, nwqr);
                        }
                    }
                    if (keyar != null)
                    {
                        // Sorting puts the lowest key first. The loop body returns on its first
                        // pass, so only keyar[0] is ever read, and an empty list falls through to
                        // the final return of "".
                        keyar.Sort();
                        int i;
                        for (i = 0; i < keyar.Count; i++)
                        {
                            int key = (int)keyar[i];
                            minf = (MemInfo)GetDataToArray(0, key);
                            xml = GetOuterXml(minf, key, ref baseno);
                            rxml = GetRXmlNode(xml, m_baseNode.InnerXml);
                            MemUnLock(0);
                            return rxml;
                        }
                    }
                }
                else
                {
                    XmlDocument doc = new XmlDocument();
                    byte[] bytes = null;
                    int i;
                    for (i = 0; i < MemBaseCount(0); i++)
                    {
                        bytes = GetMemBase(0, i);
                        int dataNo = ByteFunc.SubInt(bytes, 0);
                        if (dataNo > -1)
                        {
                            minf = (MemInfo)GetDataToArray(0, dataNo);
                            xml = GetOuterXml(minf, dataNo, ref baseno);
                            if (xml != "")
                            {
                                // A null result from GetDataFromXml is taken as the record not
                                // having the tag field, and such records are passed over.
                                string val = GetDataFromXml(tag, xml);
                                if (val != null)
                                {
                                    // RegcmpArray returns 0 for a match. dat may carry several
                                    // tab-separated patterns.
                                    if (RegcmpArray(reg, dat, val, '\t') == 0)
                                    {
                                        rxml = GetRXmlNode(xml, m_baseNode.InnerXml);
                                        MemUnLock(0);
                                        return rxml;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            MemUnLock(0);
            return "";
        }

        /// <summary>
        /// Follows the same three search paths as GetNode, but does not stop at the first hit. It
        /// appends the XML of every matching record, each followed by "\r\n", to a WsString and
        /// returns the joined text, so n hits give n lines.
        /// </summary>
        public string GetNodes(string tag, string dat)
        {

            MemLock(0);

            Regcmp reg = new Regcmp();

            WsString wsstr = new WsString();

            MemInfo minf;

            int baseno = -1;
            string xml, rxml;
            int r;

            if (tag == null)
            {
                Hashtable hts = null;
                if (hts == null)
                {
                    XmlDocument doc = new XmlDocument();
                    byte[] bytes = null;
                    int i;
                    for (i = 0; i < MemBaseCount(0); i++)
                    {
                        bytes = GetMemBase(0, i);
                        int dataNo = ByteFunc.SubInt(bytes, 0);
                        if (dataNo > -1)
                        {
                            minf = (MemInfo)GetDataToArray(0, dataNo);
                            xml = GetOuterXml(minf, dataNo, ref baseno);
                            if (xml != "")
                            {
                                CalcResult calcr = CalcLine(null, reg, xml, dat);
                                if (calcr.b)
                                {
                                    rxml = GetRXmlNode(xml, m_baseNode.InnerXml);
                                    // Scan hits are written in slot order.
                                    wsstr.Write(rxml + "\r\n");
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                HTable ht = GetHTable(tag);
                if (ht != null)
                {
                    ArrayList keyar = null;
                    string[] datars = dat.Split('\t');
                    for (r = 0; r < datars.Length; r++)
                    {
                        ArrayList nwqr = GetKeyAr(ht, tag, datars[r]);
                        if (keyar == null)
                        {
                            keyar = nwqr;
                        }
                        else
                        {
                            AddArrayList(keyar, nwqr);
                        }
                    }
                    if (keyar != null)
                    {
                        keyar.Sort();
                        int i;
                        // In the HTable path, records come out in ascending key order. A key found
                        // in both of two tab-separated lookups is not removed here, so the merged
                        // list decides whether such a record is written twice. Unlike the scan
                        // paths, this path does not filter out an empty XML result.
                        for (i = 0; i < keyar.Count; i++)
                        {
                            int key = (int)keyar[i];
                            minf = (MemInfo)GetDataToArray(0, key);
                            xml = GetOuterXml(minf, key, ref baseno);
                            rxml = GetRXmlNode(xml, m_baseNode.InnerXml);
                            wsstr.Write(rxml + "\r\n");
                        }
                    }
                }
                else
                {
                    XmlDocument doc = new XmlDocument();
                    byte[] bytes = null;
                    int i;
                    for (i = 0; i < MemBaseCount(0); i++)
                    {
                        bytes = GetMemBase(0, i);
                        int dataNo = ByteFunc.SubInt(bytes, 0);
                        if (dataNo > -1)
                        {
                            minf = (MemInfo)GetDataToArray(0, dataNo);
                            xml = GetOuterXml(minf, dataNo, ref baseno);
                            if (xml != "")
                            {
                                string val = GetDataFromXml(tag, xml);
                                if (val != null)
                                {
                                    if (RegcmpArray(reg, dat, val, '\t') == 0)
                                    {
                                        rxml = GetRXmlNode(xml, m_baseNode.InnerXml);
                                        wsstr.Write(rxml + "\r\n");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            MemUnLock(0);

            string rstr = wsstr.GetString();

            return rstr;
        }

        /// <summary>
        /// Builds a bitmap with one bit per slot of table 0, set where the slot holds a record. The
        /// size (count-1)/8+1 rounds up to whole bytes: 17 slots give 16/8+1 = 3 bytes, and 0 slots
        /// give 1 byte, because C# integer division makes -1/8 equal to 0.
        /// </summary>
        public byte[] GetAllMap()
        {
            MemLock(0);

            int bsiz = (MemBaseCount(0) - 1) / 8 + 1;

            byte[] bmp = new byte[bsiz];

            ByteFunc bfunc = new ByteFunc();

            byte[] bytes = null;

            int i;
            for (i = 0; i < MemBaseCount(0); i++)
            {
                bytes = GetMemBase(0, i);
                int dataNo = ByteFunc.SubInt(bytes, 0);
                if (dataNo > -1)
                {
                    // The bit index is the slot position i, not the record's data number.
                    bfunc.bm_set(bmp, i);
                }
            }

            MemUnLock(0);

            return bmp;
        }

        /// <summary>
        /// Collects the data number of every occupied slot, in slot order.
        /// </summary>
        public int[] GetAllNos()
        {
            MemLock(0);

            ArrayList ar = new ArrayList();

            ByteFunc bfunc = new ByteFunc();

            byte[] bytes = null;

            int i;
            for (i = 0; i < MemBaseCount(0); i++)
            {
                bytes = GetMemBase(0, i);
                int dataNo = ByteFunc.SubInt(bytes, 0);
                if (dataNo > -1)
                {
                    ar.Add(dataNo);
                }
            }

            // When no slot is occupied the result stays null rather than becoming an empty array,
            // so callers must check for null.
            int[] retar = null;
            if (ar.Count > 0)
            {
                retar = new int[ar.Count];
                for (i = 0; i < ar.Count; i++)
                {
                    retar[i] = (int)ar[i];
                }
            }

            MemUnLock(0);

            return retar;
        }

        /// <summary>
        /// Maps each field name used in a query string to its HTable. The six operators .eq., .ge.,
        /// .gt., .le., .lt. and .ne. are first rewritten to '=', so a single split on '=' finds
        /// every comparison. The field name is the text after the last '(' or space before each
        /// '='. Example: "(name=abc and age.ge.20)" becomes "(name=abc and age=20)" and splits into
        /// "(name", "abc and age" and "20)"; the first two pieces give "name" and "age".
        /// </summary>
        public Hashtable GetHTables(string dat)
        {
            Hashtable rethts = new Hashtable();

            int pos;
            char[] postok = "( ".ToCharArray();

            dat = dat.Replace(".eq.", "=");
            dat = dat.Replace(".ge.", "=");
            dat = dat.Replace(".gt.", "=");
            dat = dat.Replace(".le.", "=");
            dat = dat.Replace(".lt.", "=");
            dat = dat.Replace(".ne.", "=");

            string[] dars = dat.Split('=');
            int r;
            // The last piece is skipped because it holds only a value and no field name. If a
            // piece contains neither '(' nor ' ', LastIndexOfAny returns -1 and pos+1 = 0 takes
            // the whole piece as the name, as with "name" in "name=abc".
            for (r = 0; r < dars.Length - 1; r++)
            {
                pos = dars[r].LastIndexOfAny(postok);
                string tag = dars[r].Substring(pos + 1);
                HTable ht = GetHTable(tag);
                if (ht != null)
                {
                    // A tag named twice in dat is kept once.
                    rethts[tag] = ht;
                }
                else
                {
                    // A single field without an HTable makes the whole result null; no partial
                    // table is returned.
                    return null;
                }
            }

            return rethts;
        }

        /// <summary>
        /// Maps each field name in a query string to its KeyDoc. The result is the hts table that
        /// CalcLineKeyDoc reads its KeyDocs from.
        /// </summary>
        public Hashtable GetKeyDocs(string dat)
        {

            Hashtable rethts = new Hashtable();

            int pos;
            char[] postok = "( ".ToCharArray();

            dat = dat.Replace(".eq.", "=");
            dat = dat.Replace(".ge.", "=");
            dat = dat.Replace(".gt.", "=");
            dat = dat.Replace(".le.", "=");
            dat = dat.Replace(".lt.", "=");
            dat = dat.Replace(".ne.", "=");

            string[] dars = dat.Split('=');
            int r;
            for (r = 0; r < dars.Length - 1; r++)
            {
                pos = dars[r].LastIndexOfAny(postok);
                string tag = dars[r].Substring(pos + 1);
                KeyDoc kd = GetKeyDoc(tag);
                if (kd != null)
                {
                    rethts[tag] = kd;
                }
                else
                {
                    // null means some tag in dat has no KeyDoc. The same parsing as GetHTables is
                    // used, including the rule that a repeated tag is kept once.
                    return null;
                }
            }

            return rethts;
        }

        /// <summary>
        /// Reduces dat in the same way as CalcLine: parenthesised groups first, then " or " and "
        /// and " split the rest. calcr.b ends true when some or-term leaves its b true. car shares
        /// intermediate results across the recursive calls.
        /// </summary>
        public CalcResult CalcLineHTable(ArrayList car, Regcmp reg, Hashtable hts, string dat)
        {
            CalcResult calcr = new CalcResult();

            if (car == null)
            {
                car = new ArrayList();
            }

            int rep;
            // The loop condition never changes. Each pass either reduces one group and loops
            // again, or enters the else branch, which returns.
            for (rep = 0; rep == 0; )
            {
                // The text between the last '(' and the first ')' is evaluated recursively with
                // the same car list. Its result is appended to car, and the group, parentheses
                // included, is replaced by that index. Example: "(x=1) and y=2" becomes "0 and
                // y=2", because the recursive call here appends nothing of its own.
                int pare = dat.IndexOf(')');
                if (pare > -1)
                {
                    int pars = dat.LastIndexOf('(');
                    string par = dat.Substring(pars + 1, pare - pars - 1);
                    CalcResult parr = CalcLineHTable(car, reg, hts, par);
                    int carno = car.Add(parr);
                    dat = dat.Substring(0, pars) + carno.ToString() + dat.Substring(pare + 1);
                }
                else
                {
                    // " or " is replaced by a tab before the split, so the operators must be lower
                    // case with single spaces around them. A tab already present in dat would
                    // split there as well.
                    string[] ors = dat.Replace(" or ", "\t").Split('\t');
                    calcr.b = false;
                    int i;
                    for (i = 0; i < ors.Length; i++)
                    {
                        bool b = true;
                        string[] ands = ors[i].Replace(" and ", "\t").Split('\t');
                        int j;
                        for (j = 0; j < ands.Length; j++)
                        {
                            if (ands[j].IndexOf('=') > -1)
                            {
                                CalcResult anda = new CalcResult();
                                string[] eqs = ands[j].Split('=');
                            }
                        }

                        if (b)
                        {
                            calcr.b = true;
                        }
                    }

                    return calcr;
                }
            }

            return calcr;
        }

        /// <summary>
        /// Works out a bitmap rather than a bool. Each field=value term asks that field's KeyDoc,
        /// taken from hts by the field name as GetKeyDocs builds it, for the records holding the
        /// value. Terms joined by " and " are ANDed, and the " or " alternatives are ORed into
        /// calcr.map. bf supplies the bitmap operations, and sht is passed on to GetKeyMap
        /// unchanged.
        /// </summary>
        public CalcResult CalcLineKeyDoc(ByteFunc bf, ArrayList car, Regcmp reg, Hashtable hts, string dat, Hashtable sht)
        {
            CalcResult calcr = new CalcResult();

            if (car == null)
            {
                car = new ArrayList();
            }

            int rep;
            for (rep = 0; rep == 0; )
            {
                int pare = dat.IndexOf(')');
                if (pare > -1)
                {
                    int pars = dat.LastIndexOf('(');
                    string par = dat.Substring(pars + 1, pare - pars - 1);
                    // The recursion passes the same bf, car, hts and sht, so group results land in
                    // the shared car list.
                    CalcResult parr = CalcLineKeyDoc(bf, car, reg, hts, par, sht);
                    int carno = car.Add(parr);
                    dat = dat.Substring(0, pars) + carno.ToString() + dat.Substring(pare + 1);
                }
                else
                {
                    string[] ors = dat.Replace(" or ", "\t").Split('\t');
                    // calcr.map starts null. The first or-term's map is copied into it and later
                    // ones are ORed in, so the result never shares an array with a term map.
                    calcr.b = false;
                    calcr.map = null;
                    int i;
                    for (i = 0; i < ors.Length; i++)
                    {
                        byte[] map1 = null;
                        string[] ands = ors[i].Replace(" and ", "\t").Split('\t');
                        int j;
                        for (j = 0; j < ands.Length; j++)
                        {
                            // Only '=' terms are handled here. Terms written with .ge. and the
                            // like contain no '=' and are skipped, because unlike GetKeyDocs this
                            // method does not rewrite dat.
                            if (ands[j].IndexOf('=') > -1)
                            {
                                CalcResult anda = new CalcResult();
                                string[] eqs = ands[j].Split('=');
                                KeyDoc kd = (KeyDoc)hts[eqs[0]];
                                int bcnt = -1;
                                // Each term starts from a fresh zero bitmap stream sized for every
                                // slot. GetKeyMap marks the matching records in it, and ReadMap
                                // copies it out as bytes.
                                MemoryStream sms = GetBaseMsMap(ref bcnt);
                                kd.GetKeyMap(sms, bcnt, eqs[1], sht);
                                anda.map = bf.ReadMap(sms);
                                if (map1 == null)
                                {
                                    // The first and-term map is copied, so the bm_and calls for
                                    // later terms do not alter the anda.map stored in car.
                                    map1 = bf.bm_copy(anda.map);
                                }
                                else
                                {
                                    bf.bm_and(map1, anda.map, 0);
                                }
                                // The term's result is kept in car and the term text is replaced
                                // by its index, the same bookkeeping that CalcLine uses.
                                int carno = car.Add(anda);
                                ands[j] = carno.ToString();
                            }
                        }
                        if (calcr.map == null)
                        {
                            calcr.map = bf.bm_copy(map1);
                        }
                        else
                        {
                            bf.bm_or(calcr.map, map1, 0);
                        }
                    }

                    return calcr;
                }
            }

            return calcr;
        }

        /// <summary>
        /// Decides whether one record, given as the XML text gval, satisfies the expression dat.
        /// Each comparison reads the named field with GetDataFromXml and tests it. Every and-term
        /// must pass, and one passing or-term makes calcr.b true. car gathers every intermediate
        /// CalcResult, and its indexes stand in for reduced groups, so recursive calls must share
        /// it.
        /// </summary>
        public CalcResult CalcLine(ArrayList car, Regcmp reg, string gval, string dat)
        {
            CalcResult calcr = new CalcResult();

            if (car == null)
            {
                car = new ArrayList();
            }

            int rep;
            for (rep = 0; rep == 0; )
            {
                // Trace of "(a=1 or b=2) and c=3" with an empty car: the first ')' is at 11 and
                // the last '(' is at 0, so "a=1 or b=2" is evaluated recursively. That call
                // appends two term entries at indexes 0 and 1, the group result then goes in at
                // index 2, and dat becomes "2 and c=3". The next pass finds no ')', and the term
                // "2" reads car[2].b.
                int pare = dat.IndexOf(')');
                if (pare > -1)
                {
                    int pars = dat.LastIndexOf('(');
                    string par = dat.Substring(pars + 1, pare - pars - 1);
                    CalcResult parr = CalcLine(car, reg, gval, par);
                    int carno = car.Add(parr);
                    dat = dat.Substring(0, pars) + carno.ToString() + dat.Substring(pare + 1);
                }
                else
                {
                    string[] ors = dat.Replace(" or ", "\t").Split('\t');
                    calcr.b = false;
                    int i;
                    for (i = 0; i < ors.Length; i++)
                    {
                        bool b = true;
                        string[] ands = ors[i].Replace(" and ", "\t").Split('\t');
                        int j;
                        for (j = 0; j < ands.Length; j++)
                        {
                            // '=' is tested first, so any term containing '=' takes this branch.
                            // The value side is a pattern for reg.miRegcmp, where 0 means a match.
                            // Only the text up to a second '=' is used.
                            if (ands[j].IndexOf('=') > -1)
                            {
                                CalcResult anda = new CalcResult();
                                string[] eqs = ands[j].Split('=');
                                string dtx = GetDataFromXml(eqs[0], gval);
                                if (reg.miRegcmp(eqs[1], dtx) != 0)
                                {
                                    b = false;
                                }
                                // Every comparison, passed or failed, appends an empty CalcResult
                                // to car, so car indexes count terms as well as groups. A group's
                                // index is taken after its recursive call returns, so it points at
                                // the group's own entry.
                                int carno = car.Add(anda);
                                ands[j] = carno.ToString();

                            }
                            else if (ands[j].IndexOf(".eq.") > -1)
                            {
                                // .eq. behaves exactly like '=', a pattern compare through
                                // miRegcmp.
                                CalcResult anda = new CalcResult();
                                ands[j] = ands[j].Replace(".eq.", "\t");
                                string[] eqs = ands[j].Split('\t');
                                string dtx = GetDataFromXml(eqs[0], gval);
                                if (reg.miRegcmp(eqs[1], dtx) != 0)
                                {
                                    b = false;
                                }
                                int carno = car.Add(anda);
                                ands[j] = carno.ToString();
                            }
                            else if (ands[j].IndexOf(".ge.") > -1)
                            {
                                CalcResult anda = new CalcResult();
                                ands[j] = ands[j].Replace(".ge.", "\t");
                                string[] eqs = ands[j].Split('\t');
                                string dtx = GetDataFromXml(eqs[0], gval);
                                // The four numeric operators parse both sides with
                                // Convert.ToInt32. A parse error such as "12a" counts as a failed
                                // term instead of throwing. A null field value converts to 0, so a
                                // missing field compares as 0. Example: a field value of 15 with
                                // x.ge.20 gives 15 < 20, so b becomes false.
                                try
                                {
                                    if (System.Convert.ToInt32(dtx) < System.Convert.ToInt32(eqs[1]))
                                    {
                                        b = false;
                                    }
                                }
                                catch
                                {
                                    b = false;
                                }
                                int carno = car.Add(anda);
                                ands[j] = carno.ToString();
                            }
                            else if (ands[j].IndexOf(".gt.") > -1)
                            {
                                CalcResult anda = new CalcResult();
                                ands[j] = ands[j].Replace(".gt.", "\t");
                                string[] eqs = ands[j].Split('\t');
                                string dtx = GetDataFromXml(eqs[0], gval);
                                try
                                {
                                    // .gt. fails on equality: a field of 20 with x.gt.20 makes 20
                                    // <= 20 true, so b becomes false.
                                    if (System.Convert.ToInt32(dtx) <= System.Convert.ToInt32(eqs[1]))
                                    {
                                        b = false;
                                    }
                                }
                                catch
                                {
                                    b = false;
                                }
                                int carno = car.Add(anda);
                                ands[j] = carno.ToString();
                            }
                            else if (ands[j].IndexOf(".le.") > -1)
                            {
                                CalcResult anda = new CalcResult();
                                ands[j] = ands[j].Replace(".le.", "\t");
                                string[] eqs = ands[j].Split('\t');
                                string dtx = GetDataFromXml(eqs[0], gval);
                                try
                                {
                                    if (System.Convert.ToInt32(dtx) > System.Convert.ToInt32(eqs[1]))
                                    {
                                        b = false;
                                    }
                                }
                                catch
                                {
                                    b = false;
                                }
                                int carno = car.Add(anda);
                                ands[j] = carno.ToString();
                            }
                            else if (ands[j].IndexOf(".lt.") > -1)
                            {
                                CalcResult anda = new CalcResult();
                                ands[j] = ands[j].Replace(".lt.", "\t");
                                string[] eqs = ands[j].Split('\t');
                                string dtx = GetDataFromXml(eqs[0], gval);
                                try
                                {
                                    if (System.Convert.ToInt32(dtx) >= System.Convert.ToInt32(eqs[1]))
                                    {
                                        b = false;
                                    }
                                }
                                catch
                                {
                                    b = false;
                                }
                                int carno = car.Add(anda);
                                ands[j] = carno.ToString();
                            }
                            else if (ands[j].IndexOf(".ne.") > -1)
                            {
                                CalcResult anda = new CalcResult();
                                ands[j] = ands[j].Replace(".ne.", "\t");
                                string[] eqs = ands[j].Split('\t');
                                string dtx = GetDataFromXml(eqs[0], gval);
                                // .ne. compares exact strings and does not use miRegcmp, so
                                // pattern characters in the value are matched literally. A null
                                // field differs from any value and passes.
                                if (dtx == eqs[1])
                                {
                                    b = false;
                                }
                                int carno = car.Add(anda);
                                ands[j] = carno.ToString();
                            }
                            else
                            {
                                // A term with no operator is taken as a car index left by group
                                // reduction, and its stored b decides the term.
                                CalcResult anda = (CalcResult)(car[System.Convert.ToInt32(ands[j])]);
                                if (anda.b == false)
                                {
                                    b = false;
                                }

                            }
                        }
                        // Evaluation does not short-circuit. Every term of every or-term is
                        // evaluated and recorded in car, even after b turns false or an earlier
                        // or-term has passed.
                        if (b)
                        {
                            calcr.b = true;
                        }
                    }

                    return calcr;
                }
            }

            return calcr;
        }

        /// <summary>
        /// For each record matching dat, reads the field lnk as an integer and sets that bit in the
        /// caller's map, which is also the array returned. Bits therefore stand for link values,
        /// not slot positions. tag picks the path: null means a CalcLine scan, then KeyIndex,
        /// KeyDoc, HTable, and otherwise a pattern scan of the tag field. Link values that do not
        /// parse as integers are skipped without error.
        /// </summary>
        public byte[] GetLinkMap(byte[] map, string tag, string dat, string lnk
            , Hashtable sht)
        {
            MemLock(0);

            int bsiz = (MemBaseCount(0) - 1) / 8 + 1;

            Regcmp reg = new Regcmp();

            MemInfo minf;

            int baseno = -1;
            string xml;

            ByteFunc bfunc = new ByteFunc();

            if (tag == null)
            {
                Hashtable hts = null;
                if (hts == null)
                {
                    XmlDocument doc = new XmlDocument();
                    byte[] bytes = null;
                    int i;
                    for (i = 0; i < MemBaseCount(0); i++)
                    {
                        bytes = GetMemBase(0, i);
                        int dataNo = ByteFunc.SubInt(bytes, 0);
                        if (dataNo > -1)
                        {
                            minf = (MemInfo)GetDataToArray(0, dataNo);
                            xml = GetOuterXml(minf, dataNo, ref baseno);
                            if (xml != "")
                            {
                                CalcResult calcr = CalcLine(null, reg, xml, dat);
                                if (calcr.b)
                                {
                                    string lval = GetDataFromXml(lnk, xml);
                                    try
                                    {
                                        int lv = System.Convert.ToInt32(lval);
                                        bfunc.bm_set(map, lv);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                KeyIndex ikey = GetKeyIndex(tag);
                if (ikey != null)
                {
                    int kcnt = -1;

                    MemoryStream retms = GetBaseMsMap(ref kcnt);

                    // In the KeyIndex and KeyDoc paths the index bitmap is read straight into map.
                    // lnk is not used there, so the bits are the ones the index sets.
                    ikey.GetKeyMap(null, retms, kcnt, dat);
                    bfunc.ReadMap(retms, map);

                    retms.Close();

                }
                else
                {
                    KeyDoc kdoc = GetKeyDoc(tag);
                    if (kdoc != null)
                    {
                        int kcnt = -1;

                        MemoryStream retms = GetBaseMsMap(ref kcnt);

                        kdoc.GetKeyMap(retms, kcnt, dat, sht);
                        bfunc.ReadMap(retms, map);
                        retms.Close();
                    }
                    else
                    {
                        HTable ht = GetHTable(tag);
                        if (ht != null)
                        {
                            // Here dat is looked up as one value and is not split on tabs as it is
                            // in GetNode.
                            ArrayList keyar = GetKeyAr(ht, tag, dat);
                            if (keyar != null)
                            {
                                keyar.Sort();
                                int i;
                                for (i = 0; i < keyar.Count; i++)
                                {
                                    int key = (int)keyar[i];
                                    minf = (MemInfo)GetDataToArray(0, key);
                                    xml = GetOuterXml(minf, key, ref baseno);
                                    if (xml != "")
                                    {
                                        string lval = GetDataFromXml(lnk, xml);
                                        try
                                        {
                                            int lv = System.Convert.ToInt32(lval);
                                            bfunc.bm_set(map, lv);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            XmlDocument doc = new XmlDocument();
                            byte[] bytes = null;
                            int i;
                            for (i = 0; i < MemBaseCount(0); i++)
                            {
                                bytes = GetMemBase(0, i);
                                int dataNo = ByteFunc.SubInt(bytes, 0);
                                if (dataNo > -1)
                                {
                                    minf = (MemInfo)GetDataToArray(0, dataNo);
                                    xml = GetOuterXml(minf, dataNo, ref baseno);
                                    if (xml != "")
                                    {
                                        string val = GetDataFromXml(tag, xml);
                                        if (val != null)
                                        {
                                            if (RegcmpArray(reg, dat, val, '\t') == 0)
                                            {
                                                val = GetDataFromXml(lnk, xml);
                                                try
                                                {
                                                    int lv = System.Convert.ToInt32(val);
                                                    bfunc.bm_set(map, lv);
                                                }
                                                catch
                                                {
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

            return map;
        }

        /// <summary>
        /// Returns a zeroed bitmap sized for the current slot count of table 0, using the same
        /// round-up rule. It takes no lock.
        /// </summary>
        public byte[] GetBaseMap()
        {
            int bsiz = (MemBaseCount(0) - 1) / 8 + 1;

            byte[] map = new byte[bsiz];

            return map;
        }

        /// <summary>
        /// Returns the same zero bitmap as a MemoryStream and reports, through kcnt, the slot count
        /// it was sized for; callers pass that count on to GetKeyMap. Write leaves the stream's
        /// position at its end.
        /// </summary>
        public MemoryStream GetBaseMsMap(ref int kcnt)
        {
            MemoryStream ms1 = new MemoryStream();

            kcnt = MemBaseCount(0);

            int bsiz = (kcnt - 1) / 8 + 1;

            byte[] memd = new byte[bsiz];
            ms1.Write(memd, 0, bsiz);

            return ms1;
        }

        /// <summary>
        /// Builds the same zero stream from a count the caller supplies. A second stream therefore
        /// matches one made by GetBaseMsMap without reading MemBaseCount again.
        /// </summary>
        public MemoryStream GetBaseMap(int kcnt)
        {
            MemoryStream ms1 = new MemoryStream();

            int bsiz = (kcnt - 1) / 8 + 1;

            byte[] memd = new byte[bsiz];
            ms1.Write(memd, 0, bsiz);

            return ms1;
        }

        /// <summary>
        /// Runs gdb.Kensaku once for each tab-separated alternative in dat and ORs each result into
        /// the first. The array returned is the one Kensaku produced for the first alternative. The
        /// last argument here is 0, whereas GetMap passes m_zload.
        /// </summary>
        public byte[] KensakuZIndex(gProDB gdb, ByteFunc bf
            , string dat, int[] tcd
            , Hashtable sht)
        {
            byte[] map = null;

            string[] datars = dat.Split('\t');
            int r;
            for (r = 0; r < datars.Length; r++)
            {
                if (r == 0)
                {
                    byte[] nwqr2 = gdb.Kensaku(datars[r], null
                        , GetCount(), sht, tcd
                        , m_zcount, 0);

                    map = nwqr2;
                }
                else
                {
                    byte[] nwqr = gdb.Kensaku(datars[r], null
                        , GetCount(), sht, tcd
                        , m_zcount, 0);
                    bf.bm_or(map, nwqr, 0);
                }
            }

            return map;
        }

        /// <summary>
        /// Counts the set bits in GetMap's result, with tcd passed as null. -1 signals a null map,
        /// and 0 means the search found nothing.
        /// </summary>
        public int GetMapCount(string[] path, string dat, Hashtable sht)
        {
            int retcnt = -1;

            byte[] map = GetMap(path, dat, sht, null);

            if (map != null)
            {
                ByteFunc bfunc = new ByteFunc();
                retcnt = bfunc.bm_count(map, 0);
            }

            return retcnt;
        }

        /// <summary>
        /// myCalcRonri callback for AND on bitmap operands. The result is written into obj1, the
        /// same way CalcLineKeyDoc accumulates into its first argument.
        /// </summary>
        private void mycr_CalcAnd(
            object obj1,
            object obj2
            )
        {
            ByteFunc bfunc = new ByteFunc();
            bfunc.bm_and((byte[])obj1, (byte[])obj2, 0);
        }

        /// <summary>
        /// myCalcRonri callback for OR on bitmap operands, also writing into obj1.
        /// </summary>
        private void mycr_CalcOr(
            object obj1,
            object obj2
            )
        {
            ByteFunc bfunc = new ByteFunc();
            bfunc.bm_or((byte[])obj1, (byte[])obj2, 0);
        }

        /// <summary>
        /// Used by GetMap's XML scan, where each operand is a one-element int array holding a
        /// RegcmpArray result and 0 means a match. obj1 keeps its value unless it is 0, in which
        /// case obj2's value is copied, so the result is 0 only when both are 0: (0,0)→0, (0,4)→4,
        /// (4,0)→4.
        /// </summary>
        private void mycr_CalcAnd1(
            object obj1,
            object obj2
            )
        {
            int[] i1 = (int[])obj1;
            int[] i2 = (int[])obj2;
            if (i1[0] == 0)
            {
                i1[0] = i2[0];
            }
        }

        /// <summary>
        /// OR for the same int operands. The result becomes 0 when either side is 0; otherwise obj1
        /// keeps its nonzero value: (3,0)→0, (3,5)→3.
        /// </summary>
        private void mycr_CalcOr1(
            object obj1,
            object obj2
            )
        {
            int[] i1 = (int[])obj1;
            int[] i2 = (int[])obj2;
            if (i1[0] == 0 || i2[0] == 0)
            {
                i1[0] = 0;
            }
        }

        /// <summary>
        /// Converts a search value according to key. "IC" and "FI" have their own StringUtil
        /// converters, and every other key goes to StringUtil.GuiKeyDataConvert. GetMap calls this
        /// with path[0] before a type 0 KeyIndex lookup.
        /// </summary>
        public string GuiConvert(string key, string dat)
        {
            string rets = dat;

            if (key == "IC")
            {
                rets = StringUtil.ConvertOrgIpcDat(dat);
            }
            else if (key == "FI")
            {
                rets = StringUtil.ConvertOrgFiDat(dat);
            }
            else
            {
                rets = StringUtil.GuiKeyDataConvert(key, dat);
            }

            return rets;
        }

        /// <summary>
        /// Returns a bitmap of the records matching dat on the field path[1]; path[0] only picks
        /// the GuiConvert conversion. Paths are tried in order: a null path[1] means a CalcLine
        /// scan, then KeyIndex, KeyDoc by key type, HTable, and finally a scan of the field, XML or
        /// binary according to m_binary. sht and tcd are passed on to the index searches. The whole
        /// search runs under MemLock(0).
        /// </summary>
        public byte[] GetMap(string[] path, string dat, Hashtable sht, int[] tcd)
        {
            MemLock(0);

            int bsiz = (MemBaseCount(0) - 1) / 8 + 1;

            byte[] map = new byte[bsiz];

            Regcmp reg = new Regcmp();

            MemInfo minf;
            BinaryInfo binf;

            int baseno = -1;
            string xml;

            ByteFunc bfunc = new ByteFunc();

            // path[1] is read unconditionally, so path must have at least two elements.
            if (path[1] == null)
            {
                Hashtable hts = null;
                if (hts == null)
                {
                    XmlDocument doc = new XmlDocument();
                    byte[] bytes = null;
                    int i;
                    for (i = 0; i < MemBaseCount(0); i++)
                    {
                        bytes = GetMemBase(0, i);
                        int dataNo = ByteFunc.SubInt(bytes, 0);
                        if (dataNo > -1)
                        {
                            minf = (MemInfo)GetDataToArray(0, dataNo);
                            xml = GetOuterXml(minf, dataNo, ref baseno);
                            if (xml != "")
                            {
                                CalcResult calcr = CalcLine(null, reg, xml, dat);
                                if (calcr.b)
                                {
                                    // The bit set is the slot position i.
                                    bfunc.bm_set(map, i);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                KeyIndex ikey = GetKeyIndex(path[1]);
                if (ikey != null)
                {
                    int kcnt = -1;

                    // DatRonri parses dat, and drn.rpar holds the operand strings. myCalcRonri,
                    // built from drn.ronri, combines the objects set for each operand index
                    // through the CalcAnd and CalcOr handlers when GoCalc runs.
                    DatRonri drn = new DatRonri(dat);

                    myCalcRonri mycr = new myCalcRonri(drn.ronri);
                    mycr.CalcAnd += new myCalcRonri.myCalcRonriCalcAnd(
                        mycr_CalcAnd);
                    mycr.CalcOr += new myCalcRonri.myCalcRonriCalcAnd(
                        mycr_CalcOr);

                    int i;
                    for (i = 0; i < drn.rpar.Count; i++)
                    {
                        byte[] map1 = null;
                        // Key type 0 converts the operand with GuiConvert and looks it up into a
                        // fresh zero bitmap. Key type 5 hands it to the index's gProDB Kensaku.
                        // Any other key type sets a null operand.
                        if (ikey.m_keytype == 0)
                        {
                            string dat1 = GuiConvert(path[0], (string)(drn.rpar[i]));

                            MemoryStream retms = GetBaseMsMap(ref kcnt);

                            ikey.GetKeyMap(null, retms, kcnt, dat1);

                            map1 = bfunc.ReadMap(retms);
                        }
                        else if (ikey.m_keytype == 5)
                        {
                            map1 = ikey.m_gdb.Kensaku(((string)(drn.rpar[i])), null
                        , GetCount(), sht, tcd
                        , m_zcount, m_zload);
                        }

                        mycr.SetObject(i, (object)map1);
                    }

                    // map is replaced by the array GoCalc returns, not filled in place. The
                    // handlers write into their first argument, so the operand arrays can change
                    // during GoCalc.
                    byte[] mapr = (byte[])(mycr.GoCalc());

                    map = mapr;
                }
                else
                {
                    KeyDoc kdoc = GetKeyDoc(path[1]);
                    if (kdoc != null)
                    {
                        int kcnt = -1;

                        if (kdoc.m_keytype == 0)
                        {

                            MemoryStream retms = GetBaseMsMap(ref kcnt);
                            // For a type 0 KeyDoc, every tab-separated value is looked up into the
                            // same stream, so all alternatives mark one bitmap.
                            string[] dats = dat.Split('\t');
                            int dr;
                            for (dr = 0; dr < dats.Length; dr++)
                            {
                                kdoc.GetKeyMap(retms, kcnt, dats[dr], sht);
                            }
                            map = bfunc.ReadMap(retms);
                        }
                        else if (kdoc.m_keytype == 1)
                        {
                            byte[] map1 = null;
                            NGram ng = new NGram();
                            // map1 stays null unless ng.Open succeeds. In that case map keeps the
                            // empty bitmap made at the start.
                            if (ng.Open(dat))
                            {

                                MemoryStream map2 = GetBaseMsMap(ref kcnt);
                                Hashtable ght = null;

                                for (int num = ng.Read(); num > -1; num = ng.Read())
                                {
                                    if (ng.word != null)
                                    {
                                        string g = ng.word;
                                        if (ng.word.Length < ng.NUM)
                                        {
                                            g += "*";
                                            if (ght != null)
                                            {
                                                num = -1;
                                            }
                                        }
                                    }
                                }

                                if (ght != null)
                                {
                                    for (int i = 0; i < kcnt; i++)
                                    {
                                        if (ght[i] != null)
                                        {
                                            bfunc.bm_set(map2, i);
                                        }
                                    }
                                }

                                map1 = bfunc.ReadMap(map2);
                                map2.Close();
                            }

                            if (map1 != null)
                            {
                                map = map1;
                            }
                        }
                        else if (kdoc.m_keytype == 5)
                        {
                            // For a type 5 KeyDoc the tab-separated alternatives are ORed through
                            // KensakuZIndex.
                            map = KensakuZIndex(kdoc.m_gdb, bfunc, dat, tcd, sht);
                        }
                        else
                        {
                            // For the remaining key types the value is split into n-grams whose
                            // length is ng.NUM, set to 3 for key type 3. Each n-gram's bitmap is
                            // ANDed in, so a record stays set only if it holds every n-gram.
                            NGram ng = new NGram();
                            if (kdoc.m_keytype == 3)
                            {
                                ng.NUM = 3;
                            }
                            if (ng.Open(dat))
                            {
                                MemoryStream map2 = null;

                                for (int num = ng.Read(); num > -1; num = ng.Read())
                                {
                                    if (ng.word != null)
                                    {
                                        string g = ng.word;
                                        // A word shorter than ng.NUM gets a trailing "*". Once a
                                        // map exists, such a word is skipped: num = -1 blocks the
                                        // lookup below, and the for update then reads the next
                                        // word, so the loop goes on. A short word is used only
                                        // when it is the first word read.
                                        if (ng.word.Length < ng.NUM)
                                        {
                                            g += "*";
                                            if (map2 != null)
                                            {
                                                num = -1;
                                            }
                                        }

                                        if (num != -1)
                                        {
                                            // The first word fills map2 directly. Each later word
                                            // goes into a separate stream of the same size from
                                            // GetBaseMap(kcnt), which is then ANDed into map2.
                                            if (map2 == null)
                                            {
                                                map2 = GetBaseMsMap(ref kcnt);
                                                kdoc.GetKeyMap(map2, kcnt, g, sht);
                                            }
                                            else
                                            {
                                                MemoryStream msw
                                                    = GetBaseMap(kcnt);
                                                kdoc.GetKeyMap(msw, kcnt, g, sht);
                                                bfunc.bm_and(map2, msw, 0);
                                            }
                                        }
                                    }
                                }

                                map = bfunc.ReadMap(map2);
                            }
                        }
                    }
                    else
                    {
                        HTable ht = GetHTable(path[1]);
                        if (ht != null)
                        {
                            // For an HTable the bits are set at the key numbers GetKeyAr returns,
                            // the same numbers used elsewhere as data numbers, rather than at slot
                            // positions. dat is taken as one value.
                            ArrayList keyar = GetKeyAr(ht, path[1], dat);
                            if (keyar != null)
                            {
                                keyar.Sort();
                                int i;
                                for (i = 0; i < keyar.Count; i++)
                                {
                                    int key = (int)keyar[i];
                                    bfunc.bm_set(map, key);
                                }
                            }
                        }
                        else
                        {
                            XmlDocument doc = new XmlDocument();
                            byte[] bytes = null;
                            int i;
                            for (i = 0; i < MemBaseCount(0); i++)
                            {
                                bytes = GetMemBase(0, i);
                                int dataNo = ByteFunc.SubInt(bytes, 0);
                                if (dataNo > -1)
                                {
                                    // m_binary selects the record format. 0 means XML text read
                                    // through MemInfo; any other value means BinaryInfo, whose
                                    // GetOuterXml overload returns a string array.
                                    if (m_binary == 0)
                                    {
                                        minf = (MemInfo)GetDataToArray(0, dataNo);
                                        xml = GetOuterXml(minf, dataNo, ref baseno);
                                        if (xml != "")
                                        {
                                            string val = GetDataFromXml(path[1], xml);
                                            if (val != null)
                                            {
                                                {
                                                    // For XML records, dat is parsed again for every
                                                    // record. Each operand is pattern-matched against
                                                    // the field value, and the int results are combined
                                                    // with mycr_CalcAnd1 and mycr_CalcOr1. A final value
                                                    // of 0 marks the slot as a match.
                                                    DatRonri drn = new DatRonri(dat);

                                                    myCalcRonri mycr = new myCalcRonri(drn.ronri);
                                                    mycr.CalcAnd += new myCalcRonri.myCalcRonriCalcAnd(
                                                        mycr_CalcAnd1);
                                                    mycr.CalcOr += new myCalcRonri.myCalcRonriCalcAnd(
                                                        mycr_CalcOr1);

                                                    int dr;
                                                    for (dr = 0; dr < drn.rpar.Count; dr++)
                                                    {
                                                        int[] map1 = new int[1];
                                                        map1[0] = RegcmpArray(reg,
                                                            (string)(drn.rpar[dr]),
                                                            val, '\t');

                                                        mycr.SetObject(
                                                            dr,
                                                            (object)map1
                                                            );
                                                    }

                                                    int[] mapr = (int[])(mycr.GoCalc());

                                                    if (mapr[0] == 0)
                                                    {
                                                        bfunc.bm_set(map, i);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        binf = (BinaryInfo)GetDataToArray(0, dataNo);
                                        string[] vals
                                            = GetOuterXml(binf, dataNo, null, ref baseno);
                                        if (vals != null)
                                        {
                                            string val = GetDataFromXml(path[1], vals);
                                            if (val != null)
                                            {
                                                // For binary records the whole of dat goes to
                                                // RegcmpArray as tab-separated patterns, with no
                                                // logical operators parsed.
                                                if (RegcmpArray(reg, dat, val, '\t') == 0)
                                                {
                                                    bfunc.bm_set(map, i);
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
            // This is the method's only exit, so the lock taken at the start is released on every
            // path that returns normally.
            MemUnLock(0);

            return map;
        }
    }
}
