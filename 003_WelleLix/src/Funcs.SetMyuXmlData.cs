/*
 * Expands an XML template in place by walking the element children of a node and acting on the
 * "mx-" attributes each child carries. SetMyuXmlData is the driver. For each child it first
 * applies the mx-if condition, then gathers selection settings into shared locals (selstr, flg,
 * map, bmap, bmapset, widmap). Those settings pick exactly one branch: a query, a counted loop, an
 * update pass, ranking, or a long default chain of per-attribute handlers. Session saving runs
 * last for every child the condition keeps. DeleteReadAttr strips such attributes afterwards, and
 * the small classes at the end hold data for other parts of Funcs.
 */
namespace WelleLix {
	using System;
	using System.Web;
	using EvsaVik;


	public partial class Funcs {
		/// <summary>
		/// Children can be removed while this loop runs, so it reads topNode.ChildNodes live on
		/// every pass. The default branch swaps the member m_edoc around the SetXmlData call.
		/// </summary>
		public void SetMyuXmlData(xdbrtlib.XdbServer xserver,xdbrtlib.XdbFile xfile,string flow,System.Xml.XmlNode topNode,PatReki pr)
		{
			// One ByteFunc instance is shared by every child for decompressing and counting
			// bitmaps.
			ByteFunc bf;

			bf = new ByteFunc();

			for (int i=0;i<topNode.ChildNodes.Count;i++) {
				if (topNode.ChildNodes[i].NodeType != System.Xml.XmlNodeType.Element)	
					continue;
				int i1;
				int i2;

				i1 = 0;

				System.Xml.XmlAttribute xa;

				// mx-if is converted first and then split on '='. A child is kept only when both
				// sides are equal: "a=a" keeps it and "a=b" removes it. The converted value must
				// contain '=' so that li[1] exists.
				xa = topNode.ChildNodes[i].Attributes["mx-if"];
				if (xa != null) {
					i1 = 1;
					xa.Value = ConvertDataDiv(xa.Value,'=',topNode.ChildNodes[i]);
					string[] li;
					li = xa.Value.Split(new char[]{'='});
					if (li[0] == li[1]) {
						i1 = 0;
					}
				} 
				if (i1 == 1) {
					// After RemoveChild the next sibling shifts into slot i, so i-- makes the loop
					// visit it instead of skipping it.
					topNode.RemoveChild(topNode.ChildNodes[i]);
					i--;
					continue;
				}

				// flg picks how a query is run further down. 0, 2 and 3 go to GetSelectData, 4 to
				// GetGetMap and 10 to GetCount; any other value uses the bitmap in map. The SetMx*
				// calls may set flg and selstr through ref.
				int flg;
				string selstr;
				string bmap;
				string bmapset;
				string widmap;

				flg = 0;
				selstr = "";
				bmap = "";
				bmapset = "";
				widmap = "";

				byte[] map;

				map = null;

				MenteData(xfile,topNode.ChildNodes[i],"mx-mente");

				SetMxSelect(topNode.ChildNodes[i],ref selstr,ref flg);
				SetMxCount(topNode.ChildNodes[i],ref selstr,ref flg);
				SetMxSelects(topNode.ChildNodes[i],ref selstr,ref flg);

				SetMxValue(topNode.ChildNodes[i],"mx-forselect",ref bmap);
				SetMxValue(topNode.ChildNodes[i],"mx-upselect",ref bmapset);
				SetMxValue(topNode.ChildNodes[i],"mx-ranking",ref widmap);
				SetMxValue(topNode.ChildNodes[i],"mx-selsession",ref selstr);

				SetAttributeText(topNode.ChildNodes[i],"mx-setattr");

				// mx-bmap has the form "expr:sessionkey". When the session already holds a node
				// under that key, its content is copied and decoding is skipped. Otherwise the
				// converted expr must be "len,data": for "120,xyz" the base-62 text is decoded and
				// decompressed with length 120, and a length of 0 leaves map null.
				xa = topNode.ChildNodes[i].Attributes["mx-bmap"];
				if (xa != null) {
					i2 = 0;
					string[] tls;
					tls = xa.Value.Split(new char[]{':'});
					if (tls.Length > 1 && (GetSessionValue(tls[1]) !=  null)) {
						System.Xml.XmlNode tlNode;
						tlNode = (System.Xml.XmlNode)GetSessionValue(tls[1]);
						topNode.ChildNodes[i].InnerXml = tlNode.InnerXml;
						i2 = 1;
					}
					if (i2 == 0) {
						string[] mstrg;
						mstrg = ConvertData(tls[0],topNode.ChildNodes[i],null).Split(new char[]{','});
						if (mstrg.Length == 2) {
							int len;
							len = System.Convert.ToInt32(mstrg[0]);
							if (len > 0) {
								byte[] cmap;
								cmap = ByteFunc.ToByte62(mstrg[1]);
								map = bf.DeCompress(cmap,len);
							}
							else
								map = null;
							// A non-empty selstr sends the child into the query branch at 131, and
							// flg 1 makes it take the bitmap path there.
							selstr = "MapList";	
							flg = 1;
							xa = topNode.ChildNodes[i].Attributes["mx-bmapcnt"];
							if (xa != null) {
								int cnt;
								cnt = bf.bm_count(map,0);
								
								xa.Value = cnt.ToString();
							}
						}
					}
				}

				// A non-null map from mx-readitem replaces any map decoded from mx-bmap, and
				// selstr becomes "TreeList".
				xa = topNode.ChildNodes[i].Attributes["mx-readitem"];
				if (xa != null) {
					map = SetReadItem(xfile,topNode.ChildNodes[i],xa.Value);
					if (map != null) {
						selstr = "TreeList";
						flg = 1;
						xa = topNode.ChildNodes[i].Attributes["mx-bmapcnt"];
						if (xa != null) {
							int cnt;
							cnt = bf.bm_count(map,0);	
							xa.Value = cnt.ToString();
						}
					}
				}

				// mx-getmap comes last and therefore overrides the selstr and flg set by the
				// attributes above, forcing GetGetMap.
				xa = topNode.ChildNodes[i].Attributes["mx-getmap"];

				if (xa != null) {
					string gs;
					gs = ConvertDataDiv(xa.Value,'=',topNode.ChildNodes[i]);
					selstr = gs;
					flg = 4;
				}

				// The branches are tried in a fixed order: a non-empty selstr wins over bmap, bmap
				// over bmapset, and bmapset over widmap.
				if (selstr != "") {	

					string func;
					func = "";
					int goon;
					goon = 1;

					// Without mx-go, goon stays 1 and the full query runs. With mx-go, each comma
					// item is converted and compared with the request's "func"; the first match
					// sets goon to its 1-based position and ends the loop, and no match leaves
					// goon at 0.
					xa = topNode.ChildNodes[i].Attributes["mx-go"];
					if (xa != null) {
						goon = 0;
						func = Request.Params["func"];
						string[] mx_go;
						mx_go = xa.Value.Split(new char[]{','});
						for (int z=0;z<mx_go.Length;z++) {
							// An item written as "%key%" has its first and last characters
							// stripped, and the rest becomes the session key with goon set to -2.
							// For "%keep%,a,b" with func "b", goon ends as 3 while selstr stays
							// "keep". Every item must be non-empty for Substring(0,1).
							if (mx_go[z].Substring(0,1) == "%") {
								selstr = mx_go[z].Substring(1,mx_go[z].Length-2);
								goon = -2;
							}
							else {
								string tstr;
								tstr = ConvertData(mx_go[z],null,null);
								if (tstr == func) {
									goon = z+1;
									z = mx_go.Length;
								}
							}
						}
					}
					
					// A non-null conversion of mx-clear sets goon to -1, overriding whatever mx-go
					// chose.
					xa = topNode.ChildNodes[i].Attributes["mx-clear"];
					if (xa != null) {
						string dmy;
						dmy = ConvertData(xa.Value,null,null);
						if (dmy != null) {
							goon = -1;
						}
					}
					
					// goon -2 restores the child's content from the node stored in the session
					// under selstr. If nothing is stored, the content is left as it is.
					if (goon == -2) {
						System.Xml.XmlNode sn;
						sn = (System.Xml.XmlNode)GetSessionValue(selstr);

						if (sn != null) {
							topNode.ChildNodes[i].InnerXml = sn.InnerXml;
						} 
					}
					else if (goon == -1) {
						// For a clear, the node at the mx-map path may have "ronri" and "input"
						// children. Their text is evaluated as XPath against the whole document,
						// and each node found has its text emptied.
						xa = topNode.ChildNodes[i].Attributes["mx-map"];
						if (xa != null) {
							System.Xml.XmlNode mnn;
							mnn = topNode.OwnerDocument.SelectSingleNode(xa.Value);
							if (mnn != null) {
								System.Xml.XmlNode onn;
								System.Xml.XmlNode sm;
								onn = mnn.SelectSingleNode("ronri");
								if (onn != null) {
									sm = topNode.OwnerDocument.SelectSingleNode(onn.InnerText);
									if (sm != null) {
										sm.InnerText = "";
									}
								}
								onn = mnn.SelectSingleNode("input");
								if (onn != null) {
									sm = topNode.OwnerDocument.SelectSingleNode(onn.InnerText);
									if (sm != null) {
										sm.InnerText = "";
									}
								}
							}
						}
					}
					else if (goon == 1) {		
						string strxml;
						strxml = "";
						int ctype;
						ctype = 0;

						// GetXmlTable supplies the source string and sets ctype, which the later
						// calls use to build child nodes. An empty string skips every query below,
						// but the post-processing at 372 still runs.
						strxml = GetXmlTable(topNode.ChildNodes[i],ref ctype);

						if (strxml != "") {
							string uval;
							uval = "";

							xa = topNode.ChildNodes[i].Attributes["mx-map"];
							if (xa != null) {
								System.Xml.XmlNode mnn;
								mnn = topNode.OwnerDocument.SelectSingleNode(xa.Value);
								if (mnn != null) {
									// The converted source is split on '^', and its first part
									// becomes odoc for SetChildNodeByMapAddKensaku. That call
									// happens only when GetMapBySelect returns a map.
									strxml = ConvertDataDiv(strxml,'^',topNode.ChildNodes[i]);
									string[] strd;
									strd = strxml.Split(new char[]{'^'});
									string odoc;
									odoc = strd[0];
									selstr = ConvertDataDiv(selstr,'=',topNode.ChildNodes[i]);
									map = GetMapBySelect(bf,xfile,strxml,selstr,topNode.ChildNodes[i],mnn,pr);
									if (map != null)
										SetChildNodeByMapAddKensaku(bf,topNode,topNode.ChildNodes[i],xfile,map,mnn,ctype,odoc,pr);
								}
							} 
							else {
								xa = topNode.ChildNodes[i].Attributes["mx-data"];
								if (xa != null) {
									strxml = ConvertDataDiv(strxml,'^',topNode.ChildNodes[i]);
									selstr = ConvertDataDiv(selstr,'=',topNode.ChildNodes[i]);
									int daya;
									// Without a valid integer in mx-data, the limit passed to
									// GetCodeDatas stays 1000, because the conversion failure is
									// swallowed.
									daya = 1000;
									try {
										daya = System.Convert.ToInt32(xa.Value);
									} catch {
									}
									string rel;
									rel = GetCodeDatas(xfile,strxml,selstr,daya);
									topNode.ChildNodes[i].InnerXml = rel;
								} else {
									string[] dargs;
									// A source with no ':' is a single table queried through one
									// RtObject. A source with ':' is a chain handled in the else
									// branch at 335.
									dargs = strxml.Split(new char[]{':'});
									if (dargs.Length == 1) {
										dargs[0] = ConvertDataDiv(dargs[0],'^',topNode.ChildNodes[i]);
										xdbrtlib.RtObject rtObj;
										rtObj = null;
										if (xfile.localflg == 0)
											rtObj = xfile.GetMyRtObject(dargs[0]);
										else
											rtObj = xfile.GetMyRtObject(dargs[0]);

										if (rtObj != null) {
											if (flg == 0) {
												uval = GetSelectData(xfile,rtObj,dargs[0],bf,selstr,topNode.ChildNodes[i],flg);
											}
											else if (flg == 2) {
												uval = GetSelectData(xfile,rtObj,dargs[0],bf,selstr,topNode.ChildNodes[i],flg);
											}
											else if (flg == 3) {
												uval = GetSelectData(xfile,rtObj,dargs[0],bf,selstr,topNode.ChildNodes[i],flg);
											}
											else if (flg == 4) {
												uval = GetGetMap(xfile,rtObj,dargs[0],bf,selstr,topNode.ChildNodes[i]);
											}
											else if (flg == 10) {
												GetCount(xfile,rtObj,dargs[0],bf,selstr,topNode.ChildNodes[i]);
											}
											else if (map != null) {
												// The bitmap path: mx-maketree builds tree output
												// from the map, and otherwise the rows the map
												// selects are read and turned into nodes.
												xa = topNode.ChildNodes[i].Attributes["mx-maketree"];
												if (xa != null) {
													System.Collections.ArrayList tval;
													tval = GetListTreeData(xfile,topNode.ChildNodes[i],xa.Value);
													uval = MakeListTreeData(map,tval);
												} else {
													int loc;
													int len;
													loc = -1;
													len = 0;
											
													// mx-page is "start,length", and each part is
													// converted separately. A null conversion keeps the
													// defaults loc -1 and len 0. At least two comma
													// fields are required.
													xa = topNode.ChildNodes[i].Attributes["mx-page"];
													if (xa != null) {
														string[] x;
														x = xa.Value.Split(new char[]{','});
														x[0] = ConvertData(x[0],topNode.ChildNodes[i],null);
														if (x[0] != null) {
															loc = System.Convert.ToInt32(x[0]);
														}
														x[1] = ConvertData(x[1],topNode.ChildNodes[i],null);
														if (x[1] != null) {
															len = System.Convert.ToInt32(x[1]);
														}
													}

													string[][] pathinfo;
													pathinfo = rtObj.GetPathInfo(dargs[0],null,0);

													string xmldoc;
													xmldoc = rtObj.GetBaseXml(dargs[0]);

													string[][] tidat;
													tidat = rtObj.GetDatasByMap(dargs[0],pathinfo,map,loc,len);

													if (tidat != null) {
														string[][] amap;
														string[] atable;
														amap = null;
														atable = null;

														int addlen;
														addlen = -1;

														// mx-addchilds lets GetAddChilds attach extra data
														// to the rows in tidat; atable and addlen are filled
														// through ref.
														xa = topNode.ChildNodes[i].Attributes["mx-addchilds"];
														if (xa != null) {
															amap = GetAddChilds(xfile,topNode.ChildNodes[i],xa.Value,rtObj,pathinfo,ref addlen,tidat,ref atable);
														}

														uval = MakeNodesByDat(xmldoc,pathinfo,tidat,atable,amap);

													} else {
														uval = "";
													}							
												}
											} 
											else {
	
												uval = "";
											}					
										}
									}
									else {
										System.Xml.XmlNode val;
										val = null;



										string[] rargs;
										// selstr holds one "field=value" per ':'-separated source,
										// in the same order as dargs. For example, dargs "A:B"
										// pairs with selstr "k=v:k2=v2". Each value is converted
										// against the top node of the previous step's result (null
										// on the first step), so a step that returns "" leaves val
										// from the step before.
										rargs = selstr.Split(new char[]{':'});

										for (int x=0;x<dargs.Length;x++) {
											string[] args;
											args = rargs[x].Split(new char[]{'='});
											args[1] = ConvertData(args[1],val,null);
											xdbrtlib.RtObject rtObj;
											rtObj = xfile.GetMyRtObject(dargs[x]);

											uval = rtObj.GetNodes(dargs[x],args[0],args[1]);

											if (uval != "")
												val = GetTopNode(uval,1);
										}
									}

									System.Xml.XmlNode snn;
									snn = null;
									if (uval != "") {
										snn = GetTopNode(uval,ctype);
									}	

									// snn is null when no query produced output. In that case
									// SetXmlData fills the child as a fallback after
									// SetChildNodeByMapAddKensaku.
									SetChildNodeByMapAddKensaku(bf,topNode,topNode.ChildNodes[i],xfile,snn,ctype,"",pr);

									if (snn == null) {
										SetXmlData(xserver,xfile,flow,topNode.ChildNodes[i],pr);
									}
								}
							}
						}

						// These handlers run after every goon 1 pass, whether or not a query
						// produced data.
						SetChildNodeData(topNode.ChildNodes[i],"mx-setchild",ctype);
						SetChildNodeAttr(topNode.ChildNodes[i],"mx-setchildattr",ctype);
						MakeDoc(xfile,topNode.ChildNodes[i],"mx-makedoc");
						UpdAll(xfile,topNode.ChildNodes[i],"mx-updall");
						AddInfoFunc(xfile,topNode.ChildNodes[i],"mx-addinfo");
						ChildCnvData(xfile,pr,topNode.ChildNodes[i],"mxp-childcnv");
						SaveNodeData(xserver,xfile,flow,topNode,topNode.ChildNodes[i],"mx-save",pr);

					}
					
					else if (goon == 2) {
						// goon values 2, 4, 5 and 0 all go to SetChildNodeByMapAddRonri; only 4
						// and 5 pass the request's func. goon 3 recalculates, and values above 5
						// reach none of these calls.
						SetChildNodeByMapAddRonri(xfile,null,bf,topNode,topNode.ChildNodes[i],"",pr);
					}
					else if (goon == 3) {
						SetChildNodeByMapRecalc(bf,xfile,topNode,topNode.ChildNodes[i],pr);
					}
					else if (goon == 4) {
						SetChildNodeByMapAddRonri(xfile,null,bf,topNode,topNode.ChildNodes[i],func,pr);
					}
					else if (goon == 5) {
						SetChildNodeByMapAddRonri(xfile,null,bf,topNode,topNode.ChildNodes[i],func,pr);
					}
					else if (goon == 0) {
						SetChildNodeByMapAddRonri(xfile,null,bf,topNode,topNode.ChildNodes[i],"",pr);
					}
					
					// This and the password check run whatever goon was chosen, including -1 and
					// -2.
					RemoveChildKenCtrl(topNode.ChildNodes[i],"mx-remove");

					int wid;
					wid = 1;

					// With mx-gocheck, CheckPasswd runs only when GetSaveButtons returns non-null.
					// Without it, CheckPasswd always runs.
					xa = topNode.ChildNodes[i].Attributes["mx-gocheck"];
					if (xa != null) {
						wid = 0;
						string btt;

						btt = GetSaveButtons(xa.Value);
						if (btt != null)
							wid = 1;
					}

					if (wid == 1) {
						CheckPasswd(xfile,topNode.ChildNodes[i],"mx-checkpasswd");
					}

				}
				else if (bmap != "") {
					string xstr;
					xstr = "";
					// mx-xml is preferred over mx-xmls, and without either the loop is skipped.
					xa = topNode.ChildNodes[i].Attributes["mx-xml"];
					if (xa != null) {
						xstr = xa.Value;
					} else {
						xa = topNode.ChildNodes[i].Attributes["mx-xmls"];
						if (xa != null) {
							xstr = xa.Value;
						}
					}
					string ftag;
					ftag = "data";
					xa = topNode.ChildNodes[i].Attributes["mx-fortag"];
					if (xa != null) {
						ftag = xa.Value;
					}
					if (xstr != "") {
						xstr = ConvertDataDiv(xstr,'^',topNode.ChildNodes[i]);
						xdbrtlib.RtObject rtObj;
						rtObj = xfile.GetMyRtObject(xstr);
						if (rtObj != null) {
							string[] bnm;
							// mx-forselect must hold at least six comma fields. [0] is a field
							// name and [1] is the start value (converted). [2] is the step given
							// to ForIncData, [3] is the count, and [5] is a suffix for the query.
							// For "id,10,1,3,x,s", three queries run, the first being "id=10s".
							bnm = bmap.Split(new char[]{','});
							bnm[1] = ConvertData(bnm[1],topNode.ChildNodes[i],null);
							int fcnt;
							fcnt = System.Convert.ToInt32(bnm[3]);
							for (int z=0;z<fcnt;z++) {
								string dv;
								dv = GetSelectData(xfile,rtObj,xstr,bf,bnm[0]+"="+bnm[1]+bnm[5],topNode.ChildNodes[i],0);	
								System.Xml.XmlNode wn;
								// Each result is wrapped in a new element named by mx-fortag
								// (default "data"). Its mx-kdata attribute records the key value
								// used for that query.
								wn = topNode.OwnerDocument.CreateNode(System.Xml.XmlNodeType.Element,ftag,"");
								System.Xml.XmlAttribute xa2;
								xa2 = topNode.OwnerDocument.CreateAttribute("mx-kdata");
								xa2.Value = bnm[1];
								wn.Attributes.Append(xa2);
								wn.InnerXml = dv;
								topNode.ChildNodes[i].AppendChild(wn);
								bnm[1] = ForIncData(bnm[1],bnm[2]);
							}
						}
					}				
				}
				else if (bmapset != "") {
					string xstr;
					xstr = "";
					xa = topNode.ChildNodes[i].Attributes["mx-xml"];
					if (xa != null) {
						xstr = xa.Value;
					} else {
						xa = topNode.ChildNodes[i].Attributes["mx-xmls"];
						if (xa != null) {
							xstr = xa.Value;
						}
					}
					xa = topNode.ChildNodes[i].Attributes["mx-fortag"];
					string ftag2;
					ftag2 = "";
					if (xa != null) {
						ftag2 = xa.Value;
					}
					if (xstr != "") {
						xstr = ConvertDataDiv(xstr,'^',topNode.ChildNodes[i]);
						xdbrtlib.RtObject rtObj;
						rtObj = xfile.GetMyRtObject(xstr);
						if (rtObj != null) {
							string[] bnm;
							bnm = bmapset.Split(new char[]{','});
							// For mx-upselect, fields 3 and 4 are converted. The node found from
							// field 1 has field 2 evaluated as XPath against each of its children.
							bnm[3] = ConvertData(bnm[3],topNode.ChildNodes[i],null);
							bnm[4] = ConvertData(bnm[4],topNode.ChildNodes[i],null);
							System.Xml.XmlNode f;
							f = GetUpDataNode(topNode.ChildNodes[i],bnm[1]);
							if (f != null) {
								for (int j=0;j<f.ChildNodes.Count;j++) {
									System.Xml.XmlNode g;
									g = f.ChildNodes[j].SelectSingleNode(bnm[2]);
								}
							}
						}
					}				
				} else if (widmap != "") {
					SetRankingData(xfile,topNode.ChildNodes[i],widmap);
				}
				else {
					// saveflg becomes 1 when a handler below has produced the child's content.
					// SetXmlData at 655 runs only while it stays 0.
					int saveflg;
					saveflg = 0;
					int go;
					go = 1;
					
					xa = topNode.ChildNodes[i].Attributes["mx-gocheck"];
					if (xa != null) {
						go = 0;
						string btt;
						btt = GetSaveButtons(xa.Value);

						if (btt != null)
							go = 1;
					}

					if (go == 1) {
						// mx-check without mx-xml only sets saveflg. With mx-xml, a non-zero
						// CheckInput result replaces the content with a LoginErr element and also
						// blocks SetXmlData.
						xa = topNode.ChildNodes[i].Attributes["mx-check"];
						if (xa != null) {
							saveflg = 1;
							xa = topNode.ChildNodes[i].Attributes["mx-xml"];
							if (xa != null) {		
								saveflg = 0;
								saveflg = CheckInput(xfile,xa.Value,topNode.ChildNodes[i].Attributes["mx-check"].Value);
								if (saveflg != 0)
									topNode.ChildNodes[i].InnerXml = "<LoginErr/>";
							}
						}
					}

					AddNodeFunc(xfile,topNode.ChildNodes[i],"mx-addnode");

					xa = topNode.ChildNodes[i].Attributes["mx-inputcheck"];
					if (xa != null) {
						xa.Value = ConvertData(xa.Value,null,null);
					}

					SetTableInfo(xfile,topNode.ChildNodes[i],"mx-tableinfo");
					SetKeyInfo(xfile,topNode.ChildNodes[i],"mx-keyinfo");

					SetSet(topNode.ChildNodes[i],"mx-set",ref saveflg);

					xa = topNode.ChildNodes[i].Attributes["mx-selsession"];
					if (xa != null) {
						string[] cargs;
						cargs = xa.Value.Split(new char[]{':'});
						System.Xml.XmlNode tlNode;
						// Here mx-selsession must hold at least three ':' fields, and the third is
						// the session key. Both the content and the attributes of the stored node
						// are copied onto the child.
						tlNode = (System.Xml.XmlNode)GetSessionValue(cargs[2]);
						if (tlNode != null) {
							topNode.ChildNodes[i].InnerXml = tlNode.InnerXml;
							SetAllAttribute(topNode.ChildNodes[i],tlNode);
						}
					}

					xa = topNode.ChildNodes[i].Attributes["mx-sets"];
					if (xa != null) {	
						SetsChildData(xa.Value,topNode.ChildNodes[i]);
						saveflg = 1;
					}

					GetSdiMap(xfile,topNode.ChildNodes[i],"mx-getsdimap");

					DelMap(xfile,topNode.ChildNodes[i],"mx-delmap");

					SetsDefAttr(topNode.ChildNodes[i],"mx-defattr");

					SetNodes(topNode.ChildNodes[i],"mx-setnodes");

					AddChildFunc(xfile,topNode.ChildNodes[i],topNode.ChildNodes[i],"mx-addchild",0);
					AddChildFunc(xfile,topNode.ChildNodes[i],topNode.ChildNodes[i],"mx-addchilds",1);

					xa = topNode.ChildNodes[i].Attributes["mx-file"];
					if (xa != null) {
						if (SetNodeFile(topNode.ChildNodes[i],xa.Value) == 0)
							saveflg = 1;
					}

					SetXmlFile(xfile,topNode.ChildNodes[i],"mx-xmlfile");
					SetRRK(xfile,flow,topNode.ChildNodes[i],"mx-rrk",pr);

					xa = topNode.ChildNodes[i].Attributes["mx-count"];
					if (xa != null) {
						// mx-count is filled only when the child has no text yet. The count is the
						// number of set bits found by bm_count after AddKansi adjusts the table's
						// full map.
						if (topNode.ChildNodes[i].InnerText == "") {
							string cc;
							cc = ConvertDataDiv(xa.Value,'^',topNode.ChildNodes[i]);
							xdbrtlib.RtObject rtObj;
							rtObj = xfile.GetMyRtObject(cc);
							byte[] cntmap;
							cntmap = rtObj.GetAllMap(cc);
							if (cntmap != null) {
								cntmap = AddKansi(bf,cntmap,topNode.ChildNodes[i]);
								int maxp;
								maxp = bf.bm_count(cntmap,0);
								topNode.ChildNodes[i].InnerText = maxp.ToString();
							}
						}
					}

					xa = topNode.ChildNodes[i].Attributes["mx-document"];
					if (xa != null) {
						GetPatDocument(xfile,topNode.ChildNodes[i],xa.Value);
						saveflg = 1;
					}

					AddChildAttr(topNode.ChildNodes[i],"mx-addchildattr");
					SetBase(xfile,topNode.ChildNodes[i],"mx-setbase");
					SetCalender(xfile,topNode.ChildNodes[i],"mx-calender");
					GetServerFiles(xfile,topNode.ChildNodes[i],"mx-files");
					SetKensakuSiki(topNode.ChildNodes[i],"mx-siki");
					GetFileString(xfile,topNode.ChildNodes[i],"mx-getfilestring");

					AddLayItem(xfile,topNode.ChildNodes[i],"mx-addlay");
					DelLayItem(xfile,topNode.ChildNodes[i],"mx-dellay");
					SaveLayItem(xfile,topNode.ChildNodes[i],"mx-savelay");
					SetFlow(xfile,topNode.ChildNodes[i],"mx-flow");

					xa = topNode.ChildNodes[i].Attributes["mx-toflow"];
					if (xa != null) {
						SetToFlow(xfile,topNode.ChildNodes[i],xa.Value);
						saveflg = 1;
					}

					FlowStat(xfile,topNode.ChildNodes[i],"mx-flowstat");

					AddInfoFunc(xfile,topNode.ChildNodes[i],"mx-addinfo");

					EditTable(topNode.ChildNodes[i],"mx-edit");

					xa = topNode.ChildNodes[i].Attributes["mx-savefile"];
					if (xa != null) {
						SaveRirekiFile(xserver,xfile,flow,topNode.ChildNodes[i],xa.Value,pr);
						saveflg = 1;
					}

					xa = topNode.ChildNodes[i].Attributes["mx-loadfile"];
					if (xa != null) {
						LoadFile(xfile,flow,topNode.ChildNodes[i],xa.Value,pr);
						saveflg = 1;
					}

					SaveNode(xfile,topNode.ChildNodes[i],"mx-savenode");

					SaveNodeData(xserver,xfile,flow,topNode,topNode.ChildNodes[i],"mx-save",pr);
					SaveNodeDatas(xfile,topNode.ChildNodes[i],"mx-saves");
					UpdNodeDatas(xfile,topNode.ChildNodes[i],"mx-upd");
					
					if (saveflg == 0) {
						
						xa = topNode.ChildNodes[i].Attributes["mx-envfile"];
						if (xa != null) {
							// The optional mx-envfile is loaded into m_edoc under m_envpath's
							// Patent folder before SetXmlData, and m_edoc is reset to null right
							// after it.
							m_edoc = new System.Xml.XmlDocument();
							m_edoc.Load(m_envpath+"\\Patent\\"+xa.Value);
						}
						SetXmlData(xserver,xfile,flow,topNode.ChildNodes[i],pr);
						m_edoc = null;
					}

					// mx-aftersave is handled after the SetXmlData decision, whatever saveflg is.
					SaveNodeData(xserver,xfile,flow,topNode,topNode.ChildNodes[i],"mx-aftersave",pr);

				}

				// This runs for every child that survived mx-if, whichever branch it took, so each
				// stores its final state. mx-session stores the node itself.
				xa = topNode.ChildNodes[i].Attributes["mx-session"];
				if (xa != null) {	
					SetSessionValue(xa.Value,topNode.ChildNodes[i]);
				}

				xa = topNode.ChildNodes[i].Attributes["mx-selsession"];
				if (xa != null) {	
					SaveSession(xa.Value,topNode.ChildNodes[i]);
				}

			}
		}

