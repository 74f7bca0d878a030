/*
 * Resolves small text expressions from configuration XML into values and uses them to fill, extend
 * and query XML documents during a web request. The constructor picks the session store, and the
 * session helpers hide the difference between the two kinds. ConvertData and ConvertDataSub form
 * the core: a leading '#', '%', '$', '*', '^' or '~' makes the value come from request parameters,
 * the clock, session-held XML nodes, nodes near a given node, or the expanded POST document. Any
 * other string passes through unchanged. The remaining methods apply these expressions to set node
 * text and attributes and to append records fetched through RtObject lookups, using GetTopNode to
 * turn returned XML fragments into nodes. They also build record bitmaps, feed search conditions
 * from request parameters into KenCtrl, and append to a '+'-joined expression kept in a document
 * node; m_usInfo and m_edoc must be assigned before expressions that read them are resolved.
 */
using EvsaVik;
using System;
using System.Collections;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using xdbrtlib;

namespace WelleLix
{
    // 業務処理用クラス
    public partial class Funcs
    {
        // Funcs: クラスのインスタンスの初期化
        //【引　数】
        // lSession : Session情報
        // lRequest : リクエスト情報
        public Funcs(HttpSessionState lSession, HttpRequest lRequest)
        {
            // The session is kept as a plain object. SessionType 0 tells GetSessionValue and
            // SetSessionValue to cast it back to HttpSessionState.
            Session = lSession;
            // The field initializer sets -1 before this body runs, so a constructed instance
            // always holds 0 or 1 here.
            SessionType = 0;
            Request = lRequest;
        }

        /// <summary>
        /// Used outside a live ASP.NET session: a Hashtable stands in as the key/value store, and
        /// SessionType 1 routes the accessors to it.
        /// </summary>
        public Funcs(Hashtable lSession, HttpRequest lRequest)
        {
            // Any SessionType other than 0 takes the Hashtable path in both accessors, so this
            // value only needs to differ from 0.
            Session = lSession;
            SessionType = 1;
            Request = lRequest;
        }
        //--------------------

        // セッション情報の種別
        public int SessionType = -1;

        /// <summary>
        /// Typed as object so that either constructor can store its store here; only the two
        /// session accessors cast it back.
        /// </summary>
        public Object Session;                  // セッション情報
        public HttpRequest Request;             // POST受信情報
        /// <summary>
        /// Only the '*' prefix in ConvertDataSub reads this document, and it checks for null first,
        /// so it may stay unset when no POST data was expanded.
        /// </summary>
        public XmlDocument m_edoc;              // POST受信データ展開用イメージ
        /// <summary>
        /// Read without a null check by the "#RequestInfo.Login" expression, so it must be assigned
        /// before that expression is converted.
        /// </summary>
        public UserSessionInfo m_usInfo;        // ユーザ情報
        public string m_envpath = "";           // 環境設定ファイルパス
        public string m_flow = "";              // 処理フロー
        public string m_tempdn = "";            // テンプレート設定ディレクトリ名
        public string m_cdn = "";               // 共通ディレクトリ名
        public string m_sdn = "";               // ローカルディレクトリ名
        public DvdListInfo m_dvdlst = null;     // 汎用図頭リスト情報
        public XdbServer m_xserver = null;      // 表示処理機能
        // CalcDate: 日時に指定日付の計算を行った結果を返す
        // 【引　数】
        // dt : 日時
        // dat: 計算日付指定文字列(2005-10y→10年前、25000725+5y→5年後、+10d) 
        public DateTime CalcDate(DateTime dt, string dat)
        {
            // Parses a signed offset out of an expression such as "%today+5d%". The string is
            // split at the sign, and the second piece holds the count followed by a unit letter
            // and one closing character. For "%today+5d%" the pieces are "%today" and "5d%". The
            // unit is at index 1 ('d'), the count is "5", and the date moves five days forward.
            string[] ss = null;             // 日付計算用文字列
            int cm = 0;

            // '-' is tested before '+', so a string that holds both is split at '-'. If neither
            // sign appears, ss stays null and dt comes back unchanged.
            if (dat.IndexOf("-") > -1)
            {
                ss = dat.Split('-');
                cm = -1;
            }
            else if (dat.IndexOf("+") > -1)
            {
                ss = dat.Split('+');
                cm = 1;
            }
            if (ss != null)
            {
                // 年月日計算する
                int yy, mm, dd;

                // The unit sits second from the end because the last character is the closing '%'
                // of the expression. For "10y%" the unit is 'y' and the count is "10". A piece
                // shorter than two characters makes Substring throw. A unit other than y, m or d
                // leaves dt unchanged. A non-numeric count makes Convert.ToInt32 throw.
                if (ss[1].Substring(ss[1].Length - 2, 1) == "y")
                {
                    yy = Convert.ToInt32(ss[1].Substring(0, ss[1].Length - 2));
                    // The count is multiplied by cm (-1 or +1), so the same parsing serves both
                    // directions: "-3m" gives AddMonths(-3).
                    dt = dt.AddYears(yy * cm);
                }
                else if (ss[1].Substring(ss[1].Length - 2, 1) == "m")
                {
                    mm = Convert.ToInt32(ss[1].Substring(0, ss[1].Length - 2));
                    dt = dt.AddMonths(mm * cm);
                }
                else if (ss[1].Substring(ss[1].Length - 2, 1) == "d")
                {
                    dd = Convert.ToInt32(ss[1].Substring(0, ss[1].Length - 2));
                    dt = dt.AddDays(dd * cm);
                }
            }
            return dt;
        }

        // GetSessionValue: Session値を取得する
        // 【引　数】
        //   key : セッション キー
        public object GetSessionValue(string key)
        {
            // A missing key yields null from either store, and callers such as the '%' branch of
            // ConvertDataSub treat that null as "not available".
            object ret = null;

            if (SessionType == 0)
            {
                HttpSessionState ss = ((HttpSessionState)Session);

                ret = ss[key];
            }
            else
            {
                Hashtable ss = ((Hashtable)Session);

                ret = ss[key];
            }
            return ret;
        }

        // Session値を設定する
        // 【引　数】
        //   key  : セッション キー
        //   value: 設定値
        public void SetSessionValue(string key, object value)
        {
            // Writes through the same store that GetSessionValue reads, so values set here are
            // visible to later '%' expressions in the same request.
            if (SessionType == 0)
            {
                HttpSessionState ss = ((HttpSessionState)Session);

                ss[key] = value;
            }
            else
            {
                Hashtable ss = ((Hashtable)Session);

                ss[key] = value;
            }
        }

