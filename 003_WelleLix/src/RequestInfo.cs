/*
 * Holds the state of one web request (paths, session id, flow, form name, transfer URL, result
 * kind in type) and builds the bytes sent back for it. MakeAspx is the main path: it loads the
 * form XML for flow and xmlform, lets Funcs fill it, and then either records a redirect through
 * NextAction, runs an XSL transform, or runs several transforms into script fragments. When the
 * transform output starts with '#', it is read as a command and sent to PDF, image, text, ranking
 * or graph builders, and the type field is set to match. The graph path runs MakeGraph, then
 * CreateGraphs and CreateGraph, then CreateGraphSub or CreateGraphSubS. Those build page XML from
 * bit counts that GetMap and GetDvdMap return. The m_ fields, flow and sessionid must be set by
 * the caller before these methods use them.
 */
using System;
using System.Collections;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using EvsaVik;
using xdbrtlib;
using System.Drawing;
using lorsaLin;

namespace WelleLix
{
	/// <summary>
	/// RequestInfo に関する概要の説明です。
	/// </summary>
	public class RequestInfo{
		public string Root = "";
		public string msg = "";
		public string title = "";
		public string filename = "";
		public string host = "";
		public string orgfilename = "";
		public string action = "";
		public string referer = "";
		public string param = "";
		/// <summary>
		/// Used as the prefix of the file names that SaveTempData writes.
		/// </summary>
		public string sessionid = "";
		/// <summary>
		/// Filled by NextAction when a form asks for an automatic transfer, so the caller can
		/// redirect instead of sending content.
		/// </summary>
		public string transurl = "";
		public string Authorization = "";
		/// <summary>
		/// Stays -1 until a branch of MakeAspx sets it. In the code shown, 0 goes with plain text
		/// or script, 1 with GIF data, 2 with a non-GIF image, 3 with the PDF-producing commands
		/// and 10 with #Text output.
		/// </summary>
		public int type = -1;
		public string flow = "";
		public string xmlform = "";
		public string	m_cdn = "";
		/// <summary>
		/// Base folder for the per-user Def\&lt;user&gt;\Graph.xml used by MakeGraph and for the
		/// Extract layout files used by #PdfSLayout.
		/// </summary>
		public string m_sdn = "";
		/// <summary>
		/// Supplies the environment path given to Funcs, the XSL folder for partial updates, and
		/// the ZMap lookups used by the #Layout and #ShowImage commands.
		/// </summary>
		public XdbFile m_xfile;
		public Profile m_pfile;
		/// <summary>
		/// Turns a DVD number into a record with directory, name and version. The local branches of
		/// the #PdfLayout, #PdfSLayout and #Image commands use it.
		/// </summary>
		public DvdListInfo m_dvdlst;
		public RequestInfo(){
		}
		//==>パスが基準フォルダ配下にあるかを判定する
		private static bool IsUnderFolder(string baseDir,string path){
			// Both paths are made absolute, so ".." parts are resolved before the compare. The
			// trailing separator stops a sibling such as "...\flowX\a.xml" from matching the base
			// "...\flow".
			string b = Path.GetFullPath(baseDir).TrimEnd('\\','/') + Path.DirectorySeparatorChar;
			string p = Path.GetFullPath(path);
			// The compare ignores case, matching how Windows treats file names.
			return p.StartsWith(b,StringComparison.OrdinalIgnoreCase);
		}
		//==>レスポンスモードヘッド情報作成
		public Hashtable CreateParam(string param){
			Hashtable hs;
			string[] prs,keylist;
			hs = new Hashtable();
			if ( param != "" ){
				prs = param.Split('&');
				foreach ( string ps in prs ){
					keylist = ps.Split('=');
					hs[keylist[0]] = keylist[1];
				}
			}
			return hs;
		}
		//==>解析DLL 自動遷移
		public bool NextAction(HttpRequest Request,XmlNode topNode){
			XmlAttribute xatt;
			XmlNode nextNode,wkNode;
			int apFlg,i;
			string[] vEntrys;
			xatt = topNode.Attributes["nexturl"];
			if ( xatt != null ){
				nextNode = topNode.OwnerDocument.SelectSingleNode(xatt.Value);
				if ( nextNode != null ){
					apFlg = 0;
					// mx-action lists parameter names separated by commas. If it is present, the
					// transfer happens only when at least one of those names is in Request.Params.
					// If it is absent, the transfer always happens. Example: with
					// mx-action="go,next" and a request that carries "next", apFlg goes back to 0
					// and the transfer happens.
					xatt = nextNode.Attributes["mx-action"];
					if ( xatt != null ){
						apFlg=1;
						vEntrys = xatt.Value.Split(',');
						for( i = 0 ; i < vEntrys.Length ; i++ ){
							if ( Request.Params[vEntrys[i]] != null )
								apFlg = 0;
						}
					}
					if ( apFlg == 0 ){
						transurl = nextNode.InnerText;
						return true;
					}
				}
			}
			return false;
		}
		//==>データを文字列リストで出力 (先頭行を除く)
		public	string[] GetCsvData(string nai,ref int type,ref int rlen){
			string[] resp = null;
			StringReader srin = new StringReader(nai);
			ArrayList ar;
			string	line = srin.ReadLine();
			string[] data = line.Split(',');
			type = 0;
			rlen = 10;
			ar = new ArrayList();
			line = srin.ReadLine();
			while( line != null ){
				ar.Add(line);
				line = srin.ReadLine();
			}
			if ( ar.Count > 0 ){
				resp = new string[ar.Count];
				for( int i = 0 ; i < ar.Count ; i++ )
					resp[i] =  (string)ar[i];
			}
			return resp;
		}
		//==>受け取ったデータを一時保存して保存名を返す
		public	string	SaveTempData(string dn,string title,string nai){
			string resp = "";
			nai = nai.Replace("\r\n","\t");
			string[] datas = nai.Split('\t');
			if ( datas.Length > 1 ){
				resp = dn + @"\" + sessionid + "-" + title;
				StreamWriter sw = new StreamWriter(resp);
				for ( int i = 1 ; i < datas.Length ; i++ ){
					sw.WriteLine(datas[i]);
				}
				sw.Close();
			}
			return resp;
		}
		//==>XML保存ファイルから巻号トップを出力する
		public int GetFirstImageNo(string fname,string ks,string file){
			int resp = -1;
			if ( File.Exists(fname) ){
				XmlDocument xmldoc = new XmlDocument();
				xmldoc.Load(fname);
				XmlNode rn = xmldoc.SelectSingleNode("/top/ImageNos/ImageNo[Ks='" + ks + "' and File='" + file + "']");
				if ( rn != null ){
					resp = XmlUtil.GetInnerInt(rn,"No",-1);
					if ( resp == -1 )
						resp = 1;
				}
			}
			return resp;
		}
		//==>外字を読み取る
		public byte[][] GetGaiji(string fname){
			byte[][] resp = new byte[2][];
			resp[0] = null;
			resp[1] = null;
			if ( Directory.Exists(fname + @"\GAIJI") ){
				ByteFile bf = new ByteFile();
				resp[0] = bf.ReadFile(fname+@"\GAIJI\font.32");
				resp[1] = bf.ReadFile(fname+@"\GAIJI\GAIINDEX");
			}
			return resp;
		}
		//==>DVD番号配列を返す
		public byte[] GetMap(xdbrtlib.XdbServer xserver,EvsaVik.ByteFunc bf,string idx,string table,string key,string dat){
			byte[] resp=null,map;
			string[] sply;
			RtObject rc = xserver.GetMyObject(idx,table) as RtObject;
			if ( rc != null ){
				if ( bf == null )
					bf = new ByteFunc();
				sply = key.Split('/');
				for( int i = 0 ; i < sply.Length ; i++ ){
					if ( resp == null )
						resp = rc.GetMap(idx,table,sply[i],dat,null);
					else{
						map = rc.GetMap(idx,table,sply[i],dat,null);
						if ( map != null )
							bf.bm_or(resp,map,0);
					}
				}
			}
			return resp;
		}
		//==>DVD文字列variant==>int,DVD,年を返す
		public int GetIdxNoDvdNo(string seldvd,ref int dvdno,ref string hdate){
			int rc;
			string[] spro = seldvd.Split('-');
			rc = Convert.ToInt32(spro[0]);
			dvdno = Convert.ToInt32(spro[1]);
			hdate = spro[2];
			return rc;
		}
		//==>DVD別ビットデータを返す
		public byte[] GetDvdMap(XdbServer xserver,string[] selidx,int idxno,int dvdno){
			byte[] resp = null;
			RtObject ro;
			ro = xserver.GetMyObject(selidx[idxno],"main") as RtObject;
			if ( ro != null ){
				resp = ro.GetMap(selidx[idxno],"main","cdno",dvdno.ToString());
			}
			return resp;
		}
		//==>グラフデータ作成
		public void	CreateGraphSubS(XdbServer xserver,WsString ws,string[] selidx,string[] seldvd,GraphUtil.GraphTagData gtd,int lno){
			int i;
			ws.Write("<Page><Items>");
			ws.Write("<Item>");
			ws.Write("<Type>" + gtd.Type + "</Type>");
			if ( gtd.Style == false )
				ws.Write("<Style>Vertical</Style>" );
			else
				ws.Write("<Style>Horizontal</Style>" );
			GraphUtil.GraphTagData.LocationSize ls = gtd.GetXYRWHT();
			// An arc graph is placed by centre and radius. Every other type gets a top-left
			// position and a width and height.
			if ( gtd.Type == "ArcGraph" ){
				ws.Write("<Position>");
				ws.Write("<X>" + ls.X.ToString() + "</X>");
				ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
				ws.Write("<R>" + ls.R.ToString() + "</R>");
				ws.Write("</Position>");
			}else{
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
			ws.Write("<ColorTables>");
			for( i = 0 ; i < gtd.Datas.Count ; i++ ){
				GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[i];
				ws.Write("<ColorTable>" + gid.Color + "</ColorTable>");
			}
			ws.Write("</ColorTables>");
			ws.Write("<Datas>");
			int[] vallst;
			int dvdno,idxno,ct;
			string hdate;
			ByteFunc bf;
			byte[] bdat;
			// lno -1 means one combined graph: each item's count is summed over every selected
			// DVD. Example: 3 hits on the first DVD and 5 on the second give Value 8.
			if ( lno == -1 ){
				vallst = new int[gtd.Datas.Count];
				for( i = 0 ; i < vallst.Length ; i++ )
					vallst[i] = 0;
				if ( seldvd != null ){
					for( i = 0 ; i < seldvd.Length ; i++ ){
						bf = new ByteFunc();
						dvdno = -1;
						hdate = "";
						idxno = GetIdxNoDvdNo(seldvd[i],ref dvdno,ref hdate);
						byte[] bn = GetDvdMap(xserver,selidx,idxno,dvdno);
						byte[] bd = null;
						// When gtd.Base is false, the base condition BaseKey=BaseValue limits
						// every item count.
						if ( gtd.Base == false )
							bd = GetMap(xserver,bf,selidx[idxno],"keys",gtd.BaseKey,gtd.BaseValue);
						for( int j = 0 ; j < gtd.Datas.Count ; j++ ){
							GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[j];
							// An item Value is "key=value". Its bitmap is narrowed by the base map
							// and the DVD map before its bits are counted.
							string[] svals = gid.Value.Split('=');
							bdat = GetMap(xserver,bf,selidx[idxno],"keys",svals[0],svals[1]);
							if ( bd != null )
								bf.bm_and(bdat,bd,0);
							if ( bn != null )
								bf.bm_and(bdat,bn,0);
							vallst[j] += bf.bm_count(bdat,0);
						}
					}
				}
				for( i = 0 ; i < gtd.Datas.Count ; i++ ){
					GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[i];
					ws.Write("<Data>");
					// Titles are escaped for XML. Colors and counts are written as they are.
					ws.Write("<Title>" + System.Security.SecurityElement.Escape(gid.Title) + "</Title>");
					ws.Write("<Value>" + vallst[i].ToString() + "</Value>");
					ws.Write("</Data>");
				}
			}else{
			// A given lno graphs only seldvd[lno], with the same base and DVD filtering, and
			// writes each count straight out without summing.
			dvdno = -1;
			hdate = "";
			idxno = GetIdxNoDvdNo(seldvd[lno],ref dvdno,ref hdate);
			RtObject ro_key = xserver.GetMyObject(selidx[idxno],"keys") as RtObject;
			RtObject ro_main = xserver.GetMyObject(selidx[idxno],"main") as RtObject;
			bf = new ByteFunc();
			byte[] ba = GetDvdMap(xserver,selidx,idxno,dvdno);
			byte[] bd = null;
			if ( gtd.Base == false )
				bd = GetMap(xserver,bf,selidx[idxno],"keys",gtd.BaseKey,gtd.BaseValue);
			for( i = 0 ; i < gtd.Datas.Count ; i++ ){
					ws.Write("<Data>");
					GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[i];
					ws.Write("<Title>" + System.Security.SecurityElement.Escape(gid.Title) + "</Title>");
					string[] svals = gid.Value.Split('=');
					bdat = GetMap(xserver,bf,selidx[idxno],"keys",svals[0],svals[1]);
					if ( bd != null )
						bf.bm_and(bdat,bd,0);
					if (ba != null )
						bf.bm_and(bdat,ba,0);
					ct = bf.bm_count(bdat,0);
					ws.Write("<Value>" + ct.ToString() + "</Value>");
					ws.Write("</Data>");
				}
			}
			ws.Write("</Datas>");
			ws.Write("</Item>");
			ws.Write("</Items></Page>");
		}
		//==>グラフデータ作成
		public void	CreateGraphSub(XdbServer xserver,WsString ws,string[] selidx,string[] seldvd,GraphUtil.GraphTagData gtd,int lno){
			int i;
			ws.Write("<Page><Items>");
			ws.Write("<Item>");
			ws.Write("<Type>" + gtd.Type + "</Type>");
			if ( gtd.Style == false )
				ws.Write("<Style>Vertical</Style>" );
			else
				ws.Write("<Style>Horizontal</Style>" );
			// Only stacked bar graphs take the StackedStyle setting, and only 3D bar graphs take
			// the Tall depth in Size.
			if ( gtd.Type == "StackedBarGraph" )
				ws.Write("<StackedStyle>" + gtd.StackedStyle.ToString() + "</StackedStyle>" );
			
			GraphUtil.GraphTagData.LocationSize ls = gtd.GetXYRWHT();
			if ( gtd.Type == "ArcGraph" ){
				ws.Write("<Position>");
				ws.Write("<X>" + ls.X.ToString() + "</X>");
				ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
				ws.Write("<R>" + ls.R.ToString() + "</R>");
				ws.Write("</Position>");
			}else{
				if ( gtd.Type == "3DBarGraph" ){
					ws.Write("<Position>");
					ws.Write("<X>" + ls.X.ToString() + "</X>");
					ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
					ws.Write("</Position>");
					ws.Write("<Size>");
					ws.Write("<Width>" + ls.Width.ToString() + "</Width>");
					ws.Write("<Height>" + ls.Height.ToString() + "</Height>");
					ws.Write("<Tall>" + ls.Tall.ToString() + "</Tall>");
					ws.Write("</Size>");
				}else{
					ws.Write("<Position>");
					ws.Write("<X>" + ls.X.ToString() + "</X>");
					ws.Write("<Y>" + ls.Y.ToString() + "</Y>");
					ws.Write("</Position>");
					ws.Write("<Size>");
					ws.Write("<Width>" + ls.Width.ToString() + "</Width>");
					ws.Write("<Height>" + ls.Height.ToString() + "</Height>");
					ws.Write("</Size>");
				}
			}
			
			ws.Write("<TitleFontSize>32</TitleFontSize>");
			ws.Write("<DataFontSize>32</DataFontSize>");
			// One subtitle per data item gives the legend, with the item's color as an attribute.
			ws.Write("<SubTitles>");
			for ( i = 0 ; i < gtd.Datas.Count ; i++ ){
				GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[i];
				ws.Write("<Subtitle Color=\"" + gid.Color + "\">"+System.Security.SecurityElement.Escape(gid.Title)+"</Subtitle>");
			}
			ws.Write("</SubTitles>");
			ws.Write("<ColorTables>");
			for( i = 0 ; i < gtd.Datas.Count ; i++ ){
				GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[i];
				ws.Write("<ColorTable>" + gid.Color + "</ColorTable>");
			}
			ws.Write("</ColorTables>");
			ws.Write("<Datas>");
			int[][] vallsr;
			int dvdno,idxno,ct;
			string hdate;
			ByteFunc bf;
			byte[] bdat;
			// With a DVD given, there is one row per class series (Siki is "key=value"). Each item
			// count is limited to that class and that DVD. The base condition is not applied in
			// this branch.
			if ( lno != -1 ){	//==>DVD指定区分
				if ( seldvd != null ){
					bf = new ByteFunc();
					dvdno = -1;
					hdate = "";
					idxno = GetIdxNoDvdNo(seldvd[lno],ref dvdno,ref hdate);
					byte[] bn = GetDvdMap(xserver,selidx,idxno,dvdno);
					for( i = 0 ; i < gtd.ClassSeries.Count ; i++ ){
						ws.Write("<Data>");
						GraphUtil.ClassSerieInfo csi = (GraphUtil.ClassSerieInfo)gtd.ClassSeries[i];
						string[] csvals = csi.Siki.Split('=');
						byte[] bc = GetMap(xserver,bf,selidx[idxno],"keys",csvals[0],csvals[1]);
						ws.Write("<Title>" + csi.Title + "</Title>");
						ws.Write("<Values>");
						for( int j = 0 ; j < gtd.Datas.Count ; j++ ){
							GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[j];
							string[] svals = gid.Value.Split('=');
							bdat = GetMap(xserver,bf,selidx[idxno],"keys",svals[0],svals[1]);
							if ( bc != null )
								bf.bm_and(bdat,bc,0);
							if ( bn != null )
								bf.bm_and(bdat,bn,0);
							ct = bf.bm_count(bdat,0);
							ws.Write("<Value>" + ct.ToString() + "</Value>");
						}
						ws.Write("</Values>");
						ws.Write("</Data>");
					}
				}
			}else if( gtd.TimeSeries == true ){			//==>時系列
					if ( seldvd != null ){
						for( i = 0 ; i < seldvd.Length ; i++ ){
						dvdno = -1;
						hdate = "";
						idxno = GetIdxNoDvdNo(seldvd[i],ref dvdno,ref hdate);
						byte[] bn = GetDvdMap(xserver,selidx,idxno,dvdno);
						ws.Write("<Data>");
						ws.Write("<Title>" + hdate + "</Title>");
						bf = new ByteFunc();
						byte[] bd = null;
						if ( gtd.Base == false )
							bd = GetMap(xserver,bf,selidx[idxno],"keys",gtd.BaseKey,gtd.BaseValue);
						ws.Write("<Values>");
						for( int j = 0 ; j < gtd.Datas.Count ; j++ ){
							GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[j];
							string[] svals = gid.Value.Split('=');
							bdat = GetMap(xserver,bf,selidx[idxno],"keys",svals[0],svals[1]);
							if ( bd != null )
								bf.bm_and(bdat,bd,0);
							if (bn != null )
								bf.bm_and(bdat,bn,0);
							ct = bf.bm_count(bdat,0);
							ws.Write("<Value>" + ct.ToString() + "</Value>");
						}
						ws.Write("</Values>");
						ws.Write("</Data>");
					}
				}
			}else{	//==>区分
				bf = new ByteFunc();
				vallsr = new int[gtd.ClassSeries.Count][];
				for ( i = 0 ; i < vallsr.Length ; i++ ){
					vallsr[i] = new int[gtd.Datas.Count];
					for( int j = 0 ; j < vallsr[i].Length ; j++ ){
						vallsr[i][j] = 0;
					}
				}
				if ( seldvd != null ){
					byte[][][] bwk = new byte[seldvd.Length][][];
					for( i = 0 ; i < seldvd.Length ; i++ ){
						dvdno = -1;
						hdate = "";
						idxno = GetIdxNoDvdNo(seldvd[i],ref dvdno,ref hdate);
						byte[] bn = GetDvdMap(xserver,selidx,idxno,dvdno);
						bwk[i] = new byte[gtd.ClassSeries.Count][];
						for( int j = 0 ; j < gtd.ClassSeries.Count ; j++ ){
							GraphUtil.ClassSerieInfo csi = (GraphUtil.ClassSerieInfo)gtd.ClassSeries[j];
							string[] csvals = csi.Siki.Split('=');
							bwk[i][j] = GetMap(xserver,bf,selidx[idxno],"keys",csvals[0],csvals[1]);
							for( int k = 0 ; k < gtd.Datas.Count ; k++ ){
								GraphUtil.GraphItemData gid = (GraphUtil.GraphItemData)gtd.Datas[k];
								string[] svals = gid.Value.Split('=');
								bdat = GetMap(xserver,bf,selidx[idxno],"keys",svals[0],svals[1]);
								// The class bitmap is ANDed in here without a null check, unlike
								// the base and DVD maps.
								bf.bm_and(bdat,bwk[i][j],0);
								if ( bn != null )
									bf.bm_and(bdat,bn,0);
								vallsr[j][k] += bf.bm_count(bdat,0);
							}
						}
					}
				}
				for( i = 0 ; i < gtd.ClassSeries.Count ; i++ ){
					ws.Write("<Data>");
					GraphUtil.ClassSerieInfo csi = (GraphUtil.ClassSerieInfo)gtd.ClassSeries[i];
					ws.Write("<Title>" + csi.Title + "</Title>");
					ws.Write("<Values>");
					for( int j = 0 ; j < vallsr[i].Length ; j++ ){
						ws.Write("<Value>" + vallsr[i][j].ToString() + "</Value>");
					}
					ws.Write("</Values>");
					ws.Write("</Data>");
				}
			}
			ws.Write("</Datas>");
			ws.Write("</Item>");
			ws.Write("</Items></Page>");
		}
		//==>グラフをPDFデータに変換
		public string CreateGraph(XdbServer xserver,XmlNode gNode,string idx,string dvd){
			WsString ws = new WsString();
			string[] selidx = idx.Split(',');
			string[] seldvd = dvd.Split(',');
			GraphUtil.GraphTagData gtd = new GraphUtil.GraphTagData(gNode);
			string graphType = XmlUtil.GetInnerText(gNode,"Type","");
			XmlUtil.GetInnerBool(gNode,"ByDvd",false);
			// Bar and arc graphs give one page per selected DVD when ByDVD is set, and otherwise
			// one combined page. Every other type goes to CreateGraphSub with lno -1, so it uses
			// time-series or class mode.
			if ( graphType == "BarGraph" || graphType == "ArcGraph" ){
				if ( gtd.ByDVD == true ){
					for( int i = 0 ; i < seldvd.Length ; i++ )
						CreateGraphSubS(xserver,ws,selidx,seldvd,gtd,i);					
				}else{
					CreateGraphSubS(xserver,ws,selidx,seldvd,gtd,-1);
				}
				
			}else if ( gtd.Type == "3DBarGraph" || gtd.Type == "StackedBarGraph" ){
				CreateGraphSub(xserver,ws,selidx,seldvd,gtd,-1);
			}else{
				CreateGraphSub(xserver,ws,selidx,seldvd,gtd,-1);
			}
			string str = ws.GetString();
			return str;
		}
		//==>グループを展開してグラフ作成
		public string CreateGraphs(XdbServer xserver,XmlNode gNode,string idx,string dvd){
			string resp = "";
			XmlNode gnode = gNode.SelectSingleNode("Graphs");
			if ( gnode != null ){
				for( int i = 0 ; i < gnode.ChildNodes.Count ; i++ ){
					string nodename = XmlUtil.GetInnerText(gnode.ChildNodes[i],"Node","");
					if ( nodename == "Group" ){
						string graphData = CreateGraphs(xserver,gnode.ChildNodes[i],idx,dvd);
						resp += graphData;
					}else if ( nodename == "Graph" ){
						string graphData = CreateGraph(xserver,gnode.ChildNodes[i],idx,dvd);
						resp += graphData;
					}
				}
			}
			return resp;
		}
		//==>定義&日付を受け取りPDFデータを返す
		public byte[] MakeGraph(XdbServer xserver,string idx,string dvd,string user,string path){
			byte[] resp = null;
			// The definitions are per user. No file means a null result.
			string fname = m_sdn + @"\Def\" + user + "\\Graph.xml";
			if ( File.Exists(fname) ){
				XmlDocument xmldoc = new XmlDocument();
				xmldoc.Load(fname);
				XmlNode topNode = xmldoc.SelectSingleNode("/top/Graphs");
				// path is a comma list of graph names, walked level by level through nested Graphs
				// elements. Example: "A,B" finds Graph A under /top/Graphs, then Graph B under A's
				// Graphs. If a name is not found, trn becomes null and no PDF is made.
				string[] spath = path.Split(',');
				XmlNode trn = null;
				for( int i = 0 ; i < spath.Length ; i++ ){
					if ( topNode != null ){
						// XPathLiteral quotes the name, so quotes in a graph name still give a
						// valid XPath.
						trn = topNode.SelectSingleNode("Graph[Name=" + XmlUtil.XPathLiteral(spath[i]) + "]");
						if ( trn != null )
							topNode = trn.SelectSingleNode("Graphs");
					}
				}
				if ( trn != null ){
					// The environment block comes first, then the pages built below.
					// GraphUtil.CreatePdfFileData turns the whole document into PDF bytes.
					string strxml = @"<?xml version=""1.0"" encoding=""Shift_JIS""?><top>";
					strxml+="<Environment>";
					strxml+="<FontName>Ryumin-Light</FontName>";
					strxml+="<AppName>GpOutPdf</AppName>";
					strxml+="<AppCode>PD001</AppCode>";
					strxml+="<Sn>demo</Sn>";
					strxml+="<Hk>demo</Hk>";
					strxml+="</Environment>";
					strxml+="<Pages>" ;
					string graphData="";
					string nodename = XmlUtil.GetInnerText(trn,"Node","");
					// A Group node expands into all its graphs. Any other node is built as a
					// single graph.
					if ( nodename == "Group" ){
						graphData = CreateGraphs(xserver,trn,idx,dvd);
						strxml += graphData;
					}else{
						graphData = CreateGraph(xserver,trn,idx,dvd);
						strxml += graphData;
					}
					strxml+= "</Pages></top>";
					XmlDocument mdata = new XmlDocument();
					mdata.LoadXml(strxml);
					GraphUtil gu = new GraphUtil();
					resp = gu.CreatePdfFileData(mdata);
				}
			}
			return resp;
		}
		//==>配列化したArrayListリストをstring[][]に変換する
		public string[][] ToListFromArray( ArrayList mdat ){
			// Every element of mdat must be a string[], or the cast throws InvalidCastException.
			string[][] resp = new String[mdat.Count][];
			for( int i = 0 ; i < mdat.Count ; i++ )
				resp[i] = (string[])mdat[i];
			return resp;
		}
		//==>Aspxファイルを評価してXML文を作る
		public byte[] MakeAspx(XdbServer xserver,Encoding enc,PatReki pr,string xsdn,UserSessionInfo usInfo,HttpRequest Request,string tmpdn){
			byte[] resp = null;
			// Funcs gets this request's folders, DVD list, session, server and flow before
			// SetXmlData runs, because it fills the form data from them.
			Funcs fn = new Funcs(usInfo.Session,Request );
			fn.m_cdn = m_cdn;
			fn.m_sdn = m_sdn;
			fn.m_dvdlst = m_dvdlst;
			fn.m_usInfo = usInfo;
			fn.m_tempdn = tmpdn;
			fn.m_xserver = xserver;
			fn.m_envpath = m_xfile.m_envpath;
			fn.m_flow = flow;
			// The xmlform request parameter takes precedence over the value already stored in the
			// field.
			if ( Request.Params["xmlform"] != null )
				xmlform = Request.Params["xmlform"];
			if ( flow != null && xmlform != null ){
				// Example: with flow "f", xmlform "list" and xsladd "2", the form is
				// Xml\f\list.xml and the stylesheet is Xsl\f\list-2.xsl under xsdn.
				string xmlAspx = xsdn+ @"\Xml\" + flow + @"\" + xmlform + ".xml";
				string xslAspx = xsdn+ @"\Xsl\" + flow + @"\" + xmlform;
				if ( Request.Params["xsladd"] != null ){
					xslAspx += "-" + Request.Params["xsladd"];
				}
				xslAspx += ".xsl";
				// xmlform and xsladd come from the request. Any value that resolves outside the
				// flow's Xml or Xsl folder stops the method here with a null result and type left
				// as it is.
				if ( !IsUnderFolder(xsdn + @"\Xml\" + flow,xmlAspx) || !IsUnderFolder(xsdn + @"\Xsl\" + flow,xslAspx) )
					return resp;

				string sgmlStr,xslStr;
				// xslid picks the partial-update path further down. rwid gives the ids of the page
				// elements that receive each result, matched by position.
				sgmlStr = Request.Params["xslid"];
				if ( sgmlStr == null )
					sgmlStr = "";
				xslStr = Request.Params["rwid"];
				if ( xslStr == null )
					xslStr = "";
				XmlDocument topAspx = new XmlDocument();
				topAspx.Load(xmlAspx);
				XmlNode topNode = topAspx.SelectSingleNode("/top");
				// The form must be filled before NextAction or the transform reads topNode.
				fn.SetXmlData(xserver,m_xfile,flow,topNode,pr);
				if ( sgmlStr == "" ){
			   		// A transfer returns null. The caller is expected to use transurl.
			   		if ( NextAction(Request,topNode) == true )
						return resp;
					string xslout = XmlUtil.TransForm(topNode.OuterXml,xslAspx);
					if ( xslout != "" ){
						// Frameset output has &amp; turned back into & so that frame URLs keep
						// plain query separators.
						if ( xslout.StartsWith("<frameset") )
							xslout = xslout.Replace("&amp;","&");
						StringUtil su = new StringUtil();
						// A leading '#' marks a command line. The output is split on commas:
						// spro[0] is the command and the rest are its arguments.
						if ( xslout.Substring(0,1) == "#" ){
							string[] spro = xslout.Split(',');
							// spro[1] is "<dvd>/..." for a local DVD or "/<index>/<dvd>" for an
							// index object. spro[2] and spro[3] name the document, spro[4] is the
							// page (1 when it does not parse), and spro[5]=="1" means the items
							// from spro[6] on are passed along. Example:
							// "#PdfLayout,3,K,F,2,1,a,b" gives DVD 3, page 2 and items {a,b}.
							if ( spro[0] == "#PdfLayout" ){
								string[] srs = spro[1].Split('/');
								if ( srs[0] != "" ){
									int dvdno = StringUtil.ConvertToInt32(srs[0],-1);
									DvdListRec dln = m_dvdlst.GetDvdRec(dvdno);
									if ( dln != null ){
										MainInfo navi = new MainInfo();
										navi.ks = spro[2];
										navi.file = spro[3];
										int no = 1;
										try{
											no = Convert.ToInt32(spro[4]);
										}catch { }
										string[] sPros = null;
										if ( spro.Length > 5 && spro[5] == "1" && spro[6] != "" ){
											sPros = new string[spro.Length - 6];
											for( int i = 6 ; i < spro.Length ; i++ ){
												sPros[i-6] = spro[i];
											}
										}
										string fname = navi.GetPatPath(dln.Dirctory + @"\" + dln.Dn,dln.Pver);
										if ( fname != null ){
											myuPatDoc pDoc = new myuPatDoc();
											if ( pDoc.Open(pr,fname) == true ){
												pDoc.SetSgml(navi.kstype,null,null,null,null,-1);
												string tm = "";
												resp = pDoc.GetPdf(sPros,navi.ks,navi.kstype,-1,no,"",dln.Pver,ref tm);
												pDoc.Close();
											}
										}
									}
								}else{
									RtObject ro = xserver.GetMyObject(srs[1],"main") as RtObject;
									int dvdno = StringUtil.ConvertToInt32(srs[2],-1);
									if ( dvdno > -1 ){
										int no = StringUtil.ConvertToInt32(spro[4],1);
										string[] sPros = null;
										if ( spro.Length > 5 && spro[5] == "1" && spro[6] != "" ){
											sPros = new string[spro.Length - 6];
											for( int i = 6 ; i < spro.Length ; i++ ){
												sPros[i-6] = spro[i];
											}
										}
										ro = xserver.GetMyObject(srs[1],"main") as RtObject;
										if ( ro != null ){
											resp = ro.GetPdfData(srs[1],dvdno,spro[2],spro[3],sPros,no);
										}
									}
								}
								// type is set to 3 whether or not a PDF was produced.
								type = 3;
							}else if ( spro[0] == "#PdfSLayout" ){
								string[] srs = spro[1].Split('/');
								if ( srs[0] != "" ){
									int dvdno = StringUtil.ConvertToInt32(srs[0],-1);
									DvdListRec dln = m_dvdlst.GetDvdRec(dvdno);
									if ( dln != null ){
										MainInfo navi = new MainInfo();
										navi.ks = spro[2];
										navi.file = spro[3];
										string fname = navi.GetPatPath(dln.Dirctory + @"\" + dln.Dn,dln.Pver);
										if ( fname != null ){
											string layout = m_pfile.GetProfileString("SDI","LayoutFile",@"PatAdm\３件抄録.xml");
											SyourokuInfo si = new SyourokuInfo(m_sdn+@"\Extract\"+layout);
											myuPatDoc pDoc = new myuPatDoc();
											if ( pDoc.Open(pr,fname) == true ){
												MakePdf mp = new MakePdf();
												if ( mp.Open("") == true ){
													mp.StartPage();
													pDoc.SetSgml(navi.kstype,null,null,null,null,-1);
													ArrayList ar = pDoc.GetSdoPosRec(new string[]{"BIJ","ABJ","CLJ","DEJ"});
													string sBij = pDoc.GetSdoString(ar,"BIJ");
													string sAbj = pDoc.GetSdoString(ar,"ABJ");
													string sClj = pDoc.GetSdoString(ar,"CLJ");
													string sDej = pDoc.GetSdoString(ar,"DEJ");
													int imgNo = GetFirstImageNo(dln.Dirctory + @"\" + dln.Dn + @"\" + @"ChoosenImgList.xml",navi.ks,navi.file);
													byte[][] mdat = GetGaiji(dln.Dirctory + @"\" + dln.Dn);
													si.GetLayoutData(pDoc,si.m_items,sBij,sAbj,sClj,sDej,1,imgNo);
													mp.SetPdfLayout(si,mdat[0],mdat[1]);
													mp.EndPage();
													resp = mp.Close();
												}
												pDoc.Close();
											}
										}
									}
								}else{
									RtObject ro = xserver.GetMyObject(srs[1],"main") as RtObject;
									int dvdno = StringUtil.ConvertToInt32(srs[2],-1);
									if ( dvdno > -1 ){
										resp = ro.GetSLayoutPdf(srs[1],dvdno,spro[2],spro[3],spro[4]);
									}
								}
								type = 3;
							}else if ( spro[0] == "#PdfLayouts" ){
								ArrayList mdat = new ArrayList();
								string[] muInfo = null;
								string preDn = "";
								for( int i = 1 ; i < spro.Length ; i++ ){
									string[] srs = spro[i].Split('/');
									if (srs.Length == 2 ){
										RtObject ro = xserver.GetMyObject(srs[0],"main") as RtObject;
										string[][] pathinfo = ro.GetPathInfo(srs[0],"main",null,0);
										string[] sdates = ro.GetDataByNo(srs[0],"main",pathinfo,Convert.ToInt32(srs[1]));
										if ( sdates != null ){
											if ( preDn != sdates[12] ){
												RtObject ro_ky = xserver.GetMyObject(srs[0],"cdinfo") as RtObject;
												string[][] pathinfo_ky = ro_ky.GetPathInfo(srs[0],"cdinfo",null,0);
												muInfo = ro_ky.GetDataByNo(srs[0],"cdinfo",pathinfo_ky,Convert.ToInt32(sdates[12]));
												preDn = sdates[12];
											}
											if ( muInfo != null ){
												// Each entry becomes a triple of cdinfo column 9 and
												// main columns 8 and 7, in that order, for the
												// "PatDB" object.
												string[] mu = new string[3];
												mu[0] = muInfo[9];
												mu[1] = sdates[8];
												mu[2] = sdates[7];
												mdat.Add(mu);
											}
										}
									}
								}
								if ( mdat.Count > 0 ){
									string[][] llist = ToListFromArray(mdat);
									RtObject ro = xserver.GetMyObject("PatDB") as RtObject;
									if ( ro != null ){
										resp = ro.GetPdfData(llist,null,1);
										type = 3;
									}
								}
							}else if ( spro[0] == "#Image" ){
								string[] srs = spro[1].Split('/');
								if ( srs[0] != "" ){
									int dvdno = StringUtil.ConvertToInt32(srs[0],-1);
									DvdListRec dln = m_dvdlst.GetDvdRec(dvdno);
									if ( dln != null ){
										MainInfo navi = new MainInfo();
										navi.ks = spro[2];
										navi.file = spro[3];
										int pg = StringUtil.ConvertToInt32(spro[4],-1);
										if ( pg > -1 ){
											string fname = navi.GetPatPath(dln.Dirctory + @"\" + dln.Dn,dln.Pver);
											if ( fname != "" ){
												myuPatDoc pDoc = new myuPatDoc();
												if ( pDoc.Open(pr,fname) == true ){
													pDoc.OpenImageFile();
													TiffItem ti = pDoc.GetTiffItem(pg);
													if ( ti != null ){
														MemoryStream dat = pDoc.GetImageOne(ti);
														Image img = Image.FromStream(dat);
														MemoryStream ms = new MemoryStream();
														img.Save(ms,System.Drawing.Imaging.ImageFormat.Gif);
														resp = ms.GetBuffer();
														dat.Close();
													}
													pDoc.Close();
												}
											}
										}
									}
								}else{
									// On the remote branch the page stays -1 when spro[4] does not
									// parse, and the image object decides what to return.
									int pg = StringUtil.ConvertToInt32(spro[4],-1);
									RtObject ro = xserver.GetMyObject(srs[1],"main") as RtObject;
									int dvdno = StringUtil.ConvertToInt32(srs[2],-1);
									if ( dvdno > -1 ){
										resp = ro.GetImageData(srs[1],dvdno,spro[2],spro[3],pg);
									}
								}
								type = 1;
							}else if ( spro[0] == "#Layout" ){
								// spro[3] picks the ZMap entry, spro[1] is a list separated by
								// ';', and spro[4] must be an integer or Convert throws.
								string[] zPars = m_xfile.GetZMapInfo(Convert.ToInt32(spro[3]));
								RtObject ro = m_xfile.GetZMapRemote(zPars) as RtObject;
								resp = ro.GetPatPdf(spro[1].Split(';'),Convert.ToInt32(spro[4]));
								if ( resp != null )
									type = 3;
								type = 3;
							}else if ( spro[0] == "#MakeLayout" ){
							// spro[1] is an XPath into the filled form, and its inner XML is the
							// layout. "Sample" as spro[2] builds with no keys. Otherwise spro[2]
							// holds one key list separated by ';'.
							XmlNode lnode = topNode.SelectSingleNode(spro[1]);
							if ( spro[2] == "Sample" ){
								resp = fn.MakePdfDatas(m_xfile,lnode.InnerXml,null,spro[3]);
							}else{
								resp = fn.MakePdfData(m_xfile,lnode.InnerXml,spro[2].Split(';'),spro[3]);
							}
							if ( resp != null )
								type = 3;
							type = 3;
						}else if ( spro[0] == "#MakeLayouts" ){
							// spro[3] holds key groups separated by '~', each a list split on ';'.
							// Example: "a;b~c" gives {{a,b},{c}}.
							XmlNode lnode = topNode.SelectSingleNode(spro[1]);
							string[] skey = spro[3].Split('~');
							string[][] skeys = new string[skey.Length][];
							for( int i = 0 ; i < skey.Length ; i++ ){
								skeys[i] = skey[i].Split(';');
							}
							resp = fn.MakePdfDatas(m_xfile,lnode.InnerXml,skeys,spro[2]);
							if ( resp != null )
								type = 3;
							type = 3;
						}else if ( spro[0] == "#ShowImage" ){
							string[] zPars = m_xfile.GetZMapInfo(Convert.ToInt32(spro[4]));
							RtObject ro = m_xfile.GetZMapRemote(zPars) as RtObject;
							resp = ro.GetPatImage(spro[1].Split(';'),spro[3]);
							if ( resp != null ){
								// The first three bytes are checked against the GIF signature to
								// pick type 1 or 2. No image falls back to Root\img\NoImage.gif
								// with type 1.
								if ( resp[0] == 'G' && resp[1] == 'I' && resp[2] == 'F' )
									type = 1;
								else
									type = 2;
							}else{
								string fname = Root + @"\img\NoImage.gif";
								ByteFile bf = new ByteFile();
								resp = bf.ReadFile(fname);
								if ( resp != null )
									type = 1;
							}
						}else if ( spro[0] == "#Text" ){
							type = 10;
							// Everything after the first line is returned, so the "#Text,<title>"
							// command line itself is not sent. title carries the name given in
							// spro[1].
							resp = enc.GetBytes(xslout.Substring(xslout.IndexOf('\n') + 1));
							title = spro[1];
						}else if ( spro[0] == "#Ranking" ){
							int rtype = -1;
							int fname = 10;
							// GetCsvData drops the command line and sets rtype to 0 and fname to
							// 10. No data lines gives a null result with type 0.
							string[] vEntrys = GetCsvData(xslout,ref rtype,ref fname);
							if ( vEntrys != null ){
								gProDB gpro = new gProDB("","");
								resp = gpro.GetRankng(vEntrys,rtype,fname);
								type = 3;
							}else
								type = 0;
						}else if ( spro[0] == "#MakeGraph" ){
							// Substring(11) skips "#MakeGraph," (10 characters plus the comma).
							// The rest must split on '#' into exactly four parts: idx, dvd, user
							// and path. Example: "#MakeGraph,i1#1-2-x#u#A,B". Commas inside the
							// parts are kept for MakeGraph to split.
							string[] vEntrys = xslout.Substring(11).Split('#');
							if ( vEntrys.Length == 4 ){
								resp = MakeGraph(xserver,vEntrys[0],vEntrys[1],vEntrys[2],vEntrys[3]);
								type = 3;
							}
						}
					}else{
						// Output without a leading '#' is sent as encoded text.
						resp = enc.GetBytes(xslout);
						type = 0;	//==>読み込み
					}
				}
				}else{
					// Each stylesheet id in xslid is transformed against the same filled form and
					// paired by position with an element id in rwid. rwid therefore needs at least
					// as many entries as xslid.
					String[] sgmList = sgmlStr.Split(',');
					String[] xslList = xslStr.Split(',');
					string xslall = "";
					for( int i = 0 ; i < sgmList.Length ; i++ ){
						string docin = topNode.OuterXml;
						string xslFile = m_xfile.m_xslpath + @"\" + flow + @"\" + sgmList[i] + ".xsl";
						// Ids that resolve outside the flow's XSL folder are skipped, and the rest
						// are still processed.
						if ( !IsUnderFolder(m_xfile.m_xslpath + @"\" + flow,xslFile) )
							continue;
						string xsltmp = XmlUtil.TransForm(docin,xslFile);
						// Backslashes are escaped before quotes so that the backslashes added for
						// quotes are not doubled. Line breaks are removed so the HTML fits inside
						// one double-quoted JavaScript string.
						xsltmp = xsltmp.Replace("\\","\\\\");
						xsltmp = xsltmp.Replace("\"","\\\"");
						xsltmp = xsltmp.Replace("\n","");
						xsltmp = xsltmp.Replace("\r","");
						// Each script sets innerHTML of the element with the matching id in the
						// parent document, if it exists. The element id is encoded for a
						// JavaScript string.
						string xslreturn = "<script language=\"javascript\">obj = parent.document.getElementById('" +
							HttpUtility.JavaScriptStringEncode(xslList[i]) + "');if ( obj != null ) {obj.innerHTML=\"" + xsltmp + "\";}</script>";
							type = 0;
							xslall += xslreturn;
					}
					// If every id was skipped, resp stays null.
					if ( xslall != "" )
						resp = enc.GetBytes(xslall);
				}
			}
			string par = Request.Params["sform"];
			return resp;
		}
	}
}
