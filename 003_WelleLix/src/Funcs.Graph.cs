/*
 * Implements attribute-driven handlers on Funcs. Each one reads a comma-separated spec from an
 * attribute of a page XmlNode and usually acts only when a named request parameter was submitted.
 * It then edits that node's XML, the session, files under m_sdn, or records reached through
 * m_xserver's RtObject. Several handlers work on a tree of Graph elements, each holding a Name and
 * a nested Graphs list, and UpdGraphGroup, GetNodeDataFunc and SavePathData all descend it by a
 * comma-separated chain of names. GetDbRec, MakeKeyDataXmlNode and MakeXmlNodeKeyData convert a
 * record between RtObject column arrays and Data/Key/Dat child elements, so a record can be shown,
 * edited from the request and saved back. Session keys named in the attributes carry edited XML
 * between requests, and reload or save parameters clear or refresh them.
 */
using System;
using System.Web;
using System.Xml;
using EvsaVik;
using xdbrtlib;
using lorsaLin;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace WelleLix {
    /// <summary>
    /// 内部処理用の関数群　
    /// </summary>
    public partial class Funcs {
        /// <summary>
        /// Siki削除処理
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void DelSiki(XdbFile xfile, XmlNode pNode, string tag) {
            // The attribute named by tag holds "trigger,fileKey"; nothing happens unless it
            // exists, has at least two parts and the trigger is present in the request.
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[ファイル削除キー],[]
                string []param = attval.Split(',');
                if (param.Length > 1) {
                    if (Request.Params[param[0]] != null) {
                        //入力値系の置き換え例
                        param[1] = ConvertData(param[1], pNode, null);
                        string[] val = null;
                        // mx-sikiname supplies "folder,subfolder,suffix"; the first two parts go
                        // through ConvertData only when there are exactly three parts.
                        XmlAttribute attr2 = pNode.Attributes["mx-sikiname"];
                        if (attr2 != null) {
                            val = attr2.Value.Split(',');
                            if (val.Length == 3) {
                                //入力値系の置き換え例
                                val[0] = ConvertData(val[0], pNode, null);
                                //入力値系の置き換え例
                                val[1] = ConvertData(val[1], pNode, null);
                            }
                        }
                        if (val != null) {
                            // Example: with mx-sikiname "img,g1,.png" and a converted key of "42",
                            // the path is m_sdn\img\g1\42.png; the suffix is appended directly to
                            // the key, so it must carry its own dot.
                            string file = m_sdn + "\\" + val[0] + "\\" + val[1] + "\\" + param[1] + val[2];
                            // The containment check runs on the combined path, so a key or folder
                            // part whose ".." segments resolve outside m_sdn is not deleted; a
                            // missing file is skipped silently.
                            if (IsInsideFolder(m_sdn, file) && File.Exists(file)) {
                                File.Delete(file);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether file resolves to a location under baseDir. GetFullPath collapses
        /// relative segments before comparing, and the trailing backslash on the root stops a
        /// sibling folder whose name merely starts with the base name from matching. Case is
        /// ignored, and any exception during path resolution yields false, so the caller deletes
        /// nothing.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string file) {
            try {
                string root = Path.GetFullPath(baseDir + "\\");
                string full = Path.GetFullPath(file);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Node新規追加（差し込み）
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void NewNode(XdbFile xfile, XmlNode pNode, string tag) {
            // The spec is "trigger,sourceXPath,targetXPath,value"; the source XPath is evaluated
            // against the whole document, not relative to pNode.
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[削除param],[複製Node-XPath],[新規更新（差し込み）タグxpath],[新規値系値置き換え]
                string[] param = attval.Split(',');
                if (Request.Params[param[0]] != null) {
                    XmlNode srcnode = pNode.OwnerDocument.SelectSingleNode(param[1]);
                    if (srcnode != null) {
                        // With a fourth part, the target node inside the source is overwritten
                        // before copying, so the source node itself keeps the new text after this
                        // call.
                        if (param.Length > 3) {
                            //入力値系の置き換え例
                            string value = ConvertData(param[3], pNode, null);
                            //------------
                            XmlNode tmpNode = srcnode.SelectSingleNode(param[2]);
                            if (tmpNode != null) {
                                tmpNode.InnerText = value;
                            }
                        }
                        // The copy is a fresh element with the source's name and inner XML only;
                        // attributes of the source element are not carried over. It is appended as
                        // the last child of pNode.
                        XmlNode newnode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, srcnode.Name, "");
                        newnode.InnerXml = srcnode.InnerXml;
                        pNode.AppendChild(newnode);
                    }
                }
            }
        }

        /// <summary>
        /// Node削除
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void DelNode(XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[削除param],[新規値系値置き換え]
                string[] param = attval.Split(',');
                // Spec is "trigger,indexExpr"; the converted index is 1-based, so a value of "2"
                // removes pNode.ChildNodes[1].
                if (Request.Params[param[0]] != null) {
                    //入力値系の置き換え例
                    string value = ConvertData(param[1], pNode, null);
                    if (value != "") {
                        int child = StringUtil.ConvertToInt32(value, -1);
                        // Text that does not parse gives -1 and is ignored; a failing lookup or
                        // removal is swallowed by the empty catch.
                        if (child > -1) {
                            try {
                                XmlNode tmpNode = pNode.ChildNodes[child - 1];
                                if (tmpNode != null) {
                                    pNode.RemoveChild(tmpNode);
                                }
                            } catch {
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// XmlNode作成 
        /// </summary>
        /// <param name="ws">文字列ビルダー</param>
        /// <param name="tag">Xmlタグ</param>
        /// <param name="path">path</param>
        /// <param name="dat">data</param>
        /// <param name="no">番号</param>
        public void GetXmlNode(WsString ws, string tag, string[][] path, string[] dat, int no) {
            // Writes one record as <tag id="no-sysid">...</tag>, with dat[2] after the module
            // number. Each column from index 3 onward becomes a child named path[i][0]. Example:
            // tag "Row", no 0, dat {"","0","17","a"} and path[3][0] "title" give <Row
            // id="0-17"><title>a</title></Row>. Names and values are written as given, so they
            // must already be valid XML text.
            ws.Write("<" + tag + " id=\"" + no + "-" + dat[2] + "\">");
            for (int i = 3; i < path.Length; i++) {
                ws.Write("<" + path[i][0] + ">" + dat[i] + "</" + path[i][0] + ">");
            }
            ws.Write("</" + tag + ">");
        }

        /// <summary>
        /// Xmlタグ位置検索
        /// </summary>
        /// <param name="path">path</param>
        /// <param name="tag">Xmlタグ</param>
        /// <returns></returns>
        public int GetTagId(string[][] path, string tag) {
            // Linear search over the column descriptors; returns the first index whose name
            // (element 0) equals tag exactly, or -1 when none does.
            for (int i = 0; i < path.Length; i++) {
                if (path[i][0] == tag) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// テーブルデータ取得（ソート対応）
        /// </summary>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void GetTable(XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[configモジュール読み込み定義],[[システム定義||タグ]|@filter,値もしくは配列の時は『,』区切りで指定]
                string[] param = attval.Split(',');
                //入力値系の置き換え例
                string value = ConvertData(param[0], pNode, null);
                if (value != null) {
                    string[] moju = value.Split(',');
                    WsString ws = new WsString();
                    // Every module is queried in turn into one builder, so pNode's content is
                    // replaced once with the rows of all modules; a module returning null adds
                    // nothing.
                    for (int i = 0; i < moju.Length; i++) {
                        RtObject remote = m_xserver.GetMyObject(moju[i], param[1]);
                        string[][] path = remote.GetPathInfo(moju[i], param[1], null, 0);
                        string[][] data = remote.GetDatas(moju[i], param[1], path, param[2], param[3]);
                        if (data != null) {
                            int SosartId = -1;
                            // mx-sort names a column; when it matches none, GetTagId gives -1 and
                            // rows are written in the order GetDatas returned them.
                            XmlAttribute attr2 = pNode.Attributes["mx-sort"];
                            if (attr2 != null) {
                                SosartId = GetTagId(path, attr2.Value);
                            }
                            if (SosartId != -1) {
                                HTable hash = new HTable();
                                for (int j = 0; j < data.Length; j++) {
                                    // Column 1 of each row is overwritten with the module's index
                                    // before grouping; GetXmlNode does not emit column 1 and
                                    // receives the index separately as no.
                                    data[j][1] = "" + i;
                                    // Rows are grouped through HTable by their value in the sort
                                    // column. They are then written in the order of its hsidx
                                    // entries, with each entry's rows in the order they were
                                    // added.
                                    hash.HTableAddObject(data[j][SosartId], data[j]);

                                }
                                for (int j = 0; j < hash.hsidx.Count; j++) {
                                    HTable.HTableObj hso = (HTable.HTableObj)hash.hsidx[j];
                                    for (int k = 0; k < hso.objs.Count; k++) {
                                        string[] dat = (string[])hso.objs[k];
                                        GetXmlNode(ws, param[1], path, dat, i);
                                    }

                                }
                            } else {
                                for (int j = 0; j < data.Length; j++) {
                                    GetXmlNode(ws, param[1], path, data[j], i);
                                }
                            }
                        }
                    }
                    pNode.InnerXml = ws.GetString();
                }
            }
        }

        /// <summary>
        /// グラフ更新
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void UpdGraphGroup(XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[更新param],[パス],[元のタイトル],[新規値系値置き換え]
                string[] param = attval.Split(',');
                if (Request.Params[param[0]] != null) {
                    string value = ConvertData(param[1], pNode, null);
                    string s_org = ConvertData(param[2], pNode, null);
                    string s_dat = ConvertData(param[3], pNode, null);
                    if (value != null && s_org != null && s_dat != null) {
                        string[] path = null;
                        // An empty path means the Graph list is pNode's own children. Otherwise
                        // each comma-separated name steps into Graph[Name=...]/Graphs, so "A,B"
                        // ends at the Graphs list of group B inside group A. A name that is not
                        // found leaves upNode null and nothing changes.
                        if (value == "") {
                            path = new string[0];
                        } else {
                            path = value.Split(',');
                        }
                        XmlNode upNode = pNode; 
                        for (int i = 0; i < path.Length; i++) {
                            if (upNode == null) break;
                            upNode = upNode.SelectSingleNode("Graph[Name=" + XPathLiteral(path[i]) + "]/Graphs");
                        }
                        if (upNode != null) {
                            XmlNode uspNode = null;
                            // An empty original name means create: a Graph with Node "Group", the
                            // new Name and an empty Graphs list is appended, so later paths can
                            // descend into it. Otherwise the first Graph at that level with the
                            // original name is renamed, and a missing one is ignored.
                            if (s_org == "") {
                                uspNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Graph", "");
                                XmlUtil.SetInnerText(uspNode, "Node", "Group");
                                XmlUtil.SetInnerText(uspNode, "Name", s_dat);
                                XmlNode graphs = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Graphs", "");
                                uspNode.AppendChild(graphs);
                                upNode.AppendChild(uspNode);
                            } else {
                                uspNode = upNode.SelectSingleNode("Graph[Name=" + XPathLiteral(s_org) + "]");
                                if (uspNode != null) {
                                    XmlUtil.SetInnerText(uspNode, "Name", s_dat);
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// グラフ更新
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void UpdGraphNode(XdbFile xfile, XmlNode pNode, string tag) {
        }


        /// <summary>
        /// Session情報からGraphNode情報取得
        /// </summary>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tmp">1,array(パス)
        /// 2,array(object名)
        /// 3,object名
        /// 4,比較前値    
        /// 5,比較後値    
        /// 6,Session保管キー名</param>
        public void GetNodeDataFunc(XmlNode pNode, string[] tmp) {
            // tmp[0] is an XPath from the document root, tmp[1] the comma-separated group path,
            // tmp[2] the graph name and tmp[3] a "left=right" condition. The copy happens only
            // when the graph name is non-empty and both sides of the converted condition are
            // equal.
            tmp[1] = ConvertData(tmp[1], pNode, null);
            tmp[2] = ConvertData(tmp[2], pNode, null);
            if (tmp[2] != "") {
                // The condition is converted with '=' as divider, then its two sides are compared
                // as plain strings: a result of "3=3" passes, "3=4" does not.
                tmp[3] = ConvertDataDiv(tmp[3], '=', pNode);
                string []tmpdata = tmp[3].Split('=');
                if (tmpdata[0] == tmpdata[1]) {
                    string[] path = null;
                    if (tmp[1] == "") {
                        path = new string[0];
                    } else {
                        path = tmp[1].Split(',');
                    }
                    // Descent mirrors UpdGraphGroup but starts from the node tmp[0] selects in the
                    // whole document; any missing step leaves tmpNode null and pNode untouched.
                    XmlNode tmpNode = pNode.OwnerDocument.SelectSingleNode(tmp[0]);
                    for (int i = 0; i < path.Length; i++) {
                        if (tmpNode != null) {
                            tmpNode = tmpNode.SelectSingleNode("Graph[Name=" + XPathLiteral(path[i]) + "]/Graphs");
                        }
                    }
                    if (tmpNode != null) {
                        tmpNode = tmpNode.SelectSingleNode("Graph[Name=" + XPathLiteral(tmp[2]) + "]");
                        if (tmpNode != null) {
                            // Only the inner XML of the matching Graph replaces pNode's children;
                            // the Graph element itself and its attributes are not copied.
                            pNode.InnerXml = tmpNode.InnerXml;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Session情報からGraphNode情報取得
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void GetNodeData(XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[パス],[object名],[比較前値],[比較後値],[Session保管キー名]
                string []tmp = attval.Split(',');
                if (tmp.Length < 6) {
                    GetNodeDataFunc(pNode, tmp);
                    return;
                }
                // A submitted reload parameter clears the cached XML first, so the check below
                // falls through to a fresh load from the document.
                if (Request.Params[tmp[4]] != null) {
                    SetSessionValue(tmp[5], null);
                }
                // The session value is used as an XML string, the form ChildUpdData stores; when
                // present it takes precedence over the document. A freshly loaded graph is not
                // stored here.
                if (GetSessionValue(tmp[5]) != null) {
                    pNode.InnerXml = (string)GetSessionValue(tmp[5]);
                } else {
                    GetNodeDataFunc(pNode, tmp);
                }
            }
        }

        /// <summary>
        /// Submitのname属性が以下のルールで定義してある場合
        /// $path-path-path-path-path　のように「$」から始まりパス毎に『-』がつき
        /// その値に対応する要素をセットします。
        /// </summary>
        /// <param name="pNode"></param>
        /// <param name="ppath"></param>
        public void SetNodePathFunc(XmlNode pNode, string ppath) {
            // Walks element children depth-first, building request keys from element names joined
            // with '-' below pNode, whose own name is not included. Example: for pNode/Graph/Name
            // the keys tried are "Graph" then "Graph-Name". A present key replaces that element's
            // whole text and its descendants are not visited. Same-named siblings share one key
            // and so receive the same value.
            for (int i = 0; i < pNode.ChildNodes.Count; i++) {
                if (pNode.ChildNodes[i].NodeType == XmlNodeType.Element) {
                    string pp = ppath;
                    if (pp != "") {
                        pp = pp + "-";
                    }
                    pp = pp + pNode.ChildNodes[i].Name;
                    string val = Request.Params[pp];
                    if (val != null) {
                        pNode.ChildNodes[i].InnerText = val;
                    } else {
                        SetNodePathFunc(pNode.ChildNodes[i], pp);
                    }
                }
            }
        }
        /// <summary>
        /// Submitのname属性が以下のルールで定義してある場合
        /// $path,path,path　のように「$」から始まりパスに『,』がつき
        /// その値に対応する要素をセットします。
        /// 
        /// ※もしpath3つ指定時にpath1,path3が送信された場合であっても
        /// 　なしに対応にフォームがセットされるその部分にはNULLが送られる
        /// そのため他のpathにNULLが送られないよう（データ不足）に配慮が必要です。
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void SetNodePath(XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[ボタンパス],[ボタンパス]
                string[] param = attval.Split(',');
                // The edit runs once if any listed button name was submitted; the spec holds only
                // button names, while field names come from the node structure.
                int flag = 0;
                for (int i = 0; i < param.Length; i++) {
                    if (Request.Params[param[i]] != null) {
                        flag = 1;
                    }
                }
                if (flag == 1) {
                    SetNodePathFunc(pNode, "");
                }
            }
        }

        /// <summary>
        /// 追加変更削除取得
        /// </summary>
        /// <param name="tmp"></param>
        /// <returns></returns>
        public int GetAddUpdDel(string[] tmp) {
            // Checks tmp[1], tmp[2] and tmp[3] in that order, returning 0, 1 or 2 for the first
            // present in the request, or -1 when none is; if several are submitted, the earliest
            // wins.
            int flag = -1;
            if (Request.Params[tmp[1]] != null) {
                flag = 0;
            } else if (Request.Params[tmp[2]] != null) {
                flag = 1;
            } else if (Request.Params[tmp[3]] != null) {
                flag = 2;
            }
            return flag;
        }


        /// <summary>
        /// 中にあるデータの追加、削除
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void ChildUpdData(XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[[データ編集する対象XPath],[送るデータ]...のセットを　|　で区切ります]
                string[] param1 = attval.Split('|');
                for (int k = 0; k < param1.Length; k++) {
                    string[] param = param1[k].Split(',');
                    int addupddel = GetAddUpdDel(param);
                    if (addupddel != -1) {
                        // A set whose target XPath matches nothing is skipped without touching the
                        // session.
                        XmlNode tmpnode = pNode.SelectSingleNode(param[0]);
                        if (tmpnode != null) {
                            if (addupddel == 0) {
                                if (k == 0) {
                                    string title = Request.Params["datatitle"];
                                    string value = Request.Params["datavalue"];
                                    string color = Request.Params["datacolor"];
                                    // Adding always appends the new item at the end of the target
                                    // node.
                                    XmlNode newnode = pNode.OwnerDocument.CreateNode(System.Xml.XmlNodeType.Element, "Data", "");
                                    XmlUtil.SetInnerText(newnode, "Title", title);
                                    XmlUtil.SetInnerText(newnode, "Value", value);
                                    XmlUtil.SetInnerText(newnode, "Color", color);
                                    tmpnode.AppendChild(newnode);
                                } else {
                                    string title1 = Request.Params["classtitle"];
                                    string siki1 = Request.Params["classsiki"];
                                    XmlNode newnode = pNode.OwnerDocument.CreateNode(System.Xml.XmlNodeType.Element, "ClassSeries", "");
                                    XmlUtil.SetInnerText(newnode, "Title", title1);
                                    XmlUtil.SetInnerText(newnode, "Siki", siki1);
                                    tmpnode.AppendChild(newnode);
                                }
                            } else if (addupddel == 1) {
                                if (k == 0) {
                                    string seldata = Request.Params["seldata"];
                                    if (seldata != null) {
                                        // seldata and selclass are 1-based positions among the
                                        // target's child nodes: "1" selects ChildNodes[0].
                                        int sel = Convert.ToInt32(seldata) - 1;
                                        string title = Request.Params["datatitle"];
                                        string value = Request.Params["datavalue"];
                                        string color = Request.Params["datacolor"];
                                        XmlUtil.SetInnerText(tmpnode.ChildNodes[sel], "Title", title);
                                        XmlUtil.SetInnerText(tmpnode.ChildNodes[sel], "Value", value);
                                        XmlUtil.SetInnerText(tmpnode.ChildNodes[sel], "Color", color);
                                    }
                                } else {
                                    string selclass = Request.Params["selclass"];
                                    if (selclass != null) {
                                        int sel = Convert.ToInt32(selclass) - 1;
                                        string title = Request.Params["classtitle"];
                                        string siki = Request.Params["classsiki"];
                                        XmlUtil.SetInnerText(tmpnode.ChildNodes[sel], "Title", title);
                                        XmlUtil.SetInnerText(tmpnode.ChildNodes[sel], "Siki", siki);
                                    }
                                }
                            } else if (addupddel == 2) {
                                if (k == 0) {
                                    string seldata = Request.Params["seldata"];
                                    if (seldata != null) {
                                        int sel = Convert.ToInt32(seldata) - 1;
                                        // Removing shifts later items down, so position numbers
                                        // shown before a delete refer to different items
                                        // afterwards.
                                        tmpnode.RemoveChild(tmpnode.ChildNodes[sel]);
                                    }
                                } else {
                                    string selclass = Request.Params["selclass"];
                                    if (selclass != null) {
                                        int sel = Convert.ToInt32(selclass) - 1;
                                        tmpnode.RemoveChild(tmpnode.ChildNodes[sel]);
                                    }
                                }
                            }
                            // After any recognised action on a found target, all of pNode's inner
                            // XML is saved under the set's session key, which GetNodeData can
                            // restore in place of the document content.
                            SetSessionValue(param[4], pNode.InnerXml);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// グラフデータ更新処理
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void UpdGraphData(XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[更新param],[session値]
                string[] param = attval.Split(',');
                if (Request.Params[param[0]] != null) {
                    XmlNode newnode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Graph", "");
                    newnode.InnerXml = (string)GetSessionValue(param[1]);
                    pNode.AppendChild(newnode);
                }
            }
        }

        /// <summary>
        /// グラフデータ更新処理
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void SavePathData(XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //送信データ更新param],[セッション更新値],[セッションAPIキー]
                string[] param = attval.Split(',');
                if (Request.Params[param[0]] != null) {
                    XmlNode mod = (XmlNode)GetSessionValue(param[2]);
                    if (mod != null) {
                        // The request supplies "path", the comma-separated group chain, and
                        // "orgname", the graph to overwrite; a null orgname is looked up as an
                        // empty name.
                        string path = Request.Params["path"];
                        string orgname = Request.Params["orgname"];
                        string[] p = path.Split(',');
                        XmlNode changeNode = mod;
                        for (int i2 = 0; i2 < p.Length; i2++) {
                            if (changeNode != null) {
                                changeNode = changeNode.SelectSingleNode("Graph[Name=" + XPathLiteral(p[i2]) + "]/Graphs");
                            }
                        }
                        if (changeNode != null) {
                            changeNode = changeNode.SelectSingleNode("Graph[Name=" + XPathLiteral(orgname ?? "") + "]");
                            if (changeNode != null) {
                                // The edited content of pNode replaces the matched graph's inner
                                // XML, and the modified tree is put back under the same key.
                                changeNode.InnerXml = pNode.InnerXml;
                                SetSessionValue(param[2], mod);
                            }
                        }
                        // The node at flagXPath is set to "0" whenever the session tree exists,
                        // even if the path or name matched nothing.
                        XmlNode tmpNode = pNode.OwnerDocument.SelectSingleNode(param[1]);
                        if (tmpNode != null) {
                            tmpNode.InnerText = "0";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one &lt;tag&gt;&lt;Key&gt;..&lt;/Key&gt;&lt;Dat&gt;..&lt;/Dat&gt;&lt;/tag&gt;
        /// fragment per field: a fixed "sysid" entry holding dat[2], then one for each column from
        /// index 3. A column named "dockey" always takes the dockey argument; others take dat[i],
        /// or stay empty when dat is null. Example: tag "Data", dat[2] "9", path[3][0] "title" and
        /// dat[3] "x" give
        /// &lt;Data&gt;&lt;Key&gt;sysid&lt;/Key&gt;&lt;Dat&gt;9&lt;/Dat&gt;&lt;/Data&gt;&lt;Data&gt;&lt;Key&gt;title&lt;/Key&gt;&lt;Dat&gt;x&lt;/Dat&gt;&lt;/Data&gt;.
        /// </summary>
        public string MakeKeyDataXmlNode(string tag, string[][] path, string[] dat, string dockey) {
            string strval = "<" + tag + "><Key>sysid</Key><Dat>";
            if (dat != null) {
                strval = strval + dat[2];
            }
            strval = strval + "</Dat></" + tag + ">";
            for (int i = 3; i < path.Length; i++) {
                strval = strval + "<" + tag + ">";
                strval = strval + "<Key>" + path[i][0] + "</Key>";
                strval = strval + "<Dat>";
                if (path[i][0] == "dockey") {
                    strval = strval + dockey;
                } else if (dat != null){
                    strval = strval + dat[i];
                }
                strval = strval + "</Dat>";
                strval = strval + "</" + tag + ">";
            }
            return strval;
        }

        public string[] MakeXmlNodeKeyData(XmlNode pNode, string[][] path) {
            string[] dat = new string[path.Length];
            for (int i = 0; i < path.Length; i++) {
                if (path[i][0] == "@system" || path[i][0] == "@filter") {
                    dat[i] = "";
                } else if(path[i][0] == "@id") {
                    XmlNode tmpNode = pNode.SelectSingleNode("Data[Key='sysid']/Dat");
                    if (tmpNode != null) {
                        dat[i] = tmpNode.InnerText;
                    }
                } else {
                    XmlNode tmpNode = pNode.SelectSingleNode("Data[Key='" + path[i][0] + "']/Dat");
                    if (tmpNode != null) {
                        dat[i] = tmpNode.InnerXml;
                    }
                }
            }
            return dat;
        }
        
        /// <summary>
        /// データベースからレコード取得
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void GetDbRec(XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[名前空間cocore],[KEY値],[key名],[データのcocore],[データのtable名],[データのkey名],[取得したデータ保管セッションキー],[再読込param]      
                string[] param = attval.Split(',');
                XmlNode mod = null;
                if (param.Length > 6) {
                    string sesskey = param[6];
                    if (param.Length > 7 && Request.Params[param[7]] != null) {
                        SetSessionValue(param[6], null);
                    }
                    mod = (XmlNode)GetSessionValue(param[6]);
                }
                // A cached node wins: its children are copied into pNode and no remote lookup
                // happens.
                if (mod != null) {
                    pNode.InnerXml = mod.InnerXml;
                } else {
                    //入力値系の置き換え値
                    param[0] = ConvertData(param[0], pNode, null);
                    if (param[0] != "") {
                        //入力値系の置き換え値
                        param[1] = ConvertData(param[1], pNode, null);
                        // A record number that does not parse gives -1 and nothing is loaded.
                        // Since the spec is already split on commas, param[2] is a single key name
                        // and its Split yields a one-element array.
                        int index = StringUtil.ConvertToInt32(param[1], -1);
                        if (index > -1) {
                            RtObject remote = m_xserver.GetMyObject(param[0], "main");
                            // The first value of the record found by number becomes the lookup key
                            // into the data table and is also written into any "dockey" column.
                            string[] val = remote.GetDataByNo(param[0], "main", param[2].Split(','), Convert.ToInt32(param[1]));
                            if (val != null) {
                                RtObject um = m_xserver.GetMyObject(param[3], param[4]);
                                string[][] upath = um.GetPathInfo(param[3], param[4], null, 0);
                                string[] udata = um.GetData(param[3], param[4], upath, param[5], val[0]);
                                pNode.InnerXml = MakeKeyDataXmlNode("Data", upath, udata, val[0]);
                            }
                        }
                    }
                }
                // mx-upddbrec holds "saveParam,flagXPath". On save, each Data child whose Key
                // names a submitted field takes that value, with commas turned into tabs. The
                // record rebuilt by MakeXmlNodeKeyData is then saved and committed through the
                // data namespace and table.
                attr = pNode.Attributes["mx-upddbrec"];
                if (attr != null) {
                    //[保存param],[対象node]
                    string[] dr = attr.Value.Split(',');
                    if (Request.Params[dr[0]] != null) {
                        for (int i = 0; i < pNode.ChildNodes.Count; i++) {
                            string key = XmlUtil.GetInnerText(pNode.ChildNodes[i], "Key", "");
                            //入力値系の置き換え値
                            string value = Request.Params[key];
                            if (value != null) {
                                value = value.Replace(',', '\t');
                                XmlUtil.SetInnerText(pNode.ChildNodes[i], "Dat", value);
                            }
                        }
                        RtObject remote = m_xserver.GetMyObject(param[3], param[4]);
                        string[][] path = remote.GetPathInfo(param[3], param[4], null, 0);
                        string[] key2 = MakeXmlNodeKeyData(pNode, path);
                        remote.SaveData(param[3], param[4], path, key2, null);
                        remote.Commit(param[3], param[4]);
                        // The flag node is reset to "0" only after the commit.
                        XmlNode tmpnode = pNode.OwnerDocument.SelectSingleNode(dr[1]);
                        if (tmpnode != null) {
                            tmpnode.InnerText = "0";
                        }
                    }
                }
                // pNode is handed to SetSessionValue after any save, so the cached record includes
                // the edited fields; later requests read it instead of the database until the
                // reload parameter clears it.
                if (param.Length > 6) {
                    SetSessionValue(param[6], pNode);
                }
            }
        }

        /// <summary>
        /// 管理情報取得
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void GetMainInfo(PatReki pr, XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                try {
                    //[トークン},{送信する値}
                    string[] tmp = attr.Value.Split(',');
                    //入力値系の置き換え値
                    tmp[0] = ConvertData(tmp[0], pNode, null);
                    //入力値系の置き換え値
                    tmp[1] = ConvertData(tmp[1], pNode, null);
                    RtObject local = m_xserver.GetMyObject(tmp[0], "main");
                    string[][] dkey = local.GetPathInfo(tmp[0], "main", null, 0);
                    string[] dat = local.GetDataByNo(tmp[0], "main", dkey, System.Convert.ToInt32(tmp[1]));
                    pNode.InnerXml = GetXmlNodeByDat(pr, null, dkey, dat, null, null);
                } catch {
                }
            }
        }

        /// <summary>
        /// レベル検索
        /// </summary>
        /// <param name="bf">バイナリ処理</param>
        /// <param name="remote">RtObj</param>
        /// <param name="co">名前空間</param>
        /// <param name="table">table名</param>
        /// <param name="lvl">どの階層か</param>
        /// <param name="dat">data</param>
        /// <returns></returns>
        public byte[] GetIpcLevel(ByteFunc bf, RtObject remote, string co, string table, int lvl, string dat) {
            // Fetches the "level" map for lvl and the "key" map for dat from the table, passes
            // both to bm_and and returns the first map.
            byte []lme = remote.GetMap(co, table, "level", lvl.ToString());
            byte []lyk = remote.GetMap(co, table, "key", dat);
            bf.bm_and(lme, lyk, 0);
            return lme;
        }

        /// <summary>
        /// IPC分類検索
        /// </summary>
        /// <param name="xfile">現在のファイル</param>
        /// <param name="pNode">該当XmlNode</param>
        /// <param name="tag">I/F用属性キー</param>
        public void GetIpc(XdbFile xfile, XmlNode pNode, string tag) {
            XmlAttribute attr = pNode.Attributes[tag];
            if (attr != null) {
                string attval = attr.Value;
                //[$file=dockeylist],[名前空間のco],[table名],[level階層のコーパス]
                string[] param = attval.Split(',');
                param[0] = ConvertDataDiv(param[0], '=', pNode);
                string[] cnd = param[0].Split('=');
                if (cnd[0] == cnd[1]) {
                    RtObject remote = m_xserver.GetMyObject(param[1], param[2]);
                    param[3] = ConvertData(param[3], pNode, null);
                    if (param[3] != null) {
                        //-では分割して単数配置、*がそのままでは単数無理
                        string[] par = param[3].Split('-');
                        if (par.Length == 1) {
                            pNode.InnerXml = remote.GetNodes(param[1], param[2], "level", param[3]);
                        } else {
                            //つなげるので先頭はnull
                            ByteFunc bf = new ByteFunc();
                            byte []ans = null;
                            int l = Convert.ToInt32(par[0]);
                            string rev = par[1];
                            // Each pass shortens the code for its level and appends "*": for
                            // "3-A01B" the passes query level 3 with "A01*", level 2 with "A*" and
                            // level 1 with "*". Levels above 4 use the code unchanged, and
                            // shortening is cumulative because rev is reused between passes.
                            for (int i = l; i > 0; i--) {
                                if (i == 1) {
                                    rev = "*";
                                } else if (i == 2) {
                                    rev = rev.Substring(0, 1)+"*";
                                } else if (i == 3) {
                                    rev = rev.Substring(0, 3) + "*";
                                } else if (i == 4) {
                                    rev = rev.Substring(0, 4) + "*";
                                }

                                // The first level's map seeds the result and each later map is
                                // merged into it with bm_or, so GetNodesByMap returns entries
                                // matching any level.
                                if (ans == null) {
                                    ans = GetIpcLevel(bf, remote, param[1], param[2], i, rev);
                                } else {
                                    byte []cur = GetIpcLevel(bf, remote, param[1], param[2], i, rev);
                                    bf.bm_or(ans, cur, 0);
                                }
                            }
                            pNode.InnerXml = remote.GetNodesByMap(param[1], param[2], ans);
                        }
                    }
                }
            }
        }

    //class
    }
    //Namespace
}
