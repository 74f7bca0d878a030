/*
 * Builds search results into an XML page document. A config node, found through a part's mx-map
 * XPath, decides which criteria are loaded into a KenCtrl, how each criterion becomes a child
 * element with attributes and an encoded map, and where the combined result map is written. Maps
 * move between calls as compressed bytes rendered with ToString62: as element text, as a
 * "length,encoded" pair in a result node, or as session values. GetKansiMap reads that pair back,
 * so a result node written by SetResult can serve as the mask of a later pass. AutoNumberFunc and
 * the helpers after it fill element text from AutoNumber records, request parameters and SetParams
 * rules.
 */
using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Web.SessionState;
using EvsaVik;
using lorsaLin;
using xdbrtlib;

// DLLとして出力するときの名前空間は　WelleLix
namespace WelleLix
{
    //	Funcsクラスの定義(部分関数)
    public partial class Funcs
    {
        /// <summary>
        /// //部品番号から論理式を取得
        /// </summary>
        public string GetRonri(XmlNode topNode, XmlNode miNode)
        {
            // Two lookups are made. The ronri child of miNode holds an XPath, and that XPath is
            // evaluated against the whole owner document; the text of the node it finds is the
            // expression. If either node is missing the result stays the empty string, which
            // callers treat as no expression.
            string ret = "";
            XmlNode ronNode = miNode.SelectSingleNode("ronri");
            if (ronNode != null)
            {
                XmlNode rNode = topNode.OwnerDocument.SelectSingleNode(ronNode.InnerText);
                if (rNode != null)
                {
                    ret = rNode.InnerText;
                }
            }
            return ret;
        }
        /// <summary>
        /// //子ノード用の検索追加属性
        /// </summary>
        public void AddKenAttr(ByteFunc bf, XmlNode nNode, KenItem ki, byte[] kmap,
                        XmlNode miNode, string ctag, int flg)
        {
            // The text at ctag under miNode names the attribute to create. An empty or missing
            // entry means the attribute is not wanted, so nothing is added. flg picks which
            // KenItem field supplies the value, matching the fixed codes passed by
            // AddChildKensaku.
            string addat = XmlUtil.GetInnerText(miNode, ctag, "");
            if (addat != "")
            {
                XmlAttribute attr= nNode.OwnerDocument.CreateAttribute(addat);
                // Codes 0 to 7 are handled. Any other flg still appends the attribute, left with
                // its default empty value.
                if (flg == 0)
                    attr.Value = ki.m_nao.ToString();
                else if (flg == 1)
                {
                    // An m_rno of -1 is written as an empty value rather than as "-1".
                    if (ki.m_rno != -1)
                        attr.Value = ki.m_rno.ToString();
                    else
                        attr.Value = "";
                }
                else if (flg == 2)
                    attr.Value = ki.m_txt;
                else if (flg == 3)
                {
                    // Reports the byte length of the item's map, or "0" when the item has no map.
                    if (ki.m_map != null)
                        attr.Value = ki.m_map.Length.ToString();
                    else
                        attr.Value = "0";
                }
                else if (flg == 4)
                {
                    // With a mask, the count is taken from the result of bm_copy after bm_and with
                    // kmap, so ki.m_map itself is not handed to bm_and. Without a mask, the item's
                    // own map is counted.
                    if (kmap != null)
                    {
                        byte[] map = bf.bm_copy(ki.m_map);
                        bf.bm_and(map,kmap,0);
                        attr.Value = bf.bm_count(map,0).ToString();
                    }
                    else
                        attr.Value = bf.bm_count(ki.m_map,0).ToString();
                }
                else if (flg == 5)
                    attr.Value = ki.m_key;
                else if (flg == 6)
                    attr.Value = ki.m_keyname;
                else if (flg == 7)
                    attr.Value = ki.m_keytable;
                nNode.Attributes.Append(attr);
            }
        }
        /// <summary>
        /// //子ノードにビットマップから、条件検索結果をセット
        /// </summary>
        public void AddChildKensaku(ByteFunc bf, KenCtrl kctrl, byte[] kmap,
                        XmlNode pNode, XmlNode miNode,string mname, string mses)
        {
            // Appends one child element named mname to pNode for each KenItem, in item order. The
            // id attribute is the item's index, so ids run 0, 1, 2 with no gaps.
            int kno,kcnt;
            kcnt = kctrl.GetKenItemCount();
            for (kno=0;kno<kcnt;kno++)
            {
                KenItem ki = kctrl.GetKenItem(kno);
                XmlNode nNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element,
                                mname, "");
                /* 属性 */
                XmlAttribute attr = pNode.OwnerDocument.CreateAttribute("id");
                attr.Value = kno.ToString();
                nNode.Attributes.Append(attr);

                // Attributes are requested in this fixed order with their flg codes. Each appears
                // only if miNode has the matching mapattr entry, so the same item can yield
                // different attribute sets under different configs.
                AddKenAttr(bf, nNode, ki, kmap, miNode, "mapattr/nao",0);
                AddKenAttr(bf, nNode, ki, kmap, miNode, "mapattr/ronriid",1);
                AddKenAttr(bf, nNode, ki, kmap, miNode, "mapattr/key",5);
                AddKenAttr(bf, nNode, ki, kmap, miNode, "mapattr/keyname",6);
                AddKenAttr(bf, nNode, ki, kmap, miNode, "mapattr/keytable",7);
                AddKenAttr(bf, nNode, ki, kmap, miNode, "mapattr/inputvalue",2);
                AddKenAttr(bf, nNode, ki, kmap, miNode, "mapattr/orglen",3);
                AddKenAttr(bf, nNode, ki, kmap, miNode, "mapattr/count",4);

                /* ビットマップスイッチ */
                if (ki.m_map != null)
                {
                    /* 値のセット */
                    byte[] map0 = bf.Compress(ki.m_map);
                    // With a Session prefix, the compressed map goes to the session under the
                    // prefix plus the index (prefix "sel" and item 2 give key "sel2"), and the
                    // element keeps no text. Otherwise the map is written as element text. Unlike
                    // SetResult, no length is stored with it.
                    if (mses != "")
                        SetSessionValue(mses+kno.ToString(), map0);
                    else
                        nNode.InnerText = ByteFunc.ToString62(map0);
                }
                pNode.AppendChild(nNode);

            }
        }
        /// <summary>
        /// //結果ビットマップを返却タグにセット
        /// </summary>
        public void SetResult(ByteFunc bf, XmlNode fNode, int flg,
                byte[] tmap,
                byte[] kmap)
        {
            // Only flg 0 writes anything, and only when a result node exists; any other flg leaves
            // fNode untouched.
            if (flg==0 && fNode != null)        /* カレント結果 */
            {
                byte[] map0 = bf.Compress(tmap);
                // Stored as "length,encoded": a 128 byte map becomes "128," followed by the
                // encoded compressed bytes. GetKansiMap splits on the comma and passes that length
                // to DeCompress, so the two formats must stay in step.
                fNode.InnerText = tmap.Length.ToString()+","+ByteFunc.ToString62(map0);
                // The cnt and orglen attributes are reused when present and created otherwise, so
                // repeated calls overwrite them rather than adding duplicates.
                XmlAttribute attr = fNode.Attributes["cnt"];
                if (attr == null)
                {
                    attr = fNode.OwnerDocument.CreateAttribute("cnt");
                    fNode.Attributes.Append(attr);
                }
                if (kmap != null)
                {
                    // bm_and is called on kmap itself, so the caller's mask array is changed by
                    // this call. The node text above still holds the unmasked tmap, while cnt
                    // reflects the masked count.
                    bf.bm_and(kmap,tmap,0);
                    attr.Value = bf.bm_count(kmap,0).ToString();
                }
                else
                    attr.Value = bf.bm_count(tmap,0).ToString();
                attr = fNode.Attributes["orglen"];
                if (attr == null)
                {
                    attr = fNode.OwnerDocument.CreateAttribute("orglen");
                    fNode.Attributes.Append(attr);
                }
                attr.Value = tmap.Length.ToString();
            }
        }
        /// <summary>
        /// // or文かどうか判定
        /// </summary>
        public bool IsAndOr(string select)
        {
            // Matches only lowercase keywords with a single space on each side, so "color=1" or
            // "a=1 AND b=2" return false.
            if (select.IndexOf(" or ") > -1)
                return true;
            else if (select.IndexOf(" and ") > -1)
                return true;
            else
                return false;
        }
        /// <summary>
        ///  or条件分割
        /// </summary>
        public string[] DivSelect(string select,int flg)
        {
            string[] dives = null;
            /* Or条件あり */
            if (flg == 0)
            {
                // Only flg 0 splits; any other flg returns null. Each " or " becomes a tab before
                // the split, so "a=1 or b=2" gives ["a=1","b=2"]. A tab already in the text also
                // splits.
                select = select.Replace(" or ","\t");
                dives = select.Split('\t');
            }
            return dives;
        }
        /// <summary>
        ///  and条件ビットマップ作成
        /// </summary>
        public byte[] AndSelectMap(ByteFunc bf, RtObject remote,
                    string select, string cotable,XmlNode bNode)
        {
            // and条件分割
            select = select.Replace(" and ","\t");
            // Split always yields at least one part, so the loop runs at least once, and text
            // without " and " is handled as a single condition.
            string[] andes = select.Split('\t');

            // and条件ビットマップ生成
            byte[] map = null;
            for (int andno=0;andno<andes.Length;andno++)
            {
                // 単一条件
                string canddiv = ConvertDataDivs(andes[andno],
                                "=,.eq.,.ge.,.gt.,.le.,.lt.,.ne.".Split(','),bNode);
                // After ConvertDataDivs, only the first two '=' separated parts are used. A part
                // with no '=' is passed as GetMap's third argument with a null second argument;
                // any parts after the second are dropped.
                string[] divs = canddiv.Split('=');

                // 単一条件ビットマップ
                // var,co属性
                byte[] map1 = null;
                if (divs.Length == 1)
                    map1 = remote.GetMap(cotable,null,divs[0]);
                else
                    map1 = remote.GetMap(cotable,divs[0],divs[1]);
                // 単一条件をand条件に与える
                if (map == null)
                    map = map1;
                else
                    bf.bm_and(map,map1,0);
            } // and条件ビットマップ 作成完了
            // The first condition's map seeds the result, and each later map is combined into it
            // through bm_and, whose return value is unused. For example, "a=1 and b=2" returns the
            // a=1 map object after bm_and with the b=2 map.
            return map;
        }
        /// <summary>
        ///  のちの結果部品のためのデータ送信
        /// </summary>
        public void AddChildBaseFunc(XdbFile xfile, XmlNode topNode,
            XmlNode nNode,string dat)
        {
            // dat is read as "basetag,copath,table". The second part locates each result child's
            // co value, the first names the element that receives the base entries, and the third
            // names the table. A null nNode makes the call do nothing; fewer than three parts
            // throws.
            if (nNode != null)
            {
                string[] divm = dat.Split(',');

                /* 条件検索結果の盤数ループ */
                for (int no = 0 ; no < nNode.ChildNodes.Count ; ++no)
                {
                    /* 盤情報を取得 */
                    string co = "";
                    // Result children with no node at the co path are skipped entirely.
                    XmlNode bNode = nNode.ChildNodes[no].SelectSingleNode(divm[1]);
                    if (bNode != null)
                    {
                        co = bNode.InnerText;
                        /* ベース部品読み込み */
                        bNode = nNode.ChildNodes[no].SelectSingleNode(divm[0]);
                        // The base element is created under the child only when absent, so
                        // repeated calls append to the same element.
                        if (bNode == null)
                        {
                            bNode = nNode.OwnerDocument.CreateNode(
                                XmlNodeType.Element,divm[0],"");
                            nNode.ChildNodes[no].AppendChild(bNode);
                        }
                        
                        /* ローカル/リモートを判断 */
                        divm[2] = ConvertData(divm[2],null,null);
                        // The object is chosen from the table and co value; a null result skips
                        // this child.
                        RtObject remote = xfile.GetMyRtObject(divm[2],co);
                        if (remote != null)
                        {
                            // 一盤分
                            string gendat = remote.GetBaseNode(divm[2],co,1);
                            // gendat is parsed by GetTopNode, and each child of the returned node
                            // becomes one base entry, with the child's element name as name.
                            if (gendat != null)
                            {
                                XmlNode fNode = GetTopNode(gendat,0);
                                for (int fno=0;fno<fNode.ChildNodes.Count;fno++)
                                {
                                    // Each base entry must be "sname:type:title:sm"; fewer than
                                    // four parts throws. Parts are escaped as text before they
                                    // are added as markup.
                                    string[] divx = fNode.ChildNodes[fno].InnerText.Split(':');
                                    // Each entry is built as markup text and appended through
                                    // InnerXml, which reparses the base element's whole content on
                                    // every pass.
                                    string ndat = "<base>";
                                    ndat += "<name>"+System.Security.SecurityElement.Escape(fNode.ChildNodes[fno].Name)+"</name>";
                                    ndat += "<sname>"+System.Security.SecurityElement.Escape(divx[0])+"</sname>";
                                    ndat += "<type>"+System.Security.SecurityElement.Escape(divx[1])+"</type>";
                                    ndat += "<title>"+System.Security.SecurityElement.Escape(divx[2])+"</title>";
                                    ndat += "<sm>"+System.Security.SecurityElement.Escape(divx[3])+"</sm></base>";
                                    bNode.InnerXml += ndat;
                                }
                            }
                        }
                    }
                } // 盤ループオワリ
            } // nNodeオワリ
        }
        /// <summary>
        /// //結果情報用ノードを与える
        /// </summary>
        public XmlNode GetResultNode(XmlNode topNode,XmlNode miNode)
        {
            // The result child of miNode holds an XPath evaluated against the whole document.
            // Empty config or no match returns null, which SetResult accepts and ignores.
            string resulttag = XmlUtil.GetInnerText(miNode,"result","");
            if (resulttag != "")
            {
                XmlNode fNode = topNode.OwnerDocument.SelectSingleNode(resulttag);
                return fNode;
            }
            return null;
        }
        /// <summary>
        ///  管理ビットマップ構造中のビットマップを取り出す
        /// </summary>
        public byte[] GetKansiMap(ByteFunc bf, XmlNode miNode, string tag,XmlNode topNode)
        {
            byte[] kmap = null;
            // The tag child of miNode names an XPath. The node it finds must hold
            // "length,encoded", the format SetResult writes; "64,..." decompresses to a 64 byte
            // map. Missing config, a missing node or empty text returns null, meaning no mask.
            // Text without a comma, or a non-numeric length, throws.
            string kansi = XmlUtil.GetInnerText(miNode,tag,"");
            if (kansi != "")
            {
                XmlNode kNode = topNode.OwnerDocument.SelectSingleNode(kansi);
                if (kNode!= null && kNode.InnerText != "")
                {
                    string[] div = kNode.InnerText.Split(',');
                    int oval = Convert.ToInt32(div[0]);
                    byte[] tmp = ByteFunc.ToByte62(div[1]);
                    kmap = bf.DeCompress(tmp,oval);
                }
            }
            return kmap;
        }
        
