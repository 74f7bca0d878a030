/*
 * Fills nodes of an XML template with data from database objects obtained through
 * XdbFile.GetMyRtObject, and works with record bitmaps. The bitmaps are byte arrays combined with
 * ByteFunc and passed around as "uncompressed size,base62 of compressed bytes" text. Most public
 * methods read their settings from an attribute named by the caller and write the result into that
 * node's InnerText or InnerXml. For trees, GetListTreeData builds one TreeItemInfo per level.
 * WriteTreeData or TiiSetData then walk those levels, AND-ing each key's bitmap with its parent's
 * to get counts. SetReadItem follows a chosen tree path back to narrow a base bitmap the same way.
 */
#define NONW3

using System;
using System.Collections;
using System.Text;
using System.Web;
using System.Xml;

using EvsaVik;
using xdbrtlib;

namespace WelleLix
{
	public partial class Funcs
	{
		/// <summary>
		/// Runs a stored search. The file named by two attribute parameters supplies key/value
		/// lines and a combining operator. Each line's map comes from GetMapBySelect, and KenCtrl
		/// combines them. The combined map and the "kansi" map are handed to SetResult for fNode.
		/// </summary>
		public void SetRRK(XdbFile xfile,string flow,XmlNode fNode,string xadat,PatReki pr)
		{
			XmlAttribute fatt = fNode.Attributes[xadat];

			if(fatt != null)
			{
				string rdat = fatt.Value;

				string[] rrkpars = GetWParam(rdat,fNode,null);

				// The attribute must yield exactly two non-null parameters: the folder and the
				// file name without ".xml", read from the "RRK" area. Any other result leaves the
				// node untouched.
				if(rrkpars != null && rrkpars.Length == 2 && rrkpars[0] != null && rrkpars[1] != null){
					XmlDocument mapdoc = new XmlDocument();
					// The /top/mapinfo node of the flow's mapinfo.xml is shared by every
					// GetMapBySelect call and by GetKansiMap below.
					mapdoc.Load(xfile.m_xmlpath + "\\" + flow + "\\mapinfo.xml");
					XmlNode mapNode = mapdoc.SelectSingleNode("/top/mapinfo");

					RtObject dobj = xfile.GetMyRtObject();
					if(dobj != null){
						string rdat2 = dobj.GetFileString("RRK",rrkpars[0],rrkpars[1] + ".xml");

						XmlDocument rrkdoc = new XmlDocument();
						// With no resolver, loading the returned text does not fetch external
						// entities or DTDs.
						rrkdoc.XmlResolver = null;
						rrkdoc.LoadXml(rdat2);

						KenCtrl kenCtrl = new KenCtrl();
						ByteFunc bf = new ByteFunc();
						XmlNode linesNode = rrkdoc.SelectSingleNode("/top/lines");
						string opr = "";
						// The operator text stays empty when /top/ronri is absent. It tells
						// GetTotalMap how to combine the per-line maps.
						XmlNode oprNode = rrkdoc.SelectSingleNode("/top/ronri");
						if(oprNode != null){
							opr = oprNode.InnerText;
						}

						int len = kenCtrl.currno;
						for(int i = 0 ; i < linesNode.ChildNodes.Count ; ++i){
							string key = XmlUtil.GetInnerText(linesNode.ChildNodes[i],"key","");//keyname
							// Lines without a key are skipped. Each remaining line becomes a
							// selection of the form "key=inp" on its table.
							if(key != ""){
								string inp = XmlUtil.GetInnerText(linesNode.ChildNodes[i],"inp","");//匹子値
								string tbl = XmlUtil.GetInnerText(linesNode.ChildNodes[i],"keytable","");//テーブル名
								tbl = ConvertDataDiv(tbl,'^',null);

								byte[] map = GetMapBySelect(bf,xfile,tbl,key + "=" + inp, fNode, mapNode, pr);

								// A line whose selection gives no map is left out of KenCtrl, so
								// it takes no part in the combination.
								if(map != null){
									AddKensakuXmlFile(kenCtrl,key,inp,tbl,linesNode.ChildNodes[i],map);
								}
							}
						}

						byte[] rmap = kenCtrl.GetTotalMap(opr);

						byte[] kansimap = GetKansiMap(bf,mapNode,"kansi",fNode);
						SetResult(bf,fNode,0,rmap,kansimap);
					}
				}
			}
		}

