/*
 * Drives a page template from attributes on its XML nodes and from request parameters: it decodes
 * stored bitmaps, combines them with AND/OR logic, counts or lists the matching records, builds
 * two-axis map tables, and edits or saves XML definition files under m_sdn. Each public handler
 * first checks that its tag attribute exists, then writes its result into pNode's inner XML, an
 * attribute, another node, or the session. Bitmaps move between requests through SetSessionValue
 * and GetSessionValue. m_xserver supplies an RtObject per index name. MakeMap, SaveXmlFile and
 * LoadFiles check file paths with IsUnderBase before touching files. UpdMap and SaveXmlFile call
 * SaveParamFunc first, so posted field edits reach pNode before it is changed or written out.
 */
using System;
using System.Xml;
using System.Collections;
using System.IO;
using System.Security;
using EvsaVik;
using xdbrtlib;

namespace WelleLix
{
    public partial class Funcs
    {
        // functions ///////////////////////////////////////////////

        //--------------------------------------------
        //  bmp
        //--------------------------------------------
        public byte[][] GetBmps(XmlNode pNode)
        {
            // Null is returned when the node is missing or has no children; otherwise the result
            // holds one decompressed array per child, in child order.
            byte[][] bmsparams = null;

            if (pNode != null && pNode.ChildNodes.Count > 0)
            {
                ByteFunc bf = new ByteFunc();
                bmsparams = new byte[pNode.ChildNodes.Count][];

                for (int i = 0; i < pNode.ChildNodes.Count; i++)
                {
                    // Each child carries Length (the size handed to DeCompress), PressLen (the
                    // size of the packed buffer) and Dat (text handed to ByteFunc.ToByte62);
                    // missing elements default to 0 or an empty string.
                    int len = XmlUtil.GetInnerInt(pNode.ChildNodes[i], "Length", 0);
                    int plen = XmlUtil.GetInnerInt(pNode.ChildNodes[i], "PressLen", 0);
                    string dat = XmlUtil.GetInnerText(pNode.ChildNodes[i], "Dat", "");

                    // SetByte copies the decoded Dat bytes into a buffer sized from PressLen, and
                    // DeCompress then expands that buffer to len bytes.
                    byte[] pdat = new byte[plen];
                    SetByte(pdat, ByteFunc.ToByte62(dat));
                    bmsparams[i] = bf.DeCompress(pdat, len);
                }
            }

            return bmsparams;
        }

        public void BmpCount(XdbFile xfile, XmlNode pNode, string tag)
        {
            // Replaces the tag attribute's value with the Cdrom_bm_count result over the bitmaps
            // decoded from pNode's children; when the attribute is absent or pNode has no
            // children, the attribute is left untouched.
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null)
            {
                byte[][] bmpparam = GetBmps(pNode);
                if (bmpparam != null)
                {
                    int cnt = (new ByteFunc()).Cdrom_bm_count(bmpparam, 0);
                    attr.Value = cnt.ToString();
                }
            }
        }

        //--------------------------------------------
        //  ronri
        //--------------------------------------------
        void mycr_CalcAnd(object obj1, object obj2)
        {
            // Handler for myCalcRonri.CalcAnd: both operands are cast to byte[][] and passed to
            // Cdrom_bm_and; nothing is returned, so the handler acts only through the call on the
            // arrays passed in.
            ByteFunc bf = new ByteFunc();
            bf.Cdrom_bm_and((byte[][])obj1, (byte[][])obj2, 0);
        }

        void mycr_CalcOr(object obj1, object obj2)
        {
            // Handler for CalcOr, the same as mycr_CalcAnd except that it calls Cdrom_bm_or.
            ByteFunc bf = new ByteFunc();
            bf.Cdrom_bm_or((byte[][])obj1, (byte[][])obj2, 0);
        }


