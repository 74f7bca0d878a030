/*
 * Acts as the MDI shell for project windows. Load needs m_cdn already set: it opens the profile
 * under it, checks the licence and reads PatDocReki.xml and KeyList.xml, and a missing file throws
 * out of Load. A disc loaded through the toolbar is kept in m_cdrom and offered to every open
 * ProjectForm through SetCdrom. The toolbar buttons only forward to the active ProjectForm. Their
 * enabled state is recomputed by SetProjectToolStripButton whenever a child activates and after
 * each job, while 登録/全て登録 are also switched by the search and listing counts.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using EvsaVik;
using zallaRen;

namespace PDvdMaker
{
    /// <summary>
    /// The MDI parent of the project windows (ProjectForm). It holds what they read from it: the
    /// settings of the common folder m_cdn (kinds of PatDocReki.xml as m_ksNode, the keys of
    /// KeyList.xml as m_keyNode, the licence m_ai of AppInfo.xml) and the source disc m_cdrom;
    /// its tool buttons start the jobs of the active project window.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Passed with m_cdn to zenvatroAppInfo in Load.
        /// </summary>
        public const string AppCode = "DV001";

        public Profile m_pfile = null;
        public string m_cdn = "";
        public zenvatroAppInfo m_ai = null;
        public PCdrom m_cdrom = null;
        public XmlNode m_ksNode = null;
        public XmlNode m_keyNode = null;
        // IPC guide handed to the expression dialog; no guide file ships, so it stays null.
        public XmlNode m_ipcNode = null;

        private ToolStrip toolStrip1;
        private ToolStripDropDownButton toolStripDropDownButton1;
        private ToolStripButton toolStripButton1;
        private ToolStripButton toolStripButton2;
        private ToolStripButton toolStripButton3;
        private ToolStripButton toolStripButton4;
        private ToolStripButton toolStripButton5;
        private ToolStripButton toolStripButton6;
        public ToolStripButton toolStripButton9;
        public ToolStripButton toolStripButton10;

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Items are appended, so the toolbar keeps the order of the calls in InitializeComponent.
        /// </summary>
        private ToolStripButton NewButton(string text, EventHandler click)
        {
            ToolStripButton b = new ToolStripButton(text);
            b.DisplayStyle = ToolStripItemDisplayStyle.Text;
            b.Click += click;
            this.toolStrip1.Items.Add(b);
            return b;
        }

        private void InitializeComponent()
        {
            this.toolStrip1 = new ToolStrip();
            this.toolStripDropDownButton1 = new ToolStripDropDownButton("プロジェクト(&P)");
            this.toolStripDropDownButton1.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.toolStripDropDownButton1.DropDownOpening += new EventHandler(this.toolStripDropDownButton1_DropDownOpening);
            this.toolStrip1.Items.Add(this.toolStripDropDownButton1);
            this.toolStripButton1 = NewButton("ディスク読込(&L)", new EventHandler(this.toolStripButton1_Click));
            this.toolStripButton2 = NewButton("検索(&S)", new EventHandler(this.toolStripButton2_Click));
            this.toolStripButton3 = NewButton("新規検索式(&N)", new EventHandler(this.toolStripButton3_Click));
            this.toolStripButton4 = NewButton("検索式編集(&E)", new EventHandler(this.toolStripButton4_Click));
            this.toolStripButton10 = NewButton("登録(&T)", new EventHandler(this.toolStripButton10_Click));
            this.toolStripButton9 = NewButton("全て登録(&A)", new EventHandler(this.toolStripButton9_Click));
            this.toolStripButton5 = NewButton("ＤＶＤ作成(&M)", new EventHandler(this.toolStripButton5_Click));
            this.toolStripButton6 = NewButton("作成して登録クリア(&C)", new EventHandler(this.toolStripButton6_Click));
            this.ClientSize = new System.Drawing.Size(800, 560);
            this.Controls.Add(this.toolStrip1);
            this.IsMdiContainer = true;
            this.Name = "MainForm";
            this.Text = "PDvdMaker";
            this.Load += new EventHandler(this.MainForm_Load);
            this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
            this.MdiChildActivate += new EventHandler(this.MainForm_MdiChildActivate);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            m_pfile = new Profile(m_cdn, "PDvdMaker");
            m_pfile.OpenWindowRec(this, "MainForm");
            m_ai = new zenvatroAppInfo(AppCode, m_cdn);
            // Without a valid licence only the title changes here.
            if (!m_ai.IsAppInfo())
            {
                this.Text += " (試用版)";
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(m_cdn + @"\PatDocReki.xml");
            m_ksNode = doc.SelectSingleNode("/top/Kss");
            // A fresh document for KeyList.xml, so m_ksNode keeps pointing into its own document.
            doc = new XmlDocument();
            doc.Load(m_cdn + @"\KeyList.xml");
            m_keyNode = doc.SelectSingleNode("/top/Groups");
            SetProjectToolStripButton();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            m_pfile.SaveWindowRec(this, "MainForm");
            // Written after SaveWindowRec so the window position is included.
            m_pfile.SaveProfile();
        }

        private void MainForm_MdiChildActivate(object sender, EventArgs e)
        {
            SetProjectToolStripButton();
        }

        /// <summary>
        /// The projects of the common Project.xml (/top/Projects/Project {Name, Date}).
        /// </summary>
        private void toolStripDropDownButton1_DropDownOpening(object sender, EventArgs e)
        {
            // Rebuilt from Project.xml each time the menu opens, so projects added on disk show
            // without a restart.
            this.toolStripDropDownButton1.DropDownItems.Clear();
            XmlDocument doc = new XmlDocument();
            doc.Load(m_cdn + @"\Project.xml");
            foreach (XmlNode pNode in doc.SelectNodes("/top/Projects/Project"))
            {
                string name = XmlUtil.GetInnerText(pNode, "Name", "");
                ToolStripItem item = this.toolStripDropDownButton1.DropDownItems.Add(name + "  " + XmlUtil.GetInnerText(pNode, "Date", ""));
                // The item text also carries the date, so the bare name goes in Tag for
                // OpenProject.
                item.Tag = name;
                item.Click += new EventHandler(this.projectItem_Click);
            }
        }

        private void projectItem_Click(object sender, EventArgs e)
        {
            OpenProject((string)((ToolStripItem)sender).Tag);
        }

        /// <summary>
        /// Opens the project name (its folder m_cdn\Projects\name) in a ProjectForm, or brings
        /// its open window to the front.
        /// </summary>
        public ProjectForm OpenProject(string name)
        {
            // Matching on m_pname keeps at most one window per project.
            foreach (Form f in this.MdiChildren)
            {
                ProjectForm opf = f as ProjectForm;
                if (opf != null && opf.m_pname == name)
                {
                    opf.Activate();
                    return opf;
                }
            }
            ProjectForm pf = new ProjectForm();
            pf.MdiParent = this;
            pf.m_pfile = m_pfile;
            pf.m_pname = name;
            pf.m_pdn = m_cdn + @"\Projects\" + name;
            pf.m_cdn = m_cdn;
            pf.Text = name;
            // SetCdrom runs after Show and skips the disc while pf.m_doc is null.
            pf.Show();
            SetCdrom(pf);
            return pf;
        }

        /// <summary>
        /// Hands the loaded disc to a project that may take it and lists its documents there.
        /// </summary>
        public void SetCdrom(ProjectForm pf)
        {
            // n is the count GoAllList returns; it stays 0 when there is no disc, no document or
            // the disc is refused, which disables 全て登録.
            int n = 0;
            if (m_cdrom != null && pf.m_doc != null)
            {
                if (pf.IsAppendCdrom(m_cdrom))
                {
                    pf.m_cdrom = m_cdrom;
                    pf.SetDvdInfo();
                    n = pf.GoAllList();
                }
                else
                {
                    // On refusal the project keeps whatever m_cdrom it had.
                    MessageBox.Show(pf.m_pname + "：登録済みの公報とバージョンが異なるディスクです。");
                }
            }
            SetProjectToolStripButton();
            this.toolStripButton9.Enabled = n > 0;
        }

        /// <summary>
        /// Opens the disc folder dn, reads it through WaitForm and lists it in the open projects.
        /// </summary>
        public bool LoadCdrom(string dn)
        {
            PCdrom cdrom = new PCdrom(m_cdn + @"\PatDocReki.xml");
            // A nonzero return is a failure; m_cdrom is left unchanged and nothing is listed.
            if (cdrom.Open(dn) != 0)
            {
                MessageBox.Show("ディスクを読めません：" + dn);
                return false;
            }
            WaitForm wf = new WaitForm();
            wf.m_pfile = m_pfile;
            wf.WaitType = 0;
            wf.m_cdrom = cdrom;
            // ShowDialog blocks, so m_cdrom is replaced only after the wait form closes, and its
            // outcome is not checked.
            wf.ShowDialog();
            m_cdrom = cdrom;
            // Every open project is offered the disc, and each can refuse it on its own.
            foreach (Form f in this.MdiChildren)
            {
                if (f is ProjectForm)
                {
                    SetCdrom((ProjectForm)f);
                }
            }
            return true;
        }

        public ProjectForm GetProjectForm()
        {
            // Null when no child is open or the active child is not a ProjectForm.
            return this.ActiveMdiChild as ProjectForm;
        }

        public void SetProjectToolStripButton()
        {
            ProjectForm pf = GetProjectForm();
            bool cd = pf != null && pf.m_cdrom != null;
            // siki means an entry past the first one is chosen in the project's combo.
            bool siki = pf != null && pf.comboBox1.SelectedIndex > 0;
            bool toh = pf != null && pf.listView2.Items.Count > 0;
            // 検索 needs a disc and an expression, 新規検索式 only a project, 編集 an expression, and both
            // DVD buttons need at least one row in listView2.
            this.toolStripButton2.Enabled = cd && siki;
            this.toolStripButton3.Enabled = pf != null;
            this.toolStripButton4.Enabled = siki;
            this.toolStripButton5.Enabled = toh;
            this.toolStripButton6.Enabled = toh;
            // This only switches 登録/全て登録 off; with a disc they keep the state set by the last
            // search or SetCdrom.
            if (!cd)
            {
                this.toolStripButton9.Enabled = false;
                this.toolStripButton10.Enabled = false;
            }
        }

        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            fbd.Description = "公報ディスクのフォルダ";
            if (fbd.ShowDialog() == DialogResult.OK)
            {
                LoadCdrom(fbd.SelectedPath);
            }
        }

        private void toolStripButton2_Click(object sender, EventArgs e)
        {
            ProjectForm pf = GetProjectForm();
            if (pf != null)
            {
                int n = pf.GoKensakuList();
                // Both registering buttons follow the hit count of this search.
                this.toolStripButton9.Enabled = this.toolStripButton10.Enabled = n > 0;
            }
        }

        private void toolStripButton3_Click(object sender, EventArgs e)
        {
            ProjectForm pf = GetProjectForm();
            if (pf != null)
            {
                pf.NewSiki();
            }
        }

        private void toolStripButton4_Click(object sender, EventArgs e)
        {
            ProjectForm pf = GetProjectForm();
            if (pf != null)
            {
                pf.UpdateSikiFunc();
            }
        }

        private void toolStripButton10_Click(object sender, EventArgs e)
        {
            ProjectForm pf = GetProjectForm();
            if (pf != null)
            {
                pf.ExeToh();
            }
        }

        private void toolStripButton9_Click(object sender, EventArgs e)
        {
            ProjectForm pf = GetProjectForm();
            if (pf != null)
            {
                pf.AllToh();
                // Refreshed after AllToh because registering changes listView2, which the DVD
                // buttons depend on.
                SetProjectToolStripButton();
                pf.DispDiskFree();
            }
        }

        private void toolStripButton5_Click(object sender, EventArgs e)
        {
            ProjectForm pf = GetProjectForm();
            if (pf != null)
            {
                pf.CreateDvd();
                SetProjectToolStripButton();
            }
        }

        private void toolStripButton6_Click(object sender, EventArgs e)
        {
            ProjectForm pf = GetProjectForm();
            if (pf != null)
            {
                // Unlike 作成, which calls CreateDvd, this passes true to AutoCreate.
                pf.AutoCreate(true);
                SetProjectToolStripButton();
            }
        }
    }
}
