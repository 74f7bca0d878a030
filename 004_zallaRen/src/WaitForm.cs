/*
 * Shows a small progress window while a BackgroundWorker carries out one of four jobs picked by
 * WaitType, and closes itself when the work ends. The caller fills the public fields before
 * showing the form: WaitType 0 loads one disc (m_cdrom) into m_cdlst, 1 lays out m_mis into a PDF
 * written to m_savefilename, 2 loads every disc in m_cdroms into m_cdlsts, and 3 does the same and
 * then imports entries through DbTohInfo. Each disc load runs in a fixed order: ReadContents,
 * ReadKeyList, ReadKeyData, then GetCdList. Progress text travels through the shared m_msg field,
 * which the worker sets and WriteStat copies to the label on the UI thread.
 */
using System.IO;
using System.Xml.Xsl;
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Data.OleDb;
using EvsaVik;

namespace zallaRen
{
    public class WaitForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Status line; AutoSize starts it at zero width, so it grows to fit whatever WriteStat
        /// puts in it.
        /// </summary>
        private System.Windows.Forms.Label label1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Must be set before the form loads, because WaitForm_Load calls SetWindowTitle on it
        /// without a null check.
        /// </summary>
        public Profile m_pfile;
        public PatReki m_pr;
        /// <summary>
        /// Chooses the job in DoWork; any value other than 0 to 3 makes DoWork do nothing, so the
        /// form closes at once with OK.
        /// </summary>
        public int WaitType;

        /// <summary>
        /// Passed with m_xserver to DbTohInfo.SetXdb in WaitType 3.
        /// </summary>
        public string m_patdb = "";
        /// <summary>
        /// In WaitType 3 a non-empty value builds a SikiInfo and runs Kensaku to choose which
        /// entries to import; when empty, every entry for which IsKetuban is false is imported.
        /// </summary>
        public string m_rrx = "";
        /// <summary>
        /// Passed to the DbTohInfo constructor in WaitType 3.
        /// </summary>
        public string m_cdn = "";
        public PCdrom m_cdrom;
        public PCdrom[] m_cdroms;
        public xdbrtlib.XdbServer m_xserver;
        /// <summary>
        /// GetCdList result for WaitType 0; m_cdlsts holds one list per slot of m_cdroms for
        /// WaitTypes 2 and 3, with null where the slot is null.
        /// </summary>
        public ArrayList m_cdlst;
        public ArrayList[] m_cdlsts;

        /// <summary>
        /// Read only by WaitType 1: mpdf collects the pages, m_mis supplies the MainInfo items,
        /// m_sInfo gives items per page (m_div) and the layout, and m_savefilename receives the
        /// finished bytes.
        /// </summary>
        public MakePdf mpdf;
        public ArrayList m_mis;
        public SyourokuInfo m_sInfo;
        public string m_savefilename = "";

        public string m_login = "";
        /// <summary>
        /// Written by the worker thread just before each Invoke of WriteStat, and read there on the
        /// UI thread.
        /// </summary>
        public string m_msg = "";

        public WaitForm()
        {
            //
            // Windows フォーム デザイナ サポートに必要です。
            //
            InitializeComponent();
        }