        public byte[][] GetCalcBmp(ByteFunc bf, XmlNode pNode, string rpath)
        {
            byte[][] pbmp = null;
            // rpath is evaluated against the whole owner document, not relative to pNode, and the
            // matched node's text becomes the expression given to SetRonri; with no match the
            // method returns null without reading any children.
            XmlNode pCalcNode = pNode.OwnerDocument.SelectSingleNode(rpath);

            if (pCalcNode != null)
            {
                myCalcRonri cr = new myCalcRonri();
                // Both events are wired before SetRonri and GoCalc so the calculator can call back
                // into Cdrom_bm_and and Cdrom_bm_or; CalcOr reuses the myCalcRonriCalcAnd delegate
                // type.
                cr.CalcAnd += new myCalcRonri.myCalcRonriCalcAnd(mycr_CalcAnd);
                cr.CalcOr += new myCalcRonri.myCalcRonriCalcAnd(mycr_CalcOr);
                cr.SetRonri(pCalcNode.InnerText);

                // pbc lives outside the child loop, so it carries over from the previous child
                // until an entry with Nao 0 replaces it.
                byte[][] pbc = null;
                for (int i = 0; i < pNode.ChildNodes.Count; i++)
                {
                    string no = XmlUtil.GetInnerText(pNode.ChildNodes[i], "No", "");
                    XmlNode pRonriNode = pNode.ChildNodes[i].SelectSingleNode("Ronris");
                    int j;
                    for (j = 0; j < pRonriNode.ChildNodes.Count; j++)
                    {
                        // Nao decides how the entry joins the running bitmap: 0 replaces pbc with
                        // this entry's bitmaps, 1 ANDs them in, and any other value ORs them in.
                        // For example, entries with Nao 0, 1, 2 give (A AND B) OR C, taken left to
                        // right. Key is read but not used.
                        int nao = XmlUtil.GetInnerInt(pRonriNode.ChildNodes[j], "Nao", 0);
                        string key = XmlUtil.GetInnerText(pRonriNode.ChildNodes[j], "Key", "");
                        XmlNode pBmpNode = pRonriNode.ChildNodes[j].SelectSingleNode("Bmps");
                        if (nao == 0)
                        {
                            pbc = GetBmps(pBmpNode);
                        }
                        else
                        {
                            byte[][] pbcw = GetBmps(pBmpNode);
                            if (nao == 1)
                            {
                                bf.Cdrom_bm_and(pbc, pbcw, 0);
                            }
                            else
                            {
                                bf.Cdrom_bm_or(pbc, pbcw, 0);
                            }
                        }
                    }

                    // The combined bitmap of child i is registered under position i; a child that
                    // produced null is not registered.
                    if (pbc != null)
                        cr.SetObject(i,pbc);
                }

                // GoCalc evaluates the expression over the registered objects, and its result is
                // cast back to byte[][].
                pbmp = (byte[][])cr.GoCalc();
            }

            return pbmp;
        }

        public void CalcRonriFunc(XmlNode pNode, string rpath)
        {
            // mx-totalcount holds two comma-separated parts: an XPath into the owner document for
            // the node that receives the count, and the session key under which the combined
            // bitmaps are stored.
            XmlAttribute attr = pNode.Attributes["mx-totalcount"];
            if (attr != null)
            {
                string[] arr = attr.Value.Split(',');

                ByteFunc bf = new ByteFunc();
                byte[][] bc = GetCalcBmp(bf, pNode, rpath);
                if (bc != null)
                {
                    // The count is written only when the calculation produced bitmaps and the
                    // XPath matches a node.
                    XmlNode pCNode = pNode.OwnerDocument.SelectSingleNode(arr[0]);

                    // count
                    if (pCNode != null)
                    {
                        pCNode.InnerText = bf.Cdrom_bm_count(bc, 0).ToString();
                    }
                }
                // The session value is set even when bc is null, so an empty calculation replaces
                // whatever the key held before with null.
                SetSessionValue(arr[1], bc);
            }
        }