        // ConvertData: バズ用受領データを変換処理
        // 【引　数】
        // dat    : 受領データ
        // bbNode : nodeクラスのインスタンス
        // toNode : 通知先ノード
        // seltype: 値の抜き出し
        public string ConvertData(string dat, XmlNode bbNode, XmlNode toNode)
        {
            // Same as the four-argument form with seltype 0, meaning '^'/'~' expressions return a
            // single node's text.
            string ret = ConvertData(dat, bbNode, toNode, 0);
            return ret;
        }

        public string ConvertData(string dat, XmlNode bbNode, XmlNode toNode, int seltype)
        {
            string retdat = null;
           // "->" separates alternatives. It is turned into a tab so that both "->" and a raw tab
           // act as separators. The loop returns the first alternative whose conversion is not
           // null. With "#code->%today%" and no "code" parameter, the first alternative gives null
           // and the date token is used. A literal alternative converts to itself, so it always
           // ends the search. null comes back only when every alternative yields null.
           dat=dat.Replace("->","\t");
            string[] ds = dat.Split('\t');
            for (int mx = 0; mx < ds.Length; mx++)
            {
                retdat = ConvertDataSub(ds[mx], bbNode, toNode, seltype);
                if (retdat != null)
                {
                    return retdat;
                }
            }
            return null;
        }