		/// <summary>
		/// The attribute has the form "kind,file". The kind "xdbmain", "web" or "xml" picks the
		/// base directory. Any other kind leaves fname empty, and the node is not changed. For
		/// example, "xml,menu.xml" loads m_xmlpath + "\menu.xml".
		/// </summary>
		public void SetXmlFile(XdbFile xfile,XmlNode fNode,string xadat)
		{
			XmlAttribute fatt = fNode.Attributes[xadat];

			if(fatt != null){
				string[] pars;
				string dat = fatt.Value;
				string fname = "";
				pars = dat.Split(',');

				if(pars[0] == "xdbmain"){
					fname = xfile.m_xdbpath + "\\" + pars[1];
				} else if(pars[0] == "web") {
					// m_webpath may already end in a backslash, so one is added only when it is
					// missing. This avoids a doubled separator.
					if(xfile.m_webpath[xfile.m_webpath.Length-1] == '\\')
						fname = xfile.m_webpath + pars[1];
					else 
						fname = xfile.m_webpath + "\\" + pars[1];
				} else if(pars[0] == "xml") {
					fname = xfile.m_xmlpath + "\\" + pars[1];
				}

				if(fname != ""){
					// The node to copy from defaults to /top unless mx-nodepath gives another
					// XPath. If that XPath matches nothing, fNode keeps its current content.
					string tagpath = "/top";
					fatt = fNode.Attributes["mx-nodepath"];
					if(fatt != null)tagpath = fatt.Value;

					XmlDocument doc2 = new XmlDocument();
					doc2.Load(fname);
					XmlNode fNode2 = doc2.SelectSingleNode(tagpath);
					if(fNode2 != null){
						fNode.InnerXml = fNode2.InnerXml;
					}
				}
			}
		}