	/// <summary>
	/// Returns true on the first exact, case-sensitive match, and false for an empty array.
	/// </summary>
	public bool IsAttrs(string[] attrs,string attr) {
		for (int i=0;i<attrs.Length;i++) {
			if (attrs[i] == attr)
				return true;
		}
		return false;
	}
		
	public void DeleteReadAttr(System.Xml.XmlNode topNode) {
		// Removes every attribute whose name starts with "mx-", on the node and on all element
		// descendants.
		DeleteReadAttr(topNode,null,0);
	}

	/// <summary>
	/// With flg 0, names that start with deltag are removed: "mx-if" goes, but "data-mx" stays
	/// because IndexOf returns 5. Any other flg removes only an exact name match. The attributes
	/// are scanned from the end because RemoveAt shifts later indices.
	/// </summary>
	public void DeleteReadAttr(System.Xml.XmlNode topNode,string deltag,int flg) {
		if (deltag == null)
			deltag = "mx-";

		for (int z=topNode.Attributes.Count-1;z>-1;z--) {
			int ne;
			ne = 0;
			if (flg == 0 ) {
				ne = topNode.Attributes[z].Name.IndexOf(deltag);
			} else {
				if (topNode.Attributes[z].Name == deltag)
					ne = 0;
				else 
					ne = -1;
			}

			if (ne == 0) {
				topNode.Attributes.RemoveAt(z);
			}
		}

		for (int i=0;i<topNode.ChildNodes.Count;i++) {
			if (topNode.ChildNodes[i].NodeType == System.Xml.XmlNodeType.Element) {
				DeleteReadAttr(topNode.ChildNodes[i],deltag,flg);
			}
		}

	}	
	public byte[] GetPdfData(xdbrtlib.XdbFile xfile,string[] tinfo,string co) {

		xdbrtlib.RtObject rtObject;

		// The RtObject for the given co and "zindex" renders tinfo to PDF using the XdbFile's xsl
		// path.
		rtObject = xfile.GetMyRtObject(co,"zindex");

		byte[] cnv;

		cnv = rtObject.GetPatPdf(co,"zindex",tinfo,xfile.m_xslpath);

		return cnv;

	}	

