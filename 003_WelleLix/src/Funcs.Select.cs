/*
 * Fills and updates nodes of an XML page from mx-* attributes, using request parameters, RtObject
 * tables, session data and XML files on disk. Most public methods take a node and an attribute
 * name, do nothing when that attribute is missing, and write their result into the node's
 * InnerXml, InnerText or attributes. Searches split a select string into terms and map each term
 * to a key with GetKeyByData. They fetch one byte map per key and merge the maps with ByteFunc
 * and/or; GetAutoKensaku turns the merged map into records and GetAutoCount into a count.
 * MenteData picks insert, update or delete by which request parameter was posted. Local session
 * maps are files named from m_tempdn and the session id, written by SaveLocalSession and read by
 * GetLSessionData.
 */
using System;
using System.Web;
using System.IO;
using System.Text;
using System.Web.Security;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using xdbrtlib;
using EvsaVik;

namespace WelleLix
{
    public partial class Funcs
    {
        /// <summary>
        /// The attribute is a comma list: a tag first, then request parameter names. The tag is
        /// applied only when none of those parameters is in the request. Example:
        /// "#attr_x,btn1,btn2" with neither btn1 nor btn2 posted sets attribute x to ConvertData of
        /// the whole tag "#attr_x". ok becomes 1 only in the SetNodeText branch when that call
        /// returns non-null; otherwise ok keeps its value.
        /// </summary>
        public void SetSet(XmlNode pNode,string xadat,ref int ok)
        {
            XmlAttribute xa = pNode.Attributes[xadat];
            if(xa != null)
            {
                string s = xa.Value;
                string[] dat = s.Split(',');
                int flg = 1;
                int i;
                // The loop starts at 1 because dat[0] is the tag, not a parameter name.
                for(i = 1;i < dat.Length;i++)
                {
                    if(Request.Params[dat[i]] != null)
                    {
                        flg = 0;
                    }
                }
                if(flg == 1)
                {
                    string tag = dat[0];
                    string[] stag = tag.Split('_');
                    // A tag of the form "#attr_name" targets an existing attribute of pNode; if
                    // that attribute is absent nothing is written.
                    if(stag[0] == "#attr")
                    {
                        xa = pNode.Attributes[stag[1]];
                        if(xa != null)
                        {
                            // The full tag, not just the attribute name after '_', is passed to
                            // ConvertData.
                            xa.Value = ConvertData(tag,null,null);
                        }
                    }
                    else
                    {
                        if (SetNodeText(pNode, tag) != null) ok = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one &lt;key&gt; element from the first five entries of a path-info row, so path
        /// must have at least five elements. The values are inserted as they stand, so any markup
        /// characters in them become part of the XML.
        /// </summary>
        public string MakePathNode(string[] path)
        {
            string mstr = "";
            mstr += 
                "<key>"+
                "<tag>" + path[0] + "</tag>" +
                "<stag>" + path[1] + "</stag>" +
                "<type>" + path[2] + "</type>" +
                "<title>" + path[3] + "</title>" +
                "<ms>" + path[4] + "</ms>" + 
                "</key>";
                ;

            return mstr;
        }

        /// <summary>
        /// Resolves the '^'-separated table name in the attribute with ConvertDataDiv against
        /// pNode. It then replaces pNode's children with one &lt;key&gt; element per row of that
        /// table's path info. If the attribute, the RtObject or the path info is missing, the node
        /// is left unchanged.
        /// </summary>
        public void SetKeyInfo(XdbFile xfile, XmlNode pNode,string xadat)
        {
            XmlAttribute xa = pNode.Attributes[xadat];
            if(xa != null)
            {
                string tag = xa.Value;
                tag = ConvertDataDiv(tag,'^', pNode);

                RtObject mrt = xfile.GetMyRtObject(tag);
                if(mrt != null)
                {
                    string[][] pathinfo = mrt.GetPathInfo(tag, null, 0);
                    if(pathinfo != null)
                    {
                        string mstr = "";
                        // Rows are emitted in the order GetPathInfo returns them.
                        for (int i = 0; i < pathinfo.Length; i++)
                        {
                            mstr += MakePathNode(pathinfo[i]);
                        }
                        pNode.InnerXml = mstr;
                    }
                }
            }
        }

        /// <summary>
        /// dat is a '|' list of entries, each a comma list of at least four fields: [0] a name
        /// stored in cpaths, [1] a path looked up in paths to find source column tno, [2] a table
        /// name resolved by ConvertDataDiv, [3] a key path in that child table. The result has one
        /// row per ddat row. Column 0 holds ddat's value at tno, and column i+1 holds the value
        /// looked up for entry i.
        /// </summary>
        public string[][] GetAddChilds(XdbFile xfile, XmlNode pNode,
            string dat,RtObject remote,string[][] paths,ref int tno,
            string[][] ddat,ref string[] cpaths)
        {
            string[][] ndat = new string[ddat.Length][];
            string[][] ldat = new string[ddat.Length][];

            string[] dats = dat.Split('|');

            // cpaths is replaced by a new array one longer than the number of entries; slot 0 gets
            // field 3 of the first entry.
            cpaths = new string[1 + dats.Length];

            int i;
            for(i = 0;i < ddat.Length;i++)
            {
                ndat[i] = new string[dats.Length+1];
            }

            for(i = 0;i < dats.Length;i++)
            {
                string[] tdat = dats[i].Split(',');
                tdat[2] = ConvertDataDiv(tdat[2], '^', pNode);
                cpaths[i + 1] = tdat[0];
                // mrt is used without a null check below, so field 2 of every entry must resolve
                // to an RtObject.
                RtObject mrt = xfile.GetMyRtObject(tdat[2]);
                string[][] cpath =mrt.GetPathInfo(tdat[2],null,0);
                // tno is computed from the first entry only and then reused for every later entry.
                if(i == 0)
                {
                    cpaths[0] = tdat[3];
                    tno = GetPathsNo(paths, tdat[1], 0);
                    int j;
                    for(j = 0;j < ddat.Length;j++)
                    {
                        ndat[j][0] = ddat[j][tno];
                    }
                }
                if(tno > -1)
                {
                    // cno is the position of the entry's key path within the child table's own
                    // path info.
                    int cno = GetPathsNo(cpath, tdat[3], 0);
                    int j;
                    for(j = 0;j < ddat.Length;j++)
                    {
                        // ldat is rebuilt for each entry as pairs [key, empty], with the key taken
                        // from ddat column tno. The second column of what GetTreeDatasByDatas
                        // returns is then copied into ndat.
                        ldat[j] = new string[2];
                        ldat[j][0] = ddat[j][tno];
                    }
                    ldat = mrt.GetTreeDatasByDatas(tdat[2], cpath, ldat, cno, 1);
                    for(j = 0;j < ldat.Length;j++)
                    {
                        ndat[j][i + 1] = ldat[j][1];
                        ldat[j][1] = "";
                    }
                }
            }
            return ndat;
        }

        public void SetChildNodeAttr(XmlNode pNode,string xadat,int xm)
        {
        }

        /// <summary>
        /// Returns the index of the first comma-separated name present in Request.Params, or -1
        /// when none is. Example: "add,upd,del" with only "upd" posted returns 1. When several are
        /// posted, the earliest in the list wins.
        /// </summary>
        public int GetSubmit(string dat)
        {
            string[] dats = dat.Split(',');
            int i;
            for(i = 0;i < dats.Length;i++)
            {
                if(Request.Params[dats[i]] != null)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The mx-menteid attribute names a request parameter whose value is returned. The result
        /// is an empty string when either the attribute or the parameter is missing.
        /// </summary>
        public string GetUpdId(XmlNode pNode)
        {
            string id = "";
            XmlAttribute xa = pNode.Attributes["mx-menteid"];
            if(xa != null)
            {
                if(Request.Params[xa.Value] != null)
                {
                    id = Request.Params[xa.Value];
                }
            }
            return id;
        }

        /// <summary>
        /// Resolves mx-xmls with ConvertDataDiv and returns the RtObject for that name. The
        /// resolved name is written into table even when no object is found. Returns null when the
        /// attribute is absent or no object exists.
        /// </summary>
        public RtObject GetXRemote(XdbFile xfile,XmlNode pNode,ref string table)
        {
            XmlAttribute xa = pNode.Attributes["mx-xmls"];
            if(xa != null)
            {
                table = ConvertDataDiv(xa.Value, '^', pNode);
                RtObject miRemote = xfile.GetMyRtObject(table);
                if(miRemote != null)
                {
                    return miRemote;
                }
            }
            return null;
        }

        public string[] GetMenteData(string[][] paths,XmlNode pNode,string id)
        {
            string[] del = null;
            if(paths != null)
            {
                del = new string[paths.Length];
                int i;
                for(i = 0;i < del.Length;i++)
                {
                    del[i] = "";
                    // Each path name must be non-empty, because Substring(0,1) is taken.
                    if(paths[i][0].Substring(0,1) == "@")
                    {
                        if(paths[i][0] == "@id")
                        {
                            del[i] = id;
                        }
                    }
                    else
                    {
                        string tag = "node_" + paths[i][0];
                        if (Request.Params[tag] != null)
                        {
                            del[i] = Request.Params[tag];
                        }
                    }
                }
            }
            return del;
        }

        /// <summary>
        /// The attribute lists request parameter names, and the index of the first one posted
        /// chooses the action on the mx-xmls table. 0 saves a record with an empty id, 1 saves with
        /// the id from mx-menteid, 2 deletes the record numbered by that id. Every action ends with
        /// Commit on the same table. Nothing happens if no listed parameter is posted or the table
        /// cannot be resolved.
        /// </summary>
        public void MenteData(XdbFile xfile,XmlNode pNode,string xadat)
        {
            XmlAttribute xa = pNode.Attributes[xadat];
            if(xa != null)
            {
                string dat = xa.Value;
                int sub = GetSubmit(dat);
                if(sub > -1)
                {
                    string id = "";
                    string table = "";
                    RtObject miRemote = GetXRemote(xfile, pNode, ref table);
                    if (miRemote != null)
                    {
                        if (sub == 0)
                        {
                            string[][] paths = miRemote.GetPathInfo(table, null, 0);
                            if(paths != null)
                            {
                                string[] del = GetMenteData(paths, pNode, "");
                                miRemote.SaveData(table, paths, del, null);
                                miRemote.Commit(table);
                            }
                        }
                        else if(sub == 1)
                        {
                            id = GetUpdId(pNode);
                            // The update branch is skipped when no id was posted.
                            if (id != "")
                            {
                                string[][] paths = miRemote.GetPathInfo(table,null,0);
                                if(paths != null)
                                {
                                    string[] del = GetMenteData(paths, pNode,id);
                                    miRemote.SaveData(table, paths, del, null);
                                    miRemote.Commit(table);
                                }
                            }
                        }
                        else if(sub == 2)
                        {
                            id = GetUpdId(pNode);
                            // DeleteByNos takes a jagged array; here it holds a single row with a
                            // single number.
                            int[][] dsno = new int[1][];
                            dsno[0] = new int[1];
                            // The id is converted with Convert.ToInt32, so it must be an integer
                            // string.
                            dsno[0][0] = Convert.ToInt32(id);
                            miRemote.DeleteByNos(table,dsno);
                            miRemote.Commit(table);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The attribute is a comma list of at least three items: [0] an expression for the current
        /// value, [1] one for the new value, [2] an XPath from pNode to the stored value node, and
        /// optionally [3] a document XPath to a status node. On a match the stored text becomes
        /// [1], the table named by mx-xml is updated and committed, and status becomes "0". On a
        /// mismatch status becomes "-1". If the node at [2] is missing, nothing changes.
        /// </summary>
        public void CheckPasswd(XdbFile xfile,XmlNode pNode,string xadat)
        {
            XmlAttribute xa = pNode.Attributes[xadat];
            if(xa != null)
            {
                String[] dat = xa.Value.Split(',');
                dat[0] = ConvertData(dat[0], pNode, pNode);
                dat[1] = ConvertData(dat[1], pNode, pNode);
                XmlNode tn = pNode.SelectSingleNode(dat[2]);
                if(tn != null)
                {
                    XmlNode idat = null;
                    if(dat.Length > 3)
                    {
                        idat = pNode.OwnerDocument.SelectSingleNode(dat[3]);
                    }
                    if(dat[0] == tn.InnerText)
                    {
                        tn.InnerText = dat[1];
                        xa = pNode.Attributes["mx-xml"];
                        if(xa != null)
                        {
                            string tag = ConvertDataDiv(xa.Value,'^', null);
                            RtObject mrt = xfile.GetMyRtObject(tag);
                            if(mrt != null)
                            {
                                // pNode is cloned so that DeleteReadAttr only changes the copy
                                // sent to UpdNode; pNode itself keeps its attributes.
                                XmlNode n = pNode.Clone();
                                DeleteReadAttr(n);
                                mrt.UpdNode(tag, n.OuterXml);
                                mrt.Commit(tag);
                            }
                        }
                        if (idat != null) idat.InnerText = "0";
                    }
                    else
                    {
                        if (idat != null) idat.InnerText = "-1";
                    }
                }
            }
        }

        /// <summary>
        /// select and seltype stay unchanged unless mx-select exists. seltype changes only when
        /// mx-selecttype also exists, and Convert.ToInt32 throws if that value is not an integer.
        /// </summary>
        public void SetMxSelect(XmlNode pNode,ref string select,ref int seltype)
        {
            XmlAttribute xa = pNode.Attributes["mx-select"];
            if(xa != null)
            {
                select = xa.Value;
                xa = pNode.Attributes["mx-selecttype"];
                if(xa != null)
                {
                    seltype = Convert.ToInt32(xa.Value);
                }
            }
        }

        /// <summary>
        /// mx-count applies only when the node also has mx-xml, and then sets seltype to 10. All
        /// three SetMx* methods write the same ref pair, so when they run in sequence the last one
        /// whose attribute is present wins.
        /// </summary>
        public void SetMxCount(XmlNode pNode,ref string select,ref int seltype)
        {
            XmlAttribute xa = pNode.Attributes["mx-count"];
            if(xa != null)
            {
                if(pNode.Attributes["mx-xml"] != null)
                {
                    select = xa.Value;
                    seltype = 10;
                }
            }
        }

        /// <summary>
        /// mx-selects always sets seltype 2 alongside its select string.
        /// </summary>
        public void SetMxSelects(XmlNode pNode, ref string select, ref int seltype)
        {
            XmlAttribute xa = pNode.Attributes["mx-selects"];
            if (xa != null)
            {
                select = xa.Value;
                seltype = 2;
            }
        }

        /// <summary>
        /// value is left unchanged when the attribute is missing.
        /// </summary>
        public void SetMxValue(XmlNode pNode,string xtag,ref string value)
        {
            XmlAttribute xa = pNode.Attributes[xtag];
            if(xa != null)
            {
                value = xa.Value;
            }
        }

        /// <summary>
        /// Returns true when Convert.ToInt32 accepts the string and false on any exception.
        /// Example: "123" and "-5" give true; "12a" and "99999999999" (overflow) give false. A null
        /// string converts to 0 and so gives true.
        /// </summary>
        public bool IsNumber(string dat)
        {
            try 
            {
                int i;
                i= Convert.ToInt32(dat);
                return true;
            } 
            catch 
            {
            }
            return false;
        }

        /// <summary>
        /// True when the string has at least three characters, its first character lowercased is
        /// 'a' through 'h', and characters 1-2 parse as an int. Example: "A01B" gives true, "i01"
        /// and "ab" give false, and "G-1" gives true because "-1" parses.
        /// </summary>
        public bool IsIPC(string dat)
        {
            if(dat.Length > 2)
            {
                string s = dat.Substring(0,1).ToLower();
                char[] ss = s.ToCharArray();
                if ('a'<=ss[0] && ss[0] <= 'h')
                {
                    string s1 = dat.Substring(1,2);
                    if(IsNumber(s1))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Maps one search term to [table, key name, store, value]. Index 2, "main" or "keys",
        /// tells callers which RtObject to query. Checks run in order: "name=value", then integer,
        /// then IsIPC, else a default. Example: "x=y" gives keys/x/y, "zindex=y" gives
        /// main/zindex/y, "123" gives keys/AN/123, "b12x" gives keys/IC/b12x, and "foo" gives
        /// main/zindex/foo.
        /// </summary>
        public string[] GetKeyByData(string dat)
        {
            string[] mret = new string[4];

            if(dat.IndexOf('=') > -1)
            {
                // The split is on every '=' but only chk[0] and chk[1] are used, so "a=b=c" yields
                // value "b".
                string[] chk = dat.Split('=');
                if (chk[0] == "zindex")
                {
                    mret[0] = "PatDB^main";
                    mret[1] = "zindex";
                    mret[2] = "main";
                }
                else
                {
                    mret[0] = "PatDB^keys";
                    mret[1] = chk[0];
                    mret[2] = "keys";
                }
                mret[3] = chk[1];
                return mret;
            }
            if(IsNumber(dat))
            {
                mret[0] = "PatDB^keys";
                mret[1] = "AN";
                mret[2] = "keys";
                mret[3] = dat;

                return mret;
            }
            if(IsIPC(dat))
            {
                mret[0] = "PatDB^keys";
                mret[1] = "IC";
                mret[2] = "keys";
                mret[3] = dat;

                return mret;
            }
            mret[0] = "PatDB^main";
            mret[1] = "zindex";
            mret[2] = "main";
            mret[3] = dat;
            return mret;
        }

        /// <summary>
        /// Reads an integer from the attribute, falling back to def. A value starting with "~" is
        /// an XPath in the owner document; that node's text is parsed and decremented by one, so
        /// "3" gives 2. Any other value is parsed directly. A missing node or a parse failure
        /// leaves def.
        /// </summary>
        public int GetAutoKensakuValue(XmlNode pNode,string tag,int def)
        {
            int ret = def;
            XmlAttribute xa = pNode.Attributes[tag];
            if(xa != null)
            {
                if(xa.Value.Substring(0,1) == "~")
                {
                    XmlNode n = pNode.OwnerDocument.SelectSingleNode(xa.Value.Substring(1));
                    if(n != null)
                    {
                        try
                        {
                            ret = Convert.ToInt32(n.InnerText) -1 ;
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    try
                    {
                        ret = Convert.ToInt32(xa.Value);
                    }
                    catch
                    {
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the whole file m_tempdn\&lt;session id&gt;-&lt;line&gt;.dat into a byte array.
        /// Returns null when the file does not exist.
        /// </summary>
        public Object GetLSessionData(string line)
        {
            Byte[] bmap = null;
            string dn1 = m_tempdn + "\\" + m_usInfo.m_sessionid + "-" + line + ".dat";
            if(File.Exists(dn1))
            {
                FileStream fs1 = new FileStream(dn1, FileMode.Open);
                bmap = new Byte[fs1.Length];
                fs1.Read(bmap, 0, bmap.Length);
                fs1.Close();
            }
            return bmap;
        }

        /// <summary>
        /// The first character picks the source. "%" reads the session value named by the rest and
        /// casts it to a byte array. Any other first character is dropped and the rest names a
        /// local session file. Example: "%m1" calls GetSessionValue("m1"); "$m1" reads the file
        /// ending "-m1.dat".
        /// </summary>
        public byte[] GetSessionData(string line)
        {
            Byte[] bmap = null;
            if(line.Substring(0,1) == "%")
            {
                bmap = (Byte[])GetSessionValue(line.Substring(1));
            }
            else
            {
                bmap = (Byte[])GetLSessionData(line.Substring(1));
            }
            return bmap;
        }
        /// <summary>
        /// select is a '|' list of alternatives tried in order; the first one that yields a map is
        /// turned into records and returned, otherwise "" is returned. An alternative is either
        /// "getmap.&lt;name&gt;", which loads a stored map, or "expr,op". expr converts to
        /// space-separated terms, and op converts to "and" or else means or. The first term's map
        /// becomes bmap, and later maps are merged into it in place by bf.
        /// </summary>
        public string GetAutoKensaku(XdbFile xfile,RtObject mremote,
            ByteFunc bf,string select,XmlNode pNode)
        {
            string[] sels = select.Split('|');
            int i;
            Byte[] bmap;
            for(i = 0;i < sels.Length;i++)
            {
                bmap = null;
                if (sels[i].StartsWith("getmap."))
                {
                    bmap = GetSessionData(sels[i].Substring(7));
                }
                else
                {
                    string[] pt = sels[i].Split(',');
                    string val = ConvertData(pt[0],pNode,pNode);
                    if (val != null && val != "")
                    {
                        string mlor = ConvertData(pt[1], pNode, pNode);

                        // The keys store is fetched once per alternative and used for every term
                        // that GetKeyByData maps to "keys".
                        RtObject mkeys = xfile.GetMyRtObject("PatDB", "keys");
                        string[] vals = val.Split(' ');
                        int j;
                        for (j = 0; j < vals.Length; j++)
                        {
                            string[] mkey = GetKeyByData(vals[j]);

                            // While bmap is still null, the next term's map becomes the base. A
                            // term with no map at the start is therefore skipped rather than
                            // emptying an "and" result.
                            if(bmap == null)
                            {
                                if(mkey[2] == "main")
                                {
                                    bmap = mremote.GetMap(mkey[0], mkey[1], mkey[3]);
                                }
                                else
                                {
                                    bmap = mkeys.GetMap(mkey[0], mkey[1], mkey[3]);
                                }
                            }
                            else
                            {
                                Byte[] bmap1 = null;
                                if(mkey[2] == "main")
                                {
                                    bmap1 = mremote.GetMap(mkey[0], mkey[1], mkey[3]);
                                }
                                else
                                {
                                    bmap1 = mkeys.GetMap(mkey[0], mkey[1], mkey[3]); 
                                }
                                // A null map for a later term is ignored, so under "and" that term
                                // does not narrow the result.
                                if(bmap1 != null)
                                {
                                    if (mlor == "and")
                                    {
                                        bf.bm_and(bmap, bmap1, 0);
                                    }
                                    else
                                    {
                                        bf.bm_or(bmap, bmap1, 0);
                                    }
                                }
                            }
                        }
                    }
                }
                if(bmap != null)
                {
                    WsString mret = new WsString();
                    mret.Write("<mains>");
                    int mcount = (int)mremote.GetCount("PatDB^main");
                    // Paging: autosp is the page number (default 0) and autocnt the page size
                    // (default 10000), so rows start at autosp*autocnt. Example: mx-autosp="~/p"
                    // where /p holds "3" gives autosp 2 and a start of 20000 with the default
                    // size.
                    int autosp = GetAutoKensakuValue(pNode,"mx-autosp" ,0);
                    int autocnt = GetAutoKensakuValue(pNode,"mx-autocnt" ,10000);
                    if (bmap != null)
                    {
                        string[][] mpins = mremote.GetPathInfo("PatDB^main", null, 0);
                        string[][] mdat = mremote.GetDatasByMap("PatDB^main", mpins,
                            bmap, autosp * autocnt, autocnt);
                        if(mdat != null)
                        {
                            string mbase = mremote.GetBaseXml("PatDB^main");
                            // The selected rows are turned into XML using the table's base XML and
                            // its path info.
                            string mbx = MakeNodesByDat(mbase, mpins, mdat, null, null);
                            mret.Write(mbx);
                        }
                    }
                    mret.Write("</mains>");
                    string sret = mret.GetString();
                    return sret;
                }

            }
            return "";
        }

        /// <summary>
        /// Writes bmap to m_tempdn\&lt;session id&gt;-&lt;title&gt;.dat, deleting any old file
        /// first. GetLSessionData reads the same name scheme. Example: a map saved under title "r1"
        /// can be reloaded by an alternative "getmap.$r1", since the first character after
        /// "getmap." is dropped.
        /// </summary>
        public void SaveLocalSession(string title,Byte[] bmap)
        {
            string fn = m_tempdn + "\\" + m_usInfo.m_sessionid + "-" +
                title + ".dat";
            if(File.Exists(fn))
            {
                File.Delete(fn);
            }
            FileStream fs1 = new FileStream(fn, FileMode.Create,
                FileAccess.ReadWrite);
            fs1.Write(bmap, 0, (int)bmap.Length);
            fs1.Close();
        }

        /// <summary>
        /// Parses select the same way as GetAutoKensaku. It writes bf.bm_count of the first
        /// non-null map into the node at the mx-result XPath, or -1 when no alternative yields one.
        /// Nothing happens when mx-result or its target node is missing.
        /// </summary>
        public void GetAutoCount(XdbFile xfile,RtObject mremote,
            ByteFunc bf,string select,XmlNode pNode)
        {
            XmlAttribute xa = pNode.Attributes["mx-result"];
            if(xa != null)
            {
                XmlNode result = pNode.OwnerDocument.SelectSingleNode(xa.Value);
                if(result != null)
                {
                    string[] sels = select.Split('|');
                    int i;
                    Byte[] bmap = null;
                    for(i = 0;i < sels.Length;i++)
                    {
                        bmap = null;
                        if (sels[i].StartsWith("getmap."))
                        {
                            bmap = GetSessionData(sels[i].Substring(7));
                        }
                        else
                        {
                            string[] pt = sels[i].Split(',');
                            string val = ConvertData(pt[0],pNode,pNode);
                            if (val != "")
                            {
                                string mlor = ConvertData(pt[1], pNode, pNode);

                                RtObject mkeys = xfile.GetMyRtObject("PatDB","keys");
                                string[] vals = val.Split(' ');
                                int j;
                                for (j = 0; j < vals.Length; j++)
                                {
                                    string[] mkey = GetKeyByData(vals[j]);

                                    if(bmap == null)
                                    {
                                        if(mkey[2] == "main")
                                        {
                                            bmap = mremote.GetMap(mkey[0], mkey[1], mkey[3]);
                                        }
                                        else
                                        {
                                            bmap = mkeys.GetMap(mkey[0], mkey[1], mkey[3]);
                                        }
                                    }
                                    else
                                    {
                                        Byte[] bmap1 = null;
                                        if(mkey[2] == "main")
                                        {
                                            bmap1 = mremote.GetMap(mkey[0], mkey[1], mkey[3]);
                                        }
                                        else
                                        {
                                            bmap1 = mkeys.GetMap(mkey[0], mkey[1], mkey[3]);
                                        }
                                        if(bmap1 != null)
                                        {
                                            if (mlor == "and")
                                            {
                                                bf.bm_and(bmap, bmap1, 0);
                                            }
                                            else
                                            {
                                                bf.bm_or(bmap, bmap1, 0);
                                            }
                                        }
                                    }
                                }
                            }
                            // Each computed map is stored under the mx-lsession title right after
                            // it is built, so a later search can load it again through "getmap.".
                            xa = pNode.Attributes["mx-lsession"];
                            if (xa != null)
                            {
                                SaveLocalSession(xa.Value, bmap);
                            }
                        }
                        if (bmap != null)
                        {
                            result.InnerText = "" + bf.bm_count(bmap,0);
                            // The loop stops at the first alternative that yields a map, as
                            // GetAutoKensaku does.
                            break;
                        }
                    }
                    // After the loop, bmap is null only when no alternative produced a map,
                    // because a non-null map breaks out early.
                    if (bmap == null)
                    {
                        result.InnerText = "" + -1;
                    }
                }
            }
        }

        /// <summary>
        /// param must have exactly four comma fields: [0] a list number for m_dvdlst, [1] a key for
        /// GetMainInfo, [2] an integer; field 3 is not read. The method opens a PCdrom on the
        /// record's directory plus Dn, using PatDocReki.xml under m_sdn. It writes the main fields
        /// and then the &lt;sis&gt;, &lt;ipcs&gt; and &lt;pas&gt; lists. Returns "" when any step
        /// fails. Field values are inserted as they stand.
        /// </summary>
        public string GetDvdMainInfo(string param)
        {
            string mret = "";
            string[] parm = param.Split(',');
            if (parm.Length == 4)
            {
                int dvno = EvsaVik.StringUtil.ConvertToInt32(parm[0], -1);
                DvdListRec dvrec = m_dvdlst.GetDvdRec(dvno);
                if (dvrec != null)
                {
                    int pno = -1;
                    // A non-integer in field 2 leaves pno at -1, which skips the lookup.
                    try
                    {
                        pno = Convert.ToInt32(parm[2]);
                    }
                    catch
                    {
                    }
                    if (pno > -1)
                    {
                        PCdrom pcd = new PCdrom(m_sdn + "\\PatDocReki.xml");
                        pcd.m_extendkey = "1";
                        // Open returns 0 on success here, and Close is only called inside this
                        // branch.
                        if (pcd.Open(dvrec.Dirctory + "\\" + dvrec.Dn) == 0)
                        {
                            MainInfo mf = pcd.GetMainInfo(parm[1], pno);
                            if (mf != null)
                            {
                                WsString wstr = new WsString();
                                wstr.Write(
                                    "<bk>" + mf.bk + "</bk>" +
                                    "<pn>" + mf.pn + "</pn>" +
                                    "<wpn>" + mf.wpn + "</wpn>" +
                                    "<pd>" + mf.pd + "</pd>" +
                                    "<an>" + mf.an + "</an>" +
                                    "<ad>" + mf.ad + "</ad>" +
                                    "<title>" + mf.title + "</title>" +
                                    "<file>" + mf.file + "</file>" +
                                    "<eban>" + mf.eban + "</eban>");
                                wstr.Write("<sis>");
                                int i;
                                for (i = 0; i < mf.si.Count; i++)
                                {
                                    wstr.Write(
                                        "<si>" + (string)mf.si[i] + "</si>");
                                }
                                wstr.Write("</sis>");
                                wstr.Write("<ipcs>");
                                for (i = 0; i < mf.ipc.Count; i++)
                                {
                                    wstr.Write(
                                        "<ipc>" + (string)mf.ipc[i] + "</ipc>");
                                }
                                wstr.Write("</ipcs>");
                                wstr.Write("<pas>");
                                for (i = 0; i < mf.pa.Count; i++)
                                {
                                    CdPaInfo pa = (CdPaInfo)mf.pa[i];
                                    wstr.Write("<pa>" +
                                        "<co>" + pa.co + "</co>" +
                                        "<num>" + pa.num + "</num>" +
                                        "<name>" + pa.name + "</name>" +
                                        "</pa>");
                                }
                                wstr.Write("</pas>");
                                mret = wstr.GetString();
                            }
                            pcd.Close();
                        }
                    }
                }
            }
            return mret;
        }

        /// <summary>
        /// The node's children are replaced only when GetDvdMainInfo returned text, so a failed
        /// lookup keeps the existing content.
        /// </summary>
        public void GetDocumentInfo(XdbFile xfile,XmlNode pNode,string tag)
        {
            XmlAttribute xa = pNode.Attributes[tag];
            if(xa != null)
            {
                string param = ConvertDataDiv(xa.Value, ',', null);
                string minfo = GetDvdMainInfo(param);
                if (minfo != "")
                {
                    pNode.InnerXml = minfo;
                }
            }
        }

        /// <summary>
        /// param needs at least six fields; field 4 is not read. With an empty field 0, field 2
        /// picks a list record, fields 3 and 5 fill a MainInfo, and GetPatPath builds the document
        /// path. The text then comes from a myuPatDoc opened with pr. With a non-empty field 0,
        /// that name's "cdinfo" object supplies the text using fields 1, 3 and 5. Returns "" when
        /// any step fails.
        /// </summary>
        public string GetPatDocument(PatReki pr,string param,string[] sdo)
        {
            string sret = "";
            string[] parm = param.Split(',');
            if(parm.Length >= 6)
            {
                if(parm[0] == "")
                {
                    int dvno = EvsaVik.StringUtil.ConvertToInt32(parm[2], -1);
                    if (dvno > -1)
                    {
                        DvdListRec dvrec = m_dvdlst.GetDvdRec(dvno);
                        if (dvrec != null)
                        {
                            MainInfo mf = new MainInfo();
                            mf.ks  = parm[3];
                            mf.file  = parm[5];
                            string dpath = mf.GetPatPath(
                                dvrec.Dirctory + "\\" + dvrec.Dn, dvrec.Pver);
                            if(dpath != null)
                            {
                                myuPatDoc ppn = new myuPatDoc();
                                if(ppn.Open(pr, dpath))
                                {
                                    ppn.SetSgml(mf.kstype,null,null,null,null,-1);
                                    string dns = "";
                                    sret = ppn.GetSdoText(sdo, -1, -1, ref dns);
                                    ppn.Close();
                                }
                            }
                        }
                    }
                }
                else
                {
                    int paln = EvsaVik.StringUtil.ConvertToInt32(parm[1], -1);
                    if (paln > -1)
                    {
                        RtObject cdinfo = m_xserver.GetMyObject(parm[0], "cdinfo");
                        sret = cdinfo.GetSdoText(parm[0], paln,
                            parm[3], parm[5],sdo);
                    }
                }
            }
            return sret;
        }

        /// <summary>
        /// When mx-exe exists, it is converted and split on '=', and the method runs only if
        /// exactly two equal sides result. Example: "a=a" runs, while "a=b" or "a" does not.
        /// Without mx-exe it always runs. mx-sdo equal to "1" enables the mx-selsdo comma list as
        /// the selection. After the node is filled, mx-color is passed to HantenColor.
        /// </summary>
        public void GetDocumentText(PatReki pr,XdbFile xfile,XmlNode pNode,string tag)
        {
            XmlAttribute xa = pNode.Attributes[tag];
            if(xa != null)
            {
                string param = ConvertDataDiv(xa.Value,',', pNode);
                int exeflg = 1;
                xa = pNode.Attributes["mx-exe"];
                if(xa != null)
                {
                    string[] nparam;
                    exeflg = 0;
                    nparam = ConvertDataDiv(xa.Value,'=', pNode).Split('=');
                    if(nparam.Length == 2)
                    {
                        if(nparam[0] == nparam[1])
                        {
                            exeflg = 1;
                        }
                    }
                }
                if(exeflg == 1)
                {
                    string[] sdosel = null;
                    xa = pNode.Attributes["mx-sdo"];
                    if(xa != null)
                    {
                        // The converted value is written back into the attribute, so any later
                        // pass over this node sees the converted text, not the original
                        // expression.
                        xa.Value = ConvertDataSub(xa.Value,pNode, null, 0);
                        if(xa.Value == "1")
                        {
                            xa = pNode.Attributes["mx-selsdo"];
                            if(xa != null)
                            {
                                xa.Value = ConvertDataSub(xa.Value,pNode,null,0);
                                if(xa.Value != "")
                                {
                                    sdosel = xa.Value.Split(',');
                                }
                            }
                        }
                    }
                    string sdoret = GetPatDocument(pr, param, sdosel);
                    if (sdoret!="")
                    {
                        pNode.InnerXml = sdoret;
                        xa = pNode.Attributes["mx-color"];
                        if (xa != null)
                        {
                            HantenColor(pNode, xa.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same mx-exe gate as GetDocumentText, except that an empty mx-exe means nothing
        /// runs. It loads m_sdn\SDI\&lt;sdi&gt;.xml and copies the children of its /top element.
        /// </summary>
        public void LoadSdiFile(XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute xa = pNode.Attributes[tag];
            if (xa != null)
            {
                string sdi = ConvertData(xa.Value, pNode, null);
                int exeflg = 1;
                xa = pNode.Attributes["mx-exe"];
                if (xa != null)
                {
                    exeflg = 0;
                    if (xa.Value != "")
                    {
                        string[] nparam;
                        nparam = ConvertDataDiv(xa.Value, '=', pNode).Split('=');
                        if (nparam.Length == 2)
                        {
                            if (nparam[0] == nparam[1])
                            {
                                exeflg = 1;
                            }
                        }
                    }
                }
                if (exeflg == 1)
                {
                    string sdipath = m_sdn + "\\SDI\\" + sdi + ".xml";
                    // A name such as "..\\x" resolves outside the SDI folder and is not loaded.
                    if (IsInFolder(m_sdn + "\\SDI", sdipath) && File.Exists(sdipath))
                    {
                        XmlDocument sdidoc = new XmlDocument();
                        sdidoc.Load(sdipath);
                        XmlNode sdinodes = sdidoc.SelectSingleNode("/top");
                        if (sdinodes != null)
                        {
                            pNode.InnerXml = sdinodes.InnerXml;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads PatDBLst.xml from sdn. For each child of /top/DBs it reads Name, looks up that
        /// name's "main" object and writes its count into Cnt, then returns the inner XML of DBs.
        /// The counts change only the loaded copy, not the file. Returns "" when the file is
        /// missing.
        /// </summary>
        public string GetDbListXml(XdbFile xfile, string sdn, string user)
        {
            string mret = "";
            string fn = sdn + "\\PatDBLst.xml";
            if(File.Exists(fn))
            {
                XmlDocument dnl = new XmlDocument();
                dnl.Load(fn);
                XmlNode dndat = dnl.SelectSingleNode("/top/DBs");
                int i;
                for(i= 0;i < dndat.ChildNodes.Count;i++)
                {
                    string dnam = EvsaVik.XmlUtil.GetInnerText(dndat.ChildNodes[i], "Name", "");
                    RtObject cpr = m_xserver.GetMyObject(dnam,"main");
                    if (cpr != null)
                    {
                        EvsaVik.XmlUtil.SetInnerInt(dndat.ChildNodes[i], "Cnt", 
                            cpr.GetCount(dnam, "main"));
                    }
                }
                mret = dndat.InnerXml;
            }
            return mret;
        }

        /// <summary>
        /// mx-session names a session value that is cast to XmlNode. When that value exists, its
        /// children replace pNode's and true is returned, so LoadXmlFile skips the disk.
        /// </summary>
        public bool IsLoadSession(XmlNode pNode)
        {
            XmlAttribute xa = pNode.Attributes["mx-session"];
            if(xa != null)
            {
                XmlNode n = (XmlNode)GetSessionValue(xa.Value);
                if(n != null)
                {
                    pNode.InnerXml = n.InnerXml;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// xval is a comma list whose first field is a mode; fewer than two fields does nothing.
        /// Mode "0" copies /top's children from m_sdn\&lt;f1&gt;.xml. Mode "1" reads the same file
        /// and concatenates every node matching the XPath in field 2; the node is unchanged when
        /// nothing matches. Mode "10" reads m_sdn\Def\&lt;converted f2&gt;\&lt;f1&gt;.xml and
        /// copies the children of the node at field 3, or /top when field 3 is absent.
        /// </summary>
        public void LoadXmlFileFunc(XmlNode pNode,string xval)
        {
            var xvl = xval.Split(',');
            if(xvl.Length > 1)
            {
                if(xvl[0] == "0")
                {
                    string fn = m_sdn + "\\" + xvl[1] + ".xml";
                    if (File.Exists(fn))
                    {
                        XmlDocument xl = new XmlDocument();
                        xl.Load(fn);
                        XmlNode xn = xl.SelectSingleNode("/top");
                        pNode.InnerXml = xn.InnerXml;
                    }
                }
                else if (xvl[0] == "1")
                {
                    string fn = m_sdn + "\\" + xvl[1] + ".xml";
                    if (File.Exists(fn))
                    {
                        XmlDocument xl = new XmlDocument();
                        xl.Load(fn);
                        XmlNodeList xn = xl.SelectNodes(xvl[2]);
                        if(xn.Count > 0)
                        {
                            EvsaVik.WsString wstr = new EvsaVik.WsString();
                            int i;
                            for(i = 0;i < xn.Count;i++)
                            {
                                wstr.Write(xn[i].OuterXml);
                            }
                            pNode.InnerXml = wstr.GetString();
                        }
                    }
                }
                else if(xvl[0] == "10")
                {
                    string pn = "/top";
                    if(xvl.Length > 3)
                    {
                        pn = xvl[3];
                    }
                    // Only the folder part goes through ConvertData, and the IsInFolder check runs
                    // on the path after that conversion.
                    string dic = ConvertData(xvl[2],pNode,null);
                    string fn = m_sdn + "\\" + "Def\\" + dic + "\\" + xvl[1] + ".xml";
                    if(IsInFolder(m_sdn + "\\Def", fn) && File.Exists(fn))
                    {
                        XmlDocument xl = new XmlDocument();
                        xl.Load(fn);
                        XmlNode xn = xl.SelectSingleNode(pn);
                        pNode.InnerXml = xn.InnerXml;
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath, and exactly one separator is appended to the
        /// base. Without it, "C:\\Def" would also match "C:\\Default\\x". The prefix test ignores
        /// case. Example: "C:\\s\\Def\\a\\b.xml" against "C:\\s\\Def" is true, and
        /// "C:\\s\\Def\\..\\x.xml" is false. Any exception from GetFullPath makes the result false.
        /// </summary>
        private static bool IsInFolder(string baseDir, string path)
        {
            try
            {
                string b = Path.GetFullPath(baseDir);
                b = b.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(b, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A stored session copy takes precedence; the file is loaded only when IsLoadSession finds
        /// no mx-session value.
        /// </summary>
        public void LoadXmlFile(XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute xa = pNode.Attributes[tag];
            if (xa != null)
            {
                if(IsLoadSession(pNode) == false)
                {
                    LoadXmlFileFunc(pNode,xa.Value);
                }
            }
        }

        /// <summary>
        /// When the request has the parameter named by the attribute, the node is reloaded from
        /// mx-loadxml. The mx-session value is then cleared, so a later LoadXmlFile will not
        /// restore the old stored copy.
        /// </summary>
        public void ReLoadXmlFile(XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute pna,xa = pNode.Attributes[tag];
            if (xa != null)
            {
                if(Request.Params[xa.Value] != null)
                {
                    pna = pNode.Attributes["mx-loadxml"];
                    if(pna != null)
                    {
                        LoadXmlFileFunc(pNode,pna.Value);
                        pna = pNode.Attributes["mx-session"];
                        if(pna != null)
                        {
                            SetSessionValue(pna.Value,null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The children are always replaced, so when PatDBLst.xml is missing the empty result
        /// clears the node.
        /// </summary>
        public void LoadDbList(XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute xa = pNode.Attributes[tag];
            if (xa != null)
            {
                string user = ConvertData(xa.Value,pNode,null);
                pNode.InnerXml = GetDbListXml(xfile, m_sdn, user);
            }
        }

        /// <summary>
        /// m_sdn is copied into the new SdiClass before its list is built, and the node's children
        /// are replaced with that list.
        /// </summary>
        public void LoadSdiList(XdbFile xfile, XmlNode pNode, string tag)
        {
            XmlAttribute xa = pNode.Attributes[tag];
            if (xa != null)
            {
                string user = ConvertData(xa.Value,pNode,null);
                SdiClass sdi = new SdiClass();
                sdi.m_sdn = m_sdn;

                pNode.InnerXml = sdi.GetSdiListXml(user);
            }
        }
    }
}
