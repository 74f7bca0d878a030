/*
 * Create drives the build. It takes the disc identity from the first DvdInfo and turns each KsInfo
 * into a CdKsInfo through GetKsInfo, which reads each Doc through GetMainInfo and its .key file
 * through ReadKeyData. It then empties the output folder, has PCdrom write the abstract files, and
 * copies each document's files beside them. button1_Click wraps Create with a wait cursor and
 * shows its message; the Shown handler calls it directly in command mode. The caller must set
 * m_doc, m_pdn and m_cdn before showing the form.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using EvsaVik;

namespace PDvdMaker
{
    /// <summary>
    /// Builds the project's disc from its Work folder and Project.xml: the registered documents
    /// of each kind (KsInfos) become CONTENTS and, from their .key files, KEYINDEX, written by
    /// PCdrom.MakeAbstruct in the CSV form (m_pver 1, m_thru 1) under the identity of the
    /// project's first source disc (DvdInfos); the document files and the discs' common files
    /// (Work\DvdInfo) are copied beside them. With m_CmdCreate it builds as soon as it is shown
    /// and closes; ClearWork tells the caller to clear the registrations afterwards.
    /// </summary>
    public class MakeDvd : Form
    {
        public Profile m_pfile = null;
        /// <summary>
        /// The project folder; its Work subfolder holds the registered document files and the .key
        /// files.
        /// </summary>
        public string m_pdn = "";
        public string m_cdn = "";
        /// <summary>
        /// The loaded Project.xml; Create reads DvdInfos and KsInfos from it.
        /// </summary>
        public XmlDocument m_doc = null;
        public bool m_CmdCreate = false;
        /// <summary>
        /// Set only after a successful build, from the check box.
        /// </summary>
        public bool ClearWork = false;

        private Label label1;
        private TextBox textBox1;
        private CheckBox checkBox1;
        private Button button1;
        private Button button2;

        public MakeDvd()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.textBox1 = new TextBox();
            this.checkBox1 = new CheckBox();
            this.button1 = new Button();
            this.button2 = new Button();
            this.label1.Location = new System.Drawing.Point(8, 12);
            this.label1.Size = new System.Drawing.Size(60, 16);
            this.label1.Text = "出力先：";
            this.textBox1.Location = new System.Drawing.Point(70, 9);
            this.textBox1.Size = new System.Drawing.Size(300, 19);
            this.checkBox1.Location = new System.Drawing.Point(70, 36);
            this.checkBox1.Size = new System.Drawing.Size(300, 20);
            this.checkBox1.Text = "作成後に登録をクリアする";
            this.button1.Location = new System.Drawing.Point(214, 64);
            this.button1.Text = "作成";
            this.button1.Click += new EventHandler(this.button1_Click);
            this.button2.Location = new System.Drawing.Point(295, 64);
            this.button2.Text = "キャンセル";
            this.button2.DialogResult = DialogResult.Cancel;
            this.AcceptButton = this.button1;
            this.CancelButton = this.button2;
            this.ClientSize = new System.Drawing.Size(380, 96);
            this.Controls.AddRange(new Control[] { this.label1, this.textBox1, this.checkBox1, this.button1, this.button2 });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "MakeDvd";
            this.Text = "ＤＶＤ作成";
            this.Load += new EventHandler(this.MakeDvd_Load);
            this.Shown += new EventHandler(this.MakeDvd_Shown);
        }

        private void MakeDvd_Load(object sender, EventArgs e)
        {
            // Default output folder, which the user may edit before building.
            this.textBox1.Text = m_pdn + @"\DVD";
        }

        private void MakeDvd_Shown(object sender, EventArgs e)
        {
            // Shown fires after the form is first displayed. On success the build sets
            // DialogResult, which closes the dialog; on failure the message appears and the form
            // stays open.
            if (m_CmdCreate)
            {
                button1_Click(this, EventArgs.Empty);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            // Create runs synchronously on the UI thread, so the form does not respond until it
            // returns.
            string ret = Create(this.textBox1.Text);
            this.Cursor = Cursors.Default;
            // A non-empty string is the failure message. The dialog stays open and ClearWork keeps
            // its value.
            if (ret != "")
            {
                MessageBox.Show(ret);
                return;
            }
            ClearWork = this.checkBox1.Checked;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// The values of the document's .key file (KeyDatas/KeyData {Key, Datas/Data}), as
        /// ProjectForm.MakeKeyData wrote them.
        /// </summary>
        public void ReadKeyData(MainInfo mi, string fname)
        {
            // When the .key file is missing, keyar stays empty and the document contributes no key
            // values.
            if (File.Exists(fname))
            {
                XmlDocument kdoc = new XmlDocument();
                kdoc.Load(fname);
                foreach (XmlNode kNode in kdoc.SelectNodes("/top/KeyDatas/KeyData"))
                {
                    MainKeyInfo mki = new MainKeyInfo(XmlUtil.GetInnerText(kNode, "Key", ""));
                    foreach (XmlNode dNode in kNode.SelectNodes("Datas/Data"))
                    {
                        mki.datar.Add(dNode.InnerText);
                    }
                    mi.keyar.Add(mki);
                }
            }
        }

        public MainInfo GetMainInfo(XmlNode dNode)
        {
            MainInfo mi = new MainInfo();
            mi.ks = XmlUtil.GetInnerText(dNode, "ks", "");
            mi.kstype = PatUtil.GetKsType(mi.ks, 0);
            mi.bk = XmlUtil.GetInnerText(dNode, "bk", "");
            mi.file = XmlUtil.GetInnerText(dNode, "file", "");
            mi.pn = XmlUtil.GetInnerText(dNode, "pn", "");
            mi.an = XmlUtil.GetInnerText(dNode, "an", "");
            mi.wpn = XmlUtil.GetInnerText(dNode, "wpn", "");
            mi.title = XmlUtil.GetInnerText(dNode, "title", "");
            foreach (XmlNode n in dNode.SelectNodes("sis/si"))
            {
                mi.si.Add(n.InnerText);
            }
            foreach (XmlNode n in dNode.SelectNodes("ipcs/ipc"))
            {
                mi.ipc.Add(n.InnerText);
            }
            foreach (XmlNode n in dNode.SelectNodes("pas/pa"))
            {
                CdPaInfo pi = new CdPaInfo();
                pi.co = XmlUtil.GetInnerText(n, "co", "");
                pi.num = XmlUtil.GetInnerText(n, "num", "");
                pi.name = XmlUtil.GetInnerText(n, "name", "");
                mi.pa.Add(pi);
            }
            // The .key file sits beside the document in Work. For example, m_pdn "P", ks "A" and
            // file "001" give "P\Work\A\001.key".
            ReadKeyData(mi, m_pdn + @"\Work\" + mi.ks + @"\" + mi.file + ".key");
            return mi;
        }

        /// <summary>
        /// One kind of the disc: its documents in file order and, per key of KeyInfos, each
        /// value with the documents (DocPtr doc and ptr: their index) that hold it.
        /// </summary>
        public CdKsInfo GetKsInfo(XmlNode ksNode)
        {
            CdKsInfo cki = new CdKsInfo();
            cki.ks = XmlUtil.GetInnerText(ksNode, "Ks", "");
            cki.name = XmlUtil.GetInnerText(ksNode, "Name", "");
            cki.ksno = cki.kshts = PatUtil.GetKsType(cki.ks, 0);
            cki.kstype = PatUtil.GetKsType(cki.ks, 1);
            cki.buflen = XmlUtil.GetInnerInt(ksNode, "buflen", 2048);
            foreach (XmlNode bu in ksNode.SelectNodes("Bus/Bu"))
            {
                cki.bar.Add(bu.InnerText);
            }
            // Keying by file name puts the documents in sorted file order, and a later Doc with
            // the same file replaces the earlier one. This order fixes the index j stored in the
            // key lists below.
            SortedList docs = new SortedList();
            foreach (XmlNode dNode in ksNode.SelectNodes("Docs/Doc"))
            {
                docs[XmlUtil.GetInnerText(dNode, "file", "")] = dNode;
            }
            foreach (XmlNode dNode in docs.Values)
            {
                cki.contentsar.Add(GetMainInfo(dNode));
            }
            cki.Count = cki.contentsar.Count;
            if (cki.Count > 0)
            {
                // fpn and epn are the pn of the first and last documents by file name, not
                // necessarily the smallest and largest pn.
                cki.fpn = ((MainInfo)cki.contentsar[0]).pn;
                cki.epn = ((MainInfo)cki.contentsar[cki.Count - 1]).pn;
            }
            foreach (XmlNode kNode in ksNode.SelectNodes("KeyInfos/KeyInfo"))
            {
                CdKeyListInfo ckli = new CdKeyListInfo();
                ckli.key = XmlUtil.GetInnerText(kNode, "Key", "");
                ckli.name = XmlUtil.GetInnerText(kNode, "Name", "");
                ckli.keydoc = XmlUtil.GetInnerInt(kNode, "keydoc", 0);
                ckli.keylen = XmlUtil.GetInnerInt(kNode, "keylen", 65535);
                ckli.ht = new HTable();
                for (int j = 0; j < cki.contentsar.Count; j++)
                {
                    MainKeyInfo mki = ((MainInfo)cki.contentsar[j]).GetMainKeyInfo(ckli.key);
                    if (mki != null)
                    {
                        foreach (string dat in mki.datar)
                        {
                            ArrayList objs = ckli.ht.GetHsKeyObject(dat);
                            // j only grows, so the last entry of a value's list is the latest
                            // document that holds it. Checking it keeps a value repeated in one
                            // document from listing that document twice; for example, document 3
                            // holding "X" twice adds 3 once.
                            if (objs == null || (int)objs[objs.Count - 1] != j)
                            {
                                ckli.ht.HTableAddObject(dat, j);
                            }
                        }
                    }
                }
                // Replaces each value's list of indexes with a single DocPtr array in which doc
                // and ptr are both the index. For example, [0, 2, 5] becomes one array of {0,0},
                // {2,2} and {5,5}.
                foreach (HTable.HTableObj hto in ckli.ht.hsidx)
                {
                    DocPtr[] dps = new DocPtr[hto.objs.Count];
                    for (int k = 0; k < dps.Length; k++)
                    {
                        dps[k] = new DocPtr();
                        dps[k].doc = dps[k].ptr = (int)hto.objs[k];
                    }
                    hto.objs.Clear();
                    hto.objs.Add(dps);
                }
                // The number of distinct values found for this key across all documents.
                ckli.keynum = ckli.ht.hsidx.Count;
                cki.keyar.Add(ckli);
            }
            return cki;
        }

        /// <summary>
        /// Writes the disc into the folder odn (emptied first); returns "" or the message of
        /// what stopped it.
        /// </summary>
        public string Create(string odn)
        {
            // Only the first DvdInfo supplies the disc identity, even when the project has
            // several.
            XmlNode dvdNode = m_doc.SelectSingleNode("/top/DvdInfos/DvdInfo");
            if (dvdNode == null)
            {
                return "登録された公報がありません。";
            }
            PCdrom cdrom = new PCdrom(m_cdn + @"\PatDocReki.xml");
            cdrom.m_pver = 1;
            cdrom.m_thru = 1;
            cdrom.m_mver = XmlUtil.GetInnerInt(dvdNode, "MVer", 2);
            cdrom.ver = XmlUtil.GetInnerText(dvdNode, "Ver", "");
            cdrom.o_hdate = XmlUtil.GetInnerText(dvdNode, "HDate", "");
            cdrom.o_cdtype = XmlUtil.GetInnerText(dvdNode, "CdType", "");
            cdrom.nban = XmlUtil.GetInnerText(dvdNode, "NBan", "");
            cdrom.ban = XmlUtil.GetInnerText(dvdNode, "Ban", "");
            foreach (XmlNode ksNode in m_doc.SelectNodes("/top/KsInfos/KsInfo"))
            {
                CdKsInfo cki = GetKsInfo(ksNode);
                // Kinds with no documents are left off the disc. If every kind is empty, the
                // method returns before the output folder is touched.
                if (cki.Count > 0)
                {
                    cdrom.ksar.Add(cki);
                }
            }
            if (cdrom.ksar.Count == 0)
            {
                return "登録された公報がありません。";
            }
            DirUtil dirutil = new DirUtil();
            // The output folder is deleted only after all data has been gathered.
            dirutil.DirectoryDelete(odn);
            // Splits the output path into its parent and last name. For example, "C:\P\DVD" gives
            // "C:\P" and "DVD" for MakeAbstruct.
            int p = odn.LastIndexOfAny(new char[] { '\\', '/' });
            cdrom.MakeAbstruct(odn.Substring(0, p), odn.Substring(p + 1), "");

            string wdn = m_pdn + @"\Work\";
            foreach (CdKsInfo cki in cdrom.ksar)
            {
                foreach (MainInfo mi in cki.contentsar)
                {
                    string src = wdn + mi.ks + @"\" + mi.file;
                    // The destination inside the output folder comes from the document and the
                    // m_pver set above, so it matches the layout that MakeAbstruct wrote.
                    string dest = mi.GetPatPath(odn, cdrom.m_pver);
                    PatUtil.MakePatPathDir(dest);
                    // Each document's files are looked up by the same base name with each of these
                    // six extensions.
                    foreach (string ext in ".xml,.tif,.pos,.txt,.img,.pdf".Split(','))
                    {
                        ProjectForm.PatCopy(src + ext, dest + ext);
                    }
                    ProjectForm.PatCopyDir(src, dest);
                    ProjectForm.PatCopyAmen(src, dest);
                }
            }
            // The common files are copied last, into the root of the output folder.
            if (Directory.Exists(wdn + "DvdInfo"))
            {
                dirutil.DirectoryCopy(wdn + "DvdInfo", odn);
            }
            return "";
        }
    }
}
