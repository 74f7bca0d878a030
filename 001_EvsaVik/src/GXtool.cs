/*
 * Manages a file-based table store whose settings live in serviceenv.xml inside the directory
 * m_dn. SetTool must run first: it loads that file (or SaveDirectory.xml instead), resolves the
 * data roots m_db and m_data, and registers SubObject instances, and the other methods then read,
 * edit and save the shared m_doc/topNode. Each co has a folder under m_dn holding tables.xml,
 * which lists its tables, and a base folder with one schema XML per table, while table data lives
 * under m_db\co\table. WriteTableNode, UpdateTable, AddDbInfo and UpdateDbInfo keep a caller-owned
 * ArrayList of OpenDbInfo entries in step with tables.xml, opening a GXdb per table and rebuilding
 * its key indexes when the mkey list changes. A second group reads per-level count tables and
 * bitmap index files to choose which pcode bitmaps to preload into SubMemoryInfo entries within a
 * byte budget.
 */
namespace EvsaVik
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Xml;

    public class GXtool
    {
        /// <summary>
        /// Only GetPCodeMapByCd uses this helper, to expand compressed bitmaps.
        /// </summary>
        public ByteFunc m_bf = new ByteFunc();
        /// <summary>
        /// Holds whichever of serviceenv.xml or SaveDirectory.xml SetTool loaded last; ReLoad
        /// replaces its contents from disk, and several methods save it straight back to
        /// serviceenv.xml.
        /// </summary>
        public XmlDocument m_doc;
        /// <summary>
        /// Configuration directory that holds serviceenv.xml, the co folders, their tables.xml and
        /// the base schema files; it is set by SetTool.
        /// </summary>
        public string m_dn = "";
        /// <summary>
        /// Root for table data folders (m_db\co\table\ctrl.xml and so on), resolved by
        /// SetDbDataPath from the db element.
        /// </summary>
        public string m_db = "";
        /// <summary>
        /// Second data root, taken from the data element and passed to each GXdb as SetData slot 9.
        /// </summary>
        public string m_data = "";
        /// <summary>
        /// Root element of m_doc: "serviceenv" in normal mode, or /top/Saves when SetTool fell back
        /// to SaveDirectory.xml. It stays null until SetTool or ReLoad finds a file, and most
        /// readers below dereference it without a check.
        /// </summary>
        private XmlNode topNode;

        public GXtool()
        {
            // The document starts empty; nothing is loaded until SetTool is called.
            this.m_doc = new XmlDocument();
            this.topNode = null;
        }

        /// <summary>
        /// Returns the position strings "0", "1", … with one per child of the channels element, not
        /// the children's contents; the result is null when there is no channels element.
        /// </summary>
        public string[] GetConnectNos()
        {
            string[] strArray = null;
            XmlNode node = this.topNode.SelectSingleNode("channels");
            if (node != null)
            {
                strArray = new string[node.ChildNodes.Count];
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    strArray[i] = i.ToString();
                }
            }
            return strArray;
        }

        /// <summary>
        /// Builds one OpenDbInfo for the table element tbNode, configures and opens its GXdb, and
        /// appends it to dblst only when opening returns 0; on an invalid name or a failed open,
        /// dblst is left unchanged. The newdb, zload, zcount, newnextid and binary values come from
        /// the top of the co's tables.xml, as read in CreateCoXdb and UpdateTable.
        /// </summary>
        public void AddDbInfo(ArrayList dblst, string co, XmlNode tbNode, int newdb, int zload, int zcount, int newnextid, string myhost, int binary)
        {
            OpenDbInfo info = new OpenDbInfo();
            string tag = XmlUtil.GetInnerText(tbNode, "tag", "");
            string mem = XmlUtil.GetInnerText(tbNode, "mem", "");
            // A mem value that is absent or not a number leaves mmem at 0, because the parse error
            // is swallowed; for example "abc" and "" both give 0.
            int mmem = 0;
            try
            {
                if (mem != "")
                {
                    mmem = Convert.ToInt32(mem);
                }
            }
            catch
            {
            }
            string mkey = XmlUtil.GetInnerText(tbNode, "mkey", "");
            info.m_co = co;
            info.m_table = XmlUtil.GetInnerText(tbNode, "fname", "");
            // Unlike the other entry points, which throw via CheckName, a bad co or fname here
            // silently skips the table, so one bad entry in tables.xml does not stop the rest from
            // loading.
            if (!IsPathName(co) || !IsPathName(info.m_table))
            {
                return;
            }
            // The data folder is m_db\co\fname, the same folder that MakeZeroData creates and
            // DeleteTohData removes.
            info.m_xdb = new GXdb(this.m_db + @"\" + co + @"\" + info.m_table, newdb);
            info.m_xdb.m_zload = zload;
            info.m_xdb.m_zcount = zcount;
            info.m_xdb.m_newnextid = newnextid;
            info.m_xdb.m_myhost = myhost;
            info.m_xdb.m_binary = binary;
            // SetData takes a value plus a slot number; slots 0–4 and 6–9 are filled here with the
            // roots, mem size, key list, schema path, tag, div (default 0x7d0), space and
            // subserver name.
            info.m_xdb.SetData(this.m_db, 0);
            info.m_xdb.SetData(this.m_data, 9);
            info.m_xdb.SetData(mmem, 1);
            info.m_xdb.SetData(mkey, 2);
            // Slot 3 points at the schema written by WriteBaseXml: m_dn\co\base\fname.xml.
            info.m_xdb.SetData(this.m_dn + @"\" + co + @"\base\" + info.m_table + ".xml", 3);
            info.m_xdb.SetData(tag, 4);
            info.m_xdb.SetData(XmlUtil.GetInnerInt(tbNode, "div", 0x7d0), 6);
            info.m_xdb.SetData(XmlUtil.GetInnerInt(tbNode, "space", 0), 7);
            info.m_xdb.SetData(XmlUtil.GetInnerText(tbNode, "subserver", ""), 8);
            int n = -1;
            // When m_subserver is non-empty the table is not opened locally and n is set to 0, so
            // the entry is still added to dblst.
            if (info.m_xdb.m_subserver == "")
            {
                // The open call depends on the format value from tables.xml: 2 uses OpenCoTable, 1
                // uses Open_new, and any other value uses Open.
                if (newdb == 2)
                {
                    n = info.m_xdb.OpenCoTable(co, info.m_table);
                }
                else if (newdb == 1)
                {
                    n = info.m_xdb.Open_new(co, info.m_table);
                }
                else
                {
                    n = info.m_xdb.Open(co, info.m_table);
                }
            }
            else
            {
                n = 0;
            }
            if (n == 0)
            {
                // the table's full-text index takes RtObject's GetAddFileNo, AddFile and EndTohCd
                foreach (KeyIndex ki in info.m_xdb.m_keyindex ?? new KeyIndex[0])
                {
                    // Each non-null m_gdb replaces the one before it, so after both loops
                    // info.m_gdb holds the one from the last key document that has one, or else
                    // from the last key index, or it keeps its starting value if none do.
                    info.m_gdb = ki.m_gdb ?? info.m_gdb;
                }
                foreach (KeyDoc kd in info.m_xdb.m_keydoc ?? new KeyDoc[0])
                {
                    info.m_gdb = kd.m_gdb ?? info.m_gdb;
                }
                dblst.Add(info);
            }
        }

        /// <summary>
        /// Only refreshes the key list (slot 2) of a table already in dblst; a table that is not
        /// open is ignored, and the other parameters are not used.
        /// </summary>
        public void UpdDbInfo(ArrayList dblst, string co, XmlNode tbNode, int newdb, int zload, int zcount, int newnextid, string myhost, int binary)
        {
            string mkey = XmlUtil.GetInnerText(tbNode, "mkey", "");
            string fname = XmlUtil.GetInnerText(tbNode, "fname", "");
            OpenDbInfo dbInfoByTable = this.GetDbInfoByTable(dblst, co, fname);
            if (dbInfoByTable != null)
            {
                dbInfoByTable.m_xdb.SetData(mkey, 2);
            }
        }

        public string GetMyHost()
        {
            // "local" is returned when serviceenv has no myhost element.
            string str = "local";
            XmlNode node = this.topNode.SelectSingleNode("myhost");
            if (node != null)
            {
                str = node.InnerText;
            }
            return str;
        }

        /// <summary>
        /// Opens every table in the co's tables.xml whose no element matches the given number and
        /// adds each one to dblst through AddDbInfo. Settings shared by all the co's tables are
        /// read once from its top element.
        /// </summary>
        public void CreateCoXdb(ArrayList dblst, string co, int no)
        {
            string myhost = this.GetMyHost();
            XmlNode coTable = this.GetCoTable(co);
            if (coTable != null)
            {
                // Defaults when the elements are missing: new=2 (OpenCoTable), LoadZKey=0,
                // ZCount=0, newnextid=1, Binary=0.
                int newdb = 2;
                // The leading slash makes this search from the document root, so it finds the top
                // element whichever node coTable is.
                XmlNode node = coTable.SelectSingleNode("/top");
                newdb = XmlUtil.GetInnerInt(node, "new", newdb);
                int zload = XmlUtil.GetInnerInt(node, "LoadZKey", 0);
                int zcount = XmlUtil.GetInnerInt(node, "ZCount", 0);
                int newnextid = XmlUtil.GetInnerInt(node, "newnextid", 1);
                int binary = XmlUtil.GetInnerInt(node, "Binary", 0);
                XmlNode node2 = coTable.SelectSingleNode("/top/tables");
                if (node2 != null)
                {
                    for (int i = 0; i < node2.ChildNodes.Count; i++)
                    {
                        // A table with no no element, or an empty one, counts as "0", so
                        // CreateCoXdb(dblst, co, 0) also picks up tables that were never numbered.
                        string str = "0";
                        string innerText = XmlUtil.GetInnerText(node2.ChildNodes[i], "no", "");
                        if (innerText != "")
                        {
                            str = innerText;
                        }
                        if (str == no.ToString())
                        {
                            this.AddDbInfo(dblst, co, node2.ChildNodes[i], newdb, zload, zcount, newnextid, myhost, binary);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers a new co in serviceenv.xml and creates its folders and an empty tables.xml.
        /// Returns 0 on success, -2 if the id already exists, and -1 if no serviceenv was loaded.
        /// </summary>
        public int AddCo(string co, string name, int binary)
        {
            CheckName(co);
            // Reloading from disk first makes the duplicate check and the save below work on the
            // file's current contents, not on an older in-memory copy.
            this.ReLoad();
            int num = 0;
            if (this.topNode != null)
            {
                XmlNode node = this.topNode.SelectSingleNode("cos/co/id[.='" + co + "']");
                if (node == null)
                {
                    XmlNode node2 = this.topNode.SelectSingleNode("cos");
                    node = this.m_doc.CreateNode(XmlNodeType.Element, "co", "");
                    // Escape turns markup characters in co and name into entities, so InnerXml
                    // parses them as text rather than as elements.
                    node.InnerXml = "<id>" + System.Security.SecurityElement.Escape(co) + "</id><name>" + System.Security.SecurityElement.Escape(name) + "</name>";
                    node2.AppendChild(node);
                    this.m_doc.Save(this.m_dn + @"\serviceenv.xml");
                    if (!Directory.Exists(this.m_dn + @"\" + co))
                    {
                        Directory.CreateDirectory(this.m_dn + @"\" + co);
                    }
                    if (!Directory.Exists(this.m_dn + @"\" + co + @"\base"))
                    {
                        Directory.CreateDirectory(this.m_dn + @"\" + co + @"\base");
                    }
                    string path = this.m_dn + @"\" + co + @"\tables.xml";
                    // An existing tables.xml is kept as it is, so re-adding a co whose folder
                    // survived keeps its table list and its Binary setting.
                    if (!File.Exists(path))
                    {
                        XmlDocument document = new XmlDocument();
                        // The new file records the Binary flag and an empty tables list, the
                        // layout that CreateCoXdb and UpdateTable read.
                        document.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><Binary>" + Convert.ToString(binary) + "</Binary><tables/></top>");
                        document.Save(path);
                    }
                }
                else
                {
                    num = -2;
                }
            }
            else
            {
                num = -1;
            }
            return num;
        }

        /// <summary>
        /// Sets or creates the name element next to the co's id and saves serviceenv.xml. It
        /// returns 0, -2 when the co is unknown, or -1 when nothing is loaded.
        /// </summary>
        public int UpdCoName(string co, string nnamee)
        {
            this.ReLoad();
            int num = 0;
            if (this.topNode != null)
            {
                XmlNode node = this.topNode.SelectSingleNode("cos/co/id[.='" + co + "']");
                if (node != null)
                {
                    // The name is looked up as a sibling of the matched id element, through its
                    // parent co element.
                    XmlNode node2 = node.SelectSingleNode("../name");
                    if (node2 == null)
                    {
                        node2 = node.OwnerDocument.CreateNode(XmlNodeType.Element, "name", "");
                        node2.InnerText = nnamee;
                        node.ParentNode.AppendChild(node2);
                    }
                    else
                    {
                        node2.InnerText = nnamee;
                    }
                    this.m_doc.Save(this.m_dn + @"\serviceenv.xml");
                }
                else
                {
                    num = -2;
                }
            }
            else
            {
                num = -1;
            }
            return num;
        }

        /// <summary>
        /// Returns every co id after reloading; the result is an empty array when none are listed
        /// and null when serviceenv.xml could not be loaded.
        /// </summary>
        public string[] GetCos()
        {
            this.ReLoad();
            string[] strArray = null;
            if (this.topNode != null)
            {
                XmlNodeList list = this.topNode.SelectNodes("cos/co/id");
                strArray = new string[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    strArray[i] = list[i].InnerText;
                }
            }
            return strArray;
        }

        public string[] GetCoNames()
        {
            this.ReLoad();
            string[] strArray = null;
            if (this.topNode != null)
            {
                XmlNodeList list = this.topNode.SelectNodes("cos/co");
                strArray = new string[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    // Each entry is "id,name"; a missing name gives a trailing comma, as in "c1,".
                    strArray[i] = XmlUtil.GetInnerText(list[i], "id", "") + "," + XmlUtil.GetInnerText(list[i], "name", "");
                }
            }
            return strArray;
        }

        /// <summary>
        /// Loads m_dn\co\tables.xml fresh on each call and returns its top element, or null when
        /// the file is missing. Callers get a node in a private document, so edits to it are never
        /// saved.
        /// </summary>
        public XmlNode GetCoTable(string co)
        {
            CheckName(co);
            string path = this.m_dn + @"\" + co + @"\tables.xml";
            if (File.Exists(path))
            {
                XmlDocument document = new XmlDocument();
                document.Load(path);
                return document.SelectSingleNode("/top");
            }
            this.LogOut("DBテーブル定義ファイルがありません。");
            return null;
        }

        public XmlNode GetTableNode(XmlNode ctNode, string fname)
        {
            // Finds a table element by its fname child; the "/.." step goes back up from the fname
            // to the table element that contains it.
            return ctNode.SelectSingleNode("tables/table/fname[.='" + fname + "']/..");
        }

        /// <summary>
        /// Creates m_db\co\fname step by step and writes a ctrl.xml whose nextid is 0. Any existing
        /// ctrl.xml is overwritten, which resets its counter.
        /// </summary>
        public void MakeZeroData(string co, string fname)
        {
            CheckName(co);
            CheckName(fname);
            string path = this.m_db + @"\" + co;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path = path + @"\" + fname;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path = path + @"\ctrl.xml";
            XmlDocument document = new XmlDocument();
            document.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><sys><nextid>0</nextid></sys></top>");
            document.Save(path);
        }

        /// <summary>
        /// Flattens a schema subtree into "path:text" strings in ar, recursing through elements and
        /// joining names with "/". For &lt;a&gt;&lt;b&gt;k:n:T:Mult&lt;/b&gt;&lt;/a&gt; below the
        /// root, the entry is "a/b:k:n:T:Mult". Text found directly in the root is labelled with
        /// the root's own name. Text that is empty and nodes other than elements and text are
        /// skipped.
        /// </summary>
        public void GetPathData(ArrayList ar, XmlNode rNode, string path)
        {
            for (int i = 0; i < rNode.ChildNodes.Count; i++)
            {
                if (rNode.ChildNodes[i].NodeType == XmlNodeType.Element)
                {
                    this.GetPathData(ar, rNode.ChildNodes[i], (path != "" ? path + "/" : "") + rNode.ChildNodes[i].Name);
                }
                else if ((rNode.ChildNodes[i].NodeType == XmlNodeType.Text) && (rNode.ChildNodes[i].InnerText != ""))
                {
                    string str = rNode.Name;
                    if (path != "")
                    {
                        str = path;
                    }
                    str = str + ":";
                    ar.Add(str + rNode.ChildNodes[i].InnerText);
                }
            }
        }

        /// <summary>
        /// Returns one string array per requested schema path, built by splitting "path:text" on
        /// ':'. A path that is not found, or whose text is empty, leaves a null slot. The result is
        /// null when the schema file or its root tag is missing.
        /// </summary>
        public string[][] GetPathInfo(string co, string fname, string[] paths, int mc)
        {
            CheckName(co);
            CheckName(fname);
            string[][] strArray = null;
            string filename = this.m_dn + @"\" + co + @"\base\" + fname + ".xml";
            if (File.Exists(filename))
            {
                XmlDocument document = new XmlDocument();
                document.Load(filename);
                string rootTag = this.GetRootTag(co, fname);
                // The schema's data sits under /top/<tag>, with the tag from tables.xml or fname
                // when it has none.
                XmlNode node = document.SelectSingleNode("/top/" + rootTag);
                if (node != null)
                {
                    if (paths != null)
                    {
                        strArray = new string[paths.Length][];
                        for (int i = 0; i < paths.Length; i++)
                        {
                            strArray[i] = null;
                            // A path starting with "@" names a built-in field and is never looked
                            // up; appending "::System::Single" and splitting gives five fields,
                            // for example "@id" → ["@id", "", "System", "", "Single"].
                            if ((paths[i] != "") && (paths[i].Substring(0, 1) == "@"))
                            {
                                strArray[i] = (paths[i] + "::System::Single").Split(new char[] { ':' });
                            }
                            else
                            {
                                XmlNode node2 = node.SelectSingleNode(paths[i]);
                                if ((node2 != null) && (node2.InnerText != ""))
                                {
                                    string str2 = paths[i] + ":" + node2.InnerText;
                                    strArray[i] = str2.Split(new char[] { ':' });
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no paths, every leaf in the schema is returned, after three fixed
                        // rows for @system, @filter and @id, so row j+3 matches GetPathData entry
                        // j. The result stays null when the schema has no leaves.
                        ArrayList list = new ArrayList();
                        this.GetPathData(list, node, "");
                        if (list.Count > 0)
                        {
                            strArray = new string[list.Count + 3][];
                            strArray[0] = "@system::System::Single".Split(new char[] { ':' });
                            strArray[1] = "@filter::System::Single".Split(new char[] { ':' });
                            strArray[2] = "@id::System::Single".Split(new char[] { ':' });
                            for (int j = 0; j < list.Count; j++)
                            {
                                string str3 = (string) list[j];
                                strArray[j + 3] = str3.Split(new char[] { ':' });
                            }
                        }
                    }
                }
            }
            return strArray;
        }

        /// <summary>
        /// Same lookup as the overload above, but it parses each leaf's text into an XdbPathItem
        /// instead of returning raw fields; paths that are not found are left out instead of given
        /// a null slot.
        /// </summary>
        public XdbPathInfo GetPathInfo(string co, string fname, string[] paths)
        {
            CheckName(co);
            CheckName(fname);
            XdbPathInfo info = new XdbPathInfo();
            string filename = this.m_dn + @"\" + co + @"\base\" + fname + ".xml";
            if (File.Exists(filename))
            {
                XmlDocument document = new XmlDocument();
                document.Load(filename);
                string rootTag = this.GetRootTag(co, fname);
                XmlNode node = document.SelectSingleNode("/top/" + rootTag);
                if (node != null)
                {
                    if (paths != null)
                    {
                        for (int i = 0; i < paths.Length; i++)
                        {
                            XdbPathItem item;
                            // An explicit "@" path gets type 0 with no short name or title; the @
                            // rows added in the no-paths branch below get type 1.
                            if ((paths[i] != "") && (paths[i].Substring(0, 1) == "@"))
                            {
                                item = new XdbPathItem();
                                item.name = paths[i];
                                item.shortname = "";
                                item.type = 0;
                                item.title = "";
                                info.Items.Add(item);
                            }
                            else
                            {
                                XmlNode node2 = node.SelectSingleNode(paths[i]);
                                if ((node2 != null) && (node2.InnerText != ""))
                                {
                                    char[] separator = new char[] { ':' };
                                    // A leaf's text is expected to have at least four ':' fields:
                                    // short name, an unused second field, title, and a '/' list of
                                    // flags. For "nm:x:Title:Mult/uniq", shortname is nm, title is
                                    // Title, and mult and uniq are both 1.
                                    string[] strArray2 = node2.InnerText.Split(separator);
                                    item = new XdbPathItem();
                                    item.name = paths[i];
                                    item.shortname = strArray2[0];
                                    item.type = 1;
                                    item.title = strArray2[2];
                                    separator = new char[] { '/' };
                                    string[] strArray3 = strArray2[3].Split(separator);
                                    for (int j = 0; j < strArray3.Length; j++)
                                    {
                                        // Flag matching is exact and case-sensitive, so "mult" or
                                        // "Uniq" are ignored.
                                        if (strArray3[j] == "Mult")
                                        {
                                            item.mult = 1;
                                        }
                                        else if (strArray3[j] == "uniq")
                                        {
                                            item.uniq = 1;
                                        }
                                    }
                                    info.Items.Add(item);
                                }
                            }
                        }
                    }
                    else
                    {
                        ArrayList list = new ArrayList();
                        this.GetPathData(list, node, "");
                        if (list.Count > 0)
                        {
                            XdbPathItem item2 = new XdbPathItem();
                            item2.name = "@system";
                            item2.shortname = "";
                            item2.type = 1;
                            item2.title = "";
                            info.Items.Add(item2);
                            item2 = new XdbPathItem();
                            item2.name = "@filter";
                            item2.shortname = "";
                            item2.type = 1;
                            item2.title = "";
                            info.Items.Add(item2);
                            item2 = new XdbPathItem();
                            item2.name = "@id";
                            item2.shortname = "";
                            item2.type = 1;
                            item2.title = "";
                            info.Items.Add(item2);
                            for (int k = 0; k < list.Count; k++)
                            {
                                string str2 = (string) list[k];
                                char[] chArray3 = new char[] { ':' };
                                // These strings come from GetPathData, so the path is field 0 and
                                // every field of the leaf text moves up one place: shortname at 1,
                                // title at 3 and flags at 4.
                                string[] strArray4 = str2.Split(chArray3);
                                item2 = new XdbPathItem();
                                item2.name = strArray4[0];
                                item2.shortname = strArray4[1];
                                item2.type = 1;
                                item2.title = strArray4[3];
                                chArray3 = new char[] { '/' };
                                string[] strArray5 = strArray4[4].Split(chArray3);
                                for (int m = 0; m < strArray5.Length; m++)
                                {
                                    if (strArray5[m] == "Mult")
                                    {
                                        item2.mult = 1;
                                    }
                                    else if (strArray5[m] == "uniq")
                                    {
                                        item2.uniq = 1;
                                    }
                                }
                                info.Items.Add(item2);
                            }
                        }
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Returns the bitmap for one pcode at level lvl of map cmi, read from files in dname, or
        /// null when the file is missing. Every bitmap is ((count-1)/8)+1 bytes, one bit per id;
        /// for count 100 that is 13 bytes.
        /// </summary>
        public byte[] GetPCodeMapByCd(string dname, CdMapInfo cmi, int lvl, int pcode)
        {
            byte[] buffer = null;
            // For uncompressed maps the .idx file is a flat array of equal-sized bitmaps, so pcode
            // p starts at p*size; with count 100, pcode 5 starts at byte 65.
            if (cmi.press == 0)
            {
                string path = dname + @"\cd-" + cmi.id.ToString() + @"-" + Convert.ToString(lvl) + ".idx";
                if (!File.Exists(path))
                {
                    return null;
                }
                buffer = new byte[((cmi.count - 1) / 8) + 1];
                FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                stream.Seek((long) (pcode * (((cmi.count - 1) / 8) + 1)), SeekOrigin.Begin);
                stream.Read(buffer, 0, ((cmi.count - 1) / 8) + 1);
                stream.Close();
            }
            else
            {
                string str2 = dname + @"\cd-" + cmi.id.ToString() + @"-" + Convert.ToString(lvl) + ".pdx";
                if (!File.Exists(str2))
                {
                    return null;
                }
                // The .ppc file is a directory of 13-byte records, one per pcode: byte 0 is a
                // compression flag, bytes 1–8 give the offset in .pdx, and bytes 9–12 give the
                // stored length.
                string str3 = dname + @"\cd-" + cmi.id.ToString() + @"-" + Convert.ToString(lvl) + ".ppc";
                FileStream stream2 = new FileStream(str3, FileMode.Open, FileAccess.Read, FileShare.Read);
                stream2.Seek((long) (pcode * 13), SeekOrigin.Begin);
                byte[] pdx = new byte[13];
                stream2.Read(pdx, 0, pdx.Length);
                stream2.Close();
                int num = ByteFunc.SubByte(pdx, 0);
                long num2 = ByteFunc.SubLong(pdx, 1);
                int num3 = ByteFunc.SubInt(pdx, 9);
                stream2 = new FileStream(str2, FileMode.Open, FileAccess.Read, FileShare.Read);
                stream2.Seek(num2, SeekOrigin.Begin);
                buffer = new byte[num3];
                stream2.Read(buffer, 0, num3);
                stream2.Close();
                // Only a flag of 1 means the stored bytes are compressed; they are then expanded
                // to the full bitmap size, and any other flag returns the stored bytes unchanged.
                if (num == 1)
                {
                    buffer = this.m_bf.DeCompress(buffer, ((cmi.count - 1) / 8) + 1);
                }
            }
            return buffer;
        }

        /// <summary>
        /// Reads /top/Ids in dname\idcount.xml into CdMapInfo entries that hold the map number (No)
        /// and the id count (Count). Children without a No are skipped, and a missing file gives an
        /// empty list.
        /// </summary>
        public ArrayList GetSubMapInfo(string dname)
        {
            ArrayList list = new ArrayList();
            string path = dname + @"\idcount.xml";
            if (File.Exists(path))
            {
                XmlDocument document = new XmlDocument();
                document.Load(path);
                XmlNode node = document.SelectSingleNode("/top/Ids");
                if (node != null)
                {
                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        CdMapInfo info = new CdMapInfo();
                        info.id = XmlUtil.GetInnerInt(node.ChildNodes[i], "No", -1);
                        if (info.id != -1)
                        {
                            info.count = XmlUtil.GetInnerInt(node.ChildNodes[i], "Count", 0);
                            list.Add(info);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Lists the configured subservers as "name\thost\tport" strings, the same format
        /// SetSubServer takes. The result is null when there are none.
        /// </summary>
        public string[] GetSubServer()
        {
            string[] strArray = null;
            if (this.topNode != null)
            {
                XmlNode node = this.topNode.SelectSingleNode("subservers");
                if ((node != null) && (node.ChildNodes.Count > 0))
                {
                    strArray = new string[node.ChildNodes.Count];
                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        strArray[i] = XmlUtil.GetInnerText(node.ChildNodes[i], "name", "") + "\t" + XmlUtil.GetInnerText(node.ChildNodes[i], "host", "") + "\t" + XmlUtil.GetInnerText(node.ChildNodes[i], "port", "");
                    }
                }
            }
            return strArray;
        }

        public string[] GetSubServer(string name)
        {
            string[] strArray = null;
            if (this.topNode != null)
            {
                // The name is matched exactly against the subserver's name child; the result is
                // [name, host, port].
                XmlNode node = this.topNode.SelectSingleNode("subservers/subserver[name='" + name + "']");
                if (node != null)
                {
                    strArray = new string[3];
                    strArray[0] = name;
                    strArray[1] = XmlUtil.GetInnerText(node, "host", "");
                    strArray[2] = XmlUtil.GetInnerText(node, "port", "");
                }
            }
            return strArray;
        }

        /// <summary>
        /// Replaces the whole subservers list with the given tab-separated entries and saves
        /// serviceenv.xml. Passing null clears the list. Each entry needs at least three tab
        /// fields.
        /// </summary>
        public void SetSubServer(string[] ssv)
        {
            if (this.topNode != null)
            {
                XmlNode node = this.topNode.SelectSingleNode("subservers");
                if (node == null)
                {
                    node = this.topNode.OwnerDocument.CreateNode(XmlNodeType.Element, "subservers", "");
                    this.topNode.AppendChild(node);
                }
                else
                {
                    // RemoveAll also drops attributes on the subservers element, not only its
                    // children.
                    node.RemoveAll();
                }
                if (ssv != null)
                {
                    for (int j = 0; j < ssv.Length; j++)
                    {
                        char[] separator = new char[] { '\t' };
                        string[] strArray = ssv[j].Split(separator);
                        XmlNode newChild = this.m_doc.CreateNode(XmlNodeType.Element, "subserver", "");
                        XmlUtil.SetInnerText(newChild, "name", strArray[0]);
                        XmlUtil.SetInnerText(newChild, "host", strArray[1]);
                        XmlUtil.SetInnerText(newChild, "port", strArray[2]);
                        node.AppendChild(newChild);
                    }
                }
                this.m_doc.Save(this.m_dn + @"\serviceenv.xml");
            }
        }

        /// <summary>
        /// Removes a co: it deletes the base schema of each listed table, then the base folder,
        /// tables.xml and the co folder, and finally the co entry in serviceenv.xml. Only files
        /// under m_dn are touched, so table data under m_db stays. The result is always 0.
        /// </summary>
        public int DeleteCo(string co)
        {
            CheckName(co);
            this.ReLoad();
            if (this.topNode != null)
            {
                XmlNode node = this.topNode.SelectSingleNode("cos");
                if (node != null)
                {
                    XmlNode oldChild = node.SelectSingleNode("co[id='" + co + "']");
                    if (oldChild != null)
                    {
                        string path = this.m_dn + @"\" + co + @"\tables.xml";
                        if (File.Exists(path))
                        {
                            XmlDocument document2 = new XmlDocument();
                            document2.Load(path);
                            XmlNode node3 = document2.SelectSingleNode("/top/tables");
                            for (int i = 0; i < node3.ChildNodes.Count; i++)
                            {
                                string innerText = XmlUtil.GetInnerText(node3.ChildNodes[i], "fname", "");
                                // Table names that fail IsPathName are skipped, so their schema
                                // files stay and the folder deletes below then fail.
                                if ((innerText != "") && IsPathName(innerText))
                                {
                                    string str2 = this.m_dn + @"\" + co + @"\base\" + innerText + ".xml";
                                    if (File.Exists(str2))
                                    {
                                        File.Delete(str2);
                                    }
                                }
                            }
                            // Directory.Delete without recursion needs an empty folder; if any
                            // step throws, the remaining steps are skipped, but the co is still
                            // removed from serviceenv.xml below.
                            try
                            {
                                Directory.Delete(this.m_dn + @"\" + co + @"\base");
                                File.Delete(path);
                                Directory.Delete(this.m_dn + @"\" + co);
                            }
                            catch
                            {
                            }
                        }
                        node.RemoveChild(oldChild);
                        this.m_doc.Save(this.m_dn + @"\serviceenv.xml");
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Drops the table's entry from the in-memory list only; files and tables.xml are left
        /// unchanged, and the result is always 0.
        /// </summary>
        public int DeleteTable(ArrayList dblst, string co, string fname)
        {
            OpenDbInfo dbInfoByTable = this.GetDbInfoByTable(dblst, co, fname);
            if (dbInfoByTable != null)
            {
                dblst.Remove(dbInfoByTable);
            }
            return 0;
        }

        /// <summary>
        /// Returns the dat text of each channel after a reload, or null when there are none or
        /// nothing could be loaded.
        /// </summary>
        public string[] GetPorts()
        {
            this.ReLoad();
            string[] strArray = null;
            if (this.topNode != null)
            {
                XmlNodeList list = this.topNode.SelectNodes("channels/channel/dat");
                if (list.Count > 0)
                {
                    strArray = new string[list.Count];
                    for (int i = 0; i < list.Count; i++)
                    {
                        strArray[i] = list[i].InnerText;
                    }
                }
            }
            return strArray;
        }

        /// <summary>
        /// Returns the root tag under which a table's schema sits in its base XML: the tag element
        /// from tables.xml, or fname itself when there is no tag or no tables.xml.
        /// </summary>
        public string GetRootTag(string co, string fname)
        {
            CheckName(co);
            string str = fname;
            string path = this.m_dn + @"\" + co + @"\tables.xml";
            if (File.Exists(path))
            {
                XmlDocument document = new XmlDocument();
                document.Load(path);
                XmlNode node = document.SelectSingleNode("/top/tables/table/fname[.='" + fname + "']/../tag");
                if (node != null)
                {
                    str = node.InnerText;
                }
            }
            return str;
        }

        /// <summary>
        /// Returns the raw inner XML of any element under topNode, found by a relative XPath; it
        /// returns "" only when nothing is loaded.
        /// </summary>
        public string GetServiceEnvNode(string node)
        {
            string str = "";
            if (this.topNode != null)
            {
                XmlNode node2 = this.topNode.SelectSingleNode(node);
                str = node2.InnerXml;
            }
            return str;
        }

        /// <summary>
        /// Replaces the inner XML of an existing element with nai and saves serviceenv.xml right
        /// away; nai must be well-formed XML content.
        /// </summary>
        public void SetServiceEnvNode(string node, string nai)
        {
            if (this.topNode != null)
            {
                XmlNode node2 = this.topNode.SelectSingleNode(node);
                node2.InnerXml = nai;
                this.m_doc.Save(this.m_dn + @"\serviceenv.xml");
            }
        }

        /// <summary>
        /// Plain text of the first element matching tag under topNode, or null when none matches.
        /// </summary>
        public string GetData(string tag)
        {
            XmlNode node = this.topNode.SelectSingleNode(tag);
            if (node != null)
            {
                return node.InnerText;
            }
            return null;
        }

        public string[] GetDatas(string tag)
        {
            // Unlike GetPorts, this does not reload first; it returns null instead of an empty
            // array when nothing matches.
            XmlNodeList list = this.topNode.SelectNodes(tag);
            if (list.Count > 0)
            {
                string[] strArray = new string[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    strArray[i] = list[i].InnerText;
                }
                return strArray;
            }
            return null;
        }

        /// <summary>
        /// Matches the SaveDirectory.xml layout, where topNode is /top/Saves: it returns the Dn of
        /// the Save whose Port equals port, or "" when none matches.
        /// </summary>
        public string GetSubDir(int port)
        {
            string str = "";
            XmlNode node = this.topNode.SelectSingleNode("Save[Port='" + Convert.ToString(port) + "']/Dn");
            if (node != null)
            {
                str = node.InnerText;
            }
            return str;
        }

        /// <summary>
        /// Collects up to zload "lvl,pcode" strings, walking ht.hsidx from its last bucket to its
        /// first and each bucket's objs in order. It stops as soon as the list holds zload entries.
        /// </summary>
        public ArrayList GetTopPcode(HTable ht, int zload)
        {
            ArrayList list = new ArrayList();
            for (int j = ht.hsidx.Count - 1; j > -1; j--)
            {
                HTable.HTableNum num = (HTable.HTableNum) ht.hsidx[j];
                for (int i = 0; i < num.objs.Count; i++)
                {
                    list.Add((string) num.objs[i]);
                    if (list.Count > zload - 1)
                    {
                        return list;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Linear search for the entry whose db and skey both match; null when absent.
        /// </summary>
        public SubMemoryInfo GetSubMemoryInfo(ArrayList sublst, string idx, string skey)
        {
            for (int i = 0; i < sublst.Count; i++)
            {
                SubMemoryInfo info = (SubMemoryInfo) sublst[i];
                if ((info.db == idx) && (info.skey == skey))
                {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds one to the 4-byte hit counter of pcode in dn\idx\skey\CountTable-lvl.dat, but only
        /// for a SubMemoryInfo with a positive mload. Counter p sits at byte p*4, so pcode 10 is at
        /// bytes 40–43.
        /// </summary>
        public void InCreaseKensaku(SubMemoryInfo smi, string dn, string idx, string skey, int lvl, int pcode)
        {
            if ((smi != null) && (smi.mload > 0))
            {
                CheckName(idx);
                CheckName(skey);
                string path = dn + @"\" + idx + @"\" + skey + @"\CountTable-" + Convert.ToString(lvl) + ".dat";
                FileStream stream = null;
                int num3;
                if (File.Exists(path))
                {
                    byte[] buffer2 = new byte[4];
                    stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
                    stream.Seek((long) (pcode * 4), SeekOrigin.Begin);
                    stream.Read(buffer2, 0, 4);
                    int num = ByteFunc.SubInt(buffer2, 0);
                    // The counter stops at 0x7ffffffe: a value already at that limit is left
                    // unchanged, so adding one never overflows an int.
                    if (num < 0x7ffffffe)
                    {
                        ByteFunc.SetInt(num + 1, buffer2, 0);
                        stream.Seek((long) (pcode * 4), SeekOrigin.Begin);
                        stream.Write(buffer2, 0, 4);
                    }
                    stream.Close();
                    return;
                }
                // A missing file is created with 91600 zero bytes, 22900 counters, and only this
                // pcode's counter set to 1; LoadSubMemoryArray reads that same 22900-entry layout.
                byte[] buffer = new byte[91600];
                for (num3 = 0; num3 < buffer.Length; num3++)
                {
                    buffer[num3] = 0;
                }
                int num2 = ByteFunc.SubInt(buffer, pcode * 4);
                ByteFunc.SetInt(num2 + 1, buffer, pcode * 4);
                stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
                stream.Write(buffer, 0, buffer.Length);
                stream.Close();
            }
        }

        /// <summary>
        /// Fills smi.m_loadpcode with pcode bitmaps ranked by the count tables, until the byte
        /// budget mload × 0xf4240 is passed. The return value is always 0, and nothing happens when
        /// mload is 0 or less.
        /// </summary>
        public int LoadSubMemoryArray(SubMemoryInfo smi, string dname)
        {
            if (smi.mload > 0)
            {
                smi.m_loadpcode.Clear();
                HTable ht = new HTable();
                // Levels 0 to 0x12-1 are scanned, and each non-zero counter is filed in ht under
                // its count as a "level,pcode" string; missing level files are skipped.
                for (int i = 0; i < 0x12; i++)
                {
                    string path = dname + @"\CountTable-" + Convert.ToString(i) + ".dat";
                    if (File.Exists(path))
                    {
                        FileStream stream = new FileStream(path, FileMode.Open);
                        byte[] buffer = new byte[stream.Length];
                        stream.Read(buffer, 0, buffer.Length);
                        stream.Close();
                        for (int j = 0; j < 22900; j++)
                        {
                            int num3 = ByteFunc.SubInt(buffer, j * 4);
                            if (num3 > 0)
                            {
                                ht.HTableAddNumObject(num3, Convert.ToString(i) + "," + Convert.ToString(j));
                            }
                        }
                    }
                }
                ArrayList list = this.GetSubMapInfo(dname);
                int second = 0;
                // At most 0x186a0 pcodes are taken, in the order GetTopPcode walks the buckets.
                ArrayList list2 = this.GetTopPcode(ht, 0x186a0);
                for (int k = 0; k < list2.Count; k++)
                {
                    string[] strArray = ((string) list2[k]).Split(new char[] { ',' });
                    int lvl = Convert.ToInt32(strArray[0]);
                    int pcode = Convert.ToInt32(strArray[1]);
                    if (lvl < 0x12)
                    {
                        int num7 = 0;
                        // One LoadPcodeInfo is added per map that has a bitmap for this pcode;
                        // maps whose file is missing add nothing.
                        for (int m = 0; m < list.Count; m++)
                        {
                            CdMapInfo info = (CdMapInfo) list[m];
                            LoadPcodeInfo info2 = new LoadPcodeInfo();
                            info2.m_cdno = info.id;
                            info2.m_lvl = lvl;
                            info2.m_pcode = pcode;
                            info2.m_buf = this.GetPCodeMapByCd(dname, info, info2.m_lvl, info2.m_pcode);
                            if (info2.m_buf == null)
                            {
                                continue;
                            }
                            num7 += info2.m_buf.Length;
                            smi.m_loadpcode.Add(info2);
                        }
                        // Each pcode costs its bitmap bytes plus 4. The check runs after the pcode
                        // has been added, so the last pcode can take the total past the budget;
                        // with mload 2, loading stops once more than 2,000,000 bytes are used.
                        second += num7 + 4;
                        if (second > (smi.mload * 0xf4240))
                        {
                            return 0;
                        }
                    }
                }
            }
            return 0;
        }

        public void LogOut(string msg)
        {
        }

        /// <summary>
        /// Reads serviceenv.xml again into m_doc and resets topNode; when the file is missing, the
        /// document and topNode keep their previous state.
        /// </summary>
        public void ReLoad()
        {
            if (File.Exists(this.m_dn + @"\serviceenv.xml"))
            {
                this.m_doc.Load(this.m_dn + @"\serviceenv.xml");
                this.topNode = this.m_doc.SelectSingleNode("serviceenv");
            }
        }

        /// <summary>
        /// Reloads the preload set for one idx/skey pair. An entry already in sublst is cleared and
        /// refilled in place; otherwise a new entry is built from dn\MemLoad.xml. Nothing is loaded
        /// when there is neither an entry nor that file.
        /// </summary>
        public void ReLoadSubMemory(ArrayList sublst, string dn, string idx, string skey)
        {
            SubMemoryInfo subMemoryInfo = this.GetSubMemoryInfo(sublst, idx, skey);
            if (subMemoryInfo == null)
            {
                string path = dn + @"\MemLoad.xml";
                if (File.Exists(path))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(path);
                    XmlNode node = document.SelectSingleNode("/top");
                    if (node != null)
                    {
                        subMemoryInfo = new SubMemoryInfo();
                        subMemoryInfo.db = idx;
                        subMemoryInfo.skey = skey;
                        subMemoryInfo.mload = XmlUtil.GetInnerInt(node, "MemLoad", 0);
                    }
                }
            }
            else
            {
                subMemoryInfo.m_loadpcode.Clear();
            }
            if (subMemoryInfo != null)
            {
                this.LoadSubMemoryArray(subMemoryInfo, dn);
            }
        }

        /// <summary>
        /// Builds a SubMemoryInfo for a folder of the form …\idx\skey that holds MemLoad.xml, loads
        /// its bitmaps and adds it to sublst. For path …\sub\ix1\k1 the entry gets db "ix1" and
        /// skey "k1".
        /// </summary>
        public void AddLoadSubMemory(ArrayList sublst, string path)
        {
            string filename = path + @"\MemLoad.xml";
            if (File.Exists(filename))
            {
                XmlDocument document = new XmlDocument();
                document.Load(filename);
                XmlNode node = document.SelectSingleNode("/top");
                if (node != null)
                {
                    string[] strArray = path.Split(new char[] { '\\' });
                    SubMemoryInfo info = new SubMemoryInfo();
                    info.db = strArray[strArray.Length - 2];
                    info.skey = strArray[strArray.Length - 1];
                    info.mload = XmlUtil.GetInnerInt(node, "MemLoad", 0);
                    this.LoadSubMemoryArray(info, path);
                    sublst.Add(info);
                }
            }
        }

        /// <summary>
        /// Walks exactly two folder levels below subdn (subdn\idx\skey) and tries each second-level
        /// folder; folders without MemLoad.xml are skipped by AddLoadSubMemory.
        /// </summary>
        public void LoadSubMemory(ArrayList sublst, string subdn)
        {
            string[] directories = Directory.GetDirectories(subdn);
            for (int i = 0; i < directories.Length; i++)
            {
                string[] strArray2 = Directory.GetDirectories(directories[i]);
                for (int j = 0; j < strArray2.Length; j++)
                {
                    this.AddLoadSubMemory(sublst, strArray2[j]);
                }
            }
        }

        /// <summary>
        /// Linear search by m_skey; the array must not be null, unlike GetKeyIndex.
        /// </summary>
        public KeyDoc GetKeyDoc(KeyDoc[] bkeydocs, string key)
        {
            for (int i = 0; i < bkeydocs.Length; i++)
            {
                if (bkeydocs[i].m_skey == key)
                {
                    return bkeydocs[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the index whose m_skey equals key, or null; a null array is allowed because a
        /// table may have no indexes yet.
        /// </summary>
        public KeyIndex GetKeyIndex(KeyIndex[] bkeyindexs, string key)
        {
            if (bkeyindexs != null)
            {
                for (int i = 0; i < bkeyindexs.Length; i++)
                {
                    if (bkeyindexs[i].m_skey == key)
                    {
                        return bkeyindexs[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the added key strings into an array and builds them through MakeKey with mode 1;
        /// an empty list is a no-op.
        /// </summary>
        public void CreateNewKeyDB(OpenDbInfo odi, ArrayList addkeys, Hashtable sht)
        {
            if (addkeys.Count > 0)
            {
                string[] target = new string[addkeys.Count];
                for (int i = 0; i < addkeys.Count; i++)
                {
                    target[i] = (string) addkeys[i];
                }
                odi.m_xdb.MakeKey(target, 1, sht);
            }
        }

        public void CreateNewKeyIndex(OpenDbInfo odi, ArrayList addkeys, Hashtable sht)
        {
            if (addkeys.Count > 0)
            {
                string[] target = new string[addkeys.Count];
                for (int i = 0; i < addkeys.Count; i++)
                {
                    target[i] = (string) addkeys[i];
                }
                odi.m_xdb.MakeKey(target, 1, sht);
            }
        }

        public void DeleteNewKeyDB(OpenDbInfo odi, ArrayList delkeys)
        {
        }

        public void DeleteNewKeyIndex(OpenDbInfo odi, ArrayList delkeys)
        {
        }

        /// <summary>
        /// Turns a db or data setting into a folder path and creates the folder if needed. A value
        /// starting with "." is joined to m_dn and normalised, so ".\db" under C:\svc becomes
        /// C:\svc\db. A value whose second character is ':' is kept as an absolute path. Any other
        /// non-empty value is joined to m_dn as it is.
        /// </summary>
        public string SetDbDataPath(string ddn)
        {
            string fullName = ddn;
            if (ddn != "")
            {
                if (ddn.Substring(0, 1) == ".")
                {
                    string path = this.m_dn + @"\" + ddn;
                    DirectoryInfo info2 = new DirectoryInfo(path);
                    fullName = info2.FullName;
                }
                else if (ddn.Length > 1)
                {
                    if (ddn.Substring(1, 1) != @":")
                    {
                        fullName = this.m_dn + @"\" + ddn;
                    }
                }
                else
                {
                    fullName = this.m_dn + @"\" + ddn;
                }
            }
            if (!Directory.Exists(fullName))
            {
                Directory.CreateDirectory(fullName);
            }
            return fullName;
        }

        /// <summary>
        /// Loads the configuration found in dn. It returns 0 for serviceenv.xml, 1 for
        /// SaveDirectory.xml (where topNode becomes /top/Saves), -1 when neither exists, and -2
        /// when the expected root is missing or any step throws. Every subhost is put into ht under
        /// its no text.
        /// </summary>
        public int SetTool(string dn, Hashtable ht)
        {
            int num = 0;
            try
            {
                this.m_dn = dn;
                if (File.Exists(this.m_dn + @"\serviceenv.xml"))
                {
                    this.m_doc.Load(this.m_dn + @"\serviceenv.xml");
                    this.topNode = this.m_doc.SelectSingleNode("/serviceenv");
                    if (this.topNode == null)
                    {
                        num = -2;
                    }
                    else
                    {
                        // The db and data settings are resolved only when present; otherwise m_db
                        // and m_data keep their earlier values, which start as "".
                        XmlNode node = this.topNode.SelectSingleNode("db");
                        if (node != null)
                        {
                            this.m_db = this.SetDbDataPath(node.InnerText);
                        }
                        node = this.topNode.SelectSingleNode("data");
                        if (node != null)
                        {
                            this.m_data = this.SetDbDataPath(node.InnerText);
                        }
                    }
                    int num2 = 0;
                    XmlNode node2 = this.topNode.SelectSingleNode("sublocal");
                    if (node2 != null)
                    {
                        num2 = Convert.ToInt32(node2.InnerText);
                    }
                    node2 = this.topNode.SelectSingleNode("subhosts");
                    if (node2 != null)
                    {
                        for (int i = 0; i < node2.ChildNodes.Count; i++)
                        {
                            // Each subhost element must have no, host and port children.
                            string dname = node2.ChildNodes[i].SelectSingleNode("no").InnerText;
                            string innerText = node2.ChildNodes[i].SelectSingleNode("host").InnerText;
                            string name = node2.ChildNodes[i].SelectSingleNode("port").InnerText;
                            SubObject obj2 = null;
                            if (num2 == 0)
                            {
                                obj2 = (SubObject) Activator.GetObject(typeof(SubObject), "tcp://" + innerText + ":" + name + "/SubObject");
                            }
                            else
                            {
                                obj2 = new SubObject();
                                obj2.Init("C:\\XdbSub");
                            }
                            ht[dname] = obj2;
                        }
                    }
                }
                else if (File.Exists(this.m_dn + @"\SaveDirectory.xml"))
                {
                    this.m_doc.Load(this.m_dn + @"\SaveDirectory.xml");
                    this.topNode = this.m_doc.SelectSingleNode("/top/Saves");
                    if (this.topNode != null)
                    {
                        num = 1;
                    }
                    else
                    {
                        num = -2;
                    }
                }
                else
                {
                    num = -1;
                }
            }
            catch
            {
                num = -2;
            }
            return num;
        }

        public int UpdateCoTables(string co, string tables)
        {
            return 0;
        }

        /// <summary>
        /// Compares the mkey lists of the stored table element (ttopNode) and the incoming one
        /// (dpNode) and adds the differences to the lists. From old "a,b" and new "b,c" it adds c
        /// to addkeys and a to delkeys. Nothing is added unless both elements have an mkey child.
        /// Entries are compared as whole strings, including any ':' parts.
        /// </summary>
        public void UpdateMKey(XmlNode ttopNode, XmlNode dpNode, ArrayList addkeys, ArrayList delkeys)
        {
            XmlNode node = ttopNode.SelectSingleNode("mkey");
            XmlNode node2 = dpNode.SelectSingleNode("mkey");
            if ((node != null) && (node2 != null))
            {
                string[] strArray = null;
                if (node.InnerText != "")
                {
                    strArray = node.InnerText.Split(new char[] { ',' });
                }
                string[] strArray2 = null;
                if (node2.InnerText != "")
                {
                    strArray2 = node2.InnerText.Split(new char[] { ',' });
                }
                if (strArray2 != null)
                {
                    for (int i = 0; i < strArray2.Length; i++)
                    {
                        addkeys.Add(strArray2[i]);
                    }
                }
                if (strArray != null)
                {
                    for (int i = 0; i < strArray.Length; i++)
                    {
                        // Remove drops only the first match, so a key that appears twice in the
                        // new list but once in the old still leaves one copy in addkeys.
                        if (addkeys.IndexOf(strArray[i]) != -1)
                        {
                            addkeys.Remove(strArray[i]);
                        }
                    }
                }
                if (strArray != null)
                {
                    for (int i = 0; i < strArray.Length; i++)
                    {
                        delkeys.Add(strArray[i]);
                    }
                }
                if (strArray2 != null)
                {
                    for (int i = 0; i < strArray2.Length; i++)
                    {
                        if (delkeys.IndexOf(strArray2[i]) != -1)
                        {
                            delkeys.Remove(strArray2[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies a changed table definition to an open table whose tag is not the literal at the
        /// check. It stores the new key list in slot 2, builds the added keys, then rebuilds the
        /// key array in mkey order. Existing objects are reused by name and the others are read
        /// from disk. Keys left out of mkey are dropped from the array.
        /// </summary>
        public void UpdateDbInfo(OpenDbInfo odi, string co, XmlNode tbNode, int newdb, ArrayList addkeys, ArrayList delkeys, Hashtable sht)
        {
            string innerText = XmlUtil.GetInnerText(tbNode, "tag", "");
            if (innerText != "全文")
            {
                string msg = XmlUtil.GetInnerText(tbNode, "mkey", "");
                odi.m_xdb.SetData(msg, 2);
                if (newdb == 2)
                {
                    this.CreateNewKeyIndex(odi, addkeys, sht);
                    this.DeleteNewKeyIndex(odi, delkeys);
                    // The old array is copied first because m_keyindex is replaced below, and
                    // lookups by name must still see the old objects.
                    KeyIndex[] bkeyindexs = null;
                    if (odi.m_xdb.m_keyindex != null)
                    {
                        bkeyindexs = new KeyIndex[odi.m_xdb.m_keyindex.Length];
                        for (int n = 0; n < odi.m_xdb.m_keyindex.Length; n++)
                        {
                            bkeyindexs[n] = odi.m_xdb.m_keyindex[n];
                        }
                    }
                    // An empty mkey leaves the previous array in place instead of clearing it.
                    if (msg != "")
                    {
                        string[] strArray4 = msg.Split(new char[] { ',' });
                        odi.m_xdb.m_keyindex = new KeyIndex[strArray4.Length];
                        for (int n = 0; n < strArray4.Length; n++)
                        {
                            // Each mkey entry is "name:…"; the name is part 0, and ReadKeyIndex
                            // gets all the parts.
                            string[] buf = strArray4[n].Split(new char[] { ':' });
                            KeyIndex keyIndex = this.GetKeyIndex(bkeyindexs, buf[0]);
                            if (keyIndex == null)
                            {
                                keyIndex = odi.m_xdb.ReadKeyIndex(odi.m_xdb.m_dn + @"\" + co + @"\" + odi.m_table, buf);
                            }
                            odi.m_xdb.m_keyindex[n] = keyIndex;
                        }
                    }
                }
                else if (newdb == 1)
                {
                    this.CreateNewKeyDB(odi, addkeys, sht);
                    this.DeleteNewKeyDB(odi, delkeys);
                    KeyDoc[] bkeydocs = new KeyDoc[odi.m_xdb.m_keydoc.Length];
                    for (int m = 0; m < odi.m_xdb.m_keydoc.Length; m++)
                    {
                        bkeydocs[m] = odi.m_xdb.m_keydoc[m];
                    }
                    // Same rebuild as the index branch, applied to m_keydoc for format 1 tables.
                    if (msg != "")
                    {
                        string[] strArray5 = msg.Split(new char[] { ',' });
                        odi.m_xdb.m_keydoc = new KeyDoc[strArray5.Length];
                        for (int m = 0; m < strArray5.Length; m++)
                        {
                            string[] array = strArray5[m].Split(new char[] { ':' });
                            KeyDoc doc = this.GetKeyDoc(bkeydocs, array[0]);
                            if (doc == null)
                            {
                                doc = odi.m_xdb.ReadKeyDoc(odi.m_xdb.m_dn + @"\" + co + @"\" + odi.m_table, array);
                            }
                            odi.m_xdb.m_keydoc[m] = doc;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a table entry under the co's tables element in serviceenv.xml and saves it. It
        /// returns 0, -3 for a duplicate fname, -2 when the co is unknown, or -1 when nothing is
        /// loaded. This writes to serviceenv.xml, not to the co's tables.xml.
        /// </summary>
        public int AddTable(string co, string fname, string tag)
        {
            int num = 0;
            if (this.topNode != null)
            {
                XmlNode node = this.topNode.SelectSingleNode("cos/co/id[.='" + co + "']/../tables");
                if (node != null)
                {
                    XmlNode node2 = node.SelectSingleNode("table/fname[.='" + fname + "']");
                    if (node2 == null)
                    {
                        node2 = this.m_doc.CreateNode(XmlNodeType.Element, "table", "");
                        node2.InnerXml = "<fname>" + System.Security.SecurityElement.Escape(fname) + "</fname><tag>" + System.Security.SecurityElement.Escape(tag) + "</tag>";
                        node.AppendChild(node2);
                        this.m_doc.Save(this.m_dn + @"\serviceenv.xml");
                    }
                    else
                    {
                        num = -3;
                    }
                }
                else
                {
                    num = -2;
                }
            }
            else
            {
                num = -1;
            }
            return num;
        }

        /// <summary>
        /// Returns the table's schema file as an XML string, or "" when it is missing.
        /// </summary>
        public string GetBaseXml(string co, string fname)
        {
            CheckName(co);
            CheckName(fname);
            string str = "";
            string path = this.m_dn + @"\" + co + @"\base\" + fname + ".xml";
            if (File.Exists(path))
            {
                XmlDocument document = new XmlDocument();
                document.Load(path);
                str = document.OuterXml;
            }
            return str;
        }

        /// <summary>
        /// Saves a table definition and its schema, then updates the matching open table. xdat must
        /// have a &lt;table&gt; root, and its children replace those of the stored entry in
        /// tables.xml. A table that is new is appended and gets an empty data folder. Afterwards
        /// the schema in xmsg is written and UpdateTable is called with the key changes; these are
        /// empty for a new table. Always returns 0.
        /// </summary>
        public int WriteTableNode(ArrayList dblst, string co, string fname, string xdat, string xmsg, Hashtable sht)
        {
            CheckName(co);
            CheckName(fname);
            this.GetMyHost();
            XmlDocument document = new XmlDocument();
            document.LoadXml(xdat);
            XmlNode node = document.SelectSingleNode("/table");
            XmlDocument document2 = new XmlDocument();
            string path = this.m_dn + @"\" + co;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path = this.m_dn + @"\" + co + @"\tables.xml";
            if (File.Exists(path))
            {
                document2.Load(path);
            }
            else
            {
                // When tables.xml is missing, a minimal one is created in memory and saved below,
                // so later loads find the expected /top/tables layout.
                document2.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><tables/></top>");
            }
            ArrayList addkeys = new ArrayList();
            ArrayList delkeys = new ArrayList();
            XmlNode node4 = document2.SelectSingleNode("/top/tables/table/fname[.='" + fname + "']/..");
            if (node4 != null)
            {
                // The key differences must be worked out before the stored content is overwritten
                // on the next line, because they are read from the old mkey.
                this.UpdateMKey(node4, node, addkeys, delkeys);
                node4.InnerXml = node.InnerXml;
            }
            else
            {
                XmlNode node5 = document2.SelectSingleNode("/top/tables");
                if (node5 != null)
                {
                    XmlNode newChild = document2.CreateNode(XmlNodeType.Element, "table", "");
                    newChild.InnerXml = node.InnerXml;
                    node5.AppendChild(newChild);
                    this.MakeZeroData(co, fname);
                }
            }
            document2.Save(path);
            this.WriteBaseXml(co, fname, xmsg);
            this.UpdateTable(dblst, co, fname, addkeys, delkeys, sht);
            return 0;
        }

        /// <summary>
        /// Writes xmsg as m_dn\co\base\fname.xml, creating the folders and overwriting any older
        /// schema. xmsg must be a well-formed XML document, or LoadXml throws before anything is
        /// written.
        /// </summary>
        public int WriteBaseXml(string co, string fname, string xmsg)
        {
            CheckName(co);
            CheckName(fname);
            string path = this.m_dn + @"\" + co;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path = path + @"\base";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path = this.m_dn + @"\" + co + @"\base\" + fname + ".xml";
            XmlDocument document = new XmlDocument();
            document.LoadXml(xmsg);
            document.Save(path);
            return 0;
        }

        /// <summary>
        /// Deletes the table's schema file if present; the result is always 0.
        /// </summary>
        public int DeleteBaseXml(string co, string fname)
        {
            CheckName(co);
            CheckName(fname);
            string path = this.m_dn + @"\" + co + @"\base\" + fname + ".xml";
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return 0;
        }

        /// <summary>
        /// Removes a table's entry from tables.xml and deletes its data folder under m_db. The file
        /// is saved even when the table was not listed. A missing tables.xml makes it a no-op.
        /// </summary>
        public int DeleteTableNode(string co, string fname)
        {
            CheckName(co);
            CheckName(fname);
            XmlDocument document = new XmlDocument();
            string path = this.m_dn + @"\" + co + @"\tables.xml";
            if (File.Exists(path))
            {
                document.Load(path);
                XmlNode node = document.SelectSingleNode("/top/tables");
                XmlNode oldChild = node.SelectSingleNode("table/fname[.='" + fname + "']/..");
                if (oldChild != null)
                {
                    node.RemoveChild(oldChild);
                    this.DeleteTohData(co, fname);
                }
                document.Save(path);
            }
            return 0;
        }

        /// <summary>
        /// Deletes the whole m_db\co\fname data folder through DirUtil, if it exists.
        /// </summary>
        public int DeleteTohData(string co, string fname)
        {
            CheckName(co);
            CheckName(fname);
            string path = this.m_db + @"\" + co + @"\" + fname;
            if (Directory.Exists(path))
            {
                new DirUtil().DirectoryDelete(path);
            }
            return 0;
        }

        private static bool IsPathName(string name)
        {
            // Accepts a name that is non-null, is not made only of spaces and dots (so "." and
            // ".." fail), and has none of the characters that Path.GetInvalidFileNameChars
            // reports. On Windows those include the path separators, so "a\b" also fails.
            return (name != null) && (name.Trim(new char[] { ' ', '.' }).Length > 0) && (name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
        }

        private static void CheckName(string name)
        {
            // The throwing form of IsPathName, called before a name is used to build a path; the
            // exception stops the operation before any file is touched.
            if (!IsPathName(name))
            {
                throw new ArgumentException("invalid name: " + name);
            }
        }

        /// <summary>
        /// Matches on both co and table name and returns the first match, or null.
        /// </summary>
        public OpenDbInfo GetDbInfoByTable(ArrayList dblst, string co, string fname)
        {
            for (int i = 0; i < dblst.Count; i++)
            {
                OpenDbInfo info = (OpenDbInfo) dblst[i];
                if ((info.m_co == co) && (info.m_table == fname))
                {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// Makes dblst match tables.xml for one table. A table that is not yet open is opened
        /// through AddDbInfo with the co-wide settings. A table that is already open gets
        /// UpdateDbInfo with the key changes. Returns 0 in every case, including when the co or the
        /// table is not found.
        /// </summary>
        public int UpdateTable(ArrayList dblst, string co, string fname, ArrayList addkeys, ArrayList delkeys, Hashtable sht)
        {
            OpenDbInfo dbInfoByTable = this.GetDbInfoByTable(dblst, co, fname);
            if (dbInfoByTable == null)
            {
                string myhost = this.GetMyHost();
                XmlNode coTable = this.GetCoTable(co);
                if (coTable != null)
                {
                    XmlNode node2 = coTable.SelectSingleNode("/top");
                    int newdb = XmlUtil.GetInnerInt(node2, "new", 2);
                    int zload = XmlUtil.GetInnerInt(node2, "LoadZKey", 0);
                    int zcount = XmlUtil.GetInnerInt(node2, "ZCount", 0);
                    int newnextid = XmlUtil.GetInnerInt(node2, "newnextid", 1);
                    int binary = XmlUtil.GetInnerInt(node2, "Binary", 0);
                    XmlNode tbNode = coTable.SelectSingleNode("tables/table/fname[.='" + fname + "']/..");
                    if (tbNode != null)
                    {
                        this.AddDbInfo(dblst, co, tbNode, newdb, zload, zcount, newnextid, myhost, binary);
                    }
                }
                return 0;
            }
            // Only the new element is read on this path, defaulting to 2; the other co-wide
            // settings apply only when a table is first opened.
            XmlNode node1 = this.GetCoTable(co);
            if (node1 != null)
            {
                int num = 2;
                XmlNode node3 = node1.SelectSingleNode("/top/new");
                if (node3 != null)
                {
                    num = Convert.ToInt32(node3.InnerText);
                }
                XmlNode node4 = node1.SelectSingleNode("tables/table/fname[.='" + fname + "']/..");
                if (node4 != null)
                {
                    this.UpdateDbInfo(dbInfoByTable, co, node4, num, addkeys, delkeys, sht);
                }
            }
            return 0;
        }

        /// <summary>
        /// Preload state for one idx/skey folder: mload is the byte budget in units of 0xf4240, and
        /// m_loadpcode holds the loaded LoadPcodeInfo bitmaps.
        /// </summary>
        public class SubMemoryInfo
        {
            public string db = "";
            public int mload;
            public ArrayList m_loadpcode = new ArrayList();
            public string skey = "";
        }

        public class XdbPathInfo
        {
            /// <summary>
            /// XdbPathItem entries, in the order of the requested paths or of the schema leaves.
            /// </summary>
            public ArrayList Items = new ArrayList();
        }

        /// <summary>
        /// One parsed schema field. type is 0 for an explicit "@" path, 1 for a schema field or a
        /// built-in row, and -1 until set. mult and uniq become 1 when the field's flags contain
        /// "Mult" or "uniq".
        /// </summary>
        public class XdbPathItem
        {
            public string name = "";
            public int mult;
            public string shortname = "";
            public string title = "";
            public int type = -1;
            public int uniq;
        }
    }
}