	public byte[] MakePdfData(xdbrtlib.XdbFile xfile,string xmsg,string[] tinfo,string co) {

		xdbrtlib.RtObject rtObject;

		rtObject = xfile.GetMyRtObject();

		byte[] cnv;

		cnv = rtObject.MakePdfData(xmsg,tinfo);

		return cnv;

	}	

	public byte[] MakePdfDatas(xdbrtlib.XdbFile xfile,string xmsg,string[][] tinfos,string co) {

		xdbrtlib.RtObject rtObject;

		rtObject = xfile.GetMyRtObject();

		// A null tinfos is replaced with the RtObject's sample data before rendering.
		if (tinfos == null)
			tinfos = rtObject.GetSampleDatas();

		byte[] cnv;

		cnv = rtObject.MakePdfDatas(xmsg,tinfos);

		return cnv;

	}	

	public byte[] GetPatImage(xdbrtlib.XdbFile xfile,string[] tinfo,string co,string iid) {

		xdbrtlib.RtObject rtObject;

		// Fetches the image identified by iid through the co and "zindex" RtObject, in the same
		// way as GetPdfData.
		rtObject = xfile.GetMyRtObject(co,"zindex");

		byte[] cnv;

		cnv = rtObject.GetPatImage(co,"zindex",tinfo,iid);

		return cnv;

	}	
	public class SaveFileInfo {
		public byte[] buf;
		public string fname = "";
	}
	/// <summary>
	/// Each field keeps its default unless the node has an attribute of the same name. nvalue is
	/// never read from the node.
	/// </summary>
	public class IncAttr {
		public string reset = "year";
		public string rkey = "now";
		public string rvalue = "0001";
		public string rout = "0000";
		public string nvalue = "";
		public IncAttr(System.Xml.XmlNode cNode) {
			System.Xml.XmlAttribute xa;
			xa = cNode.Attributes["reset"];
			if (xa != null) {
				this.reset = xa.Value;
			}
			xa = cNode.Attributes["rkey"];
			if (xa != null) {
				this.rkey = xa.Value;
			}
			xa = cNode.Attributes["rvalue"];
			if (xa != null) {
				this.rvalue = xa.Value;
			}
			xa = cNode.Attributes["rout"];
			if (xa != null) {
				this.rout = xa.Value;
			}
		}

	}

