/*
 * A Windows Forms window that keeps a per-login tree of chart definitions, with groups holding
 * charts, and turns a selected chart or group into a PDF shown in an embedded browser. The
 * definitions are read from a Graph.xml text held by the PatDB server object and written back to
 * it. On load, SetGraphData builds tree nodes whose Tag is a GraphTagData. After each create,
 * update, delete or drop, SaveXmlData rewrites the whole file from the tree through SaveXmlGraph.
 * Report output walks the tree with CreateGraphs and CreateGraph, which call CreateGraphSubS or
 * CreateGraphSub to write page elements filled with record counts, taken from index bitmaps when
 * m_seldvd is set and from PCdrom searches over m_cddn otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Security;

using EvsaVik;
using xdbrtlib;
using lorsaLin;

namespace zallaRen
{
    public class GraphForm : Form
    {
        /// <summary>
        /// Used to restore and save window placement and splitter position, and to read the
        /// DataSave/Dir setting given to each PCdrom. GraphForm_Load dereferences it, so it must be
        /// set before the form loads.
        /// </summary>
        public Profile m_pfile;
        /// <summary>
        /// Handed unchanged to every WaitForm the counting methods open.
        /// </summary>
        public PatReki m_pr;

        /// <summary>
        /// Entry ids opened one at a time with PCdrom on the period path, which is taken whenever
        /// m_seldvd is null. Each id yields one row, or one page when charts are split per entry.
        /// </summary>
        public string[] m_cddn;
        /// <summary>
        /// When non-null, this selects the bitmap path instead of m_cddn. Each entry is a comma
        /// list of index position, disc number and row title, parsed by GetIdxNoDvdNo; for example
        /// "2,15,X" picks m_idx[2], disc 15 and the row title "X".
        /// </summary>
        public string[] m_seldvd;
        /// <summary>
        /// Index names looked up on m_xserver. The first field of each m_seldvd entry is a position
        /// in this array.
        /// </summary>
        public string[] m_idx;

        /// <summary>
        /// Folder whose PatDocReki.xml each PCdrom is built on; it is also passed to GraphUpdate.
        /// </summary>
        public string m_cdn = "";

        /// <summary>
        /// Source of every RtObject used here: "PatDB" for the definition file, and the "main" and
        /// "keys" tables of each index for bitmaps.
        /// </summary>
        public XdbServer m_xserver;
        /// <summary>
        /// Holds the definitions parsed at load. Saves rebuild the XML from the tree and do not
        /// read this document.
        /// </summary>
        public XmlDocument m_doc = new XmlDocument();
        /// <summary>
        /// Names the folder under Def that holds Graph.xml, so each login reads and writes its own
        /// definitions.
        /// </summary>
        public string m_login = "";

        public GraphForm()
        {
            // Only builds the controls; the public data fields are filled by the caller afterwards
            // and are first read in GraphForm_Load.
            InitializeComponent();
        }

        //*****************************************************************************
        //		SetGraphData()
        //*****************************************************************************

        public void SetGraphData(TreeNodeCollection tnc, XmlNode gNode)
        {
            // The Node element decides the kind. Any value other than "Group" or "Graph" adds
            // nothing, so such an element and everything under it is left out of the tree and is
            // dropped at the next save.
            string node = XmlUtil.GetInnerText(gNode, "Node", "");
            if (node == "Group") {
                // Group tags carry only Node and Name; the group's charts live as child tree
                // nodes, not inside the tag.
                GraphUtil.GraphTagData gtd = new GraphUtil.GraphTagData();
                gtd.Node = node;
                gtd.Name = XmlUtil.GetInnerText(gNode, "Name", "");
                // No image index is set, so groups show the tree's default image 0.
                TreeNode tn = new TreeNode(gtd.Name);
                tn.Tag = gtd;

                tnc.Add(tn);

                // A group must have a Graphs child, because paraNode is used without a null check.
                // Each child recurses with this node's collection as target, so nesting in the XML
                // becomes the same nesting in the tree.
                XmlNode paraNode = gNode.SelectSingleNode("Graphs");

                for (int pageno = 0; pageno < paraNode.ChildNodes.Count; pageno++) {
                    SetGraphData(tn.Nodes, paraNode.ChildNodes[pageno]);
                }

            } else if (node == "Graph") {
                GraphUtil.GraphTagData gtd = new GraphUtil.GraphTagData();
                gtd.Node = node;
                gtd.Name = XmlUtil.GetInnerText(gNode, "Name", "");
                gtd.Type = XmlUtil.GetInnerText(gNode, "Type", "");
                // Style becomes a bool. The text "Vertical", or a missing element with "Vertical"
                // passed as default, gives false; any other text gives true, which SaveXmlGraph
                // writes back as "Horizontal".
                string style = XmlUtil.GetInnerText(gNode, "Style", "Vertical");
                if (style == "Vertical") {
                    gtd.Style = false;
                } else {
                    gtd.Style = true;
                }

                // StackedStyle is read only for StackedBarGraph; other types keep whatever
                // GraphTagData starts with.
                if (gtd.Type == "StackedBarGraph") {
                    gtd.StackedStyle = XmlUtil.GetInnerBool(gNode, "StackedStyle", false);
                }
                // Position and size are read from gNode itself. SaveXmlGraph writes the same
                // Position and Size shape for every chart type, so this read can be the same for
                // each type.
                gtd.SetXYRWHT(gNode);

                // Both flags default to true when absent. The element is spelled ByDvd, while the
                // property is ByDVD.
                gtd.TimeSeries = XmlUtil.GetInnerBool(gNode, "TimeSeries", true);
                gtd.ByDVD = XmlUtil.GetInnerBool(gNode, "ByDvd", true);

                // ClassSeriess is optional; without it ClassSeries stays as constructed. Children
                // are read by position, whatever their element name.
                XmlNode csParaNode = gNode.SelectSingleNode("ClassSeriess");
                if (csParaNode != null) {
                    for (int pageno = 0; pageno < csParaNode.ChildNodes.Count; pageno++) {
                        GraphUtil.ClassSerieInfo cs = new GraphUtil.ClassSerieInfo();

                        cs.Title = XmlUtil.GetInnerText(csParaNode.ChildNodes[pageno], "Title", "");
                        cs.Siki = XmlUtil.GetInnerText(csParaNode.ChildNodes[pageno], "Siki", "");

                        gtd.ClassSeries.Add(cs);
                    }
                }

                // When Base is false, the counting methods narrow each count to records that also
                // match BaseKey and BaseValue; when true, that step is skipped.
                gtd.Base = XmlUtil.GetInnerBool(gNode, "BaseInfo/Base", false);
                gtd.BaseKey = XmlUtil.GetInnerText(gNode, "BaseInfo/Key", "");
                gtd.BaseValue = XmlUtil.GetInnerText(gNode, "BaseInfo/Value", "");

                // Unlike ClassSeriess, Datas must exist on every chart. Each child becomes one
                // item whose Value is a "key=value" expression that the counting methods split
                // later.
                XmlNode paraNode = gNode.SelectSingleNode("Datas");

                for (int pageno = 0; pageno < paraNode.ChildNodes.Count; pageno++) {
                    GraphUtil.GraphItemData gdCell = new GraphUtil.GraphItemData();

                    gdCell.Title = XmlUtil.GetInnerText(paraNode.ChildNodes[pageno], "Title", "");
                    gdCell.Value = XmlUtil.GetInnerText(paraNode.ChildNodes[pageno], "Value", "");
                    gdCell.Color = XmlUtil.GetInnerText(paraNode.ChildNodes[pageno], "Color", "");

                    gtd.Datas.Add(gdCell);
                }

                TreeNode tn = new TreeNode(gtd.Name);
                // Image 2 marks chart nodes. The drag and context-menu code uses the Node text,
                // not this image, to tell charts from groups.
                tn.ImageIndex = 2;
                tn.SelectedImageIndex = 2;
                tn.Tag = gtd;

                tnc.Add(tn);
            }
        }

        private void GraphForm_Load(object sender, EventArgs e)
        {
            // Placement is restored before the tree is filled, from records kept under the name
            // "GraphForm".
            m_pfile.OpenWindowRec(this, "GraphForm");
            m_pfile.OpenSplitContainer(splitContainer1, "GraphForm");

            // An empty string means no definitions are stored yet. A skeleton with an empty Graphs
            // element is loaded instead, so the select below still finds its node.
            RtObject rto = m_xserver.GetMyObject("PatDB");
            string xml = rto.GetXmlFile("Def\\" + this.m_login + "\\Graph.xml");
            if (xml != "") {
                m_doc.LoadXml(xml);
            } else {
                m_doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?>" +
                            "<top><Graphs/></top>");
            }

            XmlNode tNodes = m_doc.SelectSingleNode("/top/Graphs");
            // The root "top" has no tag. The Opening handler and the report click treat a null tag
            // as this root, and SaveXmlData expects it at Nodes[0].
            TreeNode tNode = new TreeNode("top");
            treeView1.Nodes.Add(tNode);
            // Each top-level definition becomes a child of the root, in file order.
            for (int i = 0; i < tNodes.ChildNodes.Count; i++) {
                SetGraphData(tNode.Nodes, tNodes.ChildNodes[i]);
            }
        }

        private void GraphForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Saved under the same name that GraphForm_Load opens, so the next window comes back
            // at this size and split.
            m_pfile.SaveWindowRec(this, "GraphForm");
            m_pfile.SaveSplitContainer(splitContainer1, "GraphForm");
        }

        /// <summary>
        /// Enables the menu for the selected node. New is allowed only on the untagged root or on a
        /// group, so charts never get children. Update and delete are on for any selection but
        /// the root, which holds no definition and is never saved.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // With nothing selected, New keeps the Enabled state from its previous opening; its
            // click handler ignores a null selection anyway.
            if (treeView1.SelectedNode == null) {
                this.更新UToolStripMenuItem.Enabled = false;
                this.削除ToolStripMenuItem.Enabled = false;
                return;
            }

            // Every tag is a GraphTagData or null, with null only on the root, so the cast cannot
            // fail.
            GraphUtil.GraphTagData gtd = (GraphUtil.GraphTagData)treeView1.SelectedNode.Tag;
            if (gtd == null) {
                this.新規作成NToolStripMenuItem.Enabled = true;
            } else if (gtd.Node == "Group") {
                this.新規作成NToolStripMenuItem.Enabled = true;
            } else {
                this.新規作成NToolStripMenuItem.Enabled = false;
            }
            this.更新UToolStripMenuItem.Enabled = gtd != null;
            this.削除ToolStripMenuItem.Enabled = gtd != null;
        }

        /// <summary>
        /// Writes one tree node back as a &lt;Graph&gt; element in the same shape that SetGraphData
        /// reads, recursing into the children of groups. Text is escaped, as the reader takes the
        /// inner text. The tag must not be null.
        /// </summary>
        public void SaveXmlGraph(TreeNode tNode, WsString ws)
        {
            // Recursion is depth-first in tree order, so sibling order in the tree becomes element
            // order in the file, and later page order in the report.
            GraphUtil.GraphTagData gtd = (GraphUtil.GraphTagData)tNode.Tag;
            ws.Write("<Graph>");
            ws.Write("<Node>" + gtd.Node + "</Node>");
            ws.Write("<Name>" + SecurityElement.Escape(gtd.Name) + "</Name>");
            if (gtd.Node == "Group") {
                ws.Write("<Graphs>");
                for (int pageno = 0; pageno < tNode.Nodes.Count; pageno++) {

                    SaveXmlGraph(tNode.Nodes[pageno], ws);

                }
                ws.Write("</Graphs>");
            } else {
                ws.Write("<Type>" + gtd.Type + "</Type>");
                // A false Style is written as Vertical, which SetGraphData reads back as false, so
                // the flag survives a save and reload.
                if (gtd.Style == false) {
                    ws.Write("<Style>Vertical</Style>");
                } else {
                    ws.Write("<Style>Horizontal</Style>");
                }
                if (gtd.Type == "StackedBarGraph") {
                    ws.Write("<StackedStyle>" + gtd.StackedStyle.ToString() + "</StackedStyle>");
                }

                GraphUtil.GraphTagData.LocationSize ls = gtd.GetXYRWHT();
                // Every type writes the full Position and Size shape and leaves unused fields
                // empty. ArcGraph fills X, Y and R; 3DBarGraph fills X, Y, Width, Height and Tall;
                // all others fill X, Y, Width and Height.
                if (gtd.Type == "ArcGraph") {
                    ws.Write("<Position>");
                    ws.Write("<X>" + ls.X.ToString() + "</X>");
                    ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
                    ws.Write("<R>" + ls.R.ToString() + "</R>");
                    ws.Write("</Position>");

                    ws.Write("<Size>");
                    ws.Write("<Width></Width>");
                    ws.Write("<Height></Height>");
                    ws.Write("<Tall></Tall>");
                    ws.Write("</Size>");
                } else if (gtd.Type == "3DBarGraph") {
                    ws.Write("<Position>");
                    ws.Write("<X>" + ls.X.ToString() + "</X>");
                    ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
                    ws.Write("<R></R>");
                    ws.Write("</Position>");

                    ws.Write("<Size>");
                    ws.Write("<Width>" + ls.Width.ToString() + "</Width>");
                    ws.Write("<Height>" + ls.Height.ToString() + "</Height>");
                    ws.Write("<Tall>" + ls.Tall.ToString() + "</Tall>");
                    ws.Write("</Size>");
                } else {
                    ws.Write("<Position>");
                    ws.Write("<X>" + ls.X.ToString() + "</X>");
                    ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
                    ws.Write("<R></R>");
                    ws.Write("</Position>");

                    ws.Write("<Size>");
                    ws.Write("<Width>" + ls.Width.ToString() + "</Width>");
                    ws.Write("<Height>" + ls.Height.ToString() + "</Height>");
                    ws.Write("<Tall></Tall>");
                    ws.Write("</Size>");
                }

                // Booleans are written with ToString, giving True or False.
                ws.Write("<TimeSeries>" + gtd.TimeSeries.ToString() + "</TimeSeries>");
                ws.Write("<ByDvd>" + gtd.ByDVD.ToString() + "</ByDvd>");
                // The outer name ClassSeriess matches the element SetGraphData selects. The inner
                // name ClassSeries is not checked when reading.
                ws.Write("<ClassSeriess>");
                for (int i = 0; i < gtd.ClassSeries.Count; i++) {
                    GraphUtil.ClassSerieInfo cs = (GraphUtil.ClassSerieInfo)gtd.ClassSeries[i];
                    ws.Write("<ClassSeries>");
                    ws.Write("<Title>" + SecurityElement.Escape(cs.Title) + "</Title>");
                    ws.Write("<Siki>" + SecurityElement.Escape(cs.Siki) + "</Siki>");
                    ws.Write("</ClassSeries>");
                }
                ws.Write("</ClassSeriess>");
                ws.Write("<BaseInfo>");
                ws.Write("<Base>" + gtd.Base.ToString() + "</Base>");
                ws.Write("<Key>" + SecurityElement.Escape(gtd.BaseKey) + "</Key>");
                ws.Write("<Value>" + SecurityElement.Escape(gtd.BaseValue) + "</Value>");
                ws.Write("</BaseInfo>");

                ws.Write("<Datas>");
                for (int i = 0; i < gtd.Datas.Count; i++) {
                    GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[i];
                    ws.Write("<Data>");
                    ws.Write("<Title>" + SecurityElement.Escape(gid.Title) + "</Title>");
                    ws.Write("<Value>" + SecurityElement.Escape(gid.Value) + "</Value>");
                    ws.Write("<Color>" + SecurityElement.Escape(gid.Color) + "</Color>");
                    ws.Write("</Data>");
                }
                ws.Write("</Datas>");
            }
            ws.Write("</Graph>");
        }

        //*****************************************************************************
        //		SaveXmlData()
        //*****************************************************************************
        public void SaveXmlData()
        {
            // The whole file is rebuilt from the tree on every call, so any change made only to
            // m_doc would be lost.
            RtObject rto = m_xserver.GetMyObject("PatDB");
            WsString ws = new WsString();
            ws.Write("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?>" +
                            "<top><Graphs>");

            // Only the root's children are written; the untagged root itself never appears in the
            // file. This needs the root at Nodes[0], as created in GraphForm_Load.
            for (int pageno = 0; pageno < this.treeView1.Nodes[0].Nodes.Count; pageno++) {

                SaveXmlGraph(this.treeView1.Nodes[0].Nodes[pageno], ws);

            }

            ws.Write("</Graphs></top>");

            // Written to the same Def path that GraphForm_Load reads, replacing the previous text.
            rto.SaveXmlFile("Def\\" + this.m_login + "\\Graph.xml", ws.GetString());
        }

        private void 新規作成NToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The Opening handler disables New on charts, so a new entry lands under the root or a
            // group.
            if (treeView1.SelectedNode != null) {
                // No m_gtd is set before the dialog; after OK, the dialog's m_gtd becomes the new
                // node's tag.
                GraphUpdate gu = new GraphUpdate();
                gu.m_pfile = this.m_pfile;
                gu.m_cdn = this.m_cdn;

                if (gu.ShowDialog() == DialogResult.OK) {
                    TreeNode tn = new TreeNode(gu.m_gtd.Name);
                    tn.Tag = gu.m_gtd;
                    // Only charts get image 2; a new group shows the default image, as it does
                    // after loading.
                    if (gu.m_gtd.Node == "Graph") {
                        tn.ImageIndex = 2;
                        tn.SelectedImageIndex = 2;
                    }

                    // Added as the last child of the selection, then selected and saved at once,
                    // so the file matches the tree straight away.
                    treeView1.SelectedNode.Nodes.Add(tn);
                    treeView1.SelectedNode = tn;

                    SaveXmlData();
                }
            }
        }

        private void 更新UToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeView1.SelectedNode != null) {
                GraphUpdate gu = new GraphUpdate();
                gu.m_pfile = this.m_pfile;
                gu.m_cdn = this.m_cdn;

                // The dialog receives the node's own tag object rather than a copy made here.
                gu.m_gtd = (GraphUtil.GraphTagData)treeView1.SelectedNode.Tag;
                if (gu.ShowDialog() == DialogResult.OK) {
                    // Only the node text is refreshed from the dialog's name before the tree is
                    // saved.
                    treeView1.SelectedNode.Text = gu.m_gtd.Name;
                    SaveXmlData();
                }
            }
        }

        private void 削除ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeView1.SelectedNode != null) {
                // Nothing changes unless the user answers Yes. Removing the node also removes all
                // of its descendants, so a group is deleted with all its charts.
                if (MessageBox.Show("選択されたグラフを削除します。いいですか？", "確認", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                    treeView1.Nodes.Remove(treeView1.SelectedNode);
                    SaveXmlData();
                }
            }
        }

        private void treeView1_MouseDown(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Walks up the ancestors of child until it reaches parent or runs out. With root &gt; G
        /// &gt; C, IsChildNode(G, C) is true at the first step, while IsChildNode(C, G) checks
        /// root, then reaches a null parent and returns false.
        /// </summary>
        private static bool IsChildNode(TreeNode parent, TreeNode child)
        {
            if (child.Parent == parent)
                return true;

            return child.Parent == null ? false : IsChildNode(parent, child.Parent);
        }

        private void treeView1_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e)
        {
            // The dragged node is selected and the tree focused, so the drag starts from the
            // visible selection.
            TreeView thisTreeView = (TreeView)sender;
            thisTreeView.SelectedNode = ((TreeNode)e.Item);
            thisTreeView.Focus();

            // DoDragDrop blocks until the drop is over. DragDrop inserts a clone, so on Move the
            // original is removed here and only the clone stays; on Copy both stay.
            DragDropEffects dragReturnValue = thisTreeView.DoDragDrop(e.Item, DragDropEffects.All);
            if ((dragReturnValue & DragDropEffects.Move) == DragDropEffects.Move)
                thisTreeView.Nodes.Remove((TreeNode)e.Item);
        }

        private void treeView1_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(TreeNode))) {
                // KeyState bit 8 is the Ctrl key. Holding Ctrl asks for Copy when the source
                // allows it; otherwise Move is used if allowed.
                if (((e.KeyState & 8) == 8) &&
                ((e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy))
                    e.Effect = DragDropEffects.Copy;
                else if ((e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
                    e.Effect = DragDropEffects.Move;
                else
                    e.Effect = DragDropEffects.None;
            } else {
                e.Effect = DragDropEffects.None;
            }

            // A drop is refused over empty space, over the dragged node itself, and over any of
            // its descendants, because a node cannot become its own descendant.
            if (e.Effect != DragDropEffects.None) {
                TreeView thisTreeView = (TreeView)sender;
                TreeNode targetNode = thisTreeView.GetNodeAt(thisTreeView.PointToClient(new Point(e.X, e.Y)));

                TreeNode movingNode = (TreeNode)e.Data.GetData(typeof(TreeNode));
                if ((targetNode != null) && (targetNode != movingNode) &&
                    (!IsChildNode(movingNode, targetNode))) {
                    // The selection follows the pointer while dragging, to show where the drop
                    // will land.
                    if (!targetNode.IsSelected) {
                        thisTreeView.SelectedNode = targetNode;
                    }
                } else {
                    e.Effect = DragDropEffects.None;
                }
            }
        }

        private void treeView1_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(TreeNode))) {
                TreeView thisTreeView = (TreeView)sender;
                TreeNode hitTestNode = (TreeNode)e.Data.GetData(typeof(TreeNode));

                TreeNode targetNode = thisTreeView.GetNodeAt(thisTreeView.PointToClient(new Point(e.X, e.Y)));
                // A chart never gets children, so a drop on a chart goes to that chart's parent
                // and the node becomes its sibling.
                GraphUtil.GraphTagData gitd = (GraphUtil.GraphTagData)targetNode.Tag;
                if (gitd != null && gitd.Node == "Graph") {
                    targetNode = targetNode.Parent;
                }

                // The target rules are checked again after retargeting, as the chart's parent may
                // itself be the dragged node or one of its descendants.
                if ((targetNode != null) && (targetNode != hitTestNode) &&
                    (!IsChildNode(hitTestNode, targetNode))) {
                    // Clone copies the node with its subtree, so the copy can be inserted while
                    // the original is still in the tree.
                    TreeNode hitTestNode2 = (TreeNode)hitTestNode.Clone();

                    targetNode.Nodes.Add(hitTestNode2);
                    targetNode.Expand();

                    thisTreeView.SelectedNode = hitTestNode2;
                    // The tree is saved at once, before DoDragDrop returns to ItemDrag.
                    SaveXmlData();
                } else {
                    e.Effect = DragDropEffects.None;
                }
            } else {
                e.Effect = DragDropEffects.None;
            }
        }

        //--------------------------------------------------------------------------*
        //		グラフ作成 
        //--------------------------------------------------------------------------*
        public int GetIdxNoDvdNo(string seldvd, ref int dvdno, ref string hdate)
        {
            // Splits the entry on commas: field 0 is the index position, field 1 the disc number,
            // field 2 the title. For example "2,15,X" returns 2 and sets dvdno to 15 and hdate to
            // "X". A non-numeric field throws FormatException, and fewer than three fields throw
            // IndexOutOfRangeException.
            int idxno;
            string[] spseldvd;

            string s = seldvd;
            char[] c = { ',' };
            spseldvd = s.Split(c);

            idxno = Convert.ToInt32(spseldvd[0]);
            dvdno = Convert.ToInt32(spseldvd[1]);
            hdate = spseldvd[2];

            return (idxno);
        }

        public byte[] GetDvdMap(int idxno, int dvdno)
        {
            // Returns null when the index has no "main" object. Callers then skip the disc AND, so
            // the count covers the whole index.
            byte[] dvdbm = null;

            RtObject rto = m_xserver.GetMyObject(m_idx[idxno], "main");
            if (rto != null) {
                dvdbm = rto.GetMap(m_idx[idxno], "main", "cdno", dvdno.ToString());
            }

            return (dvdbm);
        }

        /// <summary>
        /// Writes one page with one item. With lno -1 the rows cover all entries; a lno of zero or
        /// more reads that single entry of m_seldvd or m_cddn.
        /// </summary>
        public void CreateGraphSub(WsString ws, GraphUtil.GraphTagData gtd, int lno)
        {
            // タイトル
            ws.Write("<Page><Items>");
            // One chart per page, so pages and charts stay in step in the output.
            ws.Write("<Item>");
            ws.Write("<Type>" + gtd.Type + "</Type>");
            if (gtd.Style == false) {
                ws.Write("<Style>Vertical</Style>");
            } else {
                ws.Write("<Style>Horizontal</Style>");
            }
            if (gtd.Type == "StackedBarGraph") {
                ws.Write("<StackedStyle>" + gtd.StackedStyle.ToString() + "</StackedStyle>");
            }

            GraphUtil.GraphTagData.LocationSize ls = gtd.GetXYRWHT();
            if (gtd.Type == "ArcGraph") {
                ws.Write("<Position>");
                ws.Write("<X>" + ls.X.ToString() + "</X>");
                ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
                ws.Write("<R>" + ls.R.ToString() + "</R>");
                ws.Write("</Position>");
            } else if (gtd.Type == "3DBarGraph") {
                ws.Write("<Position>");
                ws.Write("<X>" + ls.X.ToString() + "</X>");
                ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
                ws.Write("</Position>");

                ws.Write("<Size>");
                ws.Write("<Width>" + ls.Width.ToString() + "</Width>");
                ws.Write("<Height>" + ls.Height.ToString() + "</Height>");
                ws.Write("<Tall>" + ls.Tall.ToString() + "</Tall>");
                ws.Write("</Size>");
            } else {
                ws.Write("<Position>");
                ws.Write("<X>" + ls.X.ToString() + "</X>");
                ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
                ws.Write("</Position>");

                ws.Write("<Size>");
                ws.Write("<Width>" + ls.Width.ToString() + "</Width>");
                ws.Write("<Height>" + ls.Height.ToString() + "</Height>");
                ws.Write("</Size>");
            }

            // Font sizes are fixed at 32 for every chart.
            ws.Write("<TitleFontSize>32</TitleFontSize>");
            ws.Write("<DataFontSize>32</DataFontSize>");

            // 凡例
            ws.Write("<SubTitles>");
            // One legend entry per data item, in the same order as ColorTables and as the values
            // of each row.
            for (int i = 0; i < gtd.Datas.Count; i++) {
                GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[i];
                ws.Write("<Subtitle Color=\"" + gid.Color + "\">" + SecurityElement.Escape(gid.Title) + "</Subtitle>");
            }
            ws.Write("</SubTitles>");

            // カラーテーブル
            ws.Write("<ColorTables>");
            for (int i = 0; i < gtd.Datas.Count; i++) {
                GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[i];
                ws.Write("<ColorTable>" + gid.Color + "</ColorTable>");
            }
            ws.Write("</ColorTables>");

            // データ
            ws.Write("<Datas>");
            // -1 means one item spanning all entries; other values select a single entry.
            if (lno == -1) {   // 全体集計

                // Time-series layout: one Data row per entry, titled by the entry, with one value
                // per data item.
                if (gtd.TimeSeries == true) { // 時系列指定
                                              //------------------------------------------------ @DVD単位検索 --------------------------------
                    if (this.m_seldvd != null) { // DVD選択
                        for (int cddnno = 0; cddnno < this.m_seldvd.Length; cddnno++) {
                            int dvdno = -1;
                            string hdate = "";
                            // The entry gives the index to search, the disc map to narrow by and
                            // the row title.
                            int idxno = GetIdxNoDvdNo(this.m_seldvd[cddnno], ref dvdno, ref hdate);

                            byte[] dvdbm = GetDvdMap(idxno, dvdno);

                            ws.Write("<Data>");
                            ws.Write("<Title>" + hdate + "</Title>");

                            ByteFunc bf = new ByteFunc();
                            byte[] andbm = null;
                            // The base map is fetched once per entry and shared by every item in
                            // that entry.
                            if (gtd.Base == false) {
                                andbm = GetMap(bf, this.m_idx[idxno], "keys", gtd.BaseKey, gtd.BaseValue);
                            }

                            ws.Write("<Values>");
                            for (int value1no = 0; value1no < gtd.Datas.Count; value1no++) {
                                GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[value1no];

                                string s = gid.Value;
                                char[] c = { '=' };
                                // Each item's Value must contain '='. "a=b" searches key "a" for
                                // "b", and the key may list alternatives joined by '/', which
                                // GetMap ORs together; anything after a second '=' is ignored.
                                string[] spvalue = s.Split(c);
                                byte[] wkbm = GetMap(bf, this.m_idx[idxno], "keys", spvalue[0], spvalue[1]);

                                // The AND is applied to wkbm, which is then counted, so the count
                                // is item ∩ base ∩ disc. For example, 40 item records, of which 25
                                // are in the base and 10 of those on the disc, give 10.
                                if (andbm != null) {
                                    bf.bm_and(wkbm, andbm, 0);
                                }
                                if (dvdbm != null) {
                                    bf.bm_and(wkbm, dvdbm, 0);
                                }
                                int c1 = bf.bm_count(wkbm, 0);
                                ws.Write("<Value>" + c1.ToString() + "</Value>");
                            }
                            ws.Write("</Values>");
                            ws.Write("</Data>");
                        }

                        //------------------------------------------------ @期間単位検索 -----------------------
                    } else {
                        // Period path: each id in m_cddn is opened as its own PCdrom.
                        for (int cddnno = 0; cddnno < this.m_cddn.Length; cddnno++) {
                            ws.Write("<Data>");

                            // A fresh PCdrom is made for every entry and closed after use, so no
                            // search state carries over between entries.
                            PCdrom cdrom = new PCdrom(m_cdn + "\\PatDocReki.xml");
                            string cdno = this.m_cddn[cddnno];
                            // Open returns 0 on success. An entry that fails to open still writes
                            // an empty Data element, so the row count matches m_cddn.
                            if (cdrom.Open(cdno) == 0) {
                                ws.Write("<Title>" + cdrom.hdate + "</Title>");

                                // These settings are applied after Open and before the WaitForm,
                                // which receives the configured cdrom.
                                cdrom.m_extendkey = "1";
                                cdrom.m_zidxpath = m_pfile.GetProfileString("DataSave", "Dir", "");
                                // ShowDialog blocks, so the searches below start only after the
                                // WaitForm closes.
                                WaitForm wf = new WaitForm();
                                wf.m_pfile = m_pfile;
                                wf.m_pr = this.m_pr;
                                wf.m_cdrom = cdrom;
                                wf.ShowDialog();

                                ArrayList ar = null;
                                if (gtd.Base == false) {
                                    ar = cdrom.Kensaku(gtd.BaseKey, gtd.BaseValue, null);
                                }

                                ws.Write("<Values>");
                                for (int value1no = 0; value1no < gtd.Datas.Count; value1no++) {
                                    GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[value1no];

                                    string s = gid.Value;
                                    char[] c = { '=' };
                                    string[] spvalue = s.Split(c);
                                    ArrayList ar1 = cdrom.Kensaku(spvalue[0], spvalue[1], null);
                                    if (ar != null) {
                                        // ByteAnd narrows the item's hits to the base hits; with
                                        // Base true, ar stays null and the item is counted alone.
                                        ar1 = cdrom.ByteAnd(ar1, ar);
                                    }
                                    int c1 = cdrom.GetCountByKsMapArray(ar1);
                                    ws.Write("<Value>" + c1.ToString() + "</Value>");
                                }
                                ws.Write("</Values>");

                                cdrom.Close();
                            }
                            ws.Write("</Data>");
                        }
                    }
                    //------------------------------------------------ @クラス分類 -------------------------
                } else {
                    // Class layout: one row per class series, one column per item, with each cell
                    // summed over all entries.
                    ByteFunc bf = new ByteFunc();

                    // sumMt[series][item] accumulates counts. For example, 2 class series, 3 items
                    // and 2 entries give a 2×3 grid in which each cell adds up the 2 per-entry
                    // counts.
                    int[][] sumMt = new int[gtd.ClassSeries.Count][];

                    for (int i = 0; i < sumMt.Length; i++) {
                        sumMt[i] = new int[gtd.Datas.Count];
                        for (int j = 0; j < sumMt[i].Length; j++) {
                            sumMt[i][j] = 0;
                        }
                    }
                    //------------------------------------------------ @DVD単位検索 --------------------------------
                    if (this.m_seldvd != null) { // DVD選択
                        // The class series maps are kept per entry and per series; each is fetched
                        // once and reused for every item.
                        byte[][][] csbitmaps = new byte[m_seldvd.Length][][];

                        for (int cddnno = 0; cddnno < this.m_seldvd.Length; cddnno++) {
                            int dvdno = -1;
                            string hdate = "";
                            int idxno = GetIdxNoDvdNo(this.m_seldvd[cddnno], ref dvdno, ref hdate);
                            byte[] dvdbm = GetDvdMap(idxno, dvdno);

                            csbitmaps[cddnno] = new byte[gtd.ClassSeries.Count][];
                            for (int csno = 0; csno < gtd.ClassSeries.Count; csno++) {
                                GraphUtil.ClassSerieInfo cs = (GraphUtil.ClassSerieInfo)gtd.ClassSeries[csno];

                                string s = cs.Siki;
                                char[] c = { '=' };
                                string[] spcsvalue = s.Split(c);
                                csbitmaps[cddnno][csno] = GetMap(bf, this.m_idx[idxno], "keys", spcsvalue[0], spcsvalue[1]);

                                for (int value1no = 0; value1no < gtd.Datas.Count; value1no++) {
                                    GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[value1no];

                                    string s1 = gid.Value;
                                    char[] c1 = { '=' };
                                    string[] spvalue = s1.Split(c1);
                                    byte[] wkbm = GetMap(bf, this.m_idx[idxno], "keys", spvalue[0], spvalue[1]);

                                    // Here each count is narrowed by the class series map and the
                                    // disc map only; Base, BaseKey and BaseValue are not used in
                                    // this layout.
                                    bf.bm_and(wkbm, csbitmaps[cddnno][csno], 0);
                                    if (dvdbm != null) {
                                        bf.bm_and(wkbm, dvdbm, 0);
                                    }
                                    // Adding, not assigning, lets each cell sum across the
                                    // entries.
                                    sumMt[csno][value1no] += bf.bm_count(wkbm, 0);
                                }
                            }
                        }

                        //------------------------------------------------ @期間単位検索 -----------------------
                    } else {
                        // Holds the search result for each entry and class series, so every item
                        // of a series is narrowed by the same list.
                        ArrayList[][] ars = new ArrayList[this.m_cddn.Length][];

                        for (int cddnno = 0; cddnno < this.m_cddn.Length; cddnno++) {
                            PCdrom cdrom = new PCdrom(m_cdn + "\\PatDocReki.xml");
                            string cdno = this.m_cddn[cddnno];
                            if (cdrom.Open(cdno) == 0) {
                                cdrom.m_extendkey = "1";
                                cdrom.m_zidxpath = m_pfile.GetProfileString("DataSave", "Dir", "");

                                WaitForm wf = new WaitForm();
                                wf.m_pfile = m_pfile;
                                wf.m_cdrom = cdrom;
                                wf.m_pr = this.m_pr;
                                wf.ShowDialog();

                                ars[cddnno] = new ArrayList[gtd.ClassSeries.Count];
                                for (int csno = 0; csno < gtd.ClassSeries.Count; csno++) {
                                    GraphUtil.ClassSerieInfo cs = (GraphUtil.ClassSerieInfo)gtd.ClassSeries[csno];

                                    string s = cs.Siki;
                                    char[] c = { '=' };
                                    string[] spcsvalue = s.Split(c);
                                    ars[cddnno][csno] = cdrom.Kensaku(spcsvalue[0], spcsvalue[1], null);

                                    for (int value1no = 0; value1no < gtd.Datas.Count; value1no++) {
                                        GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[value1no];

                                        string s1 = gid.Value;
                                        char[] c1 = { '=' };
                                        string[] spvalue = s1.Split(c1);
                                        ArrayList ar1 = cdrom.Kensaku(spvalue[0], spvalue[1], null);
                                        // The item hits are narrowed to the class series hits
                                        // before counting.
                                        ar1 = cdrom.ByteAnd(ar1, ars[cddnno][csno]);
                                        sumMt[csno][value1no] += cdrom.GetCountByKsMapArray(ar1);
                                    }
                                }
                                cdrom.Close();
                            }
                        }
                    }

                    // Rows are written only after every entry has been added in, one per class
                    // series, with values in item order.
                    for (int i = 0; i < gtd.ClassSeries.Count; i++) {
                        GraphUtil.ClassSerieInfo cs = (GraphUtil.ClassSerieInfo)gtd.ClassSeries[i];

                        ws.Write("<Data>");
                        ws.Write("<Title>" + SecurityElement.Escape(cs.Title) + "</Title>");

                        ws.Write("<Values>");
                        for (int value1no = 0; value1no < sumMt[i].Length; value1no++) {
                            ws.Write("<Value>" + sumMt[i][value1no].ToString() + "</Value>");
                        }
                        ws.Write("</Values>");

                        ws.Write("</Data>");
                    }
                }
            } else {    // DVD別推移
                // Single entry in class layout: one row per class series, with each item narrowed
                // by that series and by the entry's disc.
                if (this.m_seldvd != null) { // DVD選択
                    ByteFunc bf = new ByteFunc();

                    int dvdno = -1;
                    string hdate = "";
                    int idxno = GetIdxNoDvdNo(this.m_seldvd[lno], ref dvdno, ref hdate);
                    byte[] dvdbm = GetDvdMap(idxno, dvdno);
                    for (int csno = 0; csno < gtd.ClassSeries.Count; csno++) {
                        ws.Write("<Data>");
                        GraphUtil.ClassSerieInfo cs = (GraphUtil.ClassSerieInfo)gtd.ClassSeries[csno];

                        string s = cs.Siki;
                        char[] c = { '=' };
                        string[] spcsvalue = s.Split(c);
                        // The series map is fetched once per series and used for every item.
                        byte[] cbm = GetMap(bf, this.m_idx[idxno], "keys", spcsvalue[0], spcsvalue[1]);

                        ws.Write("<Title>" + SecurityElement.Escape(cs.Title) + "</Title>");
                        ws.Write("<Values>");

                        for (int value1no = 0; value1no < gtd.Datas.Count; value1no++) {
                            GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[value1no];

                            string s1 = gid.Value;
                            char[] c1 = { '=' };
                            string[] spvalue = s1.Split(c1);
                            byte[] andbm = GetMap(bf, this.m_idx[idxno], "keys", spvalue[0], spvalue[1]);
                            // Both ANDs are skipped when a map is null, so a missing map widens
                            // the count instead of emptying it.
                            if (cbm != null) {
                                bf.bm_and(andbm, cbm, 0);
                            }
                            if (dvdbm != null) {
                                bf.bm_and(andbm, dvdbm, 0);
                            }
                            int cnt = bf.bm_count(andbm, 0);
                            ws.Write("<Value>" + cnt.ToString() + "</Value>");
                        }
                        ws.Write("</Values>");
                        ws.Write("</Data>");
                    }

                } else { // 期間選択
                    // Single period entry: nothing is written between Datas and its close when
                    // this id fails to open.
                    PCdrom cdrom = new PCdrom(m_cdn + "\\PatDocReki.xml");
                    string cdno = this.m_cddn[lno];

                    if (cdrom.Open(cdno) == 0) {
                        cdrom.m_extendkey = "1";
                        cdrom.m_zidxpath = m_pfile.GetProfileString("DataSave", "Dir", "");
                        WaitForm wf = new WaitForm();
                        wf.m_pfile = m_pfile;
                        wf.m_cdrom = cdrom;
                        wf.m_pr = this.m_pr;
                        wf.ShowDialog();

                        for (int csno = 0; csno < gtd.ClassSeries.Count; csno++) {
                            ws.Write("<Data>");
                            GraphUtil.ClassSerieInfo cs = (GraphUtil.ClassSerieInfo)gtd.ClassSeries[csno];

                            string s = cs.Siki;
                            char[] c = { '=' };
                            string[] spcsvalue = s.Split(c);
                            // One search per class series; each item's hits are narrowed to it.
                            ArrayList ar = cdrom.Kensaku(spcsvalue[0], spcsvalue[1], null);

                            ws.Write("<Title>" + SecurityElement.Escape(cs.Title) + "</Title>");
                            ws.Write("<Values>");

                            for (int value1no = 0; value1no < gtd.Datas.Count; value1no++) {
                                GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[value1no];

                                string s1 = gid.Value;
                                char[] c1 = { '=' };
                                string[] spvalue = s1.Split(c1);
                                ArrayList ar1 = cdrom.Kensaku(spvalue[0], spvalue[1], null);
                                if (ar != null) {
                                    ar1 = cdrom.ByteAnd(ar1, ar);
                                }
                                int cnt = cdrom.GetCountByKsMapArray(ar1);
                                ws.Write("<Value>" + cnt.ToString() + "</Value>");
                            }
                            ws.Write("</Values>");
                            ws.Write("</Data>");
                        }
                        cdrom.Close();
                    }
                }
            }
            ws.Write("</Datas>");
            ws.Write("</Item>");
            ws.Write("</Items></Page>");
        }

        /// <summary>
        /// Returns the OR of the bitmaps for every key in key split on '/', all searched for the
        /// same dat. With key "A/B", the map for A=dat gets the map for B=dat ORed into it. It
        /// returns null when the table is missing or no key gives a map.
        /// </summary>
        public byte[] GetMap(ByteFunc bf, string idx, string table, string key, string dat)
        {
            byte[] andbm = null;

            RtObject rto = m_xserver.GetMyObject(idx, table);
            if (rto != null) {
                if (bf == null) {
                    bf = new ByteFunc();
                }
                // A key without '/' yields a single part, so a plain key is one lookup.
                string s = key;
                char[] c = { '/' };
                string[] spkeys = s.Split(c);
                for (int keyno = 0; keyno < spkeys.Length; keyno++) {
                    // The first non-null map becomes the accumulator; later maps are ORed into it,
                    // and null maps are skipped.
                    if (andbm == null) {
                        andbm = rto.GetMap(idx, table, spkeys[keyno], dat, null);
                    } else {
                        byte[] bm1 = rto.GetMap(idx, table, spkeys[keyno], dat, null);
                        if (bm1 != null) {
                            bf.bm_or(andbm, bm1, 0);
                        }
                    }
                }
            }

            return andbm;
        }

        /// <summary>
        /// Writes one page for BarGraph and ArcGraph. These charts have a single value per item,
        /// with no class series, legend or stacked flag.
        /// </summary>
        public void CreateGraphSubS(WsString ws, GraphUtil.GraphTagData gtd, int lno)
        {
            // タイトル
            ws.Write("<Page><Items>");
            ws.Write("<Item>");
            ws.Write("<Type>" + gtd.Type + "</Type>");
            if (gtd.Style == false) {
                ws.Write("<Style>Vertical</Style>");
            } else {
                ws.Write("<Style>Horizontal</Style>");
            }

            GraphUtil.GraphTagData.LocationSize ls = gtd.GetXYRWHT();
            // ArcGraph writes X, Y and R only; every other type writes X and Y with Width and
            // Height.
            if (gtd.Type == "ArcGraph") {
                ws.Write("<Position>");
                ws.Write("<X>" + ls.X.ToString() + "</X>");
                ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
                ws.Write("<R>" + ls.R.ToString() + "</R>");
                ws.Write("</Position>");
            } else {
                ws.Write("<Position>");
                ws.Write("<X>" + ls.X.ToString() + "</X>");
                ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
                ws.Write("</Position>");

                ws.Write("<Size>");
                ws.Write("<Width>" + ls.Width.ToString() + "</Width>");
                ws.Write("<Height>" + ls.Height.ToString() + "</Height>");
                ws.Write("</Size>");
            }

            ws.Write("<TitleFontSize>32</TitleFontSize>");
            ws.Write("<DataFontSize>32</DataFontSize>");

            // カラーテーブル
            ws.Write("<ColorTables>");
            for (int i = 0; i < gtd.Datas.Count; i++) {
                GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[i];
                ws.Write("<ColorTable>" + gid.Color + "</ColorTable>");
            }
            ws.Write("</ColorTables>");

            // データ
            ws.Write("<Datas>");
            // -1 sums every entry into one value per item, written as one Data row per item.
            if (lno == -1) {   // 全検索
                // One running total per data item, in Datas order.
                int[] sumvalue = new int[gtd.Datas.Count];

                for (int i = 0; i < sumvalue.Length; i++) {
                    sumvalue[i] = 0;
                }
                //------------------------------------------------ @DVD単位検索 --------------------------------
                if (this.m_seldvd != null) { // DVD選択
                    // Each disc entry counts only the records of its disc, through the disc map
                    // of its index.
                    for (int cddnno = 0; cddnno < this.m_seldvd.Length; cddnno++) {
                        // A new ByteFunc is made for each entry; the base map is fetched per
                        // entry, since each entry may point to a different index.
                        ByteFunc bf = new ByteFunc();

                        int dvdno = -1;
                        string hdate = "";
                        int idxno = GetIdxNoDvdNo(this.m_seldvd[cddnno], ref dvdno, ref hdate);
                        byte[] dvdbm = GetDvdMap(idxno, dvdno);
                        byte[] andbm = null;
                        if (gtd.Base == false) {
                            andbm = GetMap(bf, this.m_idx[idxno], "keys", gtd.BaseKey, gtd.BaseValue);
                        }

                        for (int value1no = 0; value1no < gtd.Datas.Count; value1no++) {
                            GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[value1no];

                            string s = gid.Value;
                            char[] c = { '=' };
                            string[] spvalue = s.Split(c);
                            byte[] wkbm = GetMap(bf, this.m_idx[idxno], "keys", spvalue[0], spvalue[1]);

                            if (andbm != null) {
                                bf.bm_and(wkbm, andbm, 0);
                            }
                            if (dvdbm != null) {
                                bf.bm_and(wkbm, dvdbm, 0);
                            }
                            sumvalue[value1no] += bf.bm_count(wkbm, 0);

                        }
                    }
                    //------------------------------------------------ @期間単位検索 -----------------------
                } else {
                    // The same sum over period entries. An entry that fails to open adds nothing
                    // to the totals.
                    for (int cddnno = 0; cddnno < this.m_cddn.Length; cddnno++) {
                        PCdrom cdrom = new PCdrom(m_cdn + "\\PatDocReki.xml");
                        string cdno = this.m_cddn[cddnno];
                        if (cdrom.Open(cdno) == 0) {
                            cdrom.m_extendkey = "1";
                            cdrom.m_zidxpath = m_pfile.GetProfileString("DataSave", "Dir", "");
                            WaitForm wf = new WaitForm();
                            wf.m_pfile = m_pfile;
                            wf.m_cdrom = cdrom;
                            wf.m_pr = this.m_pr;
                            wf.ShowDialog();

                            ArrayList ar = null;
                            if (gtd.Base == false) {
                                ar = cdrom.Kensaku(gtd.BaseKey, gtd.BaseValue, null);
                            }
                            for (int value1no = 0; value1no < gtd.Datas.Count; value1no++) {
                                GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[value1no];

                                string s = gid.Value;
                                char[] c = { '=' };
                                string[] spvalue = s.Split(c);
                                ArrayList ar1 = cdrom.Kensaku(spvalue[0], spvalue[1], null);
                                if (ar != null) {
                                    ar1 = cdrom.ByteAnd(ar1, ar);
                                }
                                sumvalue[value1no] += cdrom.GetCountByKsMapArray(ar1);
                            }
                            cdrom.Close();
                        }
                    }
                }
                // Rows are written after all entries, titled by the item and carrying its total.
                for (int i = 0; i < gtd.Datas.Count; i++) {
                    GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[i];
                    ws.Write("<Data>");
                    ws.Write("<Title>" + SecurityElement.Escape(gid.Title) + "</Title>");
                    ws.Write("<Value>" + sumvalue[i].ToString() + "</Value>");
                    ws.Write("</Data>");
                }

            } else {    // DVD別推移
                // A single entry, as used when ByDVD splits the chart into one page per entry.
                if (this.m_seldvd != null) { // DVD選択
                    int dvdno = -1;
                    string hdate = "";
                    int idxno = GetIdxNoDvdNo(this.m_seldvd[lno], ref dvdno, ref hdate);
                    RtObject keyrto = m_xserver.GetMyObject(this.m_idx[idxno], "keys");
                    RtObject mainrto = m_xserver.GetMyObject(this.m_idx[idxno], "main");

                    // Each item is counted as item ∩ base ∩ disc, skipping any map that came back
                    // null.
                    ByteFunc bf = new ByteFunc();
                    byte[] dvdbm = GetDvdMap(idxno, dvdno);

                    byte[] andbm = null;
                    if (gtd.Base == false) {
                        andbm = GetMap(bf, this.m_idx[idxno], "keys", gtd.BaseKey, gtd.BaseValue);
                    }


                    for (int value1no = 0; value1no < gtd.Datas.Count; value1no++) {
                        ws.Write("<Data>");
                        GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[value1no];
                        ws.Write("<Title>" + SecurityElement.Escape(gid.Title) + "</Title>");
                        string s = gid.Value;
                        char[] c = { '=' };
                        string[] spvalue = s.Split(c);
                        byte[] wkbm = GetMap(bf, this.m_idx[idxno], "keys", spvalue[0], spvalue[1]);
                        if (andbm != null) {
                            bf.bm_and(wkbm, andbm, 0);
                        }
                        if (dvdbm != null) {
                            bf.bm_and(wkbm, dvdbm, 0);
                        }
                        int c1 = bf.bm_count(wkbm, 0);
                        ws.Write("<Value>" + c1.ToString() + "</Value>");
                        ws.Write("</Data>");
                    }

                } else { // 期間選択
                    // A single period entry; when Open fails, the page has an empty Datas element.
                    PCdrom cdrom = new PCdrom(m_cdn + "\\PatDocReki.xml");
                    string cdno = this.m_cddn[lno];

                    if (cdrom.Open(cdno) == 0) {
                        cdrom.m_extendkey = "1";
                        cdrom.m_zidxpath = m_pfile.GetProfileString("DataSave", "Dir", "");
                        WaitForm wf = new WaitForm();
                        wf.m_pfile = m_pfile;
                        wf.m_cdrom = cdrom;
                        wf.m_pr = this.m_pr;
                        wf.ShowDialog();

                        ArrayList ar = null;
                        if (gtd.Base == false) {
                            ar = cdrom.Kensaku(gtd.BaseKey, gtd.BaseValue, null);
                        }
                        for (int value1no = 0; value1no < gtd.Datas.Count; value1no++) {
                            ws.Write("<Data>");
                            GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[value1no];
                            ws.Write("<Title>" + SecurityElement.Escape(gid.Title) + "</Title>");
                            string s1 = gid.Value;
                            char[] c1 = { '=' };
                            string[] spvalue = s1.Split(c1);
                            ArrayList ar1 = cdrom.Kensaku(spvalue[0], spvalue[1], null);
                            if (ar != null) {
                                ar1 = cdrom.ByteAnd(ar1, ar);
                            }
                            int cnt = cdrom.GetCountByKsMapArray(ar1);
                            ws.Write("<Value>" + cnt.ToString() + "</Value>");
                            ws.Write("</Data>");
                        }
                        cdrom.Close();
                    }
                }
            }
            ws.Write("</Datas>");
            ws.Write("</Item>");
            ws.Write("</Items></Page>");
        }

        /// <summary>
        /// Picks the writer by type. BarGraph and ArcGraph go to CreateGraphSubS, once per entry
        /// when ByDVD is true, otherwise once with -1. Every other type goes to CreateGraphSub with
        /// -1.
        /// </summary>
        public string CreateGraph(GraphUtil.GraphTagData gtd)
        {
            WsString ws = new WsString();

            if (gtd.Type == "BarGraph" || gtd.Type == "ArcGraph") {
                // With ByDVD, pages follow the active list. For example, three m_seldvd entries
                // give three pages; with m_seldvd null, the count of m_cddn is used instead.
                if (gtd.ByDVD == true) {
                    if (m_seldvd != null) {
                        for (int lno = 0; lno < m_seldvd.Length; lno++) {
                            CreateGraphSubS(ws, gtd, lno);
                        }
                    } else {
                        for (int lno = 0; lno < m_cddn.Length; lno++) {
                            CreateGraphSubS(ws, gtd, lno);
                        }
                    }
                } else {
                    CreateGraphSubS(ws, gtd, -1);
                }
            } else if (gtd.Type == "3DBarGraph" || gtd.Type == "StackedBarGraph") {
                CreateGraphSub(ws, gtd, -1);
            } else {
                CreateGraphSub(ws, gtd, -1);
            }

            // The result is a run of page elements with no wrapper, ready to be concatenated by
            // CreateGraphs or the report click.
            string retstr = ws.GetString();

            return retstr;
        }

        /// <summary>
        /// Walks the nodes depth-first and concatenates the pages of every chart, so a group's
        /// report holds all charts below it in tree order. Nodes whose Node is neither Group nor
        /// Graph add nothing.
        /// </summary>
        public string CreateGraphs(TreeNodeCollection Nodes)
        {
            string retstr = "";

            for (int pageno = 0; pageno < Nodes.Count; pageno++) {
                // Only the root has a null tag, and this is called on child collections, so every
                // node reached here has a tag.
                GraphUtil.GraphTagData gtd = (GraphUtil.GraphTagData)Nodes[pageno].Tag;
                if (gtd.Node == "Group") {
                    string wkstr = CreateGraphs(Nodes[pageno].Nodes);
                    retstr += wkstr;
                } else if (gtd.Node == "Graph") {
                    string wkstr = CreateGraph(gtd);
                    retstr += wkstr;
                }
            }

            return (retstr);
        }

        /// <summary>
        /// Builds the whole report document: an &lt;Environment&gt; block, then every page of the
        /// selected chart or group, which is handed to CreatePdfFileData. The PDF bytes go to a new
        /// temp file that the browser pane then shows. When CreatePdfFileData returns null, the
        /// pane is left as it was. The root node, whose tag is null, is taken as a group of all
        /// charts.
        /// </summary>
        private void グラフ作成CToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeView1.SelectedNode != null) {
                // The document is built as a string and parsed below, so any unescaped text in a
                // page fails at LoadXml rather than later.
                string xmlstr = "<?xml version=\"1.0\" encoding=\"Shift_JIS\"?>" +
                    "<top>";
                xmlstr += "<Environment>";
                xmlstr += "<FontName>Ryumin-Light</FontName>";
                xmlstr += "<AppName>GpOutPdf</AppName>";
                xmlstr += "<AppCode>PD001</AppCode>";
                xmlstr += "<Sn>demo</Sn>";
                xmlstr += "<Hk>demo</Hk>";
                xmlstr += "</Environment>";
                xmlstr += "<Pages>";

                // A null tag means the root, so all top-level definitions are reported, just as
                // for a group.
                GraphUtil.GraphTagData gtd = (GraphUtil.GraphTagData)treeView1.SelectedNode.Tag;
                if (gtd == null || gtd.Node == "Group") {
                    string wkstr = CreateGraphs(treeView1.SelectedNode.Nodes);
                    xmlstr += wkstr;
                } else if (gtd.Node == "Graph") {
                    string wkstr = CreateGraph(gtd);
                    xmlstr += wkstr;
                }

                xmlstr += "</Pages>";

                xmlstr += "</top>";

                // Parsing checks that the assembled pages form well-formed XML before they reach
                // the PDF builder.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlstr);

                GraphUtil outraph = new GraphUtil();
                // A new GraphUtil builds the PDF bytes from the whole document.
                byte[] bs = outraph.CreatePdfFileData(doc);

                if (bs != null) {
                    // GetTempFileName creates a unique empty file; the PDF is written under that
                    // name with ".pdf" added, which is a separate file.
                    string fname = System.IO.Path.GetTempFileName() + ".pdf";

                    FileStream fs = new FileStream(fname, FileMode.Create, FileAccess.ReadWrite);
                    fs.Write(bs, 0, bs.Length);
                    fs.Close();

                    // A local path given to Uri becomes a file URI, which the browser pane opens.
                    webBrowser1.Url = new Uri(fname);
                }
            }
        }

        /// <summary>
        /// Container for designer components, such as the context menu and image list, so Dispose
        /// can release them together.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Releases the designer components when disposing, then lets Form release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a split container with the tree fixed on the left and the browser on
        /// the right. The context menu is wired to the tree, and the tree takes drops so the drag
        /// handlers run.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GraphForm));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.新規作成NToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.更新UToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.削除ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.グラフ作成CToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.treeView1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.webBrowser1);
            this.splitContainer1.Size = new System.Drawing.Size(289, 205);
            this.splitContainer1.SplitterDistance = 141;
            this.splitContainer1.TabIndex = 0;
            // 
            // treeView1
            // 
            this.treeView1.ContextMenuStrip = this.contextMenuStrip1;
            this.treeView1.AllowDrop = true;
            this.treeView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView1.HideSelection = false;
            this.treeView1.ImageIndex = 0;
            this.treeView1.ImageList = this.imageList1;
            this.treeView1.Location = new System.Drawing.Point(0, 0);
            this.treeView1.Name = "treeView1";
            this.treeView1.SelectedImageIndex = 0;
            this.treeView1.Size = new System.Drawing.Size(141, 205);
            this.treeView1.TabIndex = 0;
            this.treeView1.DragDrop += new System.Windows.Forms.DragEventHandler(this.treeView1_DragDrop);
            this.treeView1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeView1_MouseDown);
            this.treeView1.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.treeView1_ItemDrag);
            this.treeView1.DragOver += new System.Windows.Forms.DragEventHandler(this.treeView1_DragOver);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.新規作成NToolStripMenuItem,
            this.更新UToolStripMenuItem,
            this.削除ToolStripMenuItem,
            this.toolStripSeparator1,
            this.グラフ作成CToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(136, 98);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // 新規作成NToolStripMenuItem
            // 
            this.新規作成NToolStripMenuItem.Name = "新規作成NToolStripMenuItem";
            this.新規作成NToolStripMenuItem.Size = new System.Drawing.Size(135, 22);
            this.新規作成NToolStripMenuItem.Text = "新規作成(&N)";
            this.新規作成NToolStripMenuItem.Click += new System.EventHandler(this.新規作成NToolStripMenuItem_Click);
            // 
            // 更新UToolStripMenuItem
            // 
            this.更新UToolStripMenuItem.Name = "更新UToolStripMenuItem";
            this.更新UToolStripMenuItem.Size = new System.Drawing.Size(135, 22);
            this.更新UToolStripMenuItem.Text = "更新(&U)";
            this.更新UToolStripMenuItem.Click += new System.EventHandler(this.更新UToolStripMenuItem_Click);
            // 
            // 削除ToolStripMenuItem
            // 
            this.削除ToolStripMenuItem.Name = "削除ToolStripMenuItem";
            this.削除ToolStripMenuItem.Size = new System.Drawing.Size(135, 22);
            this.削除ToolStripMenuItem.Text = "削除(&D)";
            this.削除ToolStripMenuItem.Click += new System.EventHandler(this.削除ToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(132, 6);
            // 
            // グラフ作成CToolStripMenuItem
            // 
            this.グラフ作成CToolStripMenuItem.Name = "グラフ作成CToolStripMenuItem";
            this.グラフ作成CToolStripMenuItem.Size = new System.Drawing.Size(135, 22);
            this.グラフ作成CToolStripMenuItem.Text = "グラフ作成(&C)";
            this.グラフ作成CToolStripMenuItem.Click += new System.EventHandler(this.グラフ作成CToolStripMenuItem_Click);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Fuchsia;
            this.imageList1.Images.SetKeyName(0, "VSFolder_closed.bmp");
            this.imageList1.Images.SetKeyName(1, "VSFolder_open.bmp");
            this.imageList1.Images.SetKeyName(2, "VSProject_genericfile.bmp");
            // 
            // webBrowser1
            // 
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(144, 205);
            this.webBrowser1.TabIndex = 0;
            // 
            // GraphForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(289, 205);
            this.Controls.Add(this.splitContainer1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(297, 232);
            this.Name = "GraphForm";
            this.Text = "GraphForm";
            this.Load += new System.EventHandler(this.GraphForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.GraphForm_FormClosing);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.SplitContainer splitContainer1;
        /// <summary>
        /// Holds the definitions. AllowDrop is set in InitializeComponent, so ItemDrag, DragOver
        /// and DragDrop can move nodes within it.
        /// </summary>
        private System.Windows.Forms.TreeView treeView1;
        /// <summary>
        /// Shows the last generated PDF through its file URI.
        /// </summary>
        private System.Windows.Forms.WebBrowser webBrowser1;
        /// <summary>
        /// Image 0 is the tree default used by the root and groups; image 2 is set on chart nodes.
        /// </summary>
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem 新規作成NToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 更新UToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 削除ToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem グラフ作成CToolStripMenuItem;
    }
}