        /// <summary>
        /// // 各タグに論理式ビットマップをセットする
        /// </summary>
        public void SetChildNodeByMapAddKensaku(ByteFunc bf, XmlNode topNode,XmlNode pNode,
                    XdbFile xfile, XmlNode nNode,int xm, string curpdb, PatReki pr)
        {
            // mx-map holds an XPath to the config node. When the attribute is absent, the copy
            // branch at the end runs instead of search processing. When the attribute is present
            // but its node is missing or has no link, nothing happens.
            XmlAttribute attr = pNode.Attributes["mx-map"];
            if (attr != null)
            {
                XmlNode miNode = topNode.OwnerDocument.SelectSingleNode(attr.Value);
                if (miNode != null)
                {
                    string link = XmlUtil.GetInnerText(miNode,"link","");
                    if (link != "")
                    {
                        /**● mx-map付パートの処理 ●**/
                        KenCtrl kctrl = new KenCtrl();

                        // The mask is read before the result is computed. SetResult later applies
                        // bm_and to this same array.
                        byte[] kmap = GetKansiMap(bf,miNode,"kansi",topNode);
                        // mname defaults to "map" when the config has no tag entry.
                        string mname = XmlUtil.GetInnerText(miNode,"tag","map");
                        string mses = XmlUtil.GetInnerText(miNode,"Session","");

                        /* 検索ノードデータ設定 */
                        string pname = XmlUtil.GetInnerText(miNode,"pname","");
                        if (pname != "")
                        {
                            // Runs before the map is built and merged, so whatever it loads into
                            // kctrl is already in place when AddKensakuDat runs.
                            AddKensakuNode(bf,xfile,nNode,kctrl,pNode,
                                miNode,pname, mname,mses,pr);
                        }

                        
                        //● 結果ビットマップ作成 ●
                        byte[] map = MakeMapDat(xfile,nNode,link);

                        /* 条件統合処理 */
                        AddKensakuDat(kctrl,miNode,map,curpdb);

                        /* 子ノードセット */
                        AddChildKensaku(bf,kctrl,kmap,pNode,miNode,mname,mses);

                        // 最後の式をロードしておく
                        string rval = kctrl.GetLastRNo();
                        // Without a last number the expression stays empty and GetTotalMap
                        // receives "". This overload has no GetRonri fallback, unlike the overload
                        // that takes a map.
                        string ronri = "";
                        if (rval != "")
                        {
                            ronri = AddRonri(topNode,miNode,rval);
                        }

                        //● カレント結果を保存する
                        //　共用論理式用制御
                        byte[] cmap = kctrl.GetTotalMap(ronri);

                        XmlNode fNode = GetResultNode(topNode,miNode);
                        // Written last because the result text, cnt and orglen depend on the
                        // combined map and on kmap. AddChildKensaku above has already used kmap
                        // before SetResult changes it.
                        SetResult(bf,fNode,0,cmap,kmap);
                    }
                }
            }
            else
            {
                // 子ノードに一致するタグがあったら置換え
                AddChildFunc(xfile,pNode,nNode,"mx-addchild",0);
                // Without mx-map, the part is filled from nNode in this order: mx-addchild
                // handling, then optional base entries from mx-addchildbase, then nNode's content
                // replaces pNode's content.
                attr = pNode.Attributes["mx-addchildbase"];
                if (attr != null)
                    AddChildBaseFunc(xfile,topNode,nNode,attr.Value);
                if (nNode!= null)
                {
                    // Replaces pNode's inner markup with nNode's. pNode keeps its own attributes;
                    // only id is copied, and only when xm is 0 and both nodes carry one.
                    pNode.InnerXml = nNode.InnerXml;
                    if (xm == 0)
                    {
                        XmlAttribute attr1 = pNode.Attributes["id"];
                        XmlAttribute attr2 = nNode.Attributes["id"];
                        if (attr1 != null && attr2 != null)
                            attr1.Value = attr2.Value;
                    }
                }
            }
        }
        /// <summary>
        /// // 各タグに外部から引き渡されたビットマップをセットする
        /// </summary>
        public void SetChildNodeByMapAddKensaku(ByteFunc bf, XmlNode topNode,XmlNode pNode, 
                XdbFile xfile,byte[] map,XmlNode miNode,int xm,string curpdb, PatReki pr)
        {
            // Follows the same flow as the overload above, but the result map comes from the
            // caller instead of MakeMapDat.
            string link = XmlUtil.GetInnerText(miNode,"link","");
            if (link != "")
            {
                /**● mx-map付パートの処理 ●**/
                KenCtrl kctrl = new KenCtrl();

                byte[] kmap = GetKansiMap(bf,miNode,"kansi",topNode);

                string mname = XmlUtil.GetInnerText(miNode,"tag","map");
                string mses = XmlUtil.GetInnerText(miNode,"Session","");

                /* 検索ノードデータ設定 */
                string pname = XmlUtil.GetInnerText(miNode,"pname","");
                if (pname != "")
                {
                    // Passes null where the other overload passes nNode.
                    AddKensakuNode(bf,xfile,null,kctrl,pNode,
                        miNode,pname, mname,mses,pr);
                }

                // 追加と置き換え
                AddKensakuDat(kctrl,miNode,map,curpdb);

                /* 子ノードセット */
                AddChildKensaku(bf,kctrl,kmap,pNode,miNode,mname,mses);

                // 最後の式をロードしておく
                string rval = kctrl.GetLastRNo();
                string ronri = "";
                if (rval != "")
                {
                    ronri = AddRonri(topNode,miNode,rval);
                }
                else
                {
                    // With no last number, the expression already stored for this config is used,
                    // so the current result follows the saved expression.
                    ronri = GetRonri(topNode,miNode);
                }

                //● カレント結果を保存する
                //　共用論理式用制御
                byte[] cmap = kctrl.GetTotalMap(ronri);

                XmlNode fNode = GetResultNode(topNode,miNode);
                SetResult(bf,fNode,0,cmap,kmap);
            }
            else
            {
                /* mx-mapがないとき */
                XmlNode fNode = GetResultNode(topNode,miNode);
                byte[] kmap = GetKansiMap(bf,miNode,"kansi",topNode);
                SetResult(bf,fNode,0,map,kmap);
            }
        }
        /// <summary>
        /// // mx-mapに論理式を置き換え
        /// </summary>
        public void AddKensakuXmlFile(KenCtrl kctrl,
                    string inpkey, string inptxt, string inpkeytable,
                    XmlNode cNode, byte[] map)
        {
            // nao defaults to 0 when absent, and non-numeric text makes Convert.ToInt32 throw.
            // keyname comes from the line node, while key, text and keytable come from the caller.
            int naono = 0;
            string naotxt = XmlUtil.GetInnerText(cNode,"nao","");
            if (naotxt != "")
                naono = Convert.ToInt32(naotxt);

            string mkeyname = XmlUtil.GetInnerText(cNode,"keyname","");
            kctrl.Add(naono,inpkey,mkeyname,
                    inpkeytable,inptxt,map);
        }
        /// <summary>
        /// //"xml"/"xmls"タグよりxml系テーブル名を取得
        /// </summary>
        public string GetXmlTable(XmlNode fNode, ref int xm)
        {
            // mx-xml takes precedence over mx-xmls. Only the mx-xmls case sets xm to 1; when
            // neither attribute exists, xm keeps its incoming value and "" is returned.
            string xmlx = "";
            XmlAttribute attr = fNode.Attributes["mx-xml"];
            if (attr != null)
            {
                xmlx = attr.Value;
            }
            else
            {
                attr = fNode.Attributes["mx-xmls"];
                if (attr != null)
                {
                    xmlx = attr.Value;
                    xm = 1;
                }
            }
            return xmlx;
        }
        