	public class EnvOrganize {
		public string ucotable = "";
		public string gcotable = "";
		public string lcotable = "";
		/// <summary>
		/// Builds "co^table" for the group, user and userlevel entries, and leaves a field "" when
		/// either part is empty. co and table are not reset between entries, so a missing element
		/// reuses the value read for the previous type.
		/// </summary>
		public EnvOrganize(System.Xml.XmlNode topNode) {
			string co;
			string table;

			co = "";
			table = "";

			System.Xml.XmlNode xn;

			xn = topNode.SelectSingleNode("Organizes/Organize[type='group']/co");
			if (xn != null)
				co = xn.InnerText;
			xn = topNode.SelectSingleNode("Organizes/Organize[type='group']/table");
			if (xn != null)
				table = xn.InnerText;
			if (co != "" && table != "") {
				this.gcotable = co + "^" + table; 
			}

			xn = topNode.SelectSingleNode("Organizes/Organize[type='user']/co");
			if (xn != null)
				co = xn.InnerText;
			xn = topNode.SelectSingleNode("Organizes/Organize[type='user']/table");
			if (xn != null)
				table = xn.InnerText;
			if (co != "" && table != "") {
				this.ucotable = co + "^" + table; 
			}

			xn = topNode.SelectSingleNode("Organizes/Organize[type='userlevel']/co");
			if (xn != null)
				co = xn.InnerText;
			xn = topNode.SelectSingleNode("Organizes/Organize[type='userlevel']/table");
			if (xn != null)
				table = xn.InnerText;
			if (co != "" && table != "") {
				this.lcotable = co + "^" + table; 
			}


		}

	}
	/// <summary>
	/// Orders string arrays by column no. "inc" sorts ascending, and any other sort value reverses
	/// the operands to sort descending.
	/// </summary>
	public class DataComparer : System.Collections.IComparer {
		public int no;
		public string sort = "inc";
		public int Compare(object x, object y)
		{
			string[] va;
			string[] vb;
			va = (string[])x;
			vb = (string[])y;
			int fl;
			fl = 0;
			if (this.sort == "inc") {
				fl = va[no].CompareTo(vb[no]);
			}
			else {
				fl = vb[no].CompareTo(va[no]);
			}
			return fl;
		}
	}