		/// <summary>
		/// Rewrites values in every child of fNode. The attribute is a comma list of
		/// "path:datepath:mode" entries. For each child and entry, the text at path is converted by
		/// PatReki.GetJpDocBySys with mode 0 or 1. The text at datepath, if given, is passed as the
		/// first argument.
		/// </summary>
		public void ChildCnvData(XdbFile xfile,PatReki pr,XmlNode fNode,string xadat)
		{
			XmlAttribute fatt = fNode.Attributes[xadat];
			if(fatt != null)
			{
				string ddat = fatt.Value;

				//'@key,keydate:?,dat,?hdate,md:日付パタン適用,'
				string[] datpars = ddat.Split(',');

				for(int i = 0 ; i < fNode.ChildNodes.Count ; ++i){
					for(int j = 0 ; j < datpars.Length ; ++j){
						string vev = "";
						string[] xpars = datpars[j].Split(':');
						XmlNode ddNode = fNode.ChildNodes[i].SelectSingleNode(xpars[0]);
						if(ddNode != null){
							vev = ddNode.InnerText;
							string cdat = "";
							// An empty second part means no extra value, and cdat stays "".
							if(xpars[1] != ""){
								XmlNode edNode = fNode.ChildNodes[i].SelectSingleNode(xpars[1]);
								if(edNode != null){
									cdat = edNode.InnerText;
								}
							}

							// Only modes "0" and "1" change the node; any other mode leaves it as
							// it is. Before replacing the text, its current value is kept in the
							// "org" attribute. The attribute is created only once and overwritten
							// on later passes.
							if(xpars[2] == "0"){
								fatt = ddNode.Attributes["org"];
								if(fatt == null){
									fatt = ddNode.OwnerDocument.CreateAttribute("org");
									ddNode.Attributes.Append(fatt);
								}
								fatt.Value = ddNode.InnerText;
								ddNode.InnerText = pr.GetJpDocBySys(cdat,vev,0);
							} else if(xpars[2] == "1"){
								fatt = ddNode.Attributes["org"];
								if(fatt == null){
									fatt = ddNode.OwnerDocument.CreateAttribute("org");
									ddNode.Attributes.Append(fatt);
								}
								fatt.Value = ddNode.InnerText;
								ddNode.InnerText = pr.GetJpDocBySys(cdat,vev,1);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the rows of table dat that match mx-mtselect, given as "path=value", optionally
		/// sorted by mx-mtsort. The column paths come back through the paths reference, so callers
		/// can map names to indexes with GetPathNo. The result is null when mx-mtselect is absent
		/// or does not split into exactly two parts.
		/// </summary>
		public string[][] GetSubDatas(XdbFile xfile,XmlNode pNode,string dat,ref string[][] paths)
		{
			string[][] retdat = null;

			dat = ConvertDataDiv(dat,'^',pNode);

			string mtsort = "";
			XmlAttribute patt = pNode.Attributes["mx-mtsort"];
			if(patt != null){
				mtsort = patt.Value;
			}

			string mtselect = "";
			patt = pNode.Attributes["mx-mtselect"];
			if(patt != null){
				mtselect = patt.Value;
				mtselect = ConvertDataDiv(mtselect,'=',pNode);
			}

			RtObject pGyobj = null;
			if(xfile.localflg == 0){
				pGyobj = xfile.GetMyRtObject(dat);
			} else {
				pGyobj = xfile.GetMyRtObject(dat);
			}

			if(mtselect != ""){
				string[] pars = mtselect.Split('=');
				if(pars.Length == 2){
					paths = pGyobj.GetPathInfo(dat,null,0);
					retdat = pGyobj.GetDatas(dat,paths,pars[0],pars[1]);

					// A leading "-" on the sort path sets ord to 1 for SortData. For example,
					// "-hdate" sorts on hdate with ord 1. A path GetPathNo cannot find (-1) leaves
					// the rows unsorted.
					if(mtsort != ""){
						int ord = 0;
						if(mtsort.Substring(0,1) == "-"){
							ord = 1;
							mtsort = mtsort.Substring(1);
						}

						int sortpathno = GetPathNo(paths,mtsort);
						if(sortpathno > -1){
							retdat = SortData(sortpathno,retdat,ord);
						}
					}
				}
			}

			return retdat;
		}

		/// <summary>
		/// Parses a level spec. "*" gives type 0, where keys come from the data itself. "#length=N"
		/// gives type 1, where keys are the first N characters. Other "#" forms set no type here.
		/// Anything else is type 10: a '|' list of "values^label" items whose values are split on
		/// '-'.
		/// </summary>
		public TreeItemInfo GetTreeItemInfo(string dat,string table,string key,int ttype)
		{
			TreeItemInfo tinf = new TreeItemInfo();
			tinf.table = table;
			tinf.tag = key;
			tinf.ttype = ttype;
			tinf.hts = new EvsaVik.HTable();
			if(dat == "*"){
				tinf.type = 0;
			} else {
				string[] pars;
				if(dat.Substring(0,1) == "#"){
					pars = dat.Substring(1).Split('=');
					if(pars[0] == "length"){
						tinf.type = 1;
						tinf.len = System.Convert.ToInt32(pars[1]);
					}
				} else {
					// For example, "未^公開|登-実^登録" gives key ["公開","登録"], tidat [["未"],["登","実"]],
					// and two null entries in mmap to be filled later.
					tinf.type = 10;

					string[] tidats = dat.Split('|');
					tinf.tidat = new string[tidats.Length][];
					tinf.mmap = new byte[tidats.Length][];
					tinf.key = new string[tidats.Length];

					for(int i = 0 ; i < tidats.Length ; ++i){
						tinf.mmap[i] = null;
						string[] pars2 = tidats[i].Split('^');
						tinf.key[i] = pars2[1];

						string[] idats = pars2[0].Split('-');
						tinf.tidat[i] = new string[idats.Length];
						for(int j = 0 ; j < idats.Length ; ++j){
							tinf.tidat[i][j] = idats[j];
						}
					}
				}
			}

			return tinf;
		}

		/// <summary>
		/// Keeps a list of distinct values per key in the HTable. The first value for a key creates
		/// the entry; later duplicates are ignored.
		/// </summary>
		public void AddObject(HTable ht,string key,string dat)
		{
			ArrayList arr = ht.GetHsKeyObject(key);
			if(arr == null){
				ht.HTableAddObject(key,dat);
			} else {
				if(arr.IndexOf(dat) == -1)arr.Add(dat);
			}
		}

		/// <summary>
		/// Returns the first len characters, for example "ABCDEF" with len 4 gives "ABCD". A
		/// shorter or null input makes Substring throw, and "" is returned; callers treat "" as no
		/// key.
		/// </summary>
		public string GetTreeKey(string dat,int len)
		{
			string tikey = "";
			try {
				tikey = dat.Substring(0,len);
			} catch {
			}

			return tikey;
		}

		/// <summary>
		/// Joins every value stored under key with tabs, and returns "" when the key is absent.
		/// This tab list is the form passed to GetMap for "cdno".
		/// </summary>
		public string GetMultData(HTable hts,string key)
		{
			string wdat = "";
			ArrayList par = hts.GetHsKeyObject(key);
			if(par != null){
				for(int ii = 0 ; ii < par.Count ; ++ii){
					if(ii > 0)wdat += "\t";
					wdat += (string)par[ii];
				}
			}

			return wdat;
		}

		public ArrayList GetListTreeData(XdbFile xfile,XmlNode pNode,string dat)
		{
			ArrayList ar1 = new ArrayList();
			XmlNode fNode = pNode.Attributes["mx-maketreesub"];
			if(fNode != null){
				string dat2 = ConvertDataSub(fNode.Value,pNode,null,0);
				if(dat2 != null){
					pNode.OwnerDocument.SelectSingleNode(dat2);
				}
			}

			fNode = pNode.Attributes["mx-mtxmls"];
			if(fNode != null){
				string[][] paths = null;
				GetSubDatas(xfile,pNode,fNode.Value,ref paths);

				// The '^' parts of this table name are resolved against pNode with ConvertDataDiv.
				// The resulting main table is the one every level's bitmap refers to.
				string tdbsys = "#pdb^main^#host^#port";
				tdbsys = ConvertDataDiv(tdbsys,'^',pNode,0);
				xdbrtlib.RtObject rmain = xfile.GetMyRtObject(tdbsys);

				string[] defdats = new string[4];
				defdats[0] = "1:#pdb^cdinfo^#host^#port:type:未^公開|登-実^登録";
				defdats[1] = "1:#pdb^cdinfo^#host^#port:hdate:#length=4";
				defdats[2] = "0:#pdb^main^#host^#port:ks:*";
				defdats[3] = "1:#pdb^cdinfo^#host^#port:name:*";

				for(int i = 0 ; i < defdats.Length ; ++i){
					string dat2 = defdats[i];
					string[] pars = dat2.Split(':');

					string table = "";
					xdbrtlib.RtObject rtbl = null;
					string[][] gpaths = null;
					if(pars[0] == "0"){
						TreeItemInfo tinf = GetTreeItemInfo(pars[3],tdbsys,pars[2],0);
						byte[][] mmaps = rmain.GetMapsByOwnData(tdbsys,pars[2],null,-1);
						tinf.SetMaps(mmaps);
						ar1.Add(tinf);
					} else if(pars[0] == "1"){
						table = ConvertDataDiv(pars[1],'^',pNode);
						rtbl = xfile.GetMyRtObject(table);
						gpaths = rtbl.GetPathInfo(table,null,0);

						int pathno1 = GetPathNo(gpaths,"@id");
						int pathno2 = GetPathNo(gpaths,pars[2]);

						TreeItemInfo tinf = GetTreeItemInfo(pars[3],table,pars[2],1);
						// "*" asks for every row that has a value at the key path. pathno2 indexes
						// that value and pathno1 indexes the row's "@id".
						string[][] datas = rtbl.GetDatas(table,gpaths,pars[2],"*");
						if(datas != null){
							for(int j = 0 ; j < datas.Length ; ++j){
								if(tinf.type == 0){
									AddObject(tinf.hts,datas[j][pathno2],datas[j][pathno1]);
								} else if(tinf.type == 1){
									string tikey = GetTreeKey(datas[j][pathno2],tinf.len);
									if(tikey != "")AddObject(tinf.hts,tikey,datas[j][pathno1]);
								} else if(tinf.type == 10){
									for(int k = 0 ; k < tinf.tidat.Length ; ++k){
										if(StringUtil.IsAttrs(tinf.tidat[k],datas[j][pathno2])){
											AddObject(tinf.hts,tinf.key[k],datas[j][pathno1]);
										}
									}
								}
							}

							// Types 0 and 1 leave key null in GetTreeItemInfo, because their keys
							// come from the data, so SetKeyList fills it from the grouped values.
							if(tinf.key == null)tinf.SetKeyList();
							for(int j = 0 ; j < tinf.key.Length ; ++j){
								string wdat = GetMultData(tinf.hts,tinf.key[j]);
								// A key with no collected ids keeps a null map, and WriteTreeData
								// reports a count of 0 for it.
								if(wdat != ""){
									tinf.mmap[j] = rmain.GetMap(tdbsys,"cdno",wdat);
								}
							}
						}
						ar1.Add(tinf);
					}
				}
			}

			return ar1;
		}

		/// <summary>
		/// Transposes the rows built by TiiSetData. Output has one &lt;lvl&gt; for each position in
		/// the first row, holding every row's non-null entry at that position. Titles are escaped
		/// for XML, and an empty input list gives "".
		/// </summary>
		public string MakeTreeLevel(ArrayList tdar)
		{
			WsString ws = new WsString();
			if(tdar.Count > 0){
				ArrayList arr = (ArrayList)tdar[0];
				int maxcnt = arr.Count;
				ws.Write("<lvls>");
				for(int i = 0 ; i < maxcnt ; ++i){
					ws.Write("<lvl>");
					for(int j = 0 ; j < tdar.Count ; ++j){
						arr = (ArrayList)tdar[j];
						TreeSetData tsd = (TreeSetData)arr[i];
						if(tsd != null){
							ws.Write("<treelist><pid>" + tsd.pid + "</pid><id>" + tsd.id + "</id><title>" + System.Security.SecurityElement.Escape(tsd.title) + "</title><cnt>" + tsd.cnt.ToString() + "</cnt></treelist>");
						}
					}
					ws.Write("</lvl>");
				}
				ws.Write("</lvls>");
			}

			string tdat = ws.GetString();
			return tdat;
		}

		/// <summary>
		/// Writes each row as a &lt;row&gt; with one &lt;col&gt; per entry. A null entry, which
		/// CopyArrayList leaves for repeated ancestors, becomes an empty &lt;col&gt;.
		/// </summary>
		public string MakeTreeMatrix(ArrayList tdar)
		{
			WsString ws = new WsString();
			ws.Write("<rows>");
			for(int i = 0 ; i < tdar.Count ; ++i){
				ws.Write("<row>");
				ArrayList ar1 = (ArrayList)tdar[i];
				for(int j = 0 ; j < ar1.Count ; ++j){
					TreeSetData tsd = (TreeSetData)ar1[j];
					if(tsd != null){
						ws.Write("<col>");
						ws.Write("<treelist><pid>" + tsd.pid + "</pid><id>" + tsd.id + "</id><title>" + tsd.title + "</title></treelist>");
						ws.Write("</col>");
					} else {
						ws.Write("<col></col>");
					}
				}
				ws.Write("</row>");
			}
			ws.Write("</rows>");

			string tdat = ws.GetString();
			return tdat;
		}

		/// <summary>
		/// Writes level clvl as &lt;treelist&gt; elements and recurses into &lt;treelists&gt; until
		/// nlvl. Ids are 1-based and built from the parent's id. From the root id "", key 2 gets
		/// "-2" and its first child gets "-2-1". SetReadItem splits this id form on '-' to find its
		/// way back.
		/// </summary>
		public void WriteTreeData(ByteFunc bf,WsString ws,ArrayList ar,int clvl,int nlvl,string id,byte[] pmap)
		{
			TreeItemInfo tinfo = (TreeItemInfo)ar[clvl];
			for(int i = 0 ; i < tinfo.key.Length ; ++i){
				int cnt = 0;
				byte[] bmap = null;
				if(tinfo.mmap[i] != null){
					// The count is the number of set bits in the parent map AND-ed with this key's
					// map. A key without a map passes null down, so all its descendants also count
					// 0.
					bmap = CalcLevelBMap(bf,pmap,tinfo.mmap[i],clvl);
					if(bmap != null){
						cnt = bf.bm_count(bmap,0);
					}
				}

				ws.Write("<treelist>");
				ws.Write("<title>" + System.Security.SecurityElement.Escape(tinfo.key[i]) + "</title>");
				ws.Write("<pid>" + id + "</pid>");
				ws.Write("<id>" + (i+1).ToString() + "</id>");
				ws.Write("<cnt>" + cnt.ToString() + "</cnt>");
				ws.Write("<type>" + tinfo.type.ToString() + "</type>");
				ws.Write("<ttype>" + tinfo.ttype.ToString() + "</ttype>");
				ws.Write("<table>" + tinfo.table + "</table>");
				ws.Write("<key>" + tinfo.tag + "</key>");
				if(tinfo.tidat != null){
					// Values are joined with tabs for <dat>. SetReadItem splits <dat> on tabs
					// again to match type 10 items.
					ws.Write("<dat>" + GetKenDatas(tinfo.tidat[i]) + "</dat>");
				}
				ws.Write("<len>" + tinfo.len.ToString() + "</len>");

				if(clvl + 1 < nlvl){
					ws.Write("<treelists>");
					WriteTreeData(bf,ws,ar,clvl+1,nlvl,id + "-" + (i+1).ToString(),bmap);
					ws.Write("</treelists>");
				}
				ws.Write("</treelist>");
			}
		}

		public string GetKenDatas(string[] tidat)
		{
			string kanji = "";
			for(int i = 0 ; i < tidat.Length ; ++i){
				if(i > 0)kanji += "\t";
				kanji += tidat[i];
			}

			return kanji;
		}

		public string MakeTreeData(ArrayList ar,byte[] bmap)
		{
			ByteFunc bf = new ByteFunc();
			WsString ws1 = new WsString();

			// The whole tree starts at level 0 with an empty id. The given bitmap acts as the
			// parent of the first level, and a null bitmap means the first level uses its key maps
			// unchanged.
			WriteTreeData(bf,ws1,ar,0,ar.Count,"",bmap);

			string ndat = ws1.GetString();
			return ndat;
		}

		public string MakeListTreeData(byte[] bmap,ArrayList ar)
		{
			string ndat = MakeTreeData(ar,bmap);
			return ndat;
		}

		/// <summary>
		/// With no 0, the entries are copied; otherwise a list of the same length holding nulls is
		/// made. TiiSetData passes the key index here. Only the first child at a level repeats its
		/// ancestors' entries, and later siblings leave those columns empty.
		/// </summary>
		public ArrayList CopyArrayList(ArrayList par,int no)
		{
			ArrayList ar2 = new ArrayList();
			for(int i = 0 ; i < par.Count ; ++i){
				if(no == 0){
					ar2.Add(par[i]);
				} else {
					ar2.Add(null);
				}
			}

			return ar2;
		}

		/// <summary>
		/// Works on a copy of the parent bitmap, so the parent map stays intact for the next
		/// sibling. Without a parent, only level 0 gets a map (a copy of mmap); deeper levels get
		/// null.
		/// </summary>
		public byte[] CalcLevelBMap(ByteFunc bf,byte[] pmap,byte[] mmap,int no)
		{
			byte[] bitmap = null;
			
			if(pmap == null){
				if(no == 0)bitmap = bf.bm_copy(mmap);
			} else {
				bitmap = bf.bm_copy(pmap);
				bf.bm_and(bitmap,mmap,0);
			}

			return bitmap;
		}

		/// <summary>
		/// Builds flat rows for MakeTreeMatrix or MakeTreeLevel. Each path down to level cnt-1 adds
		/// one row to tdar, holding a TreeSetData for every level on the path. Counts are computed
		/// the same way as in WriteTreeData.
		/// </summary>
		public void TiiSetData(ByteFunc bf,ArrayList tdar,ArrayList par,ArrayList ar,int no,int cnt,string id,byte[] pmap)
		{
			TreeItemInfo tinfo = (TreeItemInfo)ar[no];
			for(int i = 0 ; i < tinfo.key.Length ; ++i){
				int cnt2 = 0;
				byte[] bmap = null;
				if(tinfo.mmap[i] != null){
					bmap = CalcLevelBMap(bf,pmap,tinfo.mmap[i],no);
					if(bmap != null){
						cnt2 = bf.bm_count(bmap,0);
					}
				}

				int f = 0;
				ArrayList arr = CopyArrayList(par,i);
				TreeSetData tsd = new TreeSetData();
				tsd.title = tinfo.key[i];
				tsd.pid = id;
				tsd.id = (i+1).ToString();
				tsd.cnt = cnt2;
				arr.Add(tsd);

				if(no + 1 < cnt){
					TiiSetData(bf,tdar,arr,ar,no+1,cnt,id + "-" + (i+1).ToString(),bmap);
				} else {
					f = 1;
				}
				if(f == 1)tdar.Add(arr);
			}
		}

		/// <summary>
		/// Rebuilds the bitmap for a tree path chosen in the tree XML selected by dat. The path
		/// comes from mx-value, such as "-2-1", and the starting map from mx-basemap as
		/// "size,base62". Each step AND-s the matching map into that bitmap in place. Null is
		/// returned as soon as a needed map or row set is missing.
		/// </summary>
		public byte[] SetReadItem(XdbFile xfile,XmlNode pNode,string dat)
		{
			byte[] bmap = null;

			XmlAttribute patt = pNode.Attributes["mx-value"];
			if(patt != null){
				string value = patt.Value;
	
				XmlNode gdoc = pNode.OwnerDocument.SelectSingleNode(dat);
				if(gdoc != null){
					patt = pNode.Attributes["mx-basemap"];
					if(patt != null){
						ByteFunc bf = new ByteFunc();
						string ndat = ConvertData(patt.Value,pNode,null);
						string[] gpar = ndat.Split(',');
						if(gpar.Length == 2){
							int size = System.Convert.ToInt32(gpar[0]);
							if(size > 0){
								byte[] map1 = ByteFunc.ToByte62(gpar[1]);
								bmap = bf.DeCompress(map1,size);
							} else bmap = null;
						}

						if(bmap != null && value != ""){
							string[] pars = value.Split('-');
							if(pars.Length > 0){
								string[][] gdat;
								string mtable = "#pdb^main^#host^#port";
								mtable = ConvertDataDiv(mtable,'^',pNode,0);
								xdbrtlib.RtObject gremote = xfile.GetMyRtObject(mtable);
								// pars[0] is the empty text before the leading '-', so the steps
								// start at 1. Each step picks a 1-based child of the current level
								// and then moves into that child's <treelists>.
								for(int i = 1 ; i < pars.Length ; ++i){
									if(gdoc != null){
										gdoc = gdoc.ChildNodes[System.Convert.ToInt32(pars[i]) - 1];

										string tiname = XmlUtil.GetInnerText(gdoc,"title","");

										string tbl = XmlUtil.GetInnerText(gdoc,"table","");
										string sk = XmlUtil.GetInnerText(gdoc,"key","");
										int type = XmlUtil.GetInnerInt(gdoc,"type",0);
										int ttype = XmlUtil.GetInnerInt(gdoc,"ttype",0);
										int len = XmlUtil.GetInnerInt(gdoc,"len",0);
										string idat = XmlUtil.GetInnerText(gdoc,"dat","");

										xdbrtlib.RtObject gyobj = xfile.GetMyRtObject(tbl);
										if(gyobj != null){
											// Type 0 items map the title directly on their own
											// table. Other items re-query rows and collect their
											// "@id" values, as GetListTreeData did.
											if(ttype == 0){
												byte[] tmap = gyobj.GetMap(tbl,sk,tiname);
												if(tmap != null){
													bf.bm_and(bmap,tmap,0);
												} else {
													return null;
												}
											} else {
												string[][] paths = gyobj.GetPathInfo(tbl,null,0);
												int cdnop = GetPathNo(paths,"@id");
												int skop = GetPathNo(paths,sk);
		
												if(idat == "")idat = tiname;
												string stars = "";
												// For a length-based item, "*" is appended to the
												// query. With title "ABCD" and len 4, the query
												// becomes "ABCD*".
												if(len > 0)stars = "*";
												HTable hts = new HTable();
												gdat = gyobj.GetDatas(tbl,paths,sk,idat + stars);
												if(gdat != null){
													for(int j = 0 ; j < gdat.Length ; ++j){
														if(type == 0){
															AddObject(hts,tiname,gdat[j][cdnop]);
														} else if (type == 1){
															AddObject(hts,tiname,gdat[j][cdnop]);
														} else if(type == 10){
															string[] idats = idat.Split('\t');
															if(StringUtil.IsAttrs(idats,gdat[j][skop])){
																AddObject(hts,tiname,gdat[j][cdnop]);
															}
														}
													}
		
													string wdat = GetMultData(hts,tiname);
	
													// When no ids were collected, the bitmap is left
													// unchanged for this step instead of being cleared.
													if(wdat != ""){
														byte[] bmap1 = gremote.GetMap(mtable,"cdno",wdat);
														if(bmap1 != null){
															bf.bm_and(bmap,bmap1,0);
														} else {
															return null;
														}
													}
												} else {
													return null;
												}
											}
										}
										gdoc = gdoc.SelectSingleNode("treelists");
									}
								}
							}
						}
					}
				}
			}

			return bmap;
		}

		public string GetReadItemValue(XmlNode pNode,string dat)
		{
			string ret = "";
			XmlAttribute patt = pNode.Attributes[dat];
			if(patt != null){
				ret = patt.Value;
			}

			return ret;
		}

		/// <summary>
		/// kdat is "path=value" after conversion. A non-empty value writes the key count of table
		/// mtable into pNode. With an xm-time attribute, the start and end times around the
		/// GetKeyCount call are appended in parentheses, as HH:mm:ss:fff.
		/// </summary>
		public void GetCount(XdbFile xfile,RtObject mremote,string mtable,ByteFunc bf,string kdat,XmlNode pNode)
		{
			kdat = ConvertDataDiv(kdat,'=',pNode);

			string[] kpars = kdat.Split('=');
			if(kpars[1] != ""){
				string addtext = "";
				string mtable2 = ConvertDataDiv(mtable,'^',pNode);
				XmlAttribute patt = pNode.Attributes["xm-time"];
				if(patt != null){
					DateTime dt1 = DateTime.Now;
					addtext = " (" + dt1.Hour.ToString("00") + ":" + dt1.Minute.ToString("00") + ":" + dt1.Second.ToString("00") + ":" + dt1.Millisecond.ToString("000") + " ";
				}
				int ret = 0;
				ret = xfile.GetMyRtObject(mtable2).GetKeyCount(mtable2,kpars[0],kpars[1]);
				if(patt != null){
					DateTime dt2 = DateTime.Now;
					addtext += dt2.Hour.ToString("00") + ":" + dt2.Minute.ToString("00") + ":" + dt2.Second.ToString("00") + ":" + dt2.Millisecond.ToString("000") + ")";
				}

				pNode.InnerText = ret.ToString();
				pNode.InnerText += addtext;
			}
		}

		/// <summary>
		/// mx-gmaptable is "table:columns:mapkey". The first listed column of the rows where
		/// kpars[0] equals kpars[1] is tab-joined and mapped on mremote by mapkey. The map is
		/// returned as "uncompressed length,base62". A value of "-1", or no rows or map, gives "".
		/// </summary>
		public string GetGetMap(XdbFile xfile,RtObject mremote,string mtable,ByteFunc bf,string kdat,XmlNode pNode)
		{
			string ggret = "";

			string[] kpars = kdat.Split('=');
			if(kpars[1] != "-1"){
				XmlAttribute patt = pNode.Attributes["mx-gmaptable"];
				if(patt != null){
					string[] pars = patt.Value.Split(':');
					string table = ConvertDataDiv(pars[0],'^',pNode);
					RtObject gyobj = xfile.GetMyRtObject(table);
					string[][] ggdat = gyobj.GetDatas(table,pars[1].Split(','),kpars[0],kpars[1]);
	
					if(ggdat != null){
						string dat2 = MakeTabData(ggdat,0);
						byte[] bitmap = mremote.GetMap(mtable,pars[2],dat2);
						if(bitmap != null){
							byte[] bitmap2 = bf.Compress(bitmap);
							ggret = bitmap.Length.ToString() + "," + ByteFunc.ToString62(bitmap2);
						}
					}
				}
			}
			return ggret;
		}

		/// <summary>
		/// Joins column no of every row with tabs; ggdat must not be null.
		/// </summary>
		public string MakeTabData(string[][] ggdat,int no)
		{
			string ret = "";
			for(int i = 0 ; i < ggdat.Length ; ++i){
				if(i > 0)ret += "\t";
				ret += ggdat[i][no];
			}
			return ret;
		}

		/// <summary>
		/// Decodes the "size,base62" bitmap in mx-addkansi and AND-s it into map. The change is
		/// made in place, so the caller's array is changed as well as returned.
		/// </summary>
		public byte[] AddKansi(ByteFunc bf,byte[] map,XmlNode pNode)
		{
			XmlAttribute patt = pNode.Attributes["mx-addkansi"];
			if(patt != null){
				string kansi = ConvertData(patt.Value,pNode,null);
				if(kansi != ""){
					string[] pars = kansi.Split(',');
					int size = System.Convert.ToInt32(pars[0]);
					byte[] dat = ByteFunc.ToByte62(pars[1]);
					byte[] dmap = bf.DeCompress(dat,size);
					bf.bm_and(map,dmap,0);
				}
			}

			return map;
		}

		/// <summary>
		/// The converted attribute is "name,a,b", which reads file "name.xml" through
		/// GetFileString(a,b). An empty or null result leaves pNode unchanged.
		/// </summary>
		public void GetSdiMap(XdbFile xfile,XmlNode pNode,string xadat)
		{
			XmlAttribute fatt = pNode.Attributes[xadat];
			if(fatt != null){
				string sdat = fatt.Value;
				sdat = ConvertDataDiv(sdat,',',pNode);

				string[] p = sdat.Split(',');
				RtObject gyobj = xfile.GetMyRtObject();
				string rdat = gyobj.GetFileString(p[1],p[2],p[0] + ".xml");

				if(rdat != null && rdat != ""){
					XmlDocument mdoc = new XmlDocument();
					mdoc.XmlResolver = null;
					mdoc.LoadXml(rdat);
					XmlNode mNode = mdoc.SelectSingleNode("/top");
					pNode.InnerXml = mNode.InnerXml;
				}
			}
		}

		/// <summary>
		/// Clears bits in the bitmap held in the node text as "size,base62". It acts only when the
		/// request carries the parameter named first. The second named parameter holds a comma list
		/// of bit numbers.
		/// </summary>
		public void DelMap(XdbFile xfile,XmlNode pNode,string xadat)
		{
			XmlAttribute fatt = pNode.Attributes[xadat]; //<del name="rkbdel" mx-sdimap="rkbdel,source_dem"></del>
			if(fatt != null){
				string sdat = fatt.Value;

				string[] sdats = sdat.Split(',');
				if(Request.Params[sdats[0]] != null){//<input type="hidden" name="rkbdel" value="141192072,0">
					string rkb = Request.Params[sdats[1]];
					if(rkb != null){
						string[] rkb2 = pNode.InnerText.Split(',');
						if(rkb2.Length == 2){
							ByteFunc bf = new ByteFunc();
							byte[] map = null;
							int size = Convert.ToInt32(rkb2[0]);
							if(size > 0){
								byte[] map1 = ByteFunc.ToByte62(rkb2[1]);
								map = bf.DeCompress(map1,size);
								string[] rkbs = rkb.Split(',');
								// Only bit numbers that parse and fall inside the map are cleared,
								// others are ignored. With a 4-byte map, bits 0 to 31 are valid,
								// so "3, 40, x" clears only bit 3.
								long bitcnt = (long)map.Length * 8;
								for(int i = 0 ; i < rkbs.Length ; ++i){
									int bitno;
									if(int.TryParse(rkbs[i].Trim(),out bitno) && bitno >= 0 && bitno < bitcnt){
										bf.bm_unset(map,bitno);
									}
								}
								byte[] map2 = bf.Compress(map);
								pNode.InnerText = map.Length.ToString() + "," + ByteFunc.ToString62(map2);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Asks every remote in xfile.remotear for table information. Each non-null answer is
		/// parsed with a Shift_JIS declaration added in front. Each answer with /top/tables
		/// replaces pNode's content, so the last remote that has one decides the result.
		/// </summary>
		public void SetTableInfo(XdbFile xfile,XmlNode pNode,string xadat)
		{
			XmlAttribute fatt = pNode.Attributes[xadat];
			if(fatt != null){
				string dat = fatt.Value;

				for(int i = 0 ; i < xfile.remotear.Count ; ++i){
					RtObject hdl = (xdbrtlib.RtObject)xfile.remotear[i];
					string ret = hdl.GetTableInfo(dat);
					if(ret != null){
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?>" + ret);
						XmlNode dNode = doc.SelectSingleNode("/top/tables");
						if(dNode != null){
							pNode.InnerXml = dNode.InnerXml;
						}
					}
				}
			}
		}
	}
}