        /// <summary>
        /// 使用されているリソースに後処理を実行します。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード
        /// <summary>
        /// デザイナ サポートに必要なメソッドです。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WaitForm));
            this.label1 = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(11, 24);
            this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0, 12);
            this.label1.TabIndex = 1;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // WaitForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(254, 69);
            this.ControlBox = false;
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(262, 96);
            this.Name = "WaitForm";
            this.Text = "WaitForm";
            this.Load += new System.EventHandler(this.WaitForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        private void WaitForm_Load(object sender, System.EventArgs e)
        {
            m_pfile.SetWindowTitle(this);

            // Starting the worker here means the work begins as the form loads, and the form stays
            // up until RunWorkerCompleted sets DialogResult.
            backgroundWorker1.RunWorkerAsync();
        }
        /// <summary>
        /// Runs on the UI thread through Invoke; since Invoke waits for it to finish, the m_msg set
        /// just before each call is the text shown.
        /// </summary>
        public void WriteStat()
        {
            label1.Text = m_msg;
        }

        public void DbCopyFromDvd(PCdrom cdrom, byte[] res)
        {
        }
        public void DbCopyFromDvds(PCdrom[] cdroms, byte[][] result)
        {
            for (int i = 0; i < cdroms.Length; i++)
            {
                if (cdroms[i] != null)
                {
                    DbCopyFromDvd(cdroms[i], result[i]);
                }
            }
        }

        /// <summary>
        /// Fills the ht table of every key list in cki.keyar for one disc. When a KEYINDEX file
        /// exists, the key data is read from it block by block; otherwise each list still lacking a
        /// table gets one from SetHTableKey.
        /// </summary>
        public void ReadKsKeyData(PCdrom cdrom, CdKsInfo cki)
        {
            // With an empty m_extendkey the path ends in \INDEX\KEYINDEX under the disc's DOCUMENT
            // folder for this ks.
            string fn = cdrom.m_dn + "\\DOCUMENT\\" + cki.ks + "\\INDEX" + cdrom.m_extendkey + "\\KEYINDEX";
            if (System.IO.File.Exists(fn))
            {
                System.IO.FileStream fs = new System.IO.FileStream(fn, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // The whole file is loaded, then wrapped in a MemoryStream so the seeks below work
                // on memory rather than on the disc.
                byte[] ba = new byte[fs.Length];
                fs.Read(ba, 0, (int)fs.Length);

                System.IO.MemoryStream ms = new System.IO.MemoryStream(ba);

                // bufrec takes ba records of buflen bytes starting at record b1 + b2; with buflen
                // 2048, b1 1, b2 2 and ba 3 that is 6144 bytes from offset 6144. The same bufrec
                // is handed to every GetBlockData call.
                byte[] bufrec = new byte[cki.buflen * cki.ba];
                ms.Seek((cki.b1 + cki.b2) * cki.buflen, System.IO.SeekOrigin.Begin);
                ms.Read(bufrec, 0, cki.buflen * cki.ba);

                for (int j = 0; j < cki.keyar.Count; j++)
                {
                    CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[j];
                    // This branch always replaces the table, unlike the else branch, which keeps
                    // one that is already set.
                    ckli.ht = new HTable();
                    // This list's key blocks are nblk2 records starting at record sblk2.
                    byte[] ksblkbuf = new byte[ckli.nblk2 * cki.buflen];
                    ms.Seek(ckli.sblk2 * cki.buflen, System.IO.SeekOrigin.Begin);
                    ms.Read(ksblkbuf, 0, ckli.nblk2 * cki.buflen);

                    for (int k = 0; k < ckli.nblk2; k++)
                    {
                        // Progress is posted on blocks 0, 7, 14 and so on, showing k + 1: with 20
                        // blocks the label reads 1/20, 8/20 and 15/20.
                        if (k % 7 == 0)
                        {
                            WaitForm.WriteStatDelegate mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                            m_msg = "ReadKeyData ・・・" + ckli.name + " " + (k + 1) + "/" + ckli.nblk2;
                            this.Invoke(mWriteStatDelegate);
                        }
                        // The block's entry count q1 is read from its start at k * 0x800 within
                        // ksblkbuf.
                        int q1 = ByteFunc.SubShort(ksblkbuf, k * 0x800);
                        // q begins at 2 and is passed by ref, so GetBlockData can move it forward
                        // through the block across the q1 calls.
                        int q = 2;
                        for (int l = 0; l < q1; l++)
                        {
                            cdrom.GetBlockData(cki, ckli, bufrec, ksblkbuf, k * 0x800, ref q);
                        }
                    }
                }

                ms.Close();
                fs.Close();
            }
            else
            {
                for (int j = 0; j < cki.keyar.Count; j++)
                {
                    CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[j];
                    if (ckli.ht == null)
                    {
                        ckli.ht = cdrom.SetHTableKey(cki, ckli.key);
                    }
                }
            }
        }
        /// <summary>
        /// Runs ReadKsKeyData for each CdKsInfo in ksar in order; every DoWork branch that calls
        /// this does so after ReadContents and ReadKeyList on the same disc.
        /// </summary>
        public void ReadKeyData(PCdrom cdrom)
        {
            for (int i = 0; i < cdrom.ksar.Count; i++)
            {
                CdKsInfo cki = (CdKsInfo)cdrom.ksar[i];
                ReadKsKeyData(cdrom, cki);
            }
        }

        /// <summary>
        /// Parameterless delegate used with Control.Invoke to run WriteStat on the UI thread.
        /// </summary>
        private delegate void WriteStatDelegate();
        /// <summary>
        /// Runs on a thread-pool thread, so each label change goes through Invoke; the branches
        /// share no state with the UI except m_msg.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            WaitForm.WriteStatDelegate mWriteStatDelegate;
            if (WaitType==0) {
                m_msg = "ReadContents ・・・";
                mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                this.Invoke(mWriteStatDelegate);
                m_cdrom.ReadContents();
                m_msg = "ReadKeyList ・・・";
                mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                this.Invoke(mWriteStatDelegate);
                m_cdrom.ReadKeyList();
                m_msg = "ReadKeyData ・・・";
                mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                this.Invoke(mWriteStatDelegate);
                ReadKeyData(m_cdrom);
                m_msg = "GetCdList ・・・";
                mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                this.Invoke(mWriteStatDelegate);
                // The three GetCdList calls in this method all pass the same arguments: "", null,
                // null and 1000.
                m_cdlst = m_cdrom.GetCdList("", null, null, 1000);
            }
            else if (WaitType == 1)
            {
                // Each outer pass builds one page of up to m_div items: with m_div 4 and 10 items,
                // pages start at 0, 4 and 8, and the inner bound i + j < m_mis.Count leaves 2 on
                // the last.
                for (int i = 0; i < m_mis.Count; i += m_sInfo.m_div)
                {
                    mpdf.StartPage();
                    for (int j = 0; j < m_sInfo.m_div && i + j < m_mis.Count; j++)
                    {
                        MainInfo mi5 = (MainInfo)m_mis[i + j];
                        m_msg = mi5.wpn + " " + (i + j + 1) + "/" + m_mis.Count;
                        mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                        this.Invoke(mWriteStatDelegate);

                        string sm = mi5.GetPatPath(m_cdrom.m_dn, m_cdrom.m_pver);
                        myuPatDoc mdoc = new myuPatDoc();
                        // When Open fails the item is skipped, but the page begun by StartPage is
                        // still ended.
                        if (mdoc.Open(null, sm))
                        {
                            mdoc.SetSgml(mi5.kstype, null, null, null, null, -1);
                            ArrayList mary = mdoc.GetSdoPosRec("BIJ,ABJ,CLJ,DEJ".Split(','));
                            string s_BIJ = mdoc.GetSdoString(mary, "BIJ");
                            string s_ABJ = mdoc.GetSdoString(mary, "ABJ");
                            string s_CLJ = mdoc.GetSdoString(mary, "CLJ");
                            string s_DEJ = mdoc.GetSdoString(mary, "DEJ");

                            int cfirst = m_cdrom.GetFirstImageNo(mi5.ks, mi5.file, 1);
                            // GetLayoutData is called on m_sInfo with this item's document and
                            // four section strings before m_sInfo is handed to SetPdfLayout.
                            m_sInfo.GetLayoutData(mdoc, m_sInfo.m_items, s_BIJ, s_ABJ, s_CLJ, s_DEJ, 1, cfirst);

                            mpdf.SetPdfLayout(m_sInfo, null, null);

                            mdoc.Close();
                        }
                    }
                    mpdf.EndPage();
                }

                m_msg = "ファイル出力中";
                mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                this.Invoke(mWriteStatDelegate);

                // Close returns the finished document; when it returns null, no file is written.
                byte[] mb1 = mpdf.Close();
                if (mb1!=null) {
                    // FileMode.Create replaces any existing file at m_savefilename.
                    FileStream fs1 = new FileStream(m_savefilename, FileMode.Create, FileAccess.ReadWrite);
                    fs1.Write(mb1, 0, mb1.Length);
                    fs1.Close();
                }
            }
            else if (WaitType == 2)
            {
                // A null m_cdroms leaves m_cdlsts untouched; a null slot is skipped and leaves its
                // m_cdlsts entry null.
                if (m_cdroms != null)
                {
                    m_cdlsts = new ArrayList[m_cdroms.Length];
                    for (int i=0;i<m_cdroms.Length;i++) {
                        if (m_cdroms[i] != null)
                        {
                            m_msg = "ReadContents ・・・(" + (i + 1) + "/" + m_cdroms.Length + ")";
                            mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                            this.Invoke(mWriteStatDelegate);
                            m_cdroms[i].ReadContents();
                            m_msg = "ReadKeyList ・・・(" + (i + 1) + "/" + m_cdroms.Length + ")";
                            mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                            this.Invoke(mWriteStatDelegate);
                            m_cdroms[i].ReadKeyList();
                            m_msg = "ReadKeyData ・・・(" + (i + 1) + "/" + m_cdroms.Length + ")";
                            mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                            this.Invoke(mWriteStatDelegate);
                            ReadKeyData(m_cdroms[i]);
                            m_msg = "GetCdList ・・・";
                            mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                            this.Invoke(mWriteStatDelegate);
                            m_cdlsts[i] = m_cdroms[i].GetCdList("", null, null, 1000);
                        }
                    }
                }
            }
            else if (WaitType == 3)
            {
                if (m_cdroms != null)
                {
                    m_cdlsts = new ArrayList[m_cdroms.Length];
                    for (int i = 0; i < m_cdroms.Length; i++)
                    {
                        if (m_cdroms[i] != null)
                        {
                            // cdtype, hdate and nban are joined to prefix each message, so the
                            // label shows which disc is being read.
                            m_msg = m_cdroms[i].cdtype + m_cdroms[i].hdate + m_cdroms[i].nban + ": ReadContents ・・・";
                            mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                            this.Invoke(mWriteStatDelegate);
                            m_cdroms[i].ReadContents();
                            m_msg = m_cdroms[i].cdtype + m_cdroms[i].hdate + m_cdroms[i].nban + ": ReadKeyList ・・・";
                            mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                            this.Invoke(mWriteStatDelegate);
                            m_cdroms[i].ReadKeyList();
                            m_msg = m_cdroms[i].cdtype + m_cdroms[i].hdate + m_cdroms[i].nban + ": ReadKeyData ・・・";
                            mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                            this.Invoke(mWriteStatDelegate);
                            ReadKeyData(m_cdroms[i]);
                            m_msg = m_cdroms[i].cdtype + m_cdroms[i].hdate + m_cdroms[i].nban + ": GetCdList ・・・";
                            mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                            this.Invoke(mWriteStatDelegate);
                            m_cdlsts[i] = m_cdroms[i].GetCdList("", null, null, 1000);
                        }
                    }

                    //ここからインポート

                    DbTohInfo dti = new DbTohInfo(m_cdn);
                    // One DbTohInfo serves all discs below; each disc's imports are bracketed by
                    // DbCopyFromDvdBegin and DbCopyFromDvdEnd.
                    dti.m_pr = m_pr;
                    dti.SetXdb(m_xserver, m_patdb);
                    byte[][] result = null;
                    if (m_rrx != "")
                    {
                        SikiInfo sva = new SikiInfo(m_rrx);
                        sva.m_xserver = m_xserver;
                        sva.m_cdroms = m_cdroms;
                        // The progress label names only the first disc, when that slot holds one.
                        m_msg = (m_cdroms[0] != null ? m_cdroms[0].cdtype + m_cdroms[0].hdate + m_cdroms[0].nban + ": " : "") + "検索 ・・・";
                        mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                        this.Invoke(mWriteStatDelegate);

                        // result is indexed by the same slot numbers as m_cdroms, and result[i] is
                        // read for each non-null disc below.
                        result = sva.Kensaku(m_cdroms);
                    }
                    ByteFunc bf1 = new ByteFunc();
                    StringUtil su = new StringUtil();
                    // The date string is taken once, so every DbCopyFromDvdToh call in this run
                    // receives the same value.
                    string syudate = su.GetDateString(0);
                    for (int i = 0; i < m_cdroms.Length; i++)
                    {
                        if (m_cdroms[i] != null)
                        {
                            // With a search result the total is bm_count of this disc's result;
                            // without one it is the sum of m_cdlst.Count over all non-null discs,
                            // so the label's total then spans the whole set while lstcount stays
                            // per disc.
                            int mis_total = -1;
                            if (result != null)
                            {
                                mis_total = bf1.bm_count(result[i], 0);
                            }
                            else
                            {
                                mis_total = 0;
                                // Null slots are skipped here, as in the outer loop.
                                for (int j = 0; j < m_cdroms.Length; j++)
                                {
                                    if (m_cdroms[j] != null)
                                    {
                                        mis_total += m_cdroms[j].m_cdlst.Count;
                                    }
                                }
                            }

                            int mis_count = 0;
                            int lstcount=-1;
                            if (result!=null) {
                                lstcount = bf1.bm_count(result[i], 0);
                            }
                            else {
                                lstcount=m_cdroms[i].m_cdlst.Count;
                            }
                            // lstcount is bm_count of result[i], or the full m_cdlst.Count when
                            // there is no search result.
                            dti.DbCopyFromDvdBegin(m_cdroms[i], lstcount);
                            for (int j = 0; j < m_cdroms[i].m_cdlst.Count; j++)
                            {
                                if (result != null)
                                {
                                    // Entry j is imported only when bm_qus reports 1 for it in
                                    // result[i].
                                    if (bf1.bm_qus(result[i], j) == 1)
                                    {
                                        // The count shown is taken before mis_count++, so with 3
                                        // imports the label reads 0/3, 1/3, then 2/3.
                                        m_msg = m_cdroms[i].cdtype + m_cdroms[i].hdate + m_cdroms[i].nban + ": 登録 " + mis_count + "/" + mis_total;
                                        mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                                        this.Invoke(mWriteStatDelegate);

                                        mis_count++;
                                        dti.DbCopyFromDvdToh(m_cdroms[i], j, syudate);
                                    }
                                }
                                else
                                {
                                    // Without a search result, each entry for which IsKetuban is
                                    // false is imported.
                                    if (!m_cdroms[i].IsKetuban((MainInfo)m_cdroms[i].m_cdlst[j])) {
                                        m_msg = m_cdroms[i].cdtype + m_cdroms[i].hdate + m_cdroms[i].nban + ": 登録 " + mis_count + "/" + mis_total;
                                        mWriteStatDelegate = new WaitForm.WriteStatDelegate(this.WriteStat);
                                        this.Invoke(mWriteStatDelegate);

                                        mis_count++;
                                        dti.DbCopyFromDvdToh(m_cdroms[i], j, syudate);
                                    }
                                }
                            }
                            dti.DbCopyFromDvdEnd();
                        }
                    }

                    // Every non-null disc is closed once, after the import loop has finished with
                    // all of them; no other WaitType closes discs in this method.
                    for (int i = 0; i < m_cdroms.Length; i++)
                    {
                        if (m_cdroms[i] != null)
                        {
                            m_cdroms[i].Close();
                        }
                    }
                }
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // The form has no control box, so finishing the work is what closes it. It returns OK
            // when DoWork completed, and Abort when DoWork threw.
            DialogResult = (e.Error != null) ? DialogResult.Abort : DialogResult.OK;
        }

    }

}