        public void CalcRonri(XdbFile xfile, XmlNode pNode, string tag)
        {
            // Runs only when the tag attribute exists, the request carries the parameter that
            // attribute names, and mx-ronripath gives the XPath to the expression.
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null)
            {
                if (Request.Params[attr.Value] != null)
                {
                    XmlAttribute attr2 = pNode.Attributes["mx-ronripath"];
                    if (attr2 != null)
                    {
                        CalcRonriFunc(pNode, attr2.Value);
                    }
                }
            }
        }

        //--------------------------------------------
        //  map
        //--------------------------------------------
        public string GetXmlNodeByDat( PatReki pr, string mtag, string[][] path, string[] dat
			, string tag, string tagdat )
        {
            // Builds one row's fragment by string concatenation: an optional mtag wrapper, an
            // optional tag element holding tagdat, dat[2] as id, one element per path entry from
            // index 3 on, named by path[i][0], and a pn element with the document title. For
            // example, a path of length 5 yields elements for path[3] and path[4] only. dat needs
            // at least nine entries, because dat[7] and dat[8] are always read whatever path's
            // length.
            string st = "";

            if (mtag != null)
            {
                st += "<" + mtag + ">";
            }

            if (tag != null)
            {
                st += "<" + tag + ">" + tagdat + "</" + tag + ">";
            }

            st += "<id>" + dat[2] + "</id>";

            for (int i = 3; i < path.Length; i++)
            {
                st += "<" + path[i][0] + ">" + dat[i] + "</" + path[i][0] + ">";
            }

			// put document title
			st += "<pn>" + PatUtil.GetDocumentTitle(pr, dat[8],dat[7]) + "</pn>";

            if (mtag != null)
            {
                st += "</" + mtag + ">";
            }

            return st;
        }

        public void GetListByBmp(PatReki pr, XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null)
            {
                // The session value must be an array of bitmaps, such as the one CalcRonriFunc
                // stores, with one entry per index; entry i is paired with the i-th name from
                // mx-idx, so the index order must match the order used when the bitmaps were
                // built.
                byte[][] bmpparam = (byte[][])GetSessionValue(attr.Value);
                if (bmpparam != null)
                {
                    XmlAttribute attr2 = pNode.Attributes["mx-idx"];
                    if (attr2 != null)
                    {
                        // ConvertData turns the mx-idx template value into a comma-separated list
                        // of index names; an empty result leaves pNode unchanged.
                        string idx = ConvertData(attr2.Value, pNode, null);
                        if (idx != "")
                        {
                            string[] aidx = idx.Split(',');
							WsString lws = new WsString();

							// for all idx
							for (int i = 0; i < aidx.Length; i++)
							{
								// For each index, the main object supplies its path layout and the
								// rows selected by that index's bitmap; every row becomes a List
								// element tagged with its index name.
								RtObject o = m_xserver.GetMyObject(aidx[i], "main");
								string[][] path = o.GetPathInfo(aidx[i], "main", null, 0);
								string[][] datas = o.GetDatasByMap(aidx[i], "main", path, bmpparam[i]);

								if (datas != null)
								{
									for (int j = 0; j < datas.Length; j++)
									{
										string stx = GetXmlNodeByDat(pr, "List", path, datas[j], "Idx", aidx[i]);
										lws.Write(stx);
									}
								}
							}

                            // pNode's existing children are replaced by the assembled List
                            // elements.
                            pNode.InnerXml = lws.GetString();
                        }
                    }
                }
            }
        }

        //--------------------------------------------
        //  key
        //--------------------------------------------
        public int GetKeyType(string key)
        {
            // Reads KeyList.xml from m_sdn on every call and returns the Type of the KeyList whose
            // Key equals key: -1 when the file or the entry is missing, and 0 when the entry has
            // no Type.
            int ret = -1;
            ArrayList ar = new ArrayList();

            string keypath = m_sdn + "\\KeyList.xml";
            if (File.Exists(keypath))
            {
                XmlDocument d = new XmlDocument();
                d.Load(keypath);

                XmlNode n = d.SelectSingleNode("/top/Groups/Group/KeyLists/KeyList[Key='" + key + "']");
                if (n != null)
                {
                    ret = XmlUtil.GetInnerInt(n, "Type", 0);
                }
            }

            return ret;
        }

        public ArrayList GetKeyLists()
        {
            // Loads every KeyList entry into PatKeyInfo pairs of Key and Type, in document order;
            // a missing file gives an empty list, so later lookups fall back to type 0.
            ArrayList ar = new ArrayList();

            string keypath = m_sdn + "\\KeyList.xml";
            if (File.Exists(keypath))
            {
                XmlDocument d = new XmlDocument();
                d.Load(keypath);

                XmlNodeList n = d.SelectNodes("/top/Groups/Group/KeyLists/KeyList");
                if (n != null)
                {
                    for (int i = 0; i < n.Count; i++)
                    {
                        Funcs.PatKeyInfo pk = new Funcs.PatKeyInfo(XmlUtil.GetInnerText(n[i], "Key", ""),
                            XmlUtil.GetInnerInt(n[i], "Type", 0));
                        ar.Add(pk);
                    }
                }
            }

            return ar;
        }

        public int GetKeyType(ArrayList ar, string key)
        {
            // Linear search over the list from GetKeyLists, where the first matching Key wins.
            // Unlisted keys return 0, not the -1 of the file-based overload, so in MakeMap an
            // unknown key takes the type 0 path.
            for (int i = 0; i < ar.Count; i++)
            {
                Funcs.PatKeyInfo pk = (Funcs.PatKeyInfo)ar[i];
                if (pk.Key == key)
                {
                    return pk.Type;
                }
            }

            return 0;
        }

        public string GetDocumentItem(PatReki pr, ByteFunc bf, int disptype
			, string[] idx, byte[][] vmap, byte[][] hmap )
        {
            string st = "";

            // disptype 0 lists a title for each matching row; any other value gives a single Item
            // holding the match count.
            if (disptype == 0)
            {
                // The AND is applied to the array returned by Cdrom_bm_copy, not to vmap, which
                // MakeMap passes unchanged for every column of row j.
                byte[][] vandh = bf.Cdrom_bm_copy(vmap, 0);
                bf.Cdrom_bm_and(vandh, hmap, 0);

                // vandh is indexed like idx, so entry i is the intersection for index idx[i]; each
                // selected row adds an Item with the title built from its fields 8 and 7.
                for (int i = 0; i < vandh.Length; i++)
                {
                    RtObject o = m_xserver.GetMyObject(idx[i], "main");
                    string[][] path = o.GetPathInfo(idx[i], "main", null, 0);
                    string[][] datas = o.GetDatasByMap(idx[i], "main", path, vandh[i]);

                    if (datas != null)
                    {
                        for (int j = 0; j < datas.Length; j++)
                        {
                            st += "<Item>" + PatUtil.GetDocumentTitle(pr, datas[j][8],datas[j][7]) + "</Item>";
                        }
                    }
                }
            }
            else
            {
                byte[][] vandh = bf.Cdrom_bm_copy(vmap, 0);
                bf.Cdrom_bm_and(vandh, hmap, 0);

                // Only the count of the intersection is emitted, and no data object is queried.
                st = "<Item>" + bf.Cdrom_bm_count(vandh, 0).ToString() + "</Item>";
            }

            return st;
        }

        public void MakeMap(PatReki pr, XdbFile xfile, XmlNode pNode, string tag)
        {
            // The tag attribute holds three comma-separated parts: the Def subfolder holding
            // Map.xml, the request parameter that asks for calculated cells, and the one-based
            // number of the map to expand; any other number of parts leaves pNode unchanged.
            XmlAttribute attr = pNode.Attributes[tag];

            if (attr != null)
            {
                string[] athdatas = attr.Value.Split(',');
                if (athdatas.Length == 3)
                {
                    ArrayList ar = GetKeyLists();

                    string idx = "";
                    string[] aidx = null;
                    int calcmode = 0; // 0:pattern only 1:with itemnum

                    XmlAttribute attr3 = pNode.Attributes["mx-idx"];
                    if (attr3 != null)
                    {
                        idx = ConvertData(attr3.Value, pNode, null);
                    }

                    // calcmode becomes 1 only when the request carries that parameter and mx-idx
                    // yields index names; otherwise the grid is drawn with empty cells and no
                    // bitmaps are fetched.
                    if (Request.Params[athdatas[1]] != null && idx != "")
                    {
                        calcmode = 1;
                        aidx = idx.Split(',');
                    }

					// The map number is one-based in the template and zero-based here: "2" gives
					// mtab 1, the second Map. A value that does not convert leaves mtab at -1, so
					// every map is listed with Name and Detail only.
					string msql = ConvertData(athdatas[2], pNode, null);
                    int mtab = -1;
                    try 
                    {
						mtab = Convert.ToInt32(msql) - 1;
                    }
                    catch {}

                    string mpath = ConvertData(athdatas[0], pNode, null);

                    // The path comes from template data and must pass IsUnderBase and exist before
                    // loading; otherwise pNode is left as it was.
                    string mappath = m_sdn + "\\Def\\" + mpath + "\\Map.xml";
                    if (IsUnderBase(mappath) && File.Exists(mappath))
                    {
                        ByteFunc bf = new ByteFunc();

                        XmlDocument d = new XmlDocument();
                        d.Load(mappath);

                        XmlNode pSNode = d.SelectSingleNode("/top/Maps");
                        WsString st = new WsString();
                        // Every Map under /top/Maps is emitted with its Name and Detail, but rows
                        // and columns are built only for the one at position mtab.
                        for (int i = 0; i < pSNode.ChildNodes.Count; i++)
                        {
                            st.Write("<Map>");

                            // Name & Detail
                            st.Write("<Name>" + XmlUtil.GetInnerText(pSNode.ChildNodes[i], "Name", "") + "</Name>");
                            st.Write("<Detail>" + XmlUtil.GetInnerText(pSNode.ChildNodes[i], "Detail", "") + "</Detail>");

                            if (i == mtab)
                            {
                                int dispType = XmlUtil.GetInnerInt(pSNode.ChildNodes[i], "DispType", 0);

                                string vkeypath = XmlUtil.GetInnerText(pSNode.ChildNodes[i], "VMapItem/Key", "");
                                string hkeypath = XmlUtil.GetInnerText(pSNode.ChildNodes[i], "HMapItem/Key", "");
                                XmlNode vdatas = pSNode.ChildNodes[i].SelectSingleNode("VMapItem/Dats");
                                XmlNode hdatas = pSNode.ChildNodes[i].SelectSingleNode("HMapItem/Dats");

                                byte[][][] vmap = null;
                                byte[][][] hmap = null;

                                // get map size(datacnt per idx)
                                if (calcmode == 1)
                                {
                                    // vmap[j][k] holds the bitmap for vertical item j in index
                                    // aidx[k]; hmap is laid out the same way for the horizontal
                                    // items.
                                    vmap = new byte[vdatas.ChildNodes.Count][][];

                                    // The type comes from the preloaded key list; keys not listed
                                    // get 0 and are mapped directly on the main object.
                                    int keyType = GetKeyType(ar, vkeypath);

                                    for (int j = 0; j < vdatas.ChildNodes.Count; j++)
                                    {
                                        string vdat = XmlUtil.GetInnerText(vdatas.ChildNodes[j], "Value", "");
                                        vmap[j] = new byte[aidx.Length][];
                                        for (int k = 0; k < aidx.Length; k++)
                                        {

                                            if (keyType == 0)
                                            {
                                                RtObject o = m_xserver.GetMyObject(aidx[k], "main");
                                                vmap[j][k] = o.GetMap(aidx[k], "main", vkeypath, vdat);
                                            }
                                            else if (keyType == 8) // cdinfo
                                            {
                                                RtObject o = m_xserver.GetMyObject(aidx[k], "cdinfo");
                                                string[][] path = o.GetPathInfo(aidx[k], "cdinfo", null, 0);
                                                // cdinfo rows whose name matches vdat are collected,
                                                // field 2 of each is joined with tabs, and the main
                                                // object is then mapped on cdno with that list; for
                                                // example, two rows with field 2 values A and B give
                                                // "A\tB". When datas is null, vmap[j][k] stays null.
                                                string[][] datas = o.GetDatas(aidx[k], "cdinfo", path, "name", vdat);
                                                if (datas != null)
                                                {
                                                    string cdnos = "";
                                                    for (int n = 0; n < datas.Length; n++)
                                                    {
                                                        if (cdnos != "")
                                                        {
                                                            cdnos += "\t";
                                                        }
                                                        cdnos += datas[n][2];
                                                    }

                                                    RtObject o2 = m_xserver.GetMyObject(aidx[k], "main");
                                                    vmap[j][k] = o2.GetMap(aidx[k], "main", "cdno", cdnos);
                                                }
                                            }
                                            else if (keyType == 9) // kousei
                                            {
                                                RtObject o = m_xserver.GetMyObject(aidx[k], "main");
                                                vmap[j][k] = o.GetMap(aidx[k], "main", "ks", vdat);
                                            }
                                            else
                                            {
                                                // Other types read the keys object, where a path
                                                // such as "a/b" names a key group: the first part
                                                // fills the slot, and the maps of later parts go
                                                // through bm_or into it. bm_or's return value is not
                                                // used.
                                                RtObject o = m_xserver.GetMyObject(aidx[k], "keys");
                                                string[] akeypath = vkeypath.Split('/');
                                                for (int m = 0; m < akeypath.Length; m++)
                                                {
                                                    if (vmap[j][k] == null)
                                                    {
                                                        vmap[j][k] = o.GetMap(aidx[k], "keys", akeypath[m], vdat);
                                                    }
                                                    else
                                                    {
                                                        byte[] mapw = o.GetMap(aidx[k], "keys", akeypath[m], vdat);
                                                        bf.bm_or(vmap[j][k], mapw, 0); // or : key group
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    hmap = new byte[hdatas.ChildNodes.Count][][];

                                    // Horizontal items only tell type 0 apart from every other
                                    // type; types 8 and 9 get no special handling here and go
                                    // through the keys object.
                                    keyType = GetKeyType(ar, hkeypath);

                                    for (int j = 0; j < hdatas.ChildNodes.Count; j++)
                                    {
                                        string hdat = XmlUtil.GetInnerText(hdatas.ChildNodes[j], "Value", "");
                                        hmap[j] = new byte[aidx.Length][];
                                        for (int k = 0; k < aidx.Length; k++)
                                        {
                                            if (keyType == 0)
                                            {
                                                RtObject o = m_xserver.GetMyObject(aidx[k], "main");
                                                hmap[j][k] = o.GetMap(aidx[k], "main", hkeypath, hdat);
                                            }
                                            else
                                            {
                                                string[] akeypath = hkeypath.Split('/');
                                                for (int m = 0; m < akeypath.Length; m++)
                                                {
                                                    RtObject o = m_xserver.GetMyObject(aidx[k], "keys");
                                                    if (hmap[j][k] == null)
                                                    {
                                                        hmap[j][k] = o.GetMap(aidx[k], "keys", akeypath[m], hdat);
                                                    }
                                                    else
                                                    {
                                                        byte[] mapw = o.GetMap(aidx[k], "keys", akeypath[m], hdat);
                                                        bf.bm_or(hmap[j][k], mapw, 0); // or : key group
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // The first row begins with an empty corner cell, followed by one
                                // escaped Title per horizontal item; each later row starts with an
                                // escaped vertical Title.
                                st.Write("<Rows><Row><Cols><Col></Col>");

                                // hmap
                                for (int j = 0; j < hdatas.ChildNodes.Count; j++)
                                {
                                    st.Write("<Col><Item>" + SecurityElement.Escape(XmlUtil.GetInnerText(hdatas.ChildNodes[j], "Title", "")) +
                                        "</Item></Col>");
                                }
                                st.Write("</Cols></Row>");

                                // vmap
                                for (int j = 0; j < vdatas.ChildNodes.Count; j++)
                                {
                                    st.Write("<Row><Cols><Col><Item>" + SecurityElement.Escape(XmlUtil.GetInnerText(vdatas.ChildNodes[j], "Title", "")) +
                                        "</Item></Col>");
                                    for (int k = 0; k < hdatas.ChildNodes.Count; k++)
                                    {
                                        // In calcmode 0, vmap and hmap stay null, so the cells are
                                        // left empty instead of being indexed.
                                        if (calcmode == 0)
                                        {
                                            st.Write("<Col></Col>");
                                        }
                                        else
                                        {
                                            // Cell (j, k) intersects vertical item j with
                                            // horizontal item k across all indexes.
                                            st.Write("<Col>" + GetDocumentItem(pr, bf ,dispType
                                                , aidx, vmap[j], hmap[k]) + "</Col>");
                                        }
                                    }
                                    st.Write("</Cols></Row>");
                                }

                                st.Write("</Rows>");
                            }

                            st.Write("</Map>");
                        }

                        // Replaces pNode's children with the assembled Map list.
                        pNode.InnerXml = st.GetString();
                    }
                }
            }
        }

        //--------------------------------------------
        //  upd map
        //--------------------------------------------
        public void UpdMap(XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null)
            {
                // Posted field edits are saved into pNode first, so the add, update or delete
                // below works on the edited data.
                SaveParamFunc(pNode); // save edit datas

                string v = "";
                int code = -1;

                // Request parameters named by a prefix plus the tag value choose the axis (V or H)
                // and the action (0 add, 1 update, 2 delete). The checks run in this order and the
                // first present one wins; for example, with tag value 3, a posted AddH3 gives v
                // "H" and code 0.
                if (Request.Params["AddV" + attr.Value] != null)
                {
                    v = "V";
                    code = 0;
                }
                else if (Request.Params["UpdV" + attr.Value] != null)
                {
                    v = "V";
                    code = 1;
                }
                else if (Request.Params["DelV" + attr.Value] != null)
                {
                    v = "V";
                    code = 2;
                }
                else if (Request.Params["AddH" + attr.Value] != null)
                {
                    v = "H";
                    code = 0;
                }
                else if (Request.Params["UpdH" + attr.Value] != null)
                {
                    v = "H";
                    code = 1;
                }
                else if (Request.Params["DelH" + attr.Value] != null)
                {
                    v = "H";
                    code = 2;
                }

                if (v != "")
                {
                    string mtab = Request.Params["mtab"];
                    int tabidx = -1;
                    try
                    {
                        // tabidx only checks that mtab is numeric; the XPaths below use mtab as
                        // posted, because position() is one-based. For example, "2" passes as
                        // tabidx 1 and selects Map[position()=2]. A missing or non-numeric mtab
                        // skips every action.
                        tabidx = Convert.ToInt32(mtab) - 1;
                    }
                    catch { }

                    if (tabidx > -1)
                    {
                        if (code == 0)
                        {
                            string ItemTitle = Request.Params[v + "ItemTitle"]; // V/HItemTitle
                            string ItemValue = Request.Params[v + "ItemValue"]; // V/HItemValue

                            XmlNode pDNode = pNode.SelectSingleNode("Map[position()=" + mtab.ToString() + "]/" +
                                v + "MapItem/Dats");
                            if (pDNode != null)
                            {
                                // The new Dat is appended at the end of the chosen axis with the
                                // posted title and value and a fixed Size of 100; when the Map or
                                // the axis is missing, nothing is added.
                                XmlNode pANode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Dat", "");

                                XmlUtil.SetInnerText(pANode, "Title", ItemTitle);
                                XmlUtil.SetInnerText(pANode, "Value", ItemValue);
                                XmlUtil.SetInnerInt(pANode, "Size", 100);

                                pDNode.AppendChild(pANode);
                            }
                        }
                        else if (code == 1)
                        {
                            string id = Request.Params[v + "Item"]; // V/HItem

                            int idn;
                            // The item number is one-based, matching position(); a missing or
                            // non-numeric number skips the update.
                            if (id != null && int.TryParse(id, out idn))
                            {
                                string ItemTitle = Request.Params[v + "ItemTitle"]; // V/HItemTitle
                                string ItemValue = Request.Params[v + "ItemValue"]; // V/HItemValue

                                XmlNode pUNode = pNode.SelectSingleNode("Map[position()=" + mtab.ToString() + "]/" +
                                    v + "MapItem/Dats/Dat[position()=" + idn.ToString() + "]");
                                if (pUNode != null)
                                {
                                    XmlUtil.SetInnerText(pUNode, "Title", ItemTitle);
                                    XmlUtil.SetInnerText(pUNode, "Value", ItemValue);
                                }
                            }
                        }
                        else if (code == 2)
                        {
                            string id = Request.Params[v + "Item"]; // V/HItem

                            int idn;
                            if (id != null && int.TryParse(id, out idn))
                            {
                                XmlNode pUNode = pNode.SelectSingleNode("Map[position()=" + mtab.ToString() + "]/" +
                                    v + "MapItem/Dats");
                                if (pUNode != null)
                                {
                                    // Removing the Dat at that one-based position moves every
                                    // later item up one place, so item numbers the page already
                                    // holds refer to the old order.
                                    XmlNode pCNode = pUNode.SelectSingleNode("Dat[position()=" + idn.ToString() + "]");
                                    if (pCNode != null)
                                    {
                                        pUNode.RemoveChild(pCNode);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

		//--------------------------------------------
		// save param
		//--------------------------------------------
		public void SaveParamFunc(XmlNode pNode)
		{
			// mx-saveparam lists a child element name, a template for that element's one-based
			// position, and then field names. Each field name is both the request parameter name
			// and, with underscores turned into slashes, an XPath below the chosen element.
			XmlAttribute attr = pNode.Attributes["mx-saveparam"];
			if (attr != null)
			{
				// Param Key,doms
				string[] arr = attr.Value.Split(',');

				string s = ConvertData(arr[1], pNode, null);
				int sn;
				if (s != null && int.TryParse(s, out sn))
				{
					XmlNode pDNode = pNode.SelectSingleNode(arr[0] + "[position()=" + sn.ToString() + "]");
					if (pDNode != null)
					{
						for (int i = 2; i < arr.Length; i++)
						{
							// For example, the field VMapItem_Key reads request parameter
							// VMapItem_Key and writes node VMapItem/Key. Fields whose node does
							// not exist or whose parameter was not posted are skipped, so no new
							// nodes are created.
							string xpath = arr[i].Replace('_', '/');

							XmlNode pCNode = pDNode.SelectSingleNode(xpath);
							if (pCNode != null && Request.Params[arr[i]] != null)
							{
								pCNode.InnerText = Request.Params[arr[i]];
							}
						}
					}
				}
			}
		}

        //--------------------------------------------
        //  save xml file
        //--------------------------------------------
        public void SaveXmlFile(XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null)
            {
                // The tag attribute names the request parameter that triggers saving and,
                // optionally, an XPath to a node reset to "0" after the write.
                string[] savearg = attr.Value.Split(',');

                if (Request.Params[savearg[0]] != null)
                {
					// additional update
					SaveParamFunc(pNode);

                    // mx-loadxml describes the file pNode's content belongs to, and that
                    // description decides where the content is written back.
                    XmlAttribute attr2 = pNode.Attributes["mx-loadxml"];
                    if (attr2 != null)
                    {
                        string[] loadarg = attr2.Value.Split(',');
                        if (loadarg.Length > 1)
                        {
                            // Mode "0" writes to m_sdn\<name>.xml under /top. Mode "10" writes to
                            // m_sdn\Def\<ang>\<name>.xml under loadarg[3], or under /top when that
                            // part is absent, with ang converted from the template. Any other mode
                            // writes nothing.
                            if (loadarg[0] == "0") // dt*/Name.xml,top
                            {
                                string fpath = m_sdn + "\\" + loadarg[1] + ".xml";
                                if (IsUnderBase(fpath) && File.Exists(fpath))
                                {
                                    XmlDocument d = new XmlDocument();
                                    d.Load(fpath);

                                    XmlNode pSNode = d.SelectSingleNode("/top");
                                    // The target node's whole content is replaced by pNode's inner
                                    // XML and the file is saved in place; a file that is missing
                                    // or outside m_sdn is never created.
                                    pSNode.InnerXml = pNode.InnerXml;

                                    d.Save(fpath);

                                    if (savearg.Length > 1)
                                    {
                                        XmlNode pDNode = pNode.OwnerDocument.SelectSingleNode(savearg[1]);
                                        if (pDNode != null)
                                        {
                                            // The node is set to "0" only after d.Save, so it
                                            // changes only when a file was written.
                                            pDNode.InnerText = "0";
                                        }
                                    }
                                }
                            }
                            else if (loadarg[0] == "10") // coll/Name.xml,top,ang,path
                            {
                                string path = "/top";
                                if (loadarg.Length > 3)
                                {
                                    path = loadarg[3];
                                }

                                string ang = ConvertData(loadarg[2], pNode, null);
                                string fpath = m_sdn + "\\Def\\" + ang + "\\" + loadarg[1] + ".xml";
                                if (IsUnderBase(fpath) && File.Exists(fpath))
                                {
                                    XmlDocument d = new XmlDocument();
                                    d.Load(fpath);

                                    XmlNode pSNode = d.SelectSingleNode(path);
                                    pSNode.InnerXml = pNode.InnerXml;

                                    d.Save(fpath);

                                    if (savearg.Length > 1)
                                    {
                                        XmlNode pDNode = pNode.OwnerDocument.SelectSingleNode(savearg[1]);
                                        if (pDNode != null)
                                        {
                                            pDNode.InnerText = "0";
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        //--------------------------------------------
        //  keys
        //--------------------------------------------
        public string[] GetKeyDatas(string idx, string key, string dat)
        {
            // For each comma-separated index and each slash-separated part of key, the keys object
            // is asked for entries matching dat, with the fixed arguments 0 and 2000. Each
            // returned code is turned into its display form by GuiConvertKeyData and added to ht.
            string[] pret = null;
            string[] aidx = idx.Split(',');
            HTable ht = new HTable();

            for (int i = 0; i < aidx.Length; i++)
            {
                RtObject o = m_xserver.GetMyObject(aidx[i], "keys");
                String[] akey = key.Split('/');

                for (int kk = 0; kk < akey.Length; kk++)
                {
                    string[][] pkeys = o.GetKeyDatas(aidx[i], "keys", akey[kk], dat, 0, 2000);
                    if (pkeys != null)
                    {
                        for (int j = 0; j < pkeys.Length; j++)
                        {
                            // decode :Code -> DispKey : key group
                            string key2 = StringUtil.GuiConvertKeyData(null, akey[kk], pkeys[j][0]);
                            ht.HTableAdd(key2, null);
                        }
                    }
                }
            }

            // The result is rebuilt from ht.hsidx in that list's order; it is never null, and with
            // no matches it is an empty array.
            pret = new string[ht.hsidx.Count];
            for (int i = 0; i < ht.hsidx.Count; i++)
            {
                HTable.HTableDat hd = (HTable.HTableDat)ht.hsidx[i];
                pret[i] = hd.key;
            }

            return pret;
        }

        public void GetCodeKeyData(XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null)
            {
                // arr holds the trigger parameter, then templates for the index list, key path and
                // search data, and optionally a session key. The resulting Data elements replace
                // pNode's children, and when the session key is given the same XML string is
                // stored under it.
                string[] arr = attr.Value.Split(',');

                if (Request.Params[arr[0]] != null)
                {
                    string idx = ConvertData(arr[1], pNode, null);
                    string key = ConvertData(arr[2], pNode, null);
                    string dat = ConvertData(arr[3], pNode, null);

                    string[] datas = GetKeyDatas(idx, key, dat);

                    if (datas != null)
                    {
                        WsString w = new WsString();
                        for (int i = 0; i < datas.Length; i++)
                        {
                            w.Write("<Data>" + datas[i] + "</Data>");
                        }

                        pNode.InnerXml = w.GetString();
                        if (arr.Length > 4)
                        {
                            SetSessionValue(arr[4], pNode.InnerXml);
                        }
                    }
                }
            }
        }

        //--------------------------------------------
        //  get files
        //--------------------------------------------
        private bool IsUnderBase(string path)
        {
            try
            {
                // The base gets a trailing backslash before comparison, so a sibling folder whose
                // name only starts with the base name does not match: with base C:\data,
                // C:\data\Def\x passes but C:\data2\x does not. The comparison ignores case, and
                // any exception while resolving either path gives false.
                string basePath = Path.GetFullPath(m_sdn + "\\");
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public string GetFileTitle(string file, int exlen)
        {
            string title = "";

            FileInfo fi = new FileInfo(file);
            // Strips exlen characters from the end of the file name; for example, "Plan.xml" with
            // exlen 4 gives "Plan".
            title = fi.Name.Substring(0, fi.Name.Length - exlen);

            return title;
        }

        public void LoadFiles(XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null)
            {
                // arr holds a folder below m_sdn, a '|'-separated list of subfolders, and the
                // extension used both as the search filter and as the suffix removed from titles;
                // only the first two parts pass through ConvertData.
                string[] arr = attr.Value.Split(',');

                if (arr.Length > 1)
                {
                    arr[0] = ConvertData(arr[0], pNode, null);
                    arr[1] = ConvertData(arr[1], pNode, null);

                    string[] paths = arr[1].Split('|');

                    for (int i = 0; i < paths.Length; i++)
                    {
                        string path = m_sdn + "\\" + arr[0] + "\\" + paths[i];

                        // A Path element with its Title is appended for every listed subfolder,
                        // even when the folder is missing or outside m_sdn; in that case its Files
                        // element stays empty.
                        XmlNode pPNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Path", "");
                        XmlUtil.SetInnerText(pPNode, "Title", paths[i]);
                        XmlNode pFsNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Files", "");
                        pPNode.AppendChild(pFsNode);

                        if (IsUnderBase(path) && Directory.Exists(path))
                        {
                            string[] files = Directory.GetFiles(path, "*" + arr[2]);
                            for (int j = 0; j < files.Length; j++)
                            {
                                XmlNode pANode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "File", "");

                                XmlDocument d = new XmlDocument();
                                d.Load(files[j]);

                                string title = GetFileTitle(files[j], arr[2].Length);
                                XmlUtil.SetInnerText(pANode, "Title", title);

                                // Each file's /top content is copied under a Nai element, so the
                                // page receives whole file contents grouped by folder.
                                XmlNode pCNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Nai", "");
                                XmlNode pDocNode = d.SelectSingleNode("/top");
                                pCNode.InnerXml = pDocNode.InnerXml;
                                pANode.AppendChild(pCNode);

                                pFsNode.AppendChild(pANode);
                            }
                        }

                        pNode.AppendChild(pPNode);
                    }
                }
            }
        }

        //--------------------------------------------
        //  save siki
        //--------------------------------------------
        public void UpdSiki(XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null)
            {
                string[] savearg = attr.Value.Split(',');

                // savearg holds the trigger parameter and a template for the number passed to
                // GetWriteFilename.
                if (savearg.Length > 1 && Request.Params[savearg[0]] != null)
                {
                    string num = ConvertData(savearg[1], pNode, null);

                    string[] sikiname = null;
                    XmlAttribute attr2 = pNode.Attributes["mx-sikiname"];
                    if (attr2 != null)
                    {
                        // Only a three-part mx-sikiname has its first two parts converted; a list
                        // of any other length is used as it stands, and a missing attribute skips
                        // the save.
                        sikiname = attr2.Value.Split(',');
                        if (sikiname.Length == 3)
                        {
                            sikiname[0] = ConvertData(sikiname[0], pNode, null);
                            sikiname[1] = ConvertData(sikiname[1], pNode, null);
                        }
                    }

                    if (sikiname != null)
                    {
                        string fpath = GetWriteFilename(sikiname[0], sikiname[1], num, sikiname[2]);

                        XmlDocument d = new XmlDocument();
                        // Every save starts from a fresh skeleton with a Shift_JIS declaration
                        // that WriteSikiFunc fills from pNode, so the target file is overwritten,
                        // not merged.
                        d.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?>"
                            + "<top><SikiInfo><Name/><Creator/><EditDate/><Comment1/><Comment2/><Ronri/>"
                            + "</SikiInfo><Sikis/></top>");

                        XmlNode pSNode = d.SelectSingleNode("/top");
                        WriteSikiFunc(pSNode, pNode);

                        d.Save(fpath);
                    }
                }
            }
        }
    }
}
