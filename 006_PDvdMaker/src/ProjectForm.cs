/*
 * Manages one project. ProjectForm_Load reads Project.xml from m_pdn into m_doc and fills
 * listView2 with the registered documents. listView1 holds candidates from the disc in m_cdrom,
 * listed either in full (GoAllList) or filtered by a saved .rrx search expression (GoKensakuList,
 * updateSiki_GoList). Registering selected candidates (TohPatDat → CopyPatDat) copies their files
 * into m_pdn\Work\<ks>\ and adds Doc, KsInfo, KeyInfo and DvdInfo nodes to m_doc; DelPatDat,
 * TohInfoClear and ClearAllToh undo this. Mutating paths save Project.xml, then stamp the
 * project's date in m_cdn\Project.xml through UpdateProjectData. m_pfile, m_pdn and m_cdn must be
 * set before the form loads, and the form must be an MDI child of a MainForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using EvsaVik;
using zallaRen;
using System.Collections;

namespace PDvdMaker
{
    public partial class ProjectForm : Form
    {
        /// <summary>
        /// Restores and saves the window position and the column widths of both lists;
        /// ProjectForm_Load uses it without a null check, so it must be assigned before the form is
        /// shown.
        /// </summary>
        public Profile m_pfile = null;

        /// <summary>
        /// Project name looked up as Project[Name=...] in m_cdn\Project.xml by UpdateProjectData.
        /// </summary>
        public string m_pname = "";
        /// <summary>
        /// Project folder: holds this project's Project.xml and the Work tree of copied files, and
        /// is the path whose drive DispDiskFree and the size checks measure.
        /// </summary>
        public string m_pdn = "";
        /// <summary>
        /// Folder that holds Siki\User\*.rrx search expressions and the shared Project.xml listing
        /// all projects.
        /// </summary>
        public string m_cdn = "";
        public string m_rrx = "";

        /// <summary>
        /// Stays null when Project.xml is missing at load; GetProjectInfo, SetProjectInfo,
        /// IsAppendCdrom, MakeKeyInfo and MakeCdInfo check for that.
        /// </summary>
        public XmlDocument m_doc = null;

        /// <summary>
        /// Source disc whose m_cdlst entries feed listView1; null until assigned, and SetDvdInfo
        /// enables comboBox1 only when it is set.
        /// </summary>
        public PCdrom m_cdrom = null;

        /// <summary>
        /// MDI parent, assigned in ProjectForm_Load; supplies the ks, key and ipc lookup nodes,
        /// m_ai and the toolbar buttons this form toggles.
        /// </summary>
        public MainForm m_mform = null;

        /// <summary>
        /// Set to 1 by SetSiki while it selects the stored expression, so that
        /// comboBox1_SelectedIndexChanged does not write Rrk back and save the document during
        /// loading.
        /// </summary>
        public int m_setting = 0;

        /// <summary>
        /// Read from ProjectInfo/NotPdf by SetWorkList; when true CopyPatDat does not copy the
        /// document's .pdf file.
        /// </summary>
        public bool m_nopdf = false;

        /// <summary>
        /// Receives the AND/OR results raised by the search engine through mycr_CalcAnd and
        /// mycr_CalcOr.
        /// </summary>
        public ByteFunc m_bf1 = new ByteFunc();
        public ProjectForm()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Orders listView2 rows by the string in the Tag of SubItems[1], built as the three-digit
        /// ks sort number followed by wpn. Sort 3 with wpn "A1" gives "003A1", so rows group by ks
        /// sort order and then by wpn. Each row must carry that string tag; SetWorkList and
        /// CopyPatDat both set it.
        /// </summary>
        public class ListViewItemComparer : System.Collections.IComparer
        {
            public ListViewItemComparer()
            {
            }
            public int Compare(Object x, Object y)
            {
                ListViewItem lv1 = (ListViewItem)x;
                ListViewItem lv2 = (ListViewItem)y;
                int ret = 0;
                string str1 = (string)lv1.SubItems[1].Tag;
                string str2 = (string)lv2.SubItems[1].Tag;
                ret = str1.CompareTo(str2);
                return ret;
            }
        }
        /// <summary>
        /// Assigning a new sorter makes the ListView sort its current rows with the comparer.
        /// </summary>
        public void SortWorkList()
        {
            this.listView2.ListViewItemSorter = new ListViewItemComparer();
        }

        /// <summary>
        /// Walks every KsInfo under /top/KsInfos and each Doc in its Docs child, adding one
        /// listView2 row of hdate, wpn and title per Doc. The Doc node is kept in the row's Tag so
        /// DelPatDat can remove exactly that node later. Each KsInfo is expected to have a Docs
        /// child, as CopyPatDat always creates one.
        /// </summary>
        public void SetWorkList()
        {
            XmlNode ksNodes;

            ksNodes = m_doc.SelectSingleNode("/top/ProjectInfo");
            // Read here because SetWorkList is the first step of loading; CopyPatDat later depends
            // on m_nopdf.
            m_nopdf = XmlUtil.GetInnerBool(ksNodes, "NotPdf", false);

            ksNodes = m_doc.SelectSingleNode("/top/KsInfos");

            for (int i = 0; i < ksNodes.ChildNodes.Count; i++)
            {
                XmlNode docNodes = ksNodes.ChildNodes[i].SelectSingleNode("Docs");
                for (int j = 0; j < docNodes.ChildNodes.Count; j++)
                {
                    string hdate = XmlUtil.GetInnerText(docNodes.ChildNodes[j], "hdate", "");
                    string wpn = XmlUtil.GetInnerText(docNodes.ChildNodes[j], "wpn", "");
                    string ks = XmlUtil.GetInnerText(docNodes.ChildNodes[j], "ks", "");
                    string title = XmlUtil.GetInnerText(docNodes.ChildNodes[j], "title", "");
                    ListViewItem lvi = new ListViewItem(hdate);
                    lvi.SubItems.Add(wpn);
                    lvi.SubItems.Add(title);
                    lvi.Tag = docNodes.ChildNodes[j];
                    // Uses the MainForm ks table, which is why ProjectForm_Load assigns m_mform
                    // before calling this method.
                    int sno = GetSortNoByKs(ks);
                    // Example: a ks with sort 12 and wpn "B7" gives the key "012B7"; an unknown ks
                    // gives sort -1, formatted "-001".
                    lvi.SubItems[1].Tag = sno.ToString("000") + wpn;
                    listView2.Items.Add(lvi);
                }
            }
            SortWorkList(); 
        }
        /// <summary>
        /// Fills comboBox1 with a blank entry followed by the base names of the .rrx files in
        /// m_cdn\Siki\User, creating Siki and Siki\User on first use, and then selects the
        /// expression name saved as Rrk in ProjectInfo.
        /// </summary>
        public void SetSiki()
        {
            XmlNode ksNode = m_doc.SelectSingleNode("/top/ProjectInfo");
            string rrx = XmlUtil.GetInnerText(ksNode, "Rrk", "");
            // Index 0 means no expression; GoKensakuList and UpdateSikiFunc act only when the
            // selected index is above 0.
            this.comboBox1.Items.Add("");

            string ssdn = m_cdn + @"\Siki";
            if (!Directory.Exists(ssdn))
            {
                Directory.CreateDirectory(ssdn);
            }
            ssdn += @"\User";
            if (!Directory.Exists(ssdn))
            {
                Directory.CreateDirectory(ssdn);
            }

            string[] files = Directory.GetFiles(ssdn, "*.rrx");
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo finfo = new FileInfo(files[i]);
                // Removes the four characters of ".rrx": "patent.rrx" becomes "patent", which
                // GoKensakuList turns back into a path by appending ".rrx".
                this.comboBox1.Items.Add(finfo.Name.Substring(0, finfo.Name.Length - 4));
            }
            // Guard on while the saved name is applied, so the change event does not resave
            // Project.xml.
            m_setting = 1;
            this.comboBox1.Text = rrx;
            m_setting = 0;
        }
        
        /// <summary>
        /// Counts Doc elements across all KsInfo entries and shows the total in textBox1.
        /// </summary>
        public void SetTohCount()
        {
            XmlNodeList ksNodes = m_doc.SelectNodes("/top/KsInfos/KsInfo/Docs/Doc");
            this.textBox1.Text = ksNodes.Count.ToString();

        }

        /// <summary>
        /// Same count as SetTohCount, returned instead of shown; 0 when no nodes are returned.
        /// </summary>
        public int GetTohCount()
        {
            int c = 0;
            XmlNodeList ksNodes = m_doc.SelectNodes("/top/KsInfos/KsInfo/Docs/Doc");
            if (ksNodes != null)
            {
                c = ksNodes.Count;
            }
            return c;
        }


        /// <summary>
        /// Rebuilds comboBox2 with one line per DvdInfo, its Ver, HDate, CdType, NBan and Ban
        /// joined by single spaces, and selects the first line when any exist.
        /// </summary>
        public void SetTohInfo()
        {
            this.comboBox2.Items.Clear();
            XmlNode ksNode = m_doc.SelectSingleNode("/top/DvdInfos");

            for (int i = 0; i < ksNode.ChildNodes.Count; i++)
            {
                string ver = XmlUtil.GetInnerText(ksNode.ChildNodes[i], "Ver", "");
                string hdate = XmlUtil.GetInnerText(ksNode.ChildNodes[i], "HDate", "");
                string ctype = XmlUtil.GetInnerText(ksNode.ChildNodes[i], "CdType", "");
                string nban = XmlUtil.GetInnerText(ksNode.ChildNodes[i], "NBan", "");
                string ban = XmlUtil.GetInnerText(ksNode.ChildNodes[i], "Ban", "");
                this.comboBox2.Items.Add(ver + " " + hdate + " " + ctype + " " + nban + " " + ban);
            }
            if (this.comboBox2.Items.Count > 0)
            {
                this.comboBox2.SelectedIndex = 0;
            }

        }

        /// <summary>
        /// Shows drive usage for m_pdn on progressBar1, whose designer Maximum is 10000. The first
        /// GetDriveFree result is parsed and scaled by 100, so "92.5" becomes 9250, above 9000, and
        /// turns the bar red. The parsed value has to stay within 0 to 100, because
        /// ProgressBar.Value throws outside 0..Maximum.
        /// </summary>
        public void DispDiskFree()
        {
            DirUtil dirutil = new DirUtil();
            string str = dirutil.GetDriveFree(m_pdn, 10);
            double v = Convert.ToDouble(str) * 100.0;
            this.progressBar1.Value = (int)v;
            if (v > 9000)
            {
                this.progressBar1.ForeColor = Color.Red;
            }
            else
            {
                this.progressBar1.ForeColor = Color.Blue;
            }
            // A second call whose result is placed in the tooltip, followed by a GByte unit.
            str = dirutil.GetDriveFree(m_pdn,3);
            this.toolTip1.SetToolTip(this.progressBar1, "ディスク空き容量：" + str + " GByte");

        }

        /// <summary>
        /// Restores layouts, takes the MDI parent, then loads Project.xml. m_mform has to be
        /// assigned before SetWorkList, which needs it for sort numbers. SetTohInfo runs last so
        /// comboBox2 reflects the loaded DvdInfos.
        /// </summary>
        private void ProjectForm_Load(object sender, EventArgs e)
        {
            m_pfile.OpenWindowRec(this, "ProjectForm");
            m_pfile.OpenListViewColumn(this.listView1, "ProjectForm1");
            m_pfile.OpenListViewColumn(this.listView2, "ProjectForm2");
            m_mform = (MainForm)this.MdiParent;
            if (File.Exists(m_pdn + @"\Project.xml"))
            {
                m_doc = new XmlDocument();
                m_doc.Load(m_pdn + @"\Project.xml");
                SetWorkList();
                SetSiki();
                SetTohCount();
                SetTohInfo();
            }
            else
            {
                // m_doc stays null on this path, and the form stays open without registered data.
                MessageBox.Show("プロジェクト設定ファイルがありません。");
            }
            // Runs whether or not the project file was found.
            DispDiskFree();
        }

        /// <summary>
        /// Saves layouts under the same keys ProjectForm_Load reads, so widths persist between
        /// sessions.
        /// </summary>
        private void ProjectForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_pfile.SaveListViewColumn(this.listView1, "ProjectForm1");
            m_pfile.SaveListViewColumn(this.listView2, "ProjectForm2");
            m_pfile.SaveWindowRec(this, "ProjectForm");
        }

        /// <summary>
        /// Returns def when no document is loaded or ProjectInfo is absent; otherwise XmlUtil
        /// supplies def for a missing tag.
        /// </summary>
        public string GetProjectInfo(string tag, string def)
        {
            string ret = def;
            if (m_doc != null)
            {
                XmlNode pNode = m_doc.SelectSingleNode("/top/ProjectInfo");
                if (pNode != null)
                {
                    ret = XmlUtil.GetInnerText(pNode, tag, def);
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes one ProjectInfo value, then saves Project.xml and stamps the project date; the
        /// save and stamp happen even when ProjectInfo is absent.
        /// </summary>
        public void SetProjectInfo(string tag, string val)
        {
            if (m_doc != null)
            {
                XmlNode pNode = m_doc.SelectSingleNode("/top/ProjectInfo");
                if (pNode != null)
                {
                    XmlUtil.SetInnerText(pNode, tag, val);
                }
                m_doc.Save(m_pdn + @"\Project.xml");
                UpdateProjectData();
            }
        }
        /// <summary>
        /// Returns false only when DvdInfos already has entries and none has an MVer equal to the
        /// disc's m_mver. Existing MVer 3 against a disc with m_mver 4 gives false. An empty
        /// DvdInfos or no loaded document gives true.
        /// </summary>
        public bool IsAppendCdrom(PCdrom cdrom)
        {
            if (m_doc != null)
            {
                XmlNode pNode = m_doc.SelectSingleNode("/top/DvdInfos");
                if (pNode.ChildNodes.Count > 0)
                {
                    XmlNode pNode1 = pNode.SelectSingleNode("DvdInfo[MVer='" + cdrom.m_mver + "']");
                    if (pNode1 == null)
                    {
                        return false;
                    }
                }
            }
            return true;

        }

        /// <summary>
        /// Enables the search combo only when a disc is attached and empties the candidate list and
        /// its count, so the caller has to refill listView1 afterwards.
        /// </summary>
        public void SetDvdInfo()
        {
            if (m_cdrom != null)
            {
                this.comboBox1.Enabled = true;
            }
            else
            {
                this.comboBox1.Enabled = false;
            }
            this.listView1.Items.Clear();
            this.textBox2.Text = "";

        }
        /// <summary>
        /// Linear scan of listView2 for a row whose date column and wpn column both match;
        /// GoAllList calls it once per candidate.
        /// </summary>
        public bool IsIncToh(string hdate, string wpn)
        {
            for (int i = 0; i < this.listView2.Items.Count; i++)
            {
                if ((this.listView2.Items[i].SubItems[0].Text == hdate) &&
                    (this.listView2.Items[i].SubItems[1].Text == wpn))
                {
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Rebuilds listView1 from every disc entry that IsKetuban does not reject, and returns the
        /// number of rows. Each row shows ks, wpn, title and applicant names joined by " / ", so
        /// names "A" and "B" give "A / B". Rows already registered for this disc's o_hdate are
        /// tinted LightSteelBlue. With no disc the list is left as it is, but the count text is
        /// still refreshed.
        /// </summary>
        public int GoAllList()
        {
            if (m_cdrom != null)
            {
                this.listView1.Items.Clear();
                for (int i = 0; i < m_cdrom.m_cdlst.Count; i++)
                {
                    MainInfo mi = (MainInfo)m_cdrom.m_cdlst[i];
                    if (!m_cdrom.IsKetuban(mi))
                    {
                        ListViewItem lvi = new ListViewItem(mi.ks);
                        lvi.SubItems.Add(mi.wpn);
                        lvi.SubItems.Add(mi.title);
                        string aps = "";
                        for (int j = 0; j < mi.pa.Count; j++)
                        {
                            if (aps != "") aps += " / ";
                            CdPaInfo ai = (CdPaInfo)mi.pa[j];
                            aps += ai.name;
                        }
                        lvi.SubItems.Add(aps);
                        lvi.Tag = mi;
                        if (IsIncToh(m_cdrom.o_hdate, mi.wpn))
                        {
                            lvi.BackColor = Color.LightSteelBlue;
                        }
                        this.listView1.Items.Add(lvi);
                    }
                }
            }
            // Shown as selected/total, for example "0/25" right after a rebuild.
            this.textBox2.Text = this.listView1.SelectedItems.Count.ToString() + "/" + this.listView1.Items.Count.ToString();

            return this.listView1.Items.Count;
        }

        /// <summary>
        /// Does nothing when the source is missing. File.Copy without an overwrite flag throws
        /// IOException if the target exists, which the catch in CopyPatDat handles.
        /// </summary>
        public static void PatCopy(string source, string dest)
        {
            if (File.Exists(source))
            {
                File.Copy(source, dest);
            }
        }
        public static void PatCopyDir(string source, string dest)
        {
            if (Directory.Exists(source))
            {
                DirUtil dirutil = new DirUtil();
                dirutil.DirectoryCopy(source, dest);
            }
        }

        /// <summary>
        /// Adds a KeyInfo (Key, Name, keydoc, keylen, keynum) under pNode for each key of the
        /// disc's ks definition, skipping keys already present by Key text, so repeated
        /// registrations of the same ks add nothing twice. Requires m_cdrom to be set.
        /// </summary>
        public void MakeKeyInfo(XmlNode pNode, string ks)
        {
            if (m_doc != null)
            {
                CdKsInfo ksi = m_cdrom.GetKsInfo(ks);
                for (int i = 0; i < ksi.keyar.Count; i++)
                {
                    CdKeyListInfo kli = (CdKeyListInfo)ksi.keyar[i];
                    XmlNode xNode = pNode.SelectSingleNode("KeyInfo[Key='" + kli.key + "']");
                    if (xNode == null)
                    {
                        xNode = m_doc.CreateNode(XmlNodeType.Element, "KeyInfo", "");
                        XmlUtil.SetInnerText(xNode, "Key", kli.key);
                        XmlUtil.SetInnerText(xNode, "Name", kli.name);
                        XmlUtil.SetInnerInt(xNode, "keydoc", kli.keydoc);
                        XmlUtil.SetInnerInt(xNode, "keylen", kli.keylen);
                        XmlUtil.SetInnerInt(xNode, "keynum", kli.keynum);
                        pNode.AppendChild(xNode);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a per-document .key file whose root is top/KeyDatas, with one KeyData per key
        /// holding its data strings as Data elements. Trailing NUL characters are trimmed, so
        /// "abc\0\0" is stored as "abc". XmlDocument.Save writes with the Shift_JIS encoding named
        /// in the declaration.
        /// </summary>
        public void MakeKeyData(MainInfo mi, string fname)
        {
            XmlDocument mdoc = new XmlDocument();
            mdoc.LoadXml(@"<?xml version=""1.0"" encoding=""Shift_JIS""?><top><KeyDatas/></top>");
            XmlNode pNode = mdoc.SelectSingleNode("/top/KeyDatas");

            char[] arr = new char[1];
            arr[0] = '\x0';
            for (int i = 0; i < mi.keyar.Count; i++)
            {
                MainKeyInfo mKi = (MainKeyInfo)mi.keyar[i];
                XmlNode xNode = mdoc.CreateNode(XmlNodeType.Element, "KeyData", "");
                XmlUtil.SetInnerText(xNode, "Key", mKi.key);
                XmlNode xNodep = mdoc.CreateNode(XmlNodeType.Element, "Datas", "");
                for (int j = 0; j < mKi.datar.Count; j++)
                {
                    XmlNode xNodec = mdoc.CreateNode(XmlNodeType.Element, "Data", "");
                    string dat = (string)mKi.datar[j];
                    xNodec.InnerText = dat.TrimEnd(arr);
                    xNodep.AppendChild(xNodec);
                }
                xNode.AppendChild(xNodep);
                pNode.AppendChild(xNode);
            }
            mdoc.Save(fname);
        }


        /// <summary>
        /// Looks up the ks element whose key equals the upper-cased ks in MainForm's table and
        /// returns its sort value. "a" matches key "A". Returns -1 when the table is missing, no
        /// element matches, or the sort value is absent.
        /// </summary>
        public int GetSortNoByKs(string ks)
        {
            int ret = -1;
            if (m_mform.m_ksNode != null)
            {
                XmlNode ksNode = m_mform.m_ksNode.SelectSingleNode("ks[key='" + ks.ToUpper() + "']");
                if (ksNode != null)
                {
                    ret = XmlUtil.GetInnerInt(ksNode, "sort", -1);
                }
            }
            return ret;
        }
        /// <summary>
        /// Size in bytes of an existing file, or 0 when it is absent.
        /// </summary>
        public long PatCopySize(string source)
        {
            if (File.Exists(source))
            {
                FileInfo finfo = new FileInfo(source);
                return finfo.Length;
            }
            return 0;
        }
        /// <summary>
        /// Builds the same document as MakeKeyData without saving it and returns the character
        /// count of InnerXml as the size estimate for the .key file.
        /// </summary>
        public long MakeKeyDataSize(MainInfo mi)
        {
            XmlDocument mdoc = new XmlDocument();
            mdoc.LoadXml(@"<?xml version=""1.0"" encoding=""Shift_JIS""?><top><KeyDatas/></top>");
            XmlNode pNode = mdoc.SelectSingleNode("/top/KeyDatas");

            char[] arr = new char[1];
            arr[0] = '\x0';
            for (int i = 0; i < mi.keyar.Count; i++)
            {
                MainKeyInfo mKi = (MainKeyInfo)mi.keyar[i];
                XmlNode xNode = mdoc.CreateNode(XmlNodeType.Element, "KeyData", "");
                XmlUtil.SetInnerText(xNode, "Key", mKi.key);
                XmlNode xNodep = mdoc.CreateNode(XmlNodeType.Element, "Datas", "");
                for (int j = 0; j < mKi.datar.Count; j++)
                {
                    XmlNode xNodec = mdoc.CreateNode(XmlNodeType.Element, "Data", "");
                    string dat = (string)mKi.datar[j];
                    xNodec.InnerText = dat.TrimEnd(arr);
                    xNodep.AppendChild(xNodec);
                }
                xNode.AppendChild(xNodep);
                pNode.AppendChild(xNode);
            }
            return mdoc.InnerXml.Length;
        }
        /// <summary>
        /// Sums the sizes of the numbered files source + "000001.pdf", "000002.pdf" and so on,
        /// stopping at the first missing number. With 000001 and 000002 present and 000003 absent,
        /// 000004 is never counted.
        /// </summary>
        public long PatAmenSize(string source)
        {
            long size = 0;
            for (int i = 1; i < 999999; i++)
            {
                if (File.Exists(source + i.ToString("000000") + ".pdf"))
                {
                    FileInfo finfo = new FileInfo(source + i.ToString("000000") + ".pdf");
                    size += finfo.Length;
                }
                else return size;
            }
            return size;
        }
        /// <summary>
        /// Estimates the bytes CopyPatDat will copy for one document. It returns 0 when the .pos
        /// file is already in Work, the same test CopyPatDat uses to skip the copy.
        /// </summary>
        public long GetCopyFileSize(string ppath, MainInfo mi)
        {
            long ret = 0;
            if (!File.Exists(m_pdn + @"\Work\" + mi.ks + @"\" + mi.file + ".pos"))
            {
                ret += PatCopySize(ppath + ".xml");
                ret += PatCopySize(ppath + ".tif");
                ret += PatCopySize(ppath + ".pos");
                ret += PatCopySize(ppath + ".txt");
                ret += PatCopySize(ppath + ".img");
                DirUtil dirutil = new DirUtil();
                ret += dirutil.GetDirectorySize(ppath);
                ret += PatAmenSize(ppath);
                ret += this.MakeKeyDataSize(mi);
            }
            return ret;
        }
        /// <summary>
        /// Copies numbered PDFs with the same stop-at-first-gap rule as PatAmenSize; the number is
        /// appended to dist, so "...\X" receives "...\X000001.pdf".
        /// </summary>
        public static void PatCopyAmen(string source, string dist)
        {
            for (int i = 1; i < 999999; i++)
            {
                if (File.Exists(source + i.ToString("000000") + ".pdf"))
                {
                    File.Copy(source + i.ToString("000000") + ".pdf",
                               dist + i.ToString("000000") + ".pdf");
                }
                else
                {
                    return;
                }
            }
        }



        /// <summary>
        /// Registers one disc document and returns "" on success, or a message otherwise. It checks
        /// free space, makes sure Work\&lt;ks&gt; exists, and finds or creates the KsInfo with
        /// Name, buflen and Bus values, merging in any new Bu values. It then merges KeyInfos and
        /// makes sure Docs exists. Only when the .pos file is absent does it copy the files, write
        /// the .key file, append a Doc node and add a listView2 row. The caller saves m_doc.
        /// </summary>
        public string CopyPatDat(MainInfo mi)
        {
            string ppath = mi.GetPatPath(m_cdrom.m_dn, m_cdrom.m_pver);

            long size = GetCopyFileSize(ppath, mi);
            DirUtil dirutil = new DirUtil();
            long diskf = dirutil.GetDriveFree(m_pdn);
            // Keeps a margin of 10,000,000 bytes: an estimate of 5,000,000 bytes needs more than
            // 15,000,000 free.
            if(size + 10000000 < diskf)
            {

                if (!Directory.Exists(m_pdn + @"\Work\" + mi.ks))
                {
                    Directory.CreateDirectory(m_pdn + @"\Work\" + mi.ks);
                }

                XmlNode ks1Node = m_doc.SelectSingleNode("/top/KsInfos");
                XmlNode ksNode = ks1Node.SelectSingleNode("KsInfo[Ks='" + mi.ks + "']");
                if (ksNode == null)
                {
                    ksNode = m_doc.CreateNode(XmlNodeType.Element, "KsInfo", "");
                    XmlUtil.SetInnerText(ksNode, "Ks", mi.ks);
                    CdKsInfo cksInfo = m_cdrom.GetKsInfo(mi.ks);

                    XmlUtil.SetInnerText(ksNode, "Name", cksInfo.name);
                    XmlUtil.SetInnerInt(ksNode, "buflen", cksInfo.buflen);

                    XmlNode bsNode = m_doc.CreateNode(XmlNodeType.Element, "Bus", "");
                    for (int i = 0; i < cksInfo.bar.Count; i++)
                    {
                        XmlNode buNode = m_doc.CreateNode(XmlNodeType.Element, "Bu", "");
                        buNode.InnerText = (string)cksInfo.bar[i];
                        bsNode.AppendChild(buNode);
                    }
                    ksNode.AppendChild(bsNode);

                    ks1Node.AppendChild(ksNode);
                }
                else
                {
                    XmlNode bNode = ksNode.SelectSingleNode("Bus");
                    if (bNode != null)
                    {
                        CdKsInfo cksInfo = m_cdrom.GetKsInfo(mi.ks);
                        for (int i = 0; i < cksInfo.bar.Count; i++)
                        {
                            // Matches a Bu whose text equals the value, so only values not yet
                            // recorded are appended.
                            XmlNode bu1Node = bNode.SelectSingleNode("Bu[.='" + (string)cksInfo.bar[i] + "']");
                            if (bu1Node == null)
                            {
                                XmlNode buNode = m_doc.CreateNode(XmlNodeType.Element, "Bu", "");
                                buNode.InnerText = (string)cksInfo.bar[i];
                                bNode.AppendChild(buNode);
                            }
                        }
                    }
                }
                // KsInfo, Bus and KeyInfos are brought up to date even when the document itself
                // turns out to be registered already.
                XmlNode piNode1 = ksNode.SelectSingleNode("KeyInfos");
                if (piNode1 == null)
                {
                    piNode1 = m_doc.CreateNode(XmlNodeType.Element, "KeyInfos", "");
                    ksNode.AppendChild(piNode1);
                }
                this.MakeKeyInfo(piNode1, mi.ks);

                XmlNode piNode = ksNode.SelectSingleNode("Docs");
                if (piNode == null)
                {
                    piNode = m_doc.CreateNode(XmlNodeType.Element, "Docs", "");
                    ksNode.AppendChild(piNode);
                }

                try
                {
                    // The .pos file marks a document as registered; skipping here avoids duplicate
                    // Doc nodes and File.Copy failing on existing targets.
                    if (!File.Exists(m_pdn + @"\Work\" + mi.ks + @"\" + mi.file + ".pos"))
                    {
                        PatCopy(ppath + ".xml", m_pdn + @"\Work\" + mi.ks + @"\" + mi.file + ".xml");
                        PatCopy(ppath + ".tif", m_pdn + @"\Work\" + mi.ks + @"\" + mi.file + ".tif");
                        // The .pos file is copied third; if a later copy throws, the handler below
                        // removes the files copied so far, the .pos among them.
                        PatCopy(ppath + ".pos", m_pdn + @"\Work\" + mi.ks + @"\" + mi.file + ".pos");
                        PatCopy(ppath + ".txt", m_pdn + @"\Work\" + mi.ks + @"\" + mi.file + ".txt");
                        PatCopy(ppath + ".img", m_pdn + @"\Work\" + mi.ks + @"\" + mi.file + ".img");
                        if (!m_nopdf)
                        {
                            PatCopy(ppath + ".pdf", m_pdn + @"\Work\" + mi.ks + @"\" + mi.file + ".pdf");
                        }
                        PatCopyDir(ppath, m_pdn + @"\Work\" + mi.ks + @"\" + mi.file);
                        PatCopyAmen(ppath, m_pdn + @"\Work\" + mi.ks + @"\" + mi.file);
                        this.MakeKeyData(mi, m_pdn + @"\Work\" + mi.ks + @"\" + mi.file + ".key");
                        XmlNode xNode = m_doc.CreateNode(XmlNodeType.Element, "Doc", "");
                        XmlUtil.SetInnerText(xNode, "ks", mi.ks);
                        XmlUtil.SetInnerText(xNode, "bk", mi.bk);
                        XmlUtil.SetInnerText(xNode, "file", mi.file);
                        XmlUtil.SetInnerText(xNode, "pn", mi.pn);
                        XmlUtil.SetInnerText(xNode, "an", mi.an);
                        XmlUtil.SetInnerText(xNode, "wpn", mi.wpn);
                        XmlUtil.SetInnerText(xNode, "title", mi.title);
                        XmlNode yNode = m_doc.CreateNode(XmlNodeType.Element, "sis", "");
                        for (int i = 0; i < mi.si.Count; i++)
                        {
                            XmlNode zNode = m_doc.CreateNode(XmlNodeType.Element, "si", "");
                            zNode.InnerText = (string)mi.si[i];
                            yNode.AppendChild(zNode);
                        }
                        xNode.AppendChild(yNode);
                        yNode = m_doc.CreateNode(XmlNodeType.Element, "ipcs", "");
                        for (int i = 0; i < mi.ipc.Count; i++)
                        {
                            XmlNode zNode = m_doc.CreateNode(XmlNodeType.Element, "ipc", "");
                            zNode.InnerText = (string)mi.ipc[i];
                            yNode.AppendChild(zNode);
                        }
                        xNode.AppendChild(yNode);
                        yNode = m_doc.CreateNode(XmlNodeType.Element, "pas", "");
                        for (int i = 0; i < mi.pa.Count; i++)
                        {
                            CdPaInfo ai = (CdPaInfo)mi.pa[i];
                            XmlNode zNode = m_doc.CreateNode(XmlNodeType.Element, "pa", "");
                            XmlUtil.SetInnerText(zNode, "co", ai.co);
                            XmlUtil.SetInnerText(zNode, "num", ai.num);

                            XmlUtil.SetInnerText(zNode, "name", ai.name);
                            yNode.AppendChild(zNode);
                        }
                        xNode.AppendChild(yNode);

                        // The disc date becomes the row's first column and is what IsIncToh and
                        // DelPatDat compare against.
                        XmlUtil.SetInnerText(xNode, "hdate", m_cdrom.o_hdate);
                        XmlUtil.SetInnerText(xNode, "cdtype", m_cdrom.o_cdtype);

                        piNode.AppendChild(xNode);
                        ListViewItem lvi = new ListViewItem(m_cdrom.o_hdate);
                        lvi.SubItems.Add(mi.wpn);
                        lvi.SubItems.Add(mi.title);
                        lvi.Tag = xNode;
                        int sno = GetSortNoByKs(mi.ks);
                        // Same key format as SetWorkList, so the comparer places the new row among
                        // the loaded ones.
                        lvi.SubItems[1].Tag = sno.ToString("000") + mi.wpn;
                        listView2.Items.Add(lvi);
                    }
                }
                catch (IOException)
                {
                    // Files copied before the failure are removed again, so a later attempt
                    // starts from an empty slot.
                    PatDelWork(m_pdn + @"\Work\" + mi.ks + @"\" + mi.file);
                    return "その他登録に失敗しました。";
                }
            }
            else
            {
                return "空き容量が足りません。";
            }
            return "";
        }
        /// <summary>
        /// Copies sdn\fname to odn\fname when the source exists; the copy throws if the target
        /// already exists.
        /// </summary>
        public void DvdCopyFile(string sdn, string odn, string fname)
        {
            if (File.Exists(sdn + @"\" + fname))
            {
                File.Copy(sdn + @"\" + fname, odn + @"\" + fname);
            }
        }
        public void DvdCopyDirctory(string sdn, string odn, string fname)
        {
            if (Directory.Exists(sdn + @"\" + fname))
            {
                DirUtil dirutil = new DirUtil();
                dirutil.DirectoryCopy(sdn + @"\" + fname, odn + @"\" + fname);
            }
        }

        public void MakeCdInfo(string wdn)
        {
            if (m_doc != null)
            {
                XmlNode ksNode = m_doc.SelectSingleNode("/top/DvdInfos");
                XmlNode pNode = ksNode.SelectSingleNode("DvdInfo[HDate='" + m_cdrom.o_hdate + "' and CdType='" + m_cdrom.o_cdtype + "']");
                if (pNode == null)
                {
                    pNode = m_doc.CreateNode(XmlNodeType.Element, "DvdInfo", "");
                    XmlUtil.SetInnerText(pNode, "CdType", m_cdrom.o_cdtype);
                    XmlUtil.SetInnerText(pNode, "HDate", m_cdrom.o_hdate);

                    XmlUtil.SetInnerText(pNode, "Ver", m_cdrom.ver);
                    XmlUtil.SetInnerText(pNode, "NBan", m_cdrom.nban);
                    XmlUtil.SetInnerText(pNode, "Ban", m_cdrom.ban);
                    XmlUtil.SetInnerInt(pNode, "PVer", m_cdrom.m_pver);
                    XmlUtil.SetInnerInt(pNode, "MVer", m_cdrom.m_mver);
                    ksNode.AppendChild(pNode);
                    SetTohInfo();
                }
                m_doc.Save(m_pdn + @"\Project.xml");

                // The support files therefore come from the disc in use when the folder is first
                // made; DeleteDvdInfo removes the folder when the project is cleared.
                if (!Directory.Exists(wdn + @"\DvdInfo"))
                {
                    Directory.CreateDirectory(wdn + @"\DvdInfo");
                    DvdCopyFile(m_cdrom.m_dn, wdn + @"\DvdInfo", "COPYRGHT");
                    DvdCopyFile(m_cdrom.m_dn, wdn + @"\DvdInfo", "COPYRIGHT");
                    DvdCopyFile(m_cdrom.m_dn, wdn + @"\DvdInfo", "SGMLDTD");
                    DvdCopyDirctory(m_cdrom.m_dn, wdn + @"\DvdInfo", "DTD");
                    DvdCopyDirctory(m_cdrom.m_dn, wdn + @"\DvdInfo", "XSL");
                    DvdCopyDirctory(m_cdrom.m_dn, wdn + @"\DvdInfo", "GAIJI");
                    DvdCopyDirctory(m_cdrom.m_dn, wdn + @"\DvdInfo", "SOFTWARE");
                }
            }
        }

        /// <summary>
        /// Stamps this project's Date in the shared project list with GetDateString(0); does
        /// nothing when the list file or the project entry is missing.
        /// </summary>
        public void UpdateProjectData()
        {
            string xdn = m_cdn + @"\Project.xml";
            if (File.Exists(xdn))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(xdn);
                XmlNode pNode = doc.SelectSingleNode("/top/Projects/Project[Name='" + m_pname + "']");
                if (pNode != null)
                {
                    StringUtil strutil = new StringUtil();
                    XmlUtil.SetInnerText(pNode, "Date", strutil.GetDateString(0));
                    doc.Save(xdn);
                }
            }
        }

        /// <summary>
        /// Registers the selected candidates in order, after recording the disc via MakeCdInfo.
        /// count starts at the current number of registered documents and rises for each selection.
        /// Without app info, the selection that takes it past 100 is refused. With 98 registered
        /// and five selected, two are added and the third stops the loop. Afterwards the count,
        /// Project.xml and the project date are always updated.
        /// </summary>
        public void TohPatDat()
        {
            if(!Directory.Exists(m_pdn + @"\Work"))
            {
                Directory.CreateDirectory(m_pdn + @"\Work");
            }
            MakeCdInfo(m_pdn + @"\Work") ;
            // The message does not end the method; with nothing selected the loop is skipped and
            // the saves below still run.
            if(this.listView1.SelectedItems.Count == 0)
            {
                MessageBox.Show("登録する公報を選択してください。");
            }
            int count = GetTohCount();
            for (int i = 0; i < this.listView1.SelectedItems.Count; i++)
            {
                string rstr = "";
                // Incremented for every selection, including documents CopyPatDat skips as already
                // registered.
                count++;
                if (!m_mform.m_ai.IsAppInfo())
                {
                    if (count > 100)
                    {
                        rstr = "試用版では１００件以上の登録は出来ません。";
                    }
                }
                if (rstr == "")
                {
                    rstr = CopyPatDat((MainInfo)this.listView1.SelectedItems[i].Tag);
                }
                if (rstr == "")
                {
                    this.listView1.SelectedItems[i].BackColor = Color.LightSteelBlue;
                }
                else
                {
                    MessageBox.Show(rstr);
                    // Ends the loop at the first failure; documents registered before it stay in
                    // m_doc and are saved below.
                    i = this.listView1.SelectedItems.Count;
                }
            }
            SetTohCount();
            m_doc.Save(m_pdn + @"\Project.xml");
            UpdateProjectData();
        }
        /// <summary>
        /// Registers the selection, then refreshes MainForm's toolbar state and the disk gauge.
        /// </summary>
        public void ExeToh()
        {
            TohPatDat();
            m_mform.SetProjectToolStripButton();
            DispDiskFree();
        }


        private void 登録TToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExeToh();
        }
        /// <summary>
        /// Selects every candidate row and registers them all in one TohPatDat pass.
        /// </summary>
        public void AllToh()
        {
            for (int i = 0; i < this.listView1.Items.Count; i++)
            {
                this.listView1.Items[i].Selected = true;
            }
            TohPatDat();
        }

        /// <summary>
        /// Registers the current selection, which includes the double-clicked row.
        /// </summary>
        private void listView1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            TohPatDat();
        }

        /// <summary>
        /// Marks every row selected; each change raises listView1_SelectedIndexChanged, which
        /// updates the count text and toolbar button.
        /// </summary>
        public void SelectAll()
        {
            for (int i = 0; i < this.listView1.Items.Count; i++)
            {
                this.listView1.Items[i].Selected = true;
            }
        }

        private void 全て選択SToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SelectAll();
        }

        /// <summary>
        /// Deletes a registered document's work files: the document, its image, position, text,
        /// image index, PDF and key files, its folder and its numbered PDFs.
        /// </summary>
        public void PatDelWork(string wf)
        {
            PatDel(wf + ".xml");
            PatDel(wf + ".tif");
            PatDel(wf + ".pos");
            PatDel(wf + ".txt");
            PatDel(wf + ".img");
            PatDel(wf + ".pdf");
            PatDel(wf + ".key");
            PatDelDir(wf);
            PatDelAmen(wf);
        }
        /// <summary>
        /// Deletes the file only when it exists.
        /// </summary>
        public void PatDel(string fname)
        {
            if (File.Exists(fname))
            {
                File.Delete(fname);
            }
        }
        /// <summary>
        /// Removes a document's folder through DirUtil when it exists.
        /// </summary>
        public void PatDelDir(string fname)
        {
            if(Directory.Exists(fname))
            {
                DirUtil dirutil = new DirUtil();
                dirutil.DirectoryDelete(fname);
            }
        }
        /// <summary>
        /// Deletes source + "000001.pdf", "000002.pdf" and so on, stopping at the first missing
        /// number, the same sequence PatCopyAmen creates.
        /// </summary>
        public void PatDelAmen(string source)
        {
            for (int i = 1; i < 999999; i++)
            {
                if (File.Exists(source + i.ToString("000000") + ".pdf"))
                {
                    File.Delete(source + i.ToString("000000") + ".pdf");
                }
                else
                {
                    return;
                }
            }
        }
        
        /// <summary>
        /// Unregisters the document behind a listView2 row. It uses the Doc node in the row's Tag
        /// to find ks and file, deletes the work files, removes the node from its KsInfo's Docs and
        /// drops the row. When the candidate list shows the same disc date, matching wpn rows go
        /// back to white. It does not save; callers save m_doc afterwards.
        /// </summary>
        public void DelPatDat(ListViewItem lvi)
        {
            XmlNode xNode = (XmlNode)lvi.Tag;
            string ks = XmlUtil.GetInnerText(xNode, "ks", "");
            string file = XmlUtil.GetInnerText(xNode, "file", "");
            XmlNode docNode = m_doc.SelectSingleNode("/top/KsInfos/KsInfo[Ks='" + ks + "']/Docs");

            PatDelWork(m_pdn + @"\Work\" + ks + @"\" + file);
            if (docNode != null)
            {
                docNode.RemoveChild(xNode);
            }
            this.listView2.Items.Remove(lvi);
            if (m_cdrom != null)
            {
                if (m_cdrom.o_hdate == lvi.SubItems[0].Text)
                {
                    for (int i = 0; i < this.listView1.Items.Count; i++)
                    {
                        if (this.listView1.Items[i].SubItems[1].Text == lvi.SubItems[1].Text)
                        {
                            this.listView1.Items[i].BackColor = Color.White;
                        }
                    }

                }
            }
        }


        private void 削除DToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.listView2.SelectedItems.Count == 0)
            {
                MessageBox.Show("削除する公報を選択してください。");
            }
            // Walks backwards because each removal shrinks SelectedItems; going forward would skip
            // rows.
            for (int i = this.listView2.SelectedItems.Count - 1; i > -1; i--)
            {
                this.DelPatDat(this.listView2.SelectedItems[i]);
            }
            // When the last document is gone, the disc records and KsInfos are cleared as well, so
            // the next registration starts fresh.
            if (this.listView2.Items.Count == 0)
            {
                this.TohInfoClear();
                m_mform.SetProjectToolStripButton();
            }
            SetTohCount();
            m_doc.Save(m_pdn + @"\Project.xml");
            UpdateProjectData();
            DispDiskFree();
        }

        /// <summary>
        /// Removes the disc support folder that MakeCdInfo copied into Work.
        /// </summary>
        public void DeleteDvdInfo()
        {
            if (Directory.Exists(m_pdn + @"\Work\DvdInfo"))
            {
                DirUtil dirutil = new DirUtil();
                dirutil.DirectoryDelete(m_pdn + @"\Work\DvdInfo");
            }
        }
        /// <summary>
        /// Empties DvdInfos and KsInfos with RemoveAll, clears comboBox2 and deletes Work\DvdInfo.
        /// When no disc is attached yet, it adopts MainForm's disc and resets the candidate list.
        /// The next TohPatDat recreates the DvdInfo through MakeCdInfo.
        /// </summary>
        public void TohInfoClear()
        {
            XmlNode pNode = m_doc.SelectSingleNode("/top/DvdInfos");
            pNode.RemoveAll();
            this.comboBox2.Items.Clear();
            pNode = m_doc.SelectSingleNode("/top/KsInfos");
            pNode.RemoveAll();
            DeleteDvdInfo();
            if (m_cdrom == null)
            {
                MainForm mform = (MainForm)this.MdiParent;
                if (mform.m_cdrom != null)
                {
                    m_cdrom = mform.m_cdrom;
                    SetDvdInfo();
                }
            }
        }
        /// <summary>
        /// Unregisters every row from last to first, clears the disc records, then saves and stamps
        /// the project.
        /// </summary>
        public void ClearAllToh()
        {
            for (int i = this.listView2.Items.Count - 1; i > -1; i--)
            {
                this.DelPatDat(this.listView2.Items[i]);
            }
            this.TohInfoClear();
            m_mform.SetProjectToolStripButton();
            SetTohCount();
            m_doc.Save(m_pdn + @"\Project.xml");
            UpdateProjectData();
        }

        private void 全クリアCToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("全てクリアします。いいですか？", "確認",
                                MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                ClearAllToh();
            }
            // The gauge is refreshed whether or not the user confirmed.
            DispDiskFree();
        }

        /// <summary>
        /// Callback raised by the UpdateSiki dialog with the search result. The first bitmap of the
        /// result decides which disc entries are listed: entry i is listed when bm_qus returns 1
        /// for it and IsKetuban does not reject it. Listed rows are preselected so they can be
        /// registered at once. MainForm's toolStripButton9 is enabled only when at least one row
        /// was listed.
        /// </summary>
        private void updateSiki_GoList(object sender, object result)
        {
            byte[][] reMap = (byte[][])result;
            if (reMap != null)
            {
                if (reMap[0] != null)
                {
                    this.listView1.Items.Clear();
                    ByteFunc bf1 = new ByteFunc();

                    for (int i = 0; i < m_cdrom.m_cdlst.Count; i++)
                    {
                        if (bf1.bm_qus(reMap[0], i) == 1)
                        {
                            MainInfo mi = (MainInfo)m_cdrom.m_cdlst[i];
                            if (!m_cdrom.IsKetuban(mi))
                            {
                                ListViewItem lvi = new ListViewItem(mi.ks);
                                lvi.SubItems.Add(mi.wpn);
                                lvi.SubItems.Add(mi.title);
                                string aps = "";
                                for (int j = 0; j < mi.pa.Count; j++)
                                {
                                    if (aps != "") aps += " / ";
                                    CdPaInfo ai = (CdPaInfo)mi.pa[j];
                                    aps += ai.name;
                                }
                                lvi.SubItems.Add(aps);
                                lvi.Tag = mi;
                                lvi.Selected = true;
                                this.listView1.Items.Add(lvi);
                            }
                        }
                    }
                    if (this.listView1.Items.Count > 0)
                    {
                        m_mform.toolStripButton9.Enabled = true;
                    }
                    else
                    {
                        m_mform.toolStripButton9.Enabled = false;
                    }
                }
            }
        }
        /// <summary>
        /// Opens MakeDvd with m_CmdCreate set, passing this project's document and folders. On OK
        /// it clears all registrations when the caller asked for it through ClearWork.
        /// </summary>
        public void AutoCreate(bool ClearWork)
        {
            MakeDvd mdvdForm = new MakeDvd();
            mdvdForm.m_pfile = m_pfile;
            mdvdForm.m_pdn = m_pdn;
            mdvdForm.m_cdn = m_cdn;
            mdvdForm.m_doc = m_doc;
            mdvdForm.m_CmdCreate = true;
            if (mdvdForm.ShowDialog() == DialogResult.OK)
            {
                if (ClearWork)
                {
                    ClearAllToh();
                }
            }
        }
        /// <summary>
        /// Opens MakeDvd only when free space exceeds 1.2 times the Work size: a 4,000,000,000-byte
        /// Work needs more than 4,800,000,000 free. On OK, the dialog's ClearWork decides whether
        /// registrations are cleared.
        /// </summary>
        public void CreateDvd()
        {

            DirUtil dirutil = new DirUtil();
            long cdsize = dirutil.GetDirectorySize(m_pdn+@"\Work");
            long diskf = dirutil.GetDriveFree(m_pdn);
            if (cdsize * 1.2 < diskf)
            {
                MakeDvd mdvdForm = new MakeDvd();
                mdvdForm.m_pfile = m_pfile;
                mdvdForm.m_pdn = m_pdn;
                mdvdForm.m_cdn = m_cdn;
                mdvdForm.m_doc = m_doc;
                if (mdvdForm.ShowDialog() == DialogResult.OK)
                {
                    if (mdvdForm.ClearWork)
                    {
                        ClearAllToh();
                    }
                }

            }
            else
            {
                MessageBox.Show("空き容量が足りません。");
            }
        }
        /// <summary>
        /// Passes the two operands of an AND step to m_bf1.
        /// </summary>
        private void mycr_CalcAnd(object obj1, object obj2)
        {
            m_bf1.Cdrom_bm_and((byte[][])obj1, (byte[][])obj2,0);
        }
        /// <summary>
        /// Passes the two operands of an OR step to m_bf1.
        /// </summary>
        private void mycr_CalcOr(object obj1, object obj2)
        {
            m_bf1.Cdrom_bm_or((byte[][])obj1, (byte[][])obj2, 0);
        }
        /// <summary>
        /// Runs the selected .rrx expression against the current disc only. Matching, non-rejected
        /// entries replace listView1, preselected, and their count is returned. Returns -1, leaving
        /// the rows untouched, when the blank entry is selected or the search yields no first
        /// bitmap. The handlers go on a new SikiInfo each call, so they do not pile up between
        /// searches.
        /// </summary>
        public int GoKensakuList()
        {
            if(this.comboBox1.SelectedIndex > 0)
            {

                zallaRen.SikiInfo isi = new zallaRen.SikiInfo(m_cdn + @"\Siki\User\" + this.comboBox1.Text + ".rrx");
                isi.m_keyNode = m_mform.m_keyNode;
                PCdrom[] pcarr = { m_cdrom };
                isi.mycr.CalcAnd += new myCalcRonri.myCalcRonriCalcAnd(mycr_CalcAnd);
                isi.mycr.CalcOr += new myCalcRonri.myCalcRonriCalcAnd(mycr_CalcOr);
                byte[][] reMap = isi.Kensaku(pcarr);

                if (reMap != null)
                {
                    if (reMap[0] != null)
                    {
                        this.listView1.Items.Clear();

                        ByteFunc bf1 = new ByteFunc();

                        for (int i = 0; i < m_cdrom.m_cdlst.Count; i++)
                        {
                            if (bf1.bm_qus(reMap[0], i) == 1)
                            {
                                MainInfo mi = (MainInfo)m_cdrom.m_cdlst[i];
                                if (!m_cdrom.IsKetuban(mi))
                                {
                                    ListViewItem lvi = new ListViewItem(mi.ks);
                                    lvi.SubItems.Add(mi.wpn);
                                    lvi.SubItems.Add(mi.title);
                                    string aps = "";
                                    for (int j = 0; j < mi.pa.Count; j++)
                                    {
                                        if (aps != "") aps += " / ";
                                        CdPaInfo ai = (CdPaInfo)mi.pa[j];
                                        aps += ai.name;
                                    }
                                    lvi.SubItems.Add(aps);
                                    lvi.Tag = mi;
                                    lvi.Selected = true;
                                    this.listView1.Items.Add(lvi);
                                }
                            }
                        }
                        this.textBox2.Text = this.listView1.SelectedItems.Count.ToString() + "/" + this.listView1.Items.Count.ToString();
                        return this.listView1.Items.Count;
                    }
                }
            }
            this.textBox2.Text = this.listView1.SelectedItems.Count.ToString() + "/" + this.listView1.Items.Count.ToString();

            return -1;
        }
        /// <summary>
        /// Opens UpdateSiki for a new expression on the current disc, with its list button routed
        /// to updateSiki_GoList. On OK the expression's name is selected in comboBox1, added first
        /// if new. A changed selection fires comboBox1_SelectedIndexChanged, which stores it as
        /// Rrk.
        /// </summary>
        public void NewSiki()
        {

            UpdateSiki isi = new UpdateSiki();
            isi.m_pfile = m_pfile;
            isi.m_cdrom = new PCdrom[1];
            isi.m_cdrom[0] = m_cdrom;
            isi.m_cdn = m_cdn;
            isi.m_ktype = 0;
            isi.checkBox1.Checked = true;
            isi.checkBox1.Visible = false;
            isi.DispListButton = true;
            isi.GoList += new UpdateSiki.UpdateSikiGoList(updateSiki_GoList);
            isi.SaveSub = false;
            isi.m_ipcNode = m_mform.m_ipcNode;
            isi.m_keyNode = m_mform.m_keyNode;
            if (isi.ShowDialog() == DialogResult.OK)
            {
                int idx = this.comboBox1.Items.IndexOf(isi.m_si.Name);
                if (idx == -1)
                {
                    idx = this.comboBox1.Items.Add(isi.m_si.Name);
                    this.comboBox1.SelectedIndex = idx;
                }
                else
                {
                    this.comboBox1.SelectedIndex = idx;
                }
            }
        }

        /// <summary>
        /// Stores the chosen expression name as Rrk, saves Project.xml and stamps the date, unless
        /// SetSiki is loading. The toolbar state is refreshed in every case.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(this.comboBox1.SelectedIndex > -1)
            {
                if(m_setting == 0)
                {
                    XmlNode pNode = m_doc.SelectSingleNode("/top/ProjectInfo");
                    XmlUtil.SetInnerText(pNode, "Rrk", this.comboBox1.Text);
                    m_doc.Save(m_pdn + @"\Project.xml");
                    UpdateProjectData();
                }
            }
            m_mform.SetProjectToolStripButton();
        }

        /// <summary>
        /// Same dialog as NewSiki, but preloaded with the selected .rrx expression for editing;
        /// does nothing while the blank entry is selected.
        /// </summary>
        public void UpdateSikiFunc()
        {
            if (this.comboBox1.SelectedIndex > 0)
            {

                UpdateSiki isi = new UpdateSiki();
                isi.m_pfile = m_pfile;
                isi.m_cdrom = new PCdrom[1];
                isi.m_cdrom[0] = m_cdrom;
                isi.m_cdn = m_cdn;
                isi.m_ktype = 0;
                isi.m_si = new zallaRen.SikiInfo(m_cdn + @"\Siki\User\" + this.comboBox1.Text + ".rrx");
                isi.m_si.m_keyNode = m_mform.m_keyNode;

                isi.checkBox1.Checked = true;
                isi.checkBox1.Visible = false;
                isi.DispListButton = true;
                isi.GoList += new UpdateSiki.UpdateSikiGoList(updateSiki_GoList);
                isi.SaveSub = false;
                isi.m_ipcNode = m_mform.m_ipcNode;
                isi.m_keyNode = m_mform.m_keyNode;
                if (isi.ShowDialog() == DialogResult.OK)
                {
                    int idx = this.comboBox1.Items.IndexOf(isi.m_si.Name);
                    if (idx == -1)
                    {
                        idx = this.comboBox1.Items.Add(isi.m_si.Name);
                        this.comboBox1.SelectedIndex = idx;
                    }
                    else
                    {
                        this.comboBox1.SelectedIndex = idx;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the selected/total text current and enables MainForm's toolStripButton10 only
        /// while at least one candidate is selected.
        /// </summary>
        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.textBox2.Text = this.listView1.SelectedItems.Count.ToString() + "/" + this.listView1.Items.Count.ToString();
            if (this.listView1.SelectedItems.Count > 0)
            {
                m_mform.toolStripButton10.Enabled = true;
            }
            else
            {
                m_mform.toolStripButton10.Enabled = false;
            }

        }

        /// <summary>
        /// Context-menu entry of the registered list; runs the free-space check and DVD dialog in
        /// CreateDvd.
        /// </summary>
        private void ｄＶＤ作成MToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CreateDvd();
        }
    }
}