        // 文字列のパス変換
        // 文字データのcsn="filepath" ... path変換して返す
        public string ConvertDataSub(string dat, XmlNode bbNode, XmlNode toNode, int seltype)
        {
            // The input itself is the default result, so plain text, and prefixed forms that match
            // no rule below, are returned unchanged rather than as null. An empty string is
            // returned as is without reading any character.
            string retdat = dat;

            if (dat != "")
            {
                // The first character chooses the source: '#' request, '%' date or session, '$'
                // nodes under bbNode, '*' the POST document, '^'/'~' a path from bbNode.
                if (dat.Substring(0, 1) == "#")
            	{
                    // A '#' expression that contains '=' is not looked up and comes back
                    // unchanged.
                    if (dat.IndexOf("=") == -1)
                    {
                        if (dat.StartsWith("#RequestInfo."))
                        {
                            // Substring(13) skips the 13 characters of "#RequestInfo.". Only
                            // "Login" is recognized; any other name returns the expression
                            // unchanged.
                            if (dat.Substring(13) == "Login")
                            {
                                retdat = m_usInfo.Login;
                            }
                        }
                        else
                        {
                            EvsaVik.StringUtil gu = new EvsaVik.StringUtil();

                            // The parameter name is everything after '#'. Request.Params searches
                            // query string, form, cookies and server variables. An absent
                            // parameter gives null, which lets ConvertData move on to the next
                            // alternative.
                            retdat = Request.Params[dat.Substring(1)];
                            if (retdat != null)
                            {
                                // The conversion through FromNetString is applied only when the
                                // request's own "lang" parameter equals exactly "jp".
                                if( Request.Params["lang"] == "jp" )
                                {
                                    retdat = gu.FromNetString(retdat);
                                }
                            }
                        }
                    }
                }
                else if (dat.Substring(0, 1) == "%")
                {
                    // Exact tokens are matched case-sensitively. The lower-case forms give compact
                    // digits (yyyyMMdd, or yyyyMMdd HHmmss), while the capitalised %Today% and
                    // %Todaytime% insert '/' and ':' separators.
                    if (dat == "%today%")
                    {
                        // 当日
                        DateTime dt = DateTime.Now;
                        int yy = dt.Year;
                        retdat = yy.ToString("0000") + dt.Month.ToString("00") + dt.Day.ToString("00");
                    }
                    else if (dat == "%todaytime%")
                    {
                        // 当日時刻
                        DateTime dt = DateTime.Now;
                        retdat = dt.Year.ToString("0000") + dt.Month.ToString("00") + dt.Day.ToString("00") + " "
                            + dt.Hour.ToString("00") + dt.Minute.ToString("00") + dt.Second.ToString("00");
                    }
                    else if (dat == "%Today%")
                    {
                        // 当日
                        DateTime dt = DateTime.Now;
                        retdat = dt.Year.ToString("0000") + "/" + dt.Month.ToString("00") + "/" + dt.Day.ToString("00");
                    }
                    else if (dat == "%Todaytime%")
                    {
                        // 当日時刻
                        DateTime dt = DateTime.Now;
                        retdat = dt.Year.ToString("0000") + "/" + dt.Month.ToString("00") + "/" + dt.Day.ToString("00") + " "
                            + dt.Hour.ToString("00") + ":" + dt.Minute.ToString("00") + ":" + dt.Second.ToString("00");
                    }
                    else if (dat == "%toyear%")
                    {
                        // 今年
                        DateTime dt = DateTime.Now;
                        int yy = dt.Year;
                        retdat = yy.ToString("0000");
                    }
                    else if (dat == "%tomonth%")
                    {
                        // 今月
                        DateTime dt = DateTime.Now;
                        int yy = dt.Year;
                        retdat = yy.ToString("0000") + dt.Month.ToString("00");
                    }
                    else if (dat == "%tomonthstart%")
                    {
                        // 月初め
                        DateTime dt = DateTime.Now;
                        int yy = dt.Year;
                        retdat = yy.ToString("0000") + dt.Month.ToString("00") + "01";
                    }
                    else if (dat == "%tomonthend%")
                    {
                        // 月末
                        DateTime dt = DateTime.Now;
                        int yy = dt.Year;
                        retdat = yy.ToString("0000") + dt.Month.ToString("00") + "31";
                    }
                    else if (dat.Substring(dat.Length - 1) == "%")
                    {
                        if (dat.IndexOf("%todaytime") == 0)
                        {
                            // 当日時刻
                            DateTime dt = DateTime.Now;
                            dt = CalcDate(dt, dat);
                            retdat = dt.Year.ToString("0000") + dt.Month.ToString("00") + dt.Day.ToString("00") + " "
                                + dt.Hour.ToString("00") + dt.Minute.ToString("00") + dt.Second.ToString("00");
                        }
                        else if (dat.IndexOf("%today") == 0)
                        {
                            // 当日
                            DateTime dt = DateTime.Now;
                            dt = CalcDate(dt, dat);
                            retdat = dt.Year.ToString("0000") + dt.Month.ToString("00") + dt.Day.ToString("00");
                        }
                        else if (dat.IndexOf("%toyear") == 0)
                        {
                            // 今年
                            DateTime dt = DateTime.Now;
                            dt = CalcDate(dt, dat);
                            retdat = dt.Year.ToString("0000");
                        }
                        else if (dat.IndexOf("%tomonthstart") == 0)
                        {
                            // 年月初め(2007y05m1day)
                            DateTime dt = DateTime.Now;
                            dt = CalcDate(dt, dat);
                            retdat = dt.Year.ToString("0000") + dt.Month.ToString("00") + "01";
                        }
                        else if (dat.IndexOf("%tomonthend") == 0)
                        {
                            // 年月末(2007y05m31day)
                            DateTime dt = DateTime.Now;
                            dt = CalcDate(dt, dat);
                            retdat = dt.Year.ToString("0000") + dt.Month.ToString("00") + "31";
                        }
                        else if (dat.IndexOf("%tomonth") == 0)
                        {
                            // 年月(2007y05m)
                            DateTime dt = DateTime.Now;
                            dt = CalcDate(dt, dat);
                            retdat = dt.Year.ToString("0000") + dt.Month.ToString("00");
                        }
                        // csn="filepath" ... path変換して返す
                        {
                            // This block runs after the date checks rather than as an else branch.
                            // It strips the outer '%' characters and splits on ':'. Only a first
                            // part of "tonode" acts here, so date results stay as set.
                            string sswork;
                            string[] ss;

                            sswork = dat.Substring(1, dat.Length - 2);
                            ss = sswork.Split(':');
                            if (ss[0] == "tonode")
                            {
                                if (toNode != null)
                                {
                                    XmlNode dNode1;
                                    dNode1 = toNode.SelectSingleNode(ss[1]);
                                    if (dNode1 != null)
                                    {
                                        // The text found under toNode is converted again with
                                        // toNode null. The nested value may itself be an
                                        // expression, but it cannot follow another tonode
                                        // reference.
                                        retdat = ConvertData(dNode1.InnerText, bbNode, null);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A string that starts but does not end with '%' names a session entry:
                        // "%key" or "%key:path". The stored value is cast to XmlNode, so a session
                        // value of another type makes the cast throw.
                        string[] ss = dat.Substring(1).Split(':');
                        XmlNode sNode = (XmlNode)GetSessionValue(ss[0]);
                        if (sNode != null)
                        {
                            if (ss.Length == 1)
                            {
                                // Without a path, the stored node's inner XML is returned. Its id
                                // value is also copied onto bbNode's id attribute when both
                                // attributes exist, so bbNode must not be null in this form. No
                                // new attribute is created.
                                retdat = sNode.InnerXml;

                                XmlAttribute xa = bbNode.Attributes["id"];
                                if (xa != null)
                                {
                                    XmlAttribute xa1 = sNode.Attributes["id"];
                                    if (xa1 != null)
                                    {
                                        xa.Value = xa1.Value;
                                    }
                                }
                            }
                            else
                            {
                                // With a path, the text of the first matching node under the
                                // stored node is returned. If nothing matches, the expression
                                // itself is returned.
                                XmlNode s1Node = sNode.SelectSingleNode(ss[1]);
                                if (s1Node != null)
                                {
                                    retdat = s1Node.InnerText;
                                }
                            }
                        }
                        else
                        {
                            // A missing session entry yields null, so ConvertData tries the next
                            // alternative.
                            retdat = null;
                        }
                    }
                }
                else if (dat.Substring(0, 1) == "$")
                {
                    // With a null bbNode the expression comes back unchanged. Otherwise the result
                    // starts as "", so a '$' path that finds nothing returns "" rather than null
                    // and still ends the alternative search.
                    if (bbNode != null)
                    {
                        retdat = "";
                        // A path starting with '/' is evaluated once against bbNode's whole
                        // document. A relative path is evaluated against each child of bbNode, and
                        // every hit's text is joined with tabs. For three children each holding a
                        // matching <name>, "$name" gives "a\tb\tc".
                        if (dat.Substring(1, 1) == "/")
                        {
                            XmlNode bNode = bbNode.OwnerDocument.SelectSingleNode(dat.Substring(1));
                            if (bNode != null)
                            {
                                if (retdat != "")
                                {
                                    retdat += "\t";
                                }
                                retdat += bNode.InnerText;
                            }
                        }
                        else
                        {
                            for (int ix = 0; ix < bbNode.ChildNodes.Count; ix++)
                            {
                                XmlNode bNode = bbNode.ChildNodes[ix].SelectSingleNode(dat.Substring(1));
                                if (bNode != null)
                                {
                                    if (retdat != "")
                                    {
                                        retdat += "\t";
                                    }
                                    retdat += bNode.InnerText;
                                }
                            }
                        }
                    }
                }
                else if (dat.Substring(0, 1) == "*")
                {
                    // POST受領データ展開域のパス文字列を参照
                    if (m_edoc != null)
                    {
                        // The path is evaluated against the expanded POST document. If that
                        // document is unset or the path finds nothing, the expression is returned
                        // unchanged.
                        XmlNode bNode = m_edoc.SelectSingleNode(dat.Substring(1));
                        if (bNode != null)
                        {
                            retdat = bNode.InnerText;
                        }
                    }
                }
                else if (dat.Substring(0, 1) == "^" || dat.Substring(0, 1) == "~")
                {
                    // 比較ノードから参照
                    if(seltype == 0)
                    {
                        XmlNode bNode = null;
                    
                        // As with '$', a leading '/' after the prefix makes the path absolute
                        // within bbNode's document. Otherwise it is relative to bbNode. A miss
                        // gives "" rather than null.
                        if (dat.Substring(1, 1) == "/")
                        {
                            bNode = bbNode.OwnerDocument.SelectSingleNode(dat.Substring(1));                                                      
                        }
                        else
                        {
                            bNode = bbNode.SelectSingleNode(dat.Substring(1));
                        }
                        if (bNode != null)
                        {
                            retdat = bNode.InnerText;
                        }
                        else
                        {
                            retdat = "";
                        }
                    }
                    else if( seltype == 2 )
                    {
                        // 複数条件の場合
                        XmlNodeList bNodeLs = null;

                        if (dat.Substring(1, 1) == "/")
                        {
                            bNodeLs = bbNode.OwnerDocument.SelectNodes(dat.Substring(1));
                        }
                        else
                        {
                            bNodeLs = bbNode.SelectNodes(dat.Substring(1));
                        }
                        if (bNodeLs != null)
                        {
                            HTable hs = new HTable();
                            retdat = "";

                            // Each text value is added to the HTable only if GetHsKeyData does not
                            // already find it, so duplicates are dropped. If the matches read "A",
                            // "B", "A", two keys are kept.
                            for (int i = 0; i < bNodeLs.Count; i++)
                            {
                                if (hs.GetHsKeyData(bNodeLs[i].InnerText) == null)
                                {
                                    hs.HTableAdd(bNodeLs[i].InnerText, bNodeLs[i].InnerText);
                                }
                            }
                            // The distinct keys are joined with tabs in the order hsidx holds
                            // them. No match yields "".
                            for (int i = 0; i < hs.hsidx.Count; i++)
                            {
                                HTable.HTableDat hd = (HTable.HTableDat)hs.hsidx[i];

                                if (i > 0)
                                {
                                    retdat += "\t";
                                }
                                retdat += hd.key;
                            }
                        }
                    }
                }
            }
            return retdat;
        }

        public XmlNode GetTopNode(string xdat, int xm)
        {
            // The fragment is wrapped in a <top> element so that text holding several sibling
            // elements still parses as one document. With xm 0 the first child of the fragment is
            // returned, and any other xm returns the wrapper. For "<a/><b/>", xm 0 gives <a/> and
            // xm 1 gives <top> holding both. Malformed text makes LoadXml throw.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<top>" + xdat + "</top>");
            // The returned node belongs to a new private document, which is why callers copy its
            // InnerXml into their own nodes instead of appending it directly.
            XmlNode retNode = doc.SelectSingleNode("/top");
            if (xm == 0)
            {
                retNode = retNode.FirstChild;
            }
            return retNode;
        }

        public XmlNode GetTopNode(string xdat, int xm, XmlDocument doc)
        {
            // This overload creates the wrapper in the caller's document. A node from it can be
            // appended into that document, which AddInfoFunc relies on. The wrapper itself is not
            // attached to any tree. An empty fragment returns null.
            XmlNode retNode = null;

            if (xdat != "")
            {
                retNode = doc.CreateNode(XmlNodeType.Element, "top", "");
                retNode.InnerXml = xdat;
                if (xm == 0)
                {
                    retNode = retNode.FirstChild;
                }
            }
            return retNode;
        }

        // AddChildFunc: 指定ノードに参照機能による子ノードの設定
        //【引　数】
        //  xfile: xdbファイルinteraceクラス
        //  pNode: topノードとなるノード
        //  nNode: 設定子ノードを検出するノード
        //　xadat: 処理情報での値
        //   xm: 機能の処理の属性(xadat)
        public void AddChildFunc(XdbFile xfile, XmlNode pNode, XmlNode nNode, string xadat, int xm)
        {
            // The attribute named by xadat on pNode holds four comma-separated parts: the name of
            // the element to create, a path that locates the key value, the table, and the key
            // field. Each key value is looked up in the table, and the result is stored in a new
            // element appended next to where the key was found.
            XmlAttribute xa;

            xa = pNode.Attributes[xadat];
            if (xa != null)
            {
                string gg = xa.Value;
                if (nNode != null)
                {
                    string[] xx;
                    xx = gg.Split(',');
                    XmlNode xNode;

                    // The table name is split on '^' and each piece converted, so a table part may
                    // itself be an expression resolved against nNode. The result must name an
                    // RtObject, or nothing is added.
                    xx[2] = ConvertDataDiv(xx[2], '^', nNode);
                    RtObject rtObj = xfile.GetMyRtObject(xx[2]);
                    if (rtObj != null)
                    {
                        // 単独
                        if (xm == 0)
                        {
                            // 一致する要素を取得する(1件)
                            xNode = nNode.SelectSingleNode(xx[1]);
                            if (xNode != null)
                            {
                                // 参照テーブル名文字列の設定
                                XmlNode aNode;

                                aNode = nNode.OwnerDocument.CreateNode(XmlNodeType.Element, xx[0], "");

                                string rt;
                                rt = "";
                                // A key field of "@id" means the key text is a record number,
                                // fetched with GetNodesByNos. If the text is not numeric, the
                                // conversion throws, the exception is swallowed, rt stays "", and
                                // an empty element is still appended.
                                if (xx[3] == "@id")
                                {
                                    try
                                    {
                                        int[] nos = new int[1];
                                        nos[0] = Convert.ToInt32(xNode.InnerText);
                                        rt = rtObj.GetNodesByNos(xx[2], nos);
                                    }
                                    catch
                                    {

                                    }
                                }
                                else
                                {
                                    rt = rtObj.GetNodes(xx[2], xx[3], xNode.InnerText);
                                }
                                if (rt != "")
                                {
                                    XmlNode bNode;

                                    // GetTopNode with 0 takes the first returned record, and its
                                    // contents, not the record element itself, become the new
                                    // element's children.
                                    bNode = GetTopNode(rt, 0);
                                    aNode.InnerXml = bNode.InnerXml;
                                }
                                nNode.AppendChild(aNode);
                            }
                        }
                        else
                        {
                            // 複数あり得
                            for (int mi = 0; mi < nNode.ChildNodes.Count; mi++)
                            {
                                xNode = nNode.ChildNodes[mi].SelectSingleNode(xx[1]);
                                if (xNode != null)
                                {
                                    // 参照テーブル名文字列の設定
                                    XmlNode aNode;

                                    aNode = nNode.OwnerDocument.CreateNode(XmlNodeType.Element, xx[0], "");
                                    {
                                        string rt;

                                        rt = rtObj.GetNodes(xx[2], xx[3], xNode.InnerText);
                                        if (rt != "")
                                        {
                                            XmlNode bNode;

                                            // With xm 1 all returned records are copied into the
                                            // new element, not just the first.
                                            bNode = GetTopNode(rt, 1);
                                            aNode.InnerXml = bNode.InnerXml;
                                        }
                                        nNode.ChildNodes[mi].AppendChild(aNode);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // CheckInput: 状態異常チェック
        //【引　数】
        // xfile : xdbファイルinteraceクラス
        // table : indexファイル名
        // cdat  : 参照指定文字列
        public int CheckInput(XdbFile xfile, string table, string cdat)
        {
            // The expression has the form "field1=expr1,field2=expr2". The first record in the
            // table whose field1 equals the converted expr1 is loaded, and its field2 is compared
            // with the converted expr2. The result is 0 on a match and -1 otherwise, including
            // when expr1 converts to null or no record comes back.
            int ret = -1;

            RtObject rtObj = xfile.GetMyRtObject(table);

            string[] ss = cdat.Split(',');
            string[] ss1 = ss[0].Split('=');
            // Conversion runs with null nodes, so only request, date, session, POST-document and
            // literal forms resolve usefully here. With "code=#code,status=1" and code=5 in the
            // request, records with code 5 are fetched, and the result is 0 only if the first
            // one's status text is "1".
            ss1[1] = ConvertData(ss1[1], null, null);
            if (ss1[1] != null)
            {
                string[] ss2 = ss[1].Split('=');

                ss2[1] = ConvertData(ss2[1], null, null);
                string rt = rtObj.GetNodes(table, ss1[0], ss1[1]);
                if (rt != null)
                {
                    XmlNode aNode;
                    aNode = GetTopNode(rt, 0);
                    if (aNode != null)
                    {
                        // The second field path is evaluated relative to the first returned record
                        // only. Other records with the same key are never compared.
                        XmlNode bNode = aNode.SelectSingleNode(ss2[0]);
                        if (bNode != null && bNode.InnerText == ss2[1])
                        {
                            ret = 0;
                        }
                    }
                }
            }
            return ret;
        }

        // MakeNewNode: 参照データから新規登録
        //【引　数】
        // tNode : topノード
        // tag   : 対象とするノード(タグ名)
        // ctag  : tag内のノード(タグ名)
        // dat   : 参照データ
        // xdat  : 参照データのXML文字列(XDBRT)
        //　※　挿入先は最後
        public void MakeNewNode(XmlNode tNode, string tag, string ctag, string dat, string xdat)
        {
            // xdat is a template record as XML. It is parsed afresh on every call inside a wrapper
            // owned by tNode's document, so each call appends an independent copy that needs no
            // import.
            XmlNode topNode = tNode.OwnerDocument.CreateNode(XmlNodeType.Element, "top", "");
            topNode.InnerXml = xdat;
            // The child ctag inside the tag element receives the raw value. If the template has no
            // such node, the copy is appended without it.
            XmlNode aNode = topNode.SelectSingleNode(tag + "/" + ctag);
            if (aNode != null)
            {
                aNode.InnerText = dat;
            }
            // 指定があれば再度値をセットする
            {
                // An optional "mx-setc" attribute on tNode, of the form "child,expr", overwrites
                // one more child of the copy with the converted expression. A null conversion
                // leaves the template text in place.
                XmlAttribute xa = tNode.Attributes["mx-setc"];
                if (xa != null)
                {
                    string gg = xa.Value;
                    string[] xx;
                    xx = gg.Split(',');
                    aNode = topNode.SelectSingleNode(tag + "/" + xx[0]);
                    if (aNode != null)
                    {
                        string cd = ConvertData(xx[1], null, null);
                        if (cd != null)
                        {
                            aNode.InnerText = cd;
                        }
                    }
                }
            }
            // Only the template's first element is moved into tNode. If xdat holds several
            // top-level elements, the rest are dropped.
            tNode.AppendChild(topNode.FirstChild);
        }

        // AddNodeFunc: 指定ノードに参照機能による子ノードの設定
        //【引　数】
        //  xfile: xdbファイルinteraceクラス
        //  tNode: topノードとなるノード
        //　xadat: 処理情報での値
        //【備　考】
        //　ここで参照して設定するものは、topNodeに＜/top＞で挟まれた因子Xml文字列が自ノードに展開されている
        //  注)　この場合、自ノードのXMLなし文字列では取れず、＜/top＞を取り除いた文字列から取れる
        public void AddNodeFunc(XdbFile xfile, XmlNode tNode, string xadat)
        {
            // The attribute named by xadat holds three comma parts: the tag, a source, and the
            // child tag. The "mx-xml" attribute on tNode names the table. Nothing happens if
            // either attribute is missing or the first is empty.
            XmlAttribute xa;
            xa = tNode.Attributes[xadat];
            if (xa != null)
            {
                string gg = xa.Value;

                if (gg != "")
                {
                    xa = tNode.Attributes["mx-xml"];
                    if (xa != null)
                    {
                        string[] xx;

                        xx = gg.Split(',');
                        RtObject rtObj = xfile.GetMyRtObject(xa.Value);
                        if (rtObj != null)
                        {
                            // A source starting with '#' names a request parameter whose
                            // comma-separated values each produce one new record built from the
                            // table's base template. A parameter "ids" holding "3,7" appends two
                            // copies, with the child tag set to 3 and to 7.
                            if (xx[1].Substring(0, 1) == "#")
                            {
                                string rt;

                                rt = rtObj.GetBaseNode(xa.Value);
                                if (rt != "")
                                {
                                    string cm;

                                    cm = Request.Params[xx[1].Substring(1)];
                                    if (cm != null)
                                    {
                                        string[] cc = cm.Split(',');
                                        int mx;

                                        for (mx = 0; mx < cc.Length; mx++)
                                        {
                                            MakeNewNode(tNode, xx[0], xx[2], cc[mx], rt);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // 一致する要素を取得=1
                                string[] rr;

                                // Any other source must be exactly "field=value". The value is
                                // used literally, not converted. The records found replace tNode's
                                // entire contents.
                                rr = xx[1].Split('=');
                                if (rr.Length == 2)
                                {
                                    string rt;

                                    rt = rtObj.GetNodes(xa.Value, rr[0], rr[1]);
                                    if (rt != null)
                                    {
                                        XmlNode bNode;

                                        bNode = GetTopNode(rt, 1);
                                        // GetTopNode with 1 returns the wrapper, so its InnerXml
                                        // holds every returned record. Assigning it replaces all
                                        // existing children of tNode.
                                        tNode.InnerXml = bNode.InnerXml;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // ExistNodeCheck: ノードの存在確認
        //【引　数】
        // iNode : 対象となる親ノード
        // ptag  : 子ノードのタグ
        // dat   : 値
        //【戻り値】
        //  -1  : nphidxが無い
        //  0 < : nphidx(w3l:phidx)が存在する
        public int ExistNodeCheck(XmlNode iNode, string tag, string dat)
        {
            // Scans the children of iNode in order and returns the index of the first one whose
            // tag path has text equal to dat, or -1 when none does. Index 0 is a valid hit, so
            // callers must compare against -1. With children whose code texts are "4", "9",
            // searching for "9" returns 1.
            int ix;

            for (ix = 0; ix < iNode.ChildNodes.Count; ix++)
            {
                XmlNode nNode1 = iNode.ChildNodes[ix].SelectSingleNode(tag);
                if (nNode1 != null)
                {
                    if (nNode1.InnerText == dat)
                    {
                        return ix;
                    }
                }
            }
            return -1;
        }

        // AddInfoFunc: 指定ノードに参照機能による子ノードの設定
        //【引　数】
        //  xfile: xdbファイルinteraceクラス
        //  pNode: topノードとなるノード
        //　xadat: 処理情報での値
        //【備　考】
        //　ここで設定するものは、$topNodeが因子Xml文字列が展開されている
        //    <$テーブル名:因子>値,値,..
        //    ※　値は、pNodeより相対パス
        //  注)　セットした因子に連続値がセットされている場合は取込まない
        public void AddInfoFunc(XdbFile xfile, XmlNode pNode, string xadat)
        {
            // The attribute value has the form "basePath:key:path1,path2". basePath is an absolute
            // path to a collecting node that must carry "mx-xml" naming the table. Each non-empty
            // value found at the listed paths is looked up by key. The record is appended to the
            // collecting node unless a record with that key value is already there.
            XmlAttribute xa;
            xa = pNode.Attributes[xadat];
            if (xa != null)
            {
                string gg = xa.Value;

                // 参照して展開されたかチェック
                //  <a>値</a><a></a>・・・
                int xm = 1;
                // When pNode itself carries "mx-xml", it has been expanded from a table and the
                // paths are read once, relative to pNode. Otherwise the paths are read relative to
                // each child of pNode, which may repeat the same element name.
                xa = pNode.Attributes["mx-xml"];
                if (xa != null)
                {
                    xm = 0;
                }

                {
                    string[] ss;

                    ss = gg.Split(':');
                    if (ss.Length > 1)
                    {
                        XmlNode baseNode;
                        baseNode = pNode.OwnerDocument.SelectSingleNode(ss[0]);
                        if (baseNode != null)
                        {
                            xa = baseNode.Attributes["mx-xml"];
                            if (xa != null)
                            {
                                string table;
                                table = xa.Value;
                                RtObject rtObj = xfile.GetMyRtObject(table);

                                // ss[2] is read once ss[1] is non-empty, so the attribute needs
                                // all three colon parts.
                                if (ss[1] !="")
                                {
                                    string[] dls;
                                    dls = ss[2].Split(',');
                                    if (xm == 0)
                                    {
                                        // 原則
                                        for (int mx = 0; mx < dls.Length; mx++)
                                        {
                                            XmlNode xNode;

                                            xNode = pNode.SelectSingleNode(dls[mx]);
                                            if (xNode != null)
                                            {
                                                // 内容がセットされているとき
                                                if (xNode.InnerText != "")
                                                {
                                                    // 存在しない場合
                                                    if (ExistNodeCheck(baseNode, ss[1], xNode.InnerText) == -1)
                                                    {
                                                        string nx;

                                                        nx = "";
                                                        // As in AddChildFunc, "@id" means a numeric record
                                                        // number. A non-numeric value makes the conversion
                                                        // throw; the exception is swallowed, nx stays "",
                                                        // and nothing is appended.
                                                        if (ss[1] == "@id")
                                                        {
                                                            try
                                                            {
                                                                int[] nos = new int[1];
                                                                nos[0] = Convert.ToInt32(xNode.InnerText);
                                                                nx = rtObj.GetNodesByNos(table, nos);
                                                            }
                                                            catch
                                                            {

                                                            }
                                                        }
                                                        else
                                                        {
                                                            nx = rtObj.GetNodes(table, ss[1], xNode.InnerText);
                                                        }
                                                        if (nx != "")
                                                        {
                                                            // The overload that takes a document is used here,
                                                            // so the first returned record is created in pNode's
                                                            // document and can be appended directly.
                                                            XmlNode ppNode = GetTopNode(nx, 0, pNode.OwnerDocument);
                                                            baseNode.AppendChild(ppNode);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // 同一子ノードがあり得ることがある。
                                        for (int px = 0; px < pNode.ChildNodes.Count; px++)
                                        {
                                            for (int mx = 0; mx < dls.Length; mx++)
                                            {
                                                XmlNode xNode;

                                                xNode = pNode.ChildNodes[px].SelectSingleNode(dls[mx]);
                                                if (xNode != null)
                                                {
                                                    // 内容がセットされているとき
                                                    if (xNode.InnerText != "")
                                                    {
                                                        // 存在しない場合
                                                        if (ExistNodeCheck(baseNode, ss[1], xNode.InnerText) == -1)
                                                        {
                                                            string nx;

                                                            nx = "";
                                                            if (ss[1] == "@id")
                                                            {
                                                                try
                                                                {
                                                                    int[] nos = new int[1];
                                                                    nos[0] = Convert.ToInt32(xNode.InnerText);
                                                                    nx = rtObj.GetNodesByNos(table, nos);
                                                                }
                                                                catch
                                                                {

                                                                }
                                                            }
                                                            else
                                                            {
                                                                nx = rtObj.GetNodes(table, ss[1], xNode.InnerText);
                                                            }
                                                            if (nx != "")
                                                            {
                                                                XmlNode ppNode = GetTopNode(nx, 0, pNode.OwnerDocument);
                                                                baseNode.AppendChild(ppNode);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // SetNodeText: ノードに設定データのセット
        //【引　数】
        // fNode : 設定対象ノード
        // dat   : 参照データ
        public string SetNodeText(XmlNode fNode, string dat)
        {
            // The alternatives are tried as ConvertData tries them: the first that is not null
            // wins. Text that came from the request is set as plain text. Any other resolved text
            // is set as InnerXml, so markup in it becomes nodes. A null result leaves the node
            // untouched.
            foreach (string d in dat.Replace("->", "\t").Split('\t'))
            {
                // fNode is passed as the context node, so '$' and '^' paths resolve relative to
                // the node being filled. toNode is null, so "%tonode:...%" forms find nothing and
                // come back as their own text.
                string retstr = ConvertDataSub(d, fNode, null, 0);
                if (retstr != null)
                {
                    if (d.StartsWith("#"))
                    {
                        fNode.InnerText = retstr;
                    }
                    else
                    {
                        // InnerXml throws if the resolved text is not well-formed XML. A literal
                        // containing a bare '&' or '<' therefore fails here rather than being
                        // stored.
                        fNode.InnerXml = retstr;
                    }
                    // The string written into the node is also returned, so callers can use the
                    // value without reading the node back.
                    return retstr;
                }
            }
            return null;
        }

        // SetAttributeText: 属性に設定データのセット
        //【引　数】
        // fNode : 設定対象ノード
        // xtag : 設定属性情報文字列　(etag="eattrbutes1=#xmlcitem,eattrbutes2=lifeout,..)
        public void SetAttributeText(XmlNode fNode, string xtag)
        {
            // The attribute named xtag on fNode lists "attr=expr" pairs separated by commas. Each
            // named attribute must already exist on fNode; it is never created. Its value is set
            // to the expression converted against fNode.
            XmlAttribute xa = fNode.Attributes[xtag];
            if (xa != null)
            {
                string dat = xa.Value;
                string[] ss;

                ss = dat.Split(',');
                string[] sscs;
                foreach (string dos in ss)
                {
                    sscs = dos.Split('=');
                    // A pair that does not split into exactly two parts at '=' is skipped, so an
                    // expression that itself contains '=' cannot be used here.
                    if (sscs.Length == 2)
                    {
                        xa = fNode.Attributes[sscs[0]];
                        if (xa != null)
                        {
                            xa.Value = ConvertData(sscs[1], fNode, null);
                        }
                    }
                }
            }
        }


        // ConvertDataDivs: 指定ディレミ
        // 【引　数】
        // line  : 分割文字列
        // ss    : 区切りディレミ
        // bbNode： ターゲットとなるノード
        // 【戻り値】
        //  返還データ
        public string ConvertDataDivs(string line, string[] ss, XmlNode bbNode)
        {
            // Delimiters are tried in array order, and only the first one that occurs in the line
            // is used. The line is split on it, each piece converted, and the pieces rejoined with
            // that delimiter. A line that contains none is returned unchanged. With {"^","/"} and
            // "#a^#b", the two request values come back joined by '^'.
            for (int mi = 0; mi < ss.Length; mi++)
            {
                if (line.IndexOf(ss[mi]) > -1)
                {
                    string ms = "";
                    int mx;

                    // The delimiter is turned into a tab before splitting. Any tabs already in the
                    // line therefore also split, and in the rejoined result they become the
                    // delimiter.
                    line = line.Replace(ss[mi], "\t");
                    string[] dm = line.Split('\t');
                    for (mx = 0; mx < dm.Length; mx++)
                    {
                        if (mx > 0)
                        {
                            ms += ss[mi];
                        }
                        // A piece that converts to null adds nothing, because appending null to a
                        // string appends an empty string, so the joined result never contains
                        // "null".
                        ms += ConvertData(dm[mx], bbNode, null);
                    }
                    return ms;
                }
            }
            return line;
        }

        // ConvertDataDiv: 指定ディレミ
        // 【引　数】
        // line  : 分割文字列
        // ss    : 区切りディレミ
        // bbNode： ターゲットとなるノード
        // 【戻り値】
        //  返還データ
        public string ConvertDataDiv(string line, char ss, XmlNode bbNode)
        {
            // Same as the four-argument form with seltype 0, so '^'/'~' pieces resolve to a single
            // node's text.
            string ret = ConvertDataDiv(line, ss, bbNode, 0);
            return ret;
        }

        /// <summary>
        /// Unlike ConvertDataDivs, this always splits on the one character and converts every
        /// piece, so a line without the delimiter is still converted as one piece. "base^#tbl" with
        /// tbl=items in the request gives "base^items".
        /// </summary>
        public string ConvertDataDiv(string line, char ss, XmlNode bbNode, int seltype)
        {
            string bms = "";
            string[] dm = line.Split(ss);
            for (int mx = 0; mx < dm.Length; mx++)
            {
                if (mx > 0)
                {
                    bms += ss;
                }
                // A piece may use "->" alternatives of its own, because ConvertData handles those
                // within each piece.
                bms += ConvertData(dm[mx], bbNode, null, seltype);
            }
            return bms;
        }

        // MakeMapDat: マップデータの生成
        // 【引　数】
        // xfile : xdbファイルinteraceクラス
        // nNode : 対象とするノード
        // mss   : マップ処理文字列
        public byte[] MakeMapDat(XdbFile xfile, XmlNode nNode, string mss)
        {
            // mss has the form "path,table,key". The result has one bit per record number of the
            // table. It is sized as GetCount/8+1 bytes, so 20 records give 20/8+1 = 3 bytes, or 24
            // bits.
            int ix;
            string[] ss = mss.Split(',');

            // The table part may be an expression split on '^'. It must resolve to a table that
            // GetMyRtObject knows, because the result is used without a null check.
            ss[1] = ConvertDataDiv(ss[1], '^', null);
            RtObject rtObj = xfile.GetMyRtObject(ss[1]);
            int max;

            max = rtObj.GetCount(ss[1]);
            byte[] buf = new byte[max / 8 + 1];       // バイナリーを初期化する

            if (nNode != null)
            {
                EvsaVik.ByteFunc bf = new EvsaVik.ByteFunc();

                // Bits are set only when the key part is exactly "@id". For any other key, or a
                // null nNode, the buffer comes back with every byte zero.
                if (ss[2] == "@id")
                {
                    for (ix = 0; ix < nNode.ChildNodes.Count; ix++)
                    {
                        XmlNode aNode;

                        aNode = nNode.ChildNodes[ix].SelectSingleNode(ss[0]);
                        if (aNode != null)
                        {
                            int no = -1;

                            // A child whose text is not numeric keeps no at -1 and sets no bit.
                            // Which bit each number maps to is decided by ByteFunc.bm_set.
                            try
                            {
                                no = Convert.ToInt32(aNode.InnerText);
                            }
                            catch
                            {

                            }
                            if (no != -1)
                            {
                                bf.bm_set(buf, no);
                            }
                        }
                    }
                }
            }

            return buf;
        }

        // 指定から来た値を取得する
        //【引　数】
        // miNode : 対象ノード
        // tag    : 指定タグ
        public string[] GetValueFormRequest(XmlNode miNode, string tag)
        {
            // Two steps of indirection: the text at tag inside miNode names a request parameter,
            // and that parameter's value is split on commas. If xslattr/key holds "keys" and the
            // request has keys="a,b", the result is ["a","b"]. null comes back when the tag text
            // is empty or the parameter is absent.
            string xx = XmlUtil.GetInnerText(miNode, tag, "");
            if (xx != "")
            {
                string gg;

                gg = Request.Params[xx];
                if (gg != null)
                {
                    string[] cc = gg.Split(',');
                    return cc;
                }
            }
            return null;
        }

        // NewKenCtrlのAdd呼出し  上記関数を用いて
        //【引　数】
        // bf    : バイト操作クラスのインスタンス
        // xfile : xdbファイルinteraceクラス
        // nNode : ポスト来るXMLのトップノード
        // kctrl : 抽出管理クラスのインスタンス
        // pNode : 処理MENUのトップノード
        // miNode: 処理MENU情報(内部構造)
        // pps   : request/post上での参照先   eNode.mxslattr.ronriid=""
        // pr    : 論理値抽出処理用クラス
        // mname : 抽出条件である事象の名称
        // mses  : 抽出条件である事象の値が格納されているノードの名称
        public void AddKensakuNode(ByteFunc bf, XdbFile xfile, XmlNode nNode, KenCtrl kctrl, XmlNode pNode, XmlNode miNode, string pps, string mname, string mses, PatReki pr)
        {
            // 抽出用属性配列データの取得
            string xx = Request.Params[pps];
            // The pps parameter decides the mode. If it is absent, cc stays null and a selection
            // map is computed for every condition now. If it is present, its comma values are
            // handed to KenCtrl per condition instead of a map.
            string[] cc = null;
            if (xx != null)
            {
                cc = xx.Split(',');
            }

            // Each xslattr entry names a request parameter holding one comma-separated list. The
            // lists are read as parallel arrays indexed by condition. Only ronriids is checked for
            // null. Every other list used by the chosen mode must exist and have at least as many
            // entries, or indexing fails.
            string[] ronriids = GetValueFormRequest(miNode, "xslattr/ronriid");
            if (ronriids != null)
            {
                string[] keys = GetValueFormRequest(miNode, "xslattr/key");
                string[] keynames = GetValueFormRequest(miNode, "xslattr/keyname");
                string[] keytables = GetValueFormRequest(miNode, "xslattr/keytable");
                string[] inputvalues = GetValueFormRequest(miNode, "xslattr/inputvalue");
                string[] naos = GetValueFormRequest(miNode, "xslattr/nao");
                string[] counts = GetValueFormRequest(miNode, "xslattr/count");
                string[] orglens = GetValueFormRequest(miNode, "xslattr/orglen");
                for (int ri = 0; ri < ronriids.Length; ri++)
                {
                    if (cc == null)
                    {
                        string dLink = XmlUtil.GetInnerText(miNode, "link", "");
                        // The table entry is converted in place, piece by piece on '^'. A table
                        // that resolves to "ronri" is a logical condition whose map comes from
                        // KenCtrl itself, not from a table selection.
                        keytables[ri] = ConvertDataDiv(keytables[ri], '^', null);
                        if (keytables[ri] == "ronri")
                        {
                            byte[] map;

                            map = kctrl.GetTotalMap(inputvalues[ri]);
                            kctrl.Add(Convert.ToInt32(naos[ri]), "ronri", "論理式", "ronri", inputvalues[ri], map);
                        }
                        else
                        {
                            byte[] map;

                            // For a normal table, the condition string is built as key=inputvalue.
                            // For key "code" and input "12", "code=12" is passed to GetMapBySelect
                            // along with the table.
                            map = GetMapBySelect(bf, xfile, keytables[ri], keys[ri] + "=" + inputvalues[ri], pNode, miNode, pr);
                            kctrl.Add(Convert.ToInt32(naos[ri]), keys[ri], keynames[ri], keytables[ri], inputvalues[ri], map);
                        }
                    }
                    else
                    {
                        // nao<>0 && nao-3の場合はいろいろ特殊な場合があるので、これらは別途設定する
                        //　　MirrorIVを参照するもの, 論理値抽出                
                        if ((naos[ri]) == "0" || naos[ri] == "3")
                        {
                            kctrl.Add(Convert.ToInt32(naos[ri]), keys[ri], keynames[ri], keytables[ri], inputvalues[ri], Convert.ToInt32(counts[ri]), cc[ri], Convert.ToInt32(orglens[ri]));
                        }
                        else
                        {
                            kctrl.Add(Convert.ToInt32(naos[ri]), keys[ri], keynames[ri], keytables[ri], inputvalues[ri], Convert.ToInt32(counts[ri]));
                        }
                    }
                }
            }
        }

        // NewKenCtrlのadd呼出し
        //【引　数】
        // kctrl : 抽出管理クラスのインスタンス
        // nNode : ポスト来るXMLのトップノード
        // map   : 抽出条件テーブルMapイメージ
        // curpdb: 現在Index
        // これで phidx までMAPする。
        public void AddKensakuDat(KenCtrl kctrl, XmlNode miNode, byte[] map, string curpdb)
        {
            // nao defaults to 0. A missing mapattr/nao/@src entry, an absent parameter, or a
            // non-numeric value (its exception is swallowed) all leave it at 0.
            int nao = 0;
            string ss;

            ss = XmlUtil.GetInnerText(miNode, "mapattr/nao/@src", "");
            if (ss != "")
            {
                string gt;

                gt = Request.Params[ss];
                if (gt != null)
                {
                    try
                    {
                        nao = Convert.ToInt32(gt);
                    }
                    catch
                    {
                    }
                }
            }

            // ベースノードを基点にする
            string pval = "";
            // Each value is read through a request parameter whose name comes from a mapattr entry
            // in miNode. A missing entry leaves "", while a named but absent parameter gives null.
            string key = "";
            string kname = "";
            string kdat = "";

            ss = XmlUtil.GetInnerText(miNode, "mapattr/inputvalue/@src", "");
            if (ss != "")
            {
                pval = Request.Params[ss];
            }
            ss = XmlUtil.GetInnerText(miNode, "mapattr/key/@src", "");
            if (ss != "")
            {
                key = Request.Params[ss];
            }
            ss = XmlUtil.GetInnerText(miNode, "mapattr/keyname/@src", "");
            if (ss != "")
            {
                kname = Request.Params[ss];
            }
            ss = XmlUtil.GetInnerText(miNode, "mapattr/keytable/@src", "");
            if (ss != "")
            {
                // The current index is prefixed with '^', the same separator ConvertDataDiv uses
                // between table parts. curpdb "p1" and a parameter value "t" give "p1^t". An
                // absent parameter gives "p1^".
                kdat = curpdb + "^" + Request.Params[ss];
            }
            kctrl.Add(nao, key, kname, kdat, pval, map);
        }

        // AddRonri: nextridを論理式に加える
        //【引　数】
        // nextrid : 追加する因子
        // miNode  : 処理MENU情報(内部構造)
        // topNode : 表出力の基礎となるトップノード
        //【返還値】
        //  追加後の論理式
        public string AddRonri(XmlNode topNode, XmlNode miNode, string nextrid)
        {
            // The text of miNode's "ronri" element is an XPath into topNode's document, locating
            // the node that stores the expression. The expression is a '+'-joined list, and
            // nextrid is appended with '+' unless the stored text is empty, so "3+5" becomes
            // "3+5+7" and "" becomes "7". The new text is returned, or "" when either node is
            // missing.
            string retstr = "";
            XmlNode ronriNode = miNode.SelectSingleNode("ronri");
            if (ronriNode != null)
            {
                XmlNode dNode = topNode.OwnerDocument.SelectSingleNode(ronriNode.InnerText);
                if (dNode != null)
                {
                    if (dNode.InnerText != "")
                    {
                        dNode.InnerText += "+";
                    }
                    dNode.InnerText += nextrid;
                    retstr = dNode.InnerText;
                }
            }
            return retstr;
        }

        // SetRonri: 論理式をセットする
        //【引　数】
        // ronri  : セットする論理式
        // miNode : 処理MENU情報(内部構造)
        // topNode : 表出力の基礎となるトップノード
        public void SetRonri(XmlNode topNode, XmlNode miNode, string ronri, int addnno)
        {
            // The expression is passed through MenteRonriNumber with "-1" and addnno first, and
            // the result is stored through the three-argument form below.
            ronri = MenteRonriNumber(ronri, "-1", addnno);
            SetRonri(topNode, miNode, ronri);
        }

        public void SetRonri(XmlNode topNode, XmlNode miNode, string ronri)
        {
            // Uses the same lookup as AddRonri. An empty expression clears the stored text. Any
            // other expression is appended after a '+' rather than replacing it, so stored "3"
            // with "8" becomes "3+8".
            XmlNode ronriNode = miNode.SelectSingleNode("ronri");
            if (ronriNode != null)
            {
                XmlNode dNode = topNode.OwnerDocument.SelectSingleNode(ronriNode.InnerText);
                if (dNode != null)
                {
                    if (ronri == "")
                    {
                        dNode.InnerText = "";
                    }
                    else
                    {
                        if (dNode.InnerText != "")
                        {
                            dNode.InnerText += "+";
                        }
                        dNode.InnerText += ronri;
                    }
                }
            }
        }

    }
}