        /// <summary>
        /// //各タグに論理式を置き換える形で更新
        /// </summary>
        public void SetChildNodeByMapAddRonri(XdbFile xfile, XmlNode nNode,ByteFunc bf, XmlNode topNode,
                XmlNode pNode,string func, PatReki pr)
        {
            // Rebuilds a part by replacing its expression and criteria. With func set, request
            // values named func plus a suffix decide whether existing criteria are kept and where
            // new lines come from. Without func, the part is rebuilt from its stored criteria
            // only.
            XmlAttribute attr = pNode.Attributes["mx-map"];
            if (attr != null)
            {
                XmlNode miNode = topNode.OwnerDocument.SelectSingleNode(attr.Value);
                if (miNode != null)
                {
                    /**● mx-map付パートの処理 ●**/
                    KenCtrl kctrl = new KenCtrl();
                    byte[] kmap = null;
                    string mname = XmlUtil.GetInnerText(miNode,"tag","map");
                    string mses = XmlUtil.GetInnerText(miNode,"Session","");

                    if (func != "")
                    {
                        // When func+"_addload" is present, the existing criteria are loaded into
                        // kctrl and new lines are added to them. Otherwise the stored expression
                        // is first cleared with SetRonri.
                        if (Request.Params[func+"_addload"] != null)
                        {
                            string pdivx = XmlUtil.GetInnerText(miNode,"pname","");
                            if (pdivx != "")
                            {
                                AddKensakuNode(bf,xfile,nNode,kctrl,pNode,
                                    miNode,pdivx, mname,mses,pr);
                            }
                        }
                        else
                        {
                            SetRonri(topNode,miNode,"");
                        }
                        /* 単体ファイルより置き換えor */
                        HttpPostedFile file = Request.Files[func+"_data"];
                        // An uploaded func+"_data" file takes priority over func+"_file". A file
                        // part with an empty file name does nothing and does not fall through to
                        // the path case.
                        if (file!=null)
                        {
                            if (file.FileName != "")
                            {
                                // The whole upload is read into one buffer and decoded with the
                                // platform default encoding; the prepended declaration names
                                // Shift_JIS for the parser.
                                byte[] fileArray = new byte[file.InputStream.Length];
                                file.InputStream.Read(fileArray,0,(int)file.InputStream.Length);
                                string fileResult = System.Text.Encoding.Default.GetString(fileArray);
                                XmlDocument fileDoc = new XmlDocument();
                                // A null resolver stops the parser from fetching external
                                // resources named in the upload.
                                fileDoc.XmlResolver = null;
                                fileDoc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?>" + fileResult);
                                // The content must contain /top/lines; /top/ronri is optional and
                                // defaults to an empty expression.
                                XmlNode lNode =fileDoc.SelectSingleNode("/top/lines");

                                /* 論理的記述データ読み込み */
                                string ronri = "";
                                XmlNode ronNode = fileDoc.SelectSingleNode("/top/ronri");
                                if (ronNode!=null)
                                    ronri = ronNode.InnerText;

                                /* 管理情報読み込み */
                                kmap = GetKansiMap(bf,miNode,"kansi",topNode);

                                // currno is taken before any lines are added. It is passed to
                                // SetRonri together with the file's expression once all lines are
                                // processed.
                                int orgno = kctrl.currno;
                                for (int no=0;no<lNode.ChildNodes.Count;no++)
                                {
                                    string key = XmlUtil.GetInnerText(
                                        lNode.ChildNodes[no],"key","");
                                    // Lines without a key are skipped. Every other line searches
                                    // keytable with "key=inp" (key "dept" and inp "10" give
                                    // "dept=10"), and only a non-null map is added as an item.
                                    if (key != "")
                                    {
                                        string inp = XmlUtil.GetInnerText(
                                            lNode.ChildNodes[no],"inp","");

                                        /* 単体要素条件制御 */
                                        string keytable = XmlUtil.GetInnerText(
                                            lNode.ChildNodes[no],"keytable","");
                                        keytable = ConvertDataDiv(keytable,'^',pNode);
                                        /* キー検索 */
                                        byte[] map = GetMapBySelect(bf,xfile,
                                            keytable,
                                            key+"="+inp,
                                            pNode,
                                            miNode,
                                            pr);
                                        if (map != null)
                                            AddKensakuXmlFile(kctrl,key,inp,keytable,
                                                lNode.ChildNodes[no],map);
                                    }
                                }
                                /* 子ノードセット */
                                AddChildKensaku(bf,kctrl,kmap,pNode,miNode,mname,mses);
                                SetRonri(topNode,miNode,ronri,orgno);
                            }
                        }
                        else
                        {
                            // The path value must hold three comma separated parts, and with lang
                            // "jp" it first goes through FromNetString. Fewer than three parts
                            // throws on indexing.
                            string fpath = Request.Params[func+"_file"];
                            if (fpath != null)
                            {
                                if (Request.Params["lang"] == "jp")
                                {
                                    StringUtil su = new StringUtil();
                                    fpath = su.FromNetString(fpath);
                                }
                                string[] divx = fpath.Split(',');
                                // Each part must be relative and contain no ".." segment;
                                // otherwise the request ends with HTTP 400 before any file is
                                // read.
                                if (!IsRelativePart(divx[0]) || !IsRelativePart(divx[1]) ||
                                    !IsRelativePart(divx[2]))
                                    throw new HttpException(400, "Bad Request");
                                RtObject remote = xfile.GetMyRtObject();
                                // The third part gets ".xml" appended, so "a,b,c" reads c.xml,
                                // with a and b as the first two arguments.
                                string filestr = remote.GetFileString(divx[0],divx[1],divx[2]+".xml");

                                XmlDocument fileDoc = new XmlDocument();
                                fileDoc.LoadXml(filestr);
                                XmlNode lNode =fileDoc.SelectSingleNode("/top/lines");

                                /* 論理的記述データ読み込み */
                                string ronri = "";
                                XmlNode ronNode = fileDoc.SelectSingleNode("/top/ronri");
                                if (ronNode!=null)
                                    ronri = ronNode.InnerText;

                                /* 管理情報読み込み */
                                string kno = "-1";
                                string sknox = "";
                                ronNode = fileDoc.SelectSingleNode("/top/kansi");
                                if (ronNode!=null)
                                {
                                    kno = ronNode.InnerText;

                                    sknox = XmlUtil.GetInnerText(miNode,"selkno","");
                                    if (sknox != "")
                                    {
                                        /*  キー値設定 */
                                        XmlNode knode = topNode.OwnerDocument.SelectSingleNode(sknox);
                                        if (knode != null)
                                        {
                                            knode.InnerText = ronNode.InnerText;
                                        }
                                    }
                                }
                                // When the config has kansi, the node it names is refreshed from
                                // the master table before the mask is read below, so GetKansiMap
                                // picks up the newly written value.
                                sknox = XmlUtil.GetInnerText(miNode,"kansi","");
                                if (sknox != "")
                                {
                                    XmlNode sNode = topNode.OwnerDocument.SelectSingleNode(sknox);
                                    if (sNode != null)
                                    {
                                        /* 対象マスタ情報の取得 */
                                        int xm = 0;
                                        string kno2 = GetXmlTable(sNode,ref xm);
                                        string[] divx2 = kno2.Split(':');
                                        // Only a table name without ':' is handled; a name such as
                                        // "a:b" leaves the kansi node unchanged.
                                        if (divx2.Length == 1)
                                        {
                                            divx2[0] = ConvertDataDiv(divx2[0],'^',sNode);
                                            /* ローカル/リモートを判断 */
                                            RtObject kremote = null;
                                            // localflg 0 picks an object by table name. Any other
                                            // value builds a new one over m_cur.
                                            if (xfile.localflg == 0)
                                                kremote = xfile.GetMyRtObject(divx2[0]);
                                            else
                                            {
                                                kremote = new RtObject();
                                                kremote.InitDir(xfile.m_cur, "");
                                                kremote.InitXdb(0,0);
                                            }
                                            if (kremote != null)
                                            {
                                                // The node text is replaced by GetGetMap's result
                                                // for "kno=" plus the file's kansi value, giving
                                                // "kno=-1" when the file had none.
                                                sNode.InnerText = GetGetMap(xfile, kremote, divx2[0],
                                                         bf, "kno="+kno, sNode);
                                            }
                                        }
                                    }
                                }

                                /* 管理情報読み込み */
                                kmap = GetKansiMap(bf,miNode,"kansi",topNode);

                                // From here the steps match the upload branch: lines become items,
                                // children are rebuilt, and the file's expression is saved with
                                // the starting item number.
                                int orgno = kctrl.currno;
                                for (int no=0;no<lNode.ChildNodes.Count;no++)
                                {
                                    string key = XmlUtil.GetInnerText(
                                        lNode.ChildNodes[no],"key","");
                                    if (key != "")
                                    {
                                        string inp = XmlUtil.GetInnerText(
                                            lNode.ChildNodes[no],"inp","");
                                        string keytable = XmlUtil.GetInnerText(
                                            lNode.ChildNodes[no],"keytable","");

                                        /* 単体要素条件制御 */
                                        keytable = ConvertDataDiv(keytable,'^',pNode);
                                        /* キー検索 */
                                        byte[] map = GetMapBySelect(bf,xfile,
                                            keytable,
                                            key+"="+inp,
                                            pNode,
                                            miNode,
                                            pr);
                                        if (map != null)
                                            AddKensakuXmlFile(kctrl,key,inp,keytable,
                                                lNode.ChildNodes[no],map);
                                    }
                                }

                                /* 子ノードセット */
                                AddChildKensaku(bf,kctrl,kmap,pNode,miNode,mname,mses);
                                SetRonri(topNode,miNode,ronri,orgno);
                            }
                            else
                            {
                                // With neither an upload nor a path, children are rebuilt from
                                // whatever kctrl holds, which is nothing unless _addload loaded
                                // items.
                                kmap = GetKansiMap(bf,miNode,"kansi",topNode);
                                AddChildKensaku(bf,kctrl,kmap,pNode,miNode,mname,mses);
                            }
                        } // ファイル書き換え終了
                    }
                    else
                    {
                        // Without func, stored criteria are reloaded through pname and the
                        // children rebuilt, leaving the expression unchanged.
                        kmap = GetKansiMap(bf,miNode,"kansi",topNode);
                        string pname = XmlUtil.GetInnerText(miNode,"pname","");
                        if (pname != "")
                        {
                            AddKensakuNode(bf,xfile,nNode,kctrl,pNode,
                                miNode,pname, mname,mses,pr);
                        }
                        AddChildKensaku(bf,kctrl,kmap,pNode,miNode,mname,mses);
                    }

                    //● カレント結果を保存する
                    //　共用論理式用制御
                    string curronri = GetRonri(topNode,miNode);
                    // The result node is rewritten only when an expression is stored after the
                    // steps above; an empty one leaves the previous result text in place.
                    if (curronri != "")
                    {
                        byte[] cmap = kctrl.GetTotalMap(curronri);
                        XmlNode fNode = GetResultNode(topNode,miNode);
                        SetResult(bf,fNode,0,cmap,kmap);
                    }
                } // miNode
            } // (attr != null)
        } // SetChildNodeByMapAddRonri()
        /// <summary>
        ///  相対パス要素の判定
        /// </summary>
        private static bool IsRelativePart(string part)
        {
            // Returns false for rooted paths such as "C:\x" or "\x", and for any segment that is
            // ".." after trimming, splitting on both slash kinds. "a/../b" fails, while "a..b" and
            // "" pass.
            if (Path.IsPathRooted(part))
                return false;
            foreach (string seg in part.Split('\\', '/'))
            {
                if (seg.Trim() == "..")
                    return false;
            }
            return true;
        }
        /// <summary>
        /// //再計算用の制御
        /// </summary>
        public void SetChildNodeByMapRecalc(ByteFunc bf, XdbFile xfile,
                 XmlNode topNode,XmlNode pNode,PatReki pr)
        {
            // Recomputes a part from its stored expression. Criteria are reloaded with pNode as
            // both source and target, and the expression's total map is added with nao 3 under key
            // "ronri". Children are then rebuilt, and the expression and result are saved from the
            // new last number.
            XmlAttribute attr = pNode.Attributes["mx-map"];
            if (attr != null)
            {
                XmlNode miNode = topNode.OwnerDocument.SelectSingleNode(attr.Value);
                if (miNode != null)
                {
                    /**● mx-map付パートの処理 ●**/
                    KenCtrl kctrl = new KenCtrl();
                    byte[] kmap = GetKansiMap(bf,miNode,"kansi",topNode);
                    string mname = XmlUtil.GetInnerText(miNode,"tag","map");
                    string mses = XmlUtil.GetInnerText(miNode,"Session","");

                    string pdivx = XmlUtil.GetInnerText(miNode,"pname","");
                    if (pdivx != "")
                    {
                        AddKensakuNode(bf,xfile,pNode,kctrl,pNode,
                            miNode,pdivx, mname,mses,pr);
                    }
                    /** ↑論理式を全文図全部置き換えるとき
                     * 　論理式から置き換える全文図ビットマップの生成 **/
                    string ronri = GetRonri(topNode,miNode);
                    // With no stored expression nothing is rebuilt or saved, so the children and
                    // result keep their earlier content.
                    if (ronri != "")
                    {
                        byte[] tmap = kctrl.GetTotalMap(ronri);
                        kctrl.Add(3,"ronri","論理式","ronri",ronri,tmap);

                        /* 子ノードセット */
                        AddChildKensaku(bf,kctrl,kmap,pNode,miNode,mname,mses);

                        /** ↓再計算のあと、全文図内部値を保存する **/
                        ronri = kctrl.GetLastRNo();
                        // The stored expression becomes GetLastRNo's value, taken after the item
                        // above was added, and the result map is computed from that value.
                        SetRonri(topNode,miNode,ronri);

                        //●　カレント結果を保存する
                        //　共用論理式用制御
                        byte[] cmap = kctrl.GetTotalMap(ronri);

                        XmlNode fNode = GetResultNode(topNode,miNode);
                        SetResult(bf,fNode,0,cmap,kmap);
                    }
                }
            }
        }
        /// <summary>
        /// //子ノードの属性値を置換え
        /// </summary>
        public void SetChildNodeData(XmlNode cpNode, string xadat, int xm)
        {
            // The attribute holds "child=value" pairs separated by commas, such as "a=x,b=y". Each
            // value goes through ConvertData before it is written.
            XmlAttribute attr = cpNode.Attributes[xadat];
            if (attr != null)
            {
                string[] divx = attr.Value.Split(',');

                for (int dno=0;dno<divx.Length;dno++)
                {
                    // A pair without '=' throws on divy[1].
                    string[] divy = divx[dno].Split('=');
                    /** 子パートセット **/
                    if (xm == 0)
                    {
                        // With xm 0, one child of cpNode is set, and a null conversion is skipped.
                        // Any other xm sets the matching node under each child of cpNode, using
                        // that child as the conversion context, with no null check.
                        XmlNode cNode = cpNode.SelectSingleNode(divy[0]);
                        if (cNode != null)
                        {
                            string val = ConvertData(divy[1],cpNode,null);
                            if (val != null)
                                cNode.InnerText = val;
                        }
                    }
                    else
                    {
                        for (int no=0;no<cpNode.ChildNodes.Count;no++)
                        {
                            /** 子パート繰返しセット **/
                            XmlNode cNode = cpNode.ChildNodes[no].SelectSingleNode(divy[0]);
                            if (cNode != null)
                            {
                                cNode.InnerText = ConvertData(divy[1],cpNode.ChildNodes[no],null);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        ///  しきい値再読込みチェック
        /// </summary>
        public int CheckReset(RtObject remote, IncAttr ia,int no)
        {
            // Returns 1 when the stored reset value differs from the current period and 0
            // otherwise. It also leaves the current period in ia.nvalue for the caller to save.
            int cflg = 0;
            string rval = remote.GetKeyValueByNo("Flow","AutoNumber",ia.rkey,no);
            ia.nvalue = "";
            // year gives four digits, year2 subtracts 2000 and pads to two digits, and month and
            // day pad to two. In March, month gives "03", so a stored "02" yields 1.
            if (ia.reset == "year")
            {
                DateTime dt = System.DateTime.Now;
                ia.nvalue = dt.Year.ToString("0000");
            }
            else if (ia.reset == "year2")
            {
                DateTime dt = System.DateTime.Now;
                ia.nvalue = (dt.Year-2000).ToString("00");
            }
            else if (ia.reset == "month")
            {
                DateTime dt = System.DateTime.Now;
                ia.nvalue = dt.Month.ToString("00");
            }
            else if (ia.reset == "day")
            {
                DateTime dt = System.DateTime.Now;
                ia.nvalue = dt.Day.ToString("00");
            }
            // Any other reset value leaves nvalue empty, so 0 is returned and no reset happens.
            if (ia.nvalue != "")
            {
                if (rval != ia.nvalue)
                    cflg = 1;
            }
            return cflg;
        }
        /// <summary>
        ///  自動採番処理
        /// </summary>
        public void AutoNumberFunc(XdbFile xfile,XmlNode pNode)
        {
            /* 一致タグを全検査 */
            for (int no=0;no<pNode.ChildNodes.Count;no++)
            {
                // Walks pNode's element children. An element with mx-autonumber is filled; any
                // other element is searched recursively, so nested numbered elements are found but
                // elements inside a numbered one are not.
                if (pNode.ChildNodes[no].NodeType == XmlNodeType.Element)
                {
                    /* mx-name属性があれば変換 */
                    XmlAttribute attr = pNode.ChildNodes[no].Attributes["mx-autonumber"];
                    if (attr != null)
                    {
                        // mx-autonumber is "env:co". env names the folder under m_envpath that
                        // holds FlowEnv.xml, co picks the Flow, and the element's own name picks
                        // the AutoNumber entry. Fewer than two parts throws.
                        string[] divs = attr.Value.Split(':');

                        /* 自動採番情報の読込み */
                        string path = xfile.m_envpath+@"\"+divs[0]+@"\FlowEnv.xml";
                        // A missing FlowEnv.xml, Flow or AutoNumber entry leaves the element
                        // unchanged.
                        if (File.Exists(path))
                        {
                            // The config is loaded fresh for each element and never saved, so
                            // edits to rule nodes below only shape this element's text.
                            XmlDocument doc = new XmlDocument();
                            doc.Load(path);
                            XmlNode flNode = doc.SelectSingleNode("/top/Flows/Flow/co[.='"+
                                        divs[1]+"']/..");
                            if (flNode != null)
                            {
                                XmlNode fNode = flNode.SelectSingleNode(
                                    "AutoNumbers/AutoNumber/key[.='"+pNode.ChildNodes[no].Name+"']/..");
                                if (fNode != null)
                                {
                                    /* 更新情報業務の読込み */
                                    RtObject remote = xfile.GetMyRtObject(divs[0],"AutoNumber");
                                    if (remote != null)
                                    {
                                        XmlNode wNode = fNode.SelectSingleNode("code");
                                        if (wNode != null)
                                        {
                                            int no0 = -1;
                                            // The code value selects the record. Only the first
                                            // hit, index[0][0], is used; a null index leaves no0
                                            // at -1 and skips all rules.
                                            int[][] index = remote.GetNos(divs[0],"AutoNumber",
                                                "code", wNode.InnerText,100);
                                            if (index != null)
                                                no0 = index[0][0];
                                            // 読込み成功
                                            if (no0 > -1)
                                            {
                                                /* 全ルールタグを調べる */
                                                wNode = fNode.SelectSingleNode("rules");
                                                // Each rule's text is a key name on input and is
                                                // replaced by a value, while rules with no type keep
                                                // their text as is. The element text then becomes
                                                // all rule texts joined, so a plain rule "INV-"
                                                // followed by an inc rule returning "42" gives
                                                // "INV-42".
                                                for (int rno=0;rno<wNode.ChildNodes.Count;rno++)
                                                {
                                                    attr = wNode.ChildNodes[rno].Attributes["type"];
                                                    if (attr != null)
                                                    {
                                                        if (attr.Value == "inc")
                                                        {
                                                            string value;
                                                            IncAttr ia = new IncAttr(wNode.ChildNodes[rno]);

                                                            // On a period change, the reset key is saved with
                                                            // the new period, the counter key is set to
                                                            // ia.rvalue and committed, and that start value is
                                                            // used. Otherwise IncKeyValueByNo with ia.rout
                                                            // supplies the value; a null result keeps the key
                                                            // name as text.
                                                            int cr = CheckReset(remote,ia,no0);
                                                            if (cr == 1)
                                                            {
                                                                remote.SaveKeyValueByNo(divs[0],"AutoNumber", 
                                                                    ia.rkey, ia.nvalue,no0);
                                                                remote.SaveKeyValueByNo(divs[0],"AutoNumber", 
                                                                    wNode.ChildNodes[rno].InnerText, ia.rvalue,no0);
                                                                remote.Commit(divs[0],"AutoNumber");
                                                                wNode.ChildNodes[rno].InnerText = ia.rvalue;
                                                            }
                                                            else
                                                            {
                                                                /* 更新情報の取得 */
                                                                value = remote.IncKeyValueByNo(divs[0],"AutoNumber", 
                                                                    wNode.ChildNodes[rno].InnerText, ia.rout,no0);
                                                                if (value != null)
                                                                {
                                                                    remote.Commit(divs[0],"AutoNumber");
                                                                    wNode.ChildNodes[rno].InnerText = value;
                                                                }
                                                            }
                                                            wNode.ChildNodes[rno].Attributes.Remove(attr);
                                                        }
                                                        else if (attr.Value == "year")
                                                        {
                                                            // A year rule reads the stored value without
                                                            // changing it; a null value keeps the key name as
                                                            // text.
                                                            string value = 
                                                                remote.GetKeyValueByNo(divs[0],"AutoNumber", 
                                                                    wNode.ChildNodes[rno].InnerText, no0);
                                                            if (value != null)
                                                            {
                                                                wNode.ChildNodes[rno].InnerText = value;
                                                            }
                                                        }
                                                    }
                                                }
                                                /* XMLデータを置き換える */
                                                pNode.ChildNodes[no].InnerText = wNode.InnerText;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Recursion covers elements without the attribute, so numbered elements
                        // can sit at any depth.
                        AutoNumberFunc(xfile,pNode.ChildNodes[no]);
                    }
                } // Element
            } // for one part
        }
        /// <summary>
        ///  保存遷移先情報の取得
        /// </summary>
        public XmlNode GetSaveFlowNode(XmlNode sfNode)
        {
            // Returns the first tos child whose id text names a parameter present in the request,
            // so child order decides between several present buttons. If none is present, null is
            // returned.
            XmlNode tsNode = sfNode.SelectSingleNode("tos");
            for (int no=0;no<tsNode.ChildNodes.Count;no++)
            {
                XmlNode nNode = tsNode.ChildNodes[no].SelectSingleNode("id");
                if (nNode != null)
                {
                    string button = Request.Params[nNode.InnerText];
                    if (button!=null)
                        return tsNode.ChildNodes[no];
                }
            }
            return null;
        }

        /// <summary>
        ///  進歩表追加情報セット
        /// </summary>
        public string SetDocListData(XmlNode pNode, XmlNode topNode, string xdat,
                        XmlNode toNode)
        {
            string ret = xdat;
            // SetParams is looked up under topNode itself. When it is absent, xdat is returned
            // unchanged.
            XmlNode paramsNode = topNode.SelectSingleNode("SetParams");
            if (paramsNode != null)
            {
                XmlDocument doc = new XmlDocument();
                // xdat is wrapped in a top element so a fragment parses. Only the wrapper's first
                // child is searched for each tag, and the wrapper's inner markup is returned, so
                // "<doc><st/></doc>" with tag "st" comes back as "<doc><st>value</st></doc>".
                doc.LoadXml("<top>"+xdat+"</top>");
                XmlNode fNode = doc.SelectSingleNode("/top");
                for (int no=0;no<paramsNode.ChildNodes.Count;no++)
                {
                    // Params without a tag are skipped. dat goes through ConvertData with pNode
                    // and toNode, and a tag with no match in the data is ignored.
                    string tag = XmlUtil.GetInnerText(paramsNode.ChildNodes[no],"tag","");
                    if (tag != "")
                    {
                        string dat = XmlUtil.GetInnerText(paramsNode.ChildNodes[no],"dat","");
                        /* 現在データと内容を置き換える */
                        dat = ConvertData(dat,pNode,toNode);
                        XmlNode tNode = fNode.FirstChild.SelectSingleNode(tag);
                        if (tNode != null)
                        {
                            tNode.InnerText = dat;
                        }
                    }
                }
                ret = fNode.InnerXml;
            }
            return ret;
        }
    }
}