	public class TreeItemInfo {
		public string[][] tidat;
		public byte[][] mmap;
		public HTable hts;
		public string[] key;
		public int type = -1;
		public int ttype = -1;
		public int len = -1;
		public string table = "";
		public string tag = "";
		/// <summary>
		/// hts must be set first. key is always reallocated, but mmap is allocated only when null,
		/// and every slot up to the key count is cleared.
		/// </summary>
		public void SetKeyList() {
			key = new string[hts.hsidx.Count];
			if (mmap == null)
				mmap = new byte[hts.hsidx.Count][];
			for (int i=0;i<hts.hsidx.Count;i++) {
				HTable.HTableObj hto;
				hto = (HTable.HTableObj)hts.hsidx[i];
				key[i] = hto.key;
				mmap[i] = null;
			}

		}
		/// <summary>
		/// maps alternates Shift-JIS key bytes with their bitmaps. Five entries give two keys,
		/// because the odd trailing entry is dropped by the integer division.
		/// </summary>
		public void SetMaps(byte[][] maps) {
			System.Text.Encoding enc;
			enc = System.Text.Encoding.GetEncoding("SHIFT-JIS");
			key = new string[maps.Length/2];
			mmap = new byte[maps.Length/2][];
			for (int i=0;i<key.Length;i++) {
				key[i] = enc.GetString(maps[i*2]);
				mmap[i] = maps[i*2+1];
			}
		}
		
	}
	public class TreeSetData {
		public int cnt = 0;
		public string title = "";
		public string pid = "";
		public string id = "";

	}
	public class PatKeyInfo {
		public string Key = "";
		public int Type = -1;
		public PatKeyInfo(string key,int type) {
			this.Key = key;
			this.Type = type;
		
		}

	}


}
}
