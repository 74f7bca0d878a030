/*
 * Expands a template XML tree in place. For each child element of the given node, it reads `mx-`
 * attributes as instructions: the element is dropped or kept, filled from database objects,
 * bitmaps, session values or files, and saved. A key and type gathered from several attributes
 * (later ones overwrite earlier ones) pick one of five paths: a search driven by request
 * parameters, a `mx-forselect` loop, a `mx-upselect` pass, ranking, or a long fixed chain of
 * per-attribute handlers. Elements that a step has not already filled are processed again by a
 * recursive call on the element itself. Session values are stored after all other steps for the
 * element have run.
 */
namespace WelleLix {
using System;
using System.Xml;
using System.Collections;
using System.Web;



/*==============================================================*/
/* APIアプリケーションFuncs操作クラス                           */
/*==============================================================*/
public partial class Funcs {

	/// <summary>
	/// Processes the direct children of `topNode` one at a time and changes the tree in place.
	/// `xserver`, `flow` and `pr` are only passed through to the save, load and history helpers and
	/// to the recursive calls. `xfile` supplies the `RtObject` table objects. Nothing is returned;
	/// all results end up as inner XML, inner text or attribute values on the children.
	/// </summary>
	public void SetXmlData ( xdbrtlib.XdbServer xserver , xdbrtlib.XdbFile xfile , string flow, XmlNode topNode , EvsaVik.PatReki pr ) 
	{
		// One `ByteFunc` instance serves every bitmap step in this call: decompression,
		// `bm_count`, map selection and `AddKansi`.
		EvsaVik.ByteFunc blib = new EvsaVik.ByteFunc ();
		// `ChildNodes.Count` is read again on every pass because children can be removed while the
		// loop runs. Non-element children such as text or comments are skipped.
		for ( int ic = 0 ; ic < topNode.ChildNodes.Count ; ic ++ ) {
			if ( topNode.ChildNodes[ic].NodeType == XmlNodeType.Element ) {
				int iz;
				// `ix` set to 1 means the element is removed. It only becomes 1 when `mx-if` is
				// present and its two sides differ after conversion.
				int ix = 0;
				XmlAttribute xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-if"];
				if ( xcon != null ) {
					ix = 1;
					// The converted condition is written back into the attribute before splitting.
					// The value is expected to contain '='. For example, if both sides convert to
					// the same text, as in "a=a", the element is kept; "a=b" removes it.
					xcon.Value = ConvertDataDiv ( xcon.Value , '=' , topNode.ChildNodes[ic] );
					string[] buf = xcon.Value.Split ( '=' );
					if ( buf[0] == buf[1] ) {
						ix = 0;
					}
				}
				if ( ix == 1 ) {
					// After removal the next sibling moves into index `ic`. Decrementing `ic`
					// makes the loop's `ic++` land on that sibling instead of skipping it.
					topNode.RemoveChild ( topNode.ChildNodes[ic] );
					ic --;
				}
				else {
					// `iType` 0 is a plain select. The attributes below can raise it to 1 (bitmap
					// list), 4 (`mx-getmap`), 11 (auto select) or 12 (auto count). The `SetMx*`
					// helpers may set other values by reference.
					int iType = 0;
					string szKey = "";
					string szSelect = "";
					string szUpd = "";
					string szRank = "";

					// These steps run on every kept element before any branch is chosen. The
					// `SetMx*` calls fill `szKey`/`iType` and the three selector strings by
					// reference. A later call that sets `szKey` replaces what an earlier one set.
					MenteData ( xfile , topNode.ChildNodes[ic] , "mx-mente" );
					byte [] rgByte = null;
					GetSession ( topNode.ChildNodes[ic] , "mx-getsession" );

					SetMxSelect ( topNode.ChildNodes[ic] , ref szKey , ref iType );
					SetMxCount ( topNode.ChildNodes[ic] , ref szKey , ref iType );
					SetMxSelects ( topNode.ChildNodes[ic] , ref szKey , ref iType );
					SetMxValue ( topNode.ChildNodes[ic] , "mx-forselect" , ref szSelect );
					SetMxValue ( topNode.ChildNodes[ic] , "mx-upselect" , ref szUpd );
					SetMxValue ( topNode.ChildNodes[ic] , "mx-ranking" , ref szRank );
					SetMxValue ( topNode.ChildNodes[ic] , "mx-selsession" , ref szKey );
					SetAttributeText ( topNode.ChildNodes[ic] , "mx-setattr" );

					// `mx-bmap` has the form "expression:sessionKey". A node stored in the session
					// under the second part wins. Otherwise the first part is converted to
					// "size,text" and decompressed into the bitmap `rgByte`.
					xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-bmap"];
					if ( xcon != null ) {
						int ch = 0;

						string[] buf = xcon.Value.Split ( ':' );
						// When a session node exists, its children replace the element's content
						// and no bitmap is built. `szKey` and `iType` are then left as the earlier
						// steps set them.
						if ( buf.Length > 1 && GetSessionValue ( buf[1] ) != null ) {
							XmlNode xWk = (XmlNode)GetSessionValue ( buf[1] );
							topNode.ChildNodes[ic].InnerXml = xWk.InnerXml;
							ch = 1;
						}
						if ( ch == 0 ) {
							string szDat = ConvertData ( buf[0] , topNode.ChildNodes[ic] , null );
							string[] ary = szDat.Split ( ',' );
							// Only a converted value with exactly one comma is used. A size of
							// zero or less gives a null bitmap, but the key is still set to
							// "MapList" with type 1.
							if ( ary.Length == 2 ) {
								int iSize = Convert.ToInt32 ( ary[0] );
								if ( iSize > 0 ) {
									byte[] rgByte62 = EvsaVik.ByteFunc.ToByte62 ( ary[1] );
									rgByte = blib.DeCompress ( rgByte62 , iSize );
								}
								else {
									rgByte = null;
								}

								szKey = "MapList";
								iType = 1;

								xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-bmapcnt"];
								if ( xcon != null ) {
									// `mx-bmapcnt` receives the count that `bm_count` returns for
									// the decoded bitmap, as a decimal string.
									int ij = blib.bm_count ( rgByte , 0 );
									xcon.Value = ij.ToString ();
								}
							}
						}
					}
					xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-readitem"];
					if ( xcon != null ) {
						// `mx-readitem` replaces any bitmap from `mx-bmap`. The key becomes
						// "TreeList" only when `SetReadItem` returns a bitmap, so a null result
						// keeps the earlier key and type.
						rgByte = SetReadItem ( xfile , topNode.ChildNodes[ic] , xcon.Value );
						if ( rgByte != null ) {
							szKey = "TreeList";
							iType = 1;

							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-bmapcnt"];
							if ( xcon != null ) {
								int ij = blib.bm_count ( rgByte , 0 );
								xcon.Value = ij.ToString ();
							}
						}
					}

					// フルテキスト検索
					xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-getmap"];
					// The converted search expression itself becomes the key, with type 4, and
					// overrides the bitmap key set above.
					if ( xcon != null ) {
						string szutf = ConvertDataDiv ( xcon.Value , '=' , topNode.ChildNodes[ic] );
						szKey = szutf;
						iType = 4;
					}
					xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-autoselect"];
					// `mx-autoselect` and `mx-autocount` are checked in that order. If both are
					// present, `mx-autocount` wins with type 12 and its own value as the key.
					if ( xcon != null ) {
						szKey = xcon.Value;
						iType = 11;
					}
					xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-autocount"];
					if ( xcon != null ) {
						szKey = xcon.Value;
						iType = 12;
					}
					// Elements with a key take the search branches below; the others run the
					// per-element steps of the last branch.
					if ( szKey != "" ) {

						string szIt = "";
						// `ji` selects the action in the chain below. The default 1 runs the full
						// search when neither `mx-go`, `mx-goken` nor `mx-clear` is present.
						int ji = 1;
						xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-go"];
						if ( xcon != null ) {
							ji = 0;
							// The request's "func" parameter is compared with each converted
							// `mx-go` entry. `ji` starts at 0 so that no match means the redisplay
							// branch for keys and inputs.
							szIt = Request.Params["func"];
							string[] ary = xcon.Value.Split ( ',' );
							for ( iz = 0 ; iz < ary.Length ; iz ++ ) {
								// An entry starting with '%' names a session key. `Substring(1,
								// Length-2)` drops the first and last characters, so "%abc%" gives
								// "abc", and `ji` becomes -2. The loop goes on, so a later
								// matching entry still replaces `ji`.
								if ( ary[iz].Substring(0,1) == "%" ) {
									szKey = ary[iz].Substring ( 1 , ary[iz].Length-2 );
									ji = -2;
								}
								else {
									string szBuf = ConvertData ( ary[iz] , null , null );
									if ( szBuf == szIt ) {
										// A match sets `ji` to the 1-based position and ends the
										// loop by moving `iz` to the end. For "a,b,c" with func
										// equal to converted "b", `ji` is 2: input redisplay.
										ji = iz + 1;
										iz = ary.Length;
									}
								}
							}
						}
						xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-goken"];
						if ( xcon != null ) {
							// 検索条件のないときクリア
							ji = 0;
							// `mx-goken` discards any result from `mx-go`. Every listed request
							// parameter that is present sets `ji`, so the last present one wins.
							// For "p,q" with both present, `ji` is 2; with none present it stays
							// 0.
							string[] ary = xcon.Value.Split ( ',' );
							for ( iz = 0 ; iz < ary.Length ; iz ++ ) {
								if ( Request.Params[ary[iz]] != null ) {
									ji = iz + 1;
								}
							}
						}
						xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-clear"];
						if ( xcon != null ) {
							// `mx-clear` overrides both of the above whenever its converted value
							// is not null. `ji` -1 then clears the input fields.
							string szCon = ConvertData ( xcon.Value , null , null );
							if ( szCon != null ) {
								ji = -1;
							}
						}
						// Restores the element's content from the session node named by the '%'
						// entry. A missing session value leaves the element unchanged.
						if ( ji == -2 ) {
							// Session復帰
							XmlNode xWk = (XmlNode)GetSessionValue ( szKey );
							if ( xWk != null ) {
								topNode.ChildNodes[ic].InnerXml = xWk.InnerXml;
							}
						}
						else if ( ji == -1 ) {
							// 入力欄をクリアする
							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-map"];
							// The `mx-map` value is an XPath to a definition node. Its "ronri" and
							// "input" children hold further XPath expressions, evaluated against
							// the whole document, whose targets have their text emptied.
							if ( xcon != null ) {
								XmlNode xWk = topNode.OwnerDocument.SelectSingleNode ( xcon.Value );
								if ( xWk != null ) {
									XmlNode xWk2 = xWk.SelectSingleNode ( "ronri" );
									if ( xWk2 != null ) {
										XmlNode x3 = topNode.OwnerDocument.SelectSingleNode ( xWk2.InnerText );
										if ( x3 != null ) {
											x3.InnerText = "";
										}
									}
									xWk2 = xWk.SelectSingleNode ( "input" );
									if ( xWk2 != null ) {
										XmlNode x3 = topNode.OwnerDocument.SelectSingleNode ( xWk2.InnerText );
										if ( x3 != null ) {
											x3.InnerText = "";
										}
									}
								}
							}
						}
						else if ( ji == 1 ) {
							string szTable = "";
							int iLevel = 0;
							// `GetXmlTable` returns the table spec and sets `iLevel` by reference.
							// An empty spec skips the whole search, including the post-processing
							// steps that follow it.
							szTable = GetXmlTable ( topNode.ChildNodes[ic] , ref iLevel );
							if ( szTable != "" ) {
								string szNa = "";
								xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-map"];
								if ( xcon != null ) {
									XmlNode xMap = topNode.OwnerDocument.SelectSingleNode ( xcon.Value );
									if ( xMap != null ) {
										// In the `mx-map` case the spec is '^'-separated after
										// conversion. Its first piece is passed on as the default
										// (`szDef`). The key is converted on '=' before the bitmap
										// selection.
										szTable = ConvertDataDiv ( szTable , '^' , topNode.ChildNodes[ic] );
										string[] buf = szTable.Split ( '^' );
										string szDef = buf[0];
										szKey = ConvertDataDiv ( szKey , '=' , topNode.ChildNodes[ic] );
										byte[] bmMap = GetMapBySelect ( blib , xfile , szTable , szKey , topNode.ChildNodes[ic] , xMap , pr );
										// The result list is built only when `GetMapBySelect`
										// returns a bitmap. A null bitmap leaves the element as it
										// is.
										if ( bmMap != null ) {
											SetChildNodeByMapAddKensaku ( blib , topNode , topNode.ChildNodes[ic] , xfile , bmMap , xMap , iLevel , szDef , pr );
										}
									}
								}
								else {
									xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-data"];
									if ( xcon != null ) {
										// map準備
										// テーブル情報
										// キー条件
										szTable = ConvertDataDiv ( szTable , '^' , topNode.ChildNodes[ic] );
										szKey = ConvertDataDiv ( szKey , '=' , topNode.ChildNodes[ic] );
										// `mx-data` gives the number of records to fetch. A value
										// that `Convert.ToInt32` rejects keeps the default of
										// 1000, because the exception is swallowed.
										int iSu = 1000;
										try {
											iSu = Convert.ToInt32 ( xcon.Value );
										}
										catch {
										}
										string szWk = GetCodeDatas ( xfile , szTable , szKey , iSu );
										topNode.ChildNodes[ic].InnerXml = szWk;
									}
									else {
										// A ':' in the table spec means a chain of tables, handled
										// in the else branch below. A single name is resolved to
										// an `RtObject` and dispatched on `iType`.
										string[] aryMap = szTable.Split ( ':' );
										XmlNode xMap = null;
										if ( aryMap.Length == 1 ) {
											aryMap[0] = ConvertDataDiv ( aryMap[0] , '^' , topNode.ChildNodes[ic] );
											xdbrtlib.RtObject rtb = null;
											if ( xfile.localflg == 0 ) {
												rtb = xfile.GetMyRtObject ( aryMap[0] );
											}
											else {
												rtb = xfile.GetMyRtObject ( aryMap[0] );
											}
											if ( rtb != null ) {
												// Types 0, 2 and 3 go to `GetSelectData` with the
												// type passed through. Types 10 and 12 only fill
												// counts and leave `szNa` empty. Any other type,
												// such as 1 from the bitmap attributes, uses
												// `rgByte` when present.
												if ( iType == 0 ) {
													szNa = GetSelectData ( xfile , rtb , aryMap[0] , blib , szKey , topNode.ChildNodes[ic] , iType );
												}
												else if ( iType == 2 ) {
													szNa = GetSelectData ( xfile , rtb , aryMap[0] , blib , szKey , topNode.ChildNodes[ic] , iType );
												}
												else if ( iType == 3 ) {
													szNa = GetSelectData ( xfile , rtb , aryMap[0] , blib , szKey , topNode.ChildNodes[ic] , iType );
												}
												else if ( iType == 4 ) {
													szNa = GetGetMap ( xfile , rtb , aryMap[0] , blib , szKey , topNode.ChildNodes[ic] );
												}
												else if ( iType == 10 ) {
													GetCount ( xfile , rtb , aryMap[0] , blib , szKey , topNode.ChildNodes[ic] );
												}
												else if ( iType == 11 ) {
													szNa = GetAutoKensaku ( xfile , rtb , blib , szKey , topNode.ChildNodes[ic] );
												}
												else if ( iType == 12 ) {
													GetAutoCount ( xfile , rtb , blib , szKey , topNode.ChildNodes[ic] );
												}
												else if ( rgByte != null ) {
													xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-maketree"];
													if ( xcon != null ) {
														// `mx-maketree` builds tree data from the bitmap and
														// the list returned by `GetListTreeData`, instead of
														// fetching rows page by page.
														ArrayList pNo = GetListTreeData ( xfile , topNode.ChildNodes[ic] , xcon.Value );
														szNa = MakeListTreeData ( rgByte , pNo );
													}
													else {
														// `mx-page` is "page,size" after conversion. A part
														// that converts to null keeps the defaults: page -1
														// and size 0.
														int iPage = -1;
														int iPsu = 0;
														xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-page"];
														if ( xcon != null ) {
															string[] ary = xcon.Value.Split ( ',' );
															ary[0] = ConvertData ( ary[0] , topNode.ChildNodes[ic] , null );
															if ( ary[0] != null ) {
																iPage = Convert.ToInt32 ( ary[0] );
															}
															ary[1] = ConvertData ( ary[1] , topNode.ChildNodes[ic] , null );
															if ( ary[1] != null ) {
																iPsu = Convert.ToInt32 ( ary[1] );
															}
														}
														// Path info and the base XML of the table are read
														// first. `GetDatasByMap` then returns rows for the
														// set entries of the bitmap, limited by page and
														// size. A null result gives empty content.
														string[][] szPath = rtb.GetPathInfo ( aryMap[0] , null , 0 );
														string szBa = rtb.GetBaseXml ( aryMap[0] );
														string[][] szBase = rtb.GetDatasByMap ( aryMap[0] , szPath , rgByte , iPage , iPsu );
														if ( szBase != null ) {
															string[][] szAdd = null;
															string[] NoAdd = null;
															int iAdd = -1;
															xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-addchilds"];
															if ( xcon != null ) {
																// `GetAddChilds` fills `iAdd` and `NoAdd` by
																// reference. `NoAdd` and the extra rows go into
																// `MakeNodesByDat` together with the base rows.
																szAdd = GetAddChilds ( xfile , topNode.ChildNodes[ic] , xcon.Value , rtb , szPath , ref iAdd , szBase , ref NoAdd );
															}
															szNa = MakeNodesByDat ( szBa , szPath , szBase , NoAdd , szAdd );
														}
														else {
															szNa = "";
														}
													}
												}
												else {
													szNa = "";
												}
											}
										}
										else {
											XmlNode xWk = null;
											// In the chained case, the key parts split on ':' pair
											// up by index with the tables and are "field=value".
											// Each value is converted using the top node of the
											// previous table's result as context. Only the last
											// table's result remains in `szNa`.
											string[] aryWk = szKey.Split ( ':' );
											for ( int iXc = 0 ; iXc < aryMap.Length ; iXc ++ ) {
												string[] aryA = aryWk[iXc].Split ( '=' );
												aryA[1] = ConvertData ( aryA[1] , xWk , null );
												xdbrtlib.RtObject rtb = xfile.GetMyRtObject ( aryMap[iXc] );
												szNa = rtb.GetNodes ( aryMap[iXc] , aryA[0] , aryA[1] );
												if ( szNa != "" ) {
													xWk = GetTopNode ( szNa , 1 );
												}
											}
										}
										XmlNode xMain = null;
										if ( szNa != "" ) {
											// `GetTopNode` turns the result text into a node at
											// depth `iLevel`. Empty text leaves `xMain` null.
											xMain = GetTopNode ( szNa , iLevel );
										}
										if ( topNode.ChildNodes[ic].Name == "mains" ) {
											// Called whether or not `xMain` is null. With a null
											// `xMain`, the next step then processes the element's
											// own children recursively.
											SetChildNodeByMapAddKensaku ( blib , topNode , topNode.ChildNodes[ic] , xfile , xMain , iLevel , "" , pr );
										}
										else {
											SetChildNodeByMapAddKensaku ( blib , topNode , topNode.ChildNodes[ic] , xfile , xMain , iLevel , "" , pr );
										}
										if ( xMain == null ) {
											// An element that got no data from the database still
											// has its nested `mx-` attributes processed by this
											// recursive call.
											SetXmlData ( xserver , xfile , flow , topNode.ChildNodes[ic] , pr );
										}
									}

								}
								// These post-processing steps run after any of the three table
								// paths, in this order. `mx-save` runs last, so it sees the
								// element after it was filled and converted.
								SetChildNodeData ( topNode.ChildNodes[ic] , "mx-setchild" , iLevel );
								SetChildNodeAttr ( topNode.ChildNodes[ic] , "mx-setchildattr" , iLevel );
								MakeDoc ( xfile , topNode.ChildNodes[ic] , "mx-makedoc" );
								UpdAll ( xfile , topNode.ChildNodes[ic] , "mx-updall" );
								AddInfoFunc ( xfile , topNode.ChildNodes[ic] , "mx-addinfo" );
								ChildCnvData ( xfile , pr , topNode.ChildNodes[ic] , "mxp-childcnv" );
								SaveNodeData ( xserver , xfile , flow , topNode , topNode.ChildNodes[ic] , "mx-save" , pr );
							}
						}
							else if ( ji == 2 ) {
								// 入力の再表示
								SetChildNodeByMapAddRonri ( xfile , null , blib , topNode , topNode.ChildNodes[ic] , "" , pr );
							}
							else if ( ji == 3 ) {
								// 再表示
								SetChildNodeByMapRecalc ( blib , xfile , topNode , topNode.ChildNodes[ic] , pr );
							}
							else if ( ji == 4 ) {
								// 登録後の再表示
								SetChildNodeByMapAddRonri ( xfile , null , blib , topNode , topNode.ChildNodes[ic] , szIt , pr );
							}
							else if ( ji == 5 ) {
								// キーチェンジ
								SetChildNodeByMapAddRonri ( xfile , null , blib , topNode , topNode.ChildNodes[ic] , szIt , pr );
							}
							else if ( ji == 0 ) {
								// キーと入力の再表示
								SetChildNodeByMapAddRonri ( xfile , null , blib , topNode , topNode.ChildNodes[ic] , "" , pr );
							}

							// Runs for every `ji` value, including values that matched no branch
							// above.
							RemoveChildKenCtrl ( topNode.ChildNodes[ic] , "mx-remove" );

							// Without `mx-gocheck` the password check runs. With it, the check
							// runs only when `GetSaveButtons` returns a value for the attribute.
							int iCheck = 1;
							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-gocheck"];
							if ( xcon != null ) {
								iCheck = 0;
								string szGo = GetSaveButtons ( xcon.Value );
								if ( szGo != null ) {
									iCheck = 1;
								}
							}
							if ( iCheck == 1 ) {
								CheckPasswd ( xfile , topNode.ChildNodes[ic] , "mx-checkpasswd" );
							}
						}
						else if ( szSelect != "" ) {
							string szTable = "";
							// The table comes from `mx-xml`, or from `mx-xmls` if `mx-xml` is
							// absent. The element tag for each generated row defaults to "data"
							// unless `mx-fortag` names another.
							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-xml"];
							if ( xcon != null ) {
								szTable = xcon.Value;
							}
							else {
								xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-xmls"];
								if ( xcon != null ) {
									szTable = xcon.Value;
								}
							}
							string szTag = "data";
							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-fortag"];
							if ( xcon != null ) {
								szTag = xcon.Value;
							}
							if ( szTable != "" ) {
								szTable = ConvertDataDiv ( szTable , '^' , topNode.ChildNodes[ic] );
								xdbrtlib.RtObject rtb = xfile.GetMyRtObject ( szTable );
								if ( rtb != null ) {
									// `mx-forselect` is comma-separated. Part 0 is the field, part
									// 1 the start value (converted), part 2 the step passed to
									// `ForIncData`, part 3 the count, and part 5 is appended to
									// each key. For example, a count of 3 appends three tagged
									// children, each with `mx-kdata` set to the value it was read
									// with.
									string[] buf = szSelect.Split ( ',' );
									buf[1] = ConvertData ( buf[1] , topNode.ChildNodes[ic] , null );
									int iSu = Convert.ToInt32 ( buf[3] );
									for ( iz = 0 ; iz < iSu ; iz ++ ) {
										string szNa = GetSelectData ( xfile , rtb , szTable , blib , buf[0]+"="+buf[1]+buf[5] , topNode.ChildNodes[ic] , 0 );
										XmlNode xNode = topNode.OwnerDocument.CreateNode ( XmlNodeType.Element , szTag , "" );
										XmlAttribute xAttr = topNode.OwnerDocument.CreateAttribute ( "mx-kdata" );
										xAttr.Value = buf[1];
										xNode.Attributes.Append ( xAttr );
										xNode.InnerXml = szNa;
										topNode.ChildNodes[ic].AppendChild ( xNode );
										// The key value advances only after its row was appended,
										// so the first row uses the start value itself.
										buf[1] = ForIncData ( buf[1] , buf[2] );
									}
								}
							}
						}
						else if ( szUpd != "" ) {
							// Resolves its table the same way as the `mx-forselect` branch and
							// converts parts 3 and 4 of the `mx-upselect` value.
							string szTable = "";
							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-xml"];
							if ( xcon != null ) {
								szTable = xcon.Value;
							}
							else {
								xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-xmls"];
								if ( xcon != null ) {
									szTable = xcon.Value;
								}
							}
							string szTag = "data";
							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-fortag"];
							if ( xcon != null ) {
								szTag = xcon.Value;
							}
							if ( szTable != "" ) {
								szTable = ConvertDataDiv ( szTable , '^' , topNode.ChildNodes[ic] );
								xdbrtlib.RtObject rtb = xfile.GetMyRtObject ( szTable );
								if ( rtb != null ) {
									string[] buf = szUpd.Split ( ',' );
									buf[3] = ConvertData ( buf[3] , topNode.ChildNodes[ic] , null );
									buf[4] = ConvertData ( buf[4] , topNode.ChildNodes[ic] , null );
									XmlNode xUp = GetUpDataNode ( topNode.ChildNodes[ic] , buf[1] );
									if ( xUp != null ) {
										for ( iz = 0 ; iz < xUp.ChildNodes.Count ; iz ++ ) {
											XmlNode xFor = xUp.ChildNodes[iz].SelectSingleNode ( buf[2] );
										}
									}
								}
							}
						}
						else if ( szRank != "" ) {
							// A ranking element is handed entirely to `SetRankingData`; none of
							// the per-element steps below run for it.
							SetRankingData ( xfile , topNode.ChildNodes[ic] , szRank );
						}
						else {

							// `ix2` set to 1 means a step has already filled the element, so the
							// recursive call near the end is skipped. `iOk` gates only the
							// `mx-check` input check.
							int ix2 = 0;
							int iOk = 1;
							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-gocheck"];
							if ( xcon != null ) {
								iOk = 0;
								string szGo = GetSaveButtons ( xcon.Value );
								if ( szGo != null ) {
									iOk = 1;
								}
							}
							if ( iOk == 1 ) {
								xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-check"];
								if ( xcon != null ) {
									// `mx-check` without `mx-xml` leaves `ix2` at 1. With
									// `mx-xml`, `ix2` is the result of `CheckInput`, and any
									// non-zero result replaces the content with a single
									// `LoginErr` element.
									ix2 = 1;
									XmlAttribute xxc = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-xml"];
									if ( xxc != null ) {
										ix2 = 0;
										ix2 = CheckInput ( xfile , xxc.Value ,  xcon.Value );
										if ( ix2 != 0 ) {

											topNode.ChildNodes[ic].InnerXml = "<LoginErr/>";
										}
									}
								}
							}
							AddNodeFunc ( xfile , topNode.ChildNodes[ic] , "mx-addnode" ) ;

							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-inputcheck"];
							if ( xcon != null ) {
								xcon.Value = ConvertData ( xcon.Value , null , null );
							}
							SetTableInfo ( xfile , topNode.ChildNodes[ic] , "mx-tableinfo" );
							SetKeyInfo ( xfile , topNode.ChildNodes[ic] , "mx-keyinfo" );
							// `SetSet` receives `ix2` by reference and can itself mark the element
							// as filled.
							SetSet ( topNode.ChildNodes[ic] , "mx-set" , ref ix2 ) ;

							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-selsession"];
							if ( xcon != null ) {
								string[] ary = xcon.Value.Split ( ':' );
								// The third ':'-separated part of `mx-selsession` is the session
								// key. When a node is stored there, both its children and its
								// attributes are copied onto the element.
								XmlNode xWk = (XmlNode)GetSessionValue ( ary[2] );
								if ( xWk != null ) {
									topNode.ChildNodes[ic].InnerXml = xWk.InnerXml;
									SetAllAttribute ( topNode.ChildNodes[ic] , xWk );
								}
							}

							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-sets"];
							if ( xcon != null ) {
								// Child data set from `mx-sets` counts as filled content, so
								// recursion is skipped.
								SetsChildData ( xcon.Value , topNode.ChildNodes[ic] ) ;
								ix2 = 1;
							}

							// ズバリ系多目的
							GetSdiMap ( xfile , topNode.ChildNodes[ic] , "mx-getsdimap" ) ;
							// 構造化情報を削除する
							DelMap ( xfile , topNode.ChildNodes[ic] , "mx-delmap" );
							SetsDefAttr ( topNode.ChildNodes[ic] , "mx-defattr" ) ;
							SetNodes ( topNode.ChildNodes[ic] , "mx-setnodes" ) ;
							AddChildFunc ( xfile , topNode.ChildNodes[ic] , topNode.ChildNodes[ic] , "mx-addchild" , 0 ) ;
							AddChildFunc ( xfile , topNode.ChildNodes[ic] , topNode.ChildNodes[ic] , "mx-addchilds" , 1 ) ;

							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-file"];
							if ( xcon != null ) {
								// Only a return value of 0 from `SetNodeFile` marks the element as
								// filled.
								if ( SetNodeFile ( topNode.ChildNodes[ic] , xcon.Value ) == 0 ) {
									ix2 = 1;
								}
							}
							SetXmlFile ( xfile , topNode.ChildNodes[ic] , "mx-xmlfile" );

							SetRRK ( xfile , flow , topNode.ChildNodes[ic] , "mx-rrk" , pr ) ;

							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-count"];
							// Counting runs only while the element has no text, so a value already
							// in place is kept. The count comes from `bm_count` on the table's
							// full bitmap after `AddKansi` adjusts it, and is written as the
							// element's text.
							if ( xcon != null && topNode.ChildNodes[ic].InnerText == "") {
								string szTab = ConvertDataDiv ( xcon.Value , '^' , topNode.ChildNodes[ic] );
								xdbrtlib.RtObject rtb = xfile.GetMyRtObject ( szTab );
								byte[] bpAll = ( rtb != null ) ? rtb.GetAllMap ( szTab ) : null;
								if ( bpAll != null ) {
									bpAll = AddKansi ( blib , bpAll , topNode.ChildNodes[ic] );
									int iCn = blib.bm_count ( bpAll , 0 );
									topNode.ChildNodes[ic].InnerText = iCn.ToString();
								}
							}
							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-document"];
							if ( xcon != null ) {
								// Like `mx-savefile`, `mx-loadfile` and `mx-toflow` below, a
								// document loaded here marks the element as filled and stops the
								// recursion.
								GetPatDocument ( xfile , topNode.ChildNodes[ic] , xcon.Value );
								ix2 = 1;
							}
							AddChildAttr ( topNode.ChildNodes[ic] , "mx-addchildattr" ) ;
							SetBase ( xfile , topNode.ChildNodes[ic] , "mx-setbase" ) ;
							SetCalender ( xfile , topNode.ChildNodes[ic] , "mx-calender" ) ;
							GetServerFiles ( xfile , topNode.ChildNodes[ic] , "mx-files" ) ;
							SetKensakuSiki ( topNode.ChildNodes[ic] , "mx-siki" ) ;
							GetFileString ( xfile , topNode.ChildNodes[ic] , "mx-getfilestring" ) ;
							AddLayItem ( xfile , topNode.ChildNodes[ic] , "mx-addlay" ) ;
							DelLayItem ( xfile , topNode.ChildNodes[ic] , "mx-dellay" ) ;
							SaveLayItem ( xfile , topNode.ChildNodes[ic] , "mx-savelay" ) ;
							GetDocumentInfo ( xfile , topNode.ChildNodes[ic] , "mx-docinfo" ) ;
							GetDocumentText ( pr , xfile , topNode.ChildNodes[ic] , "mx-doctext" ) ;
							LoadXmlFile ( xfile , topNode.ChildNodes[ic] , "mx-loadxml" );
							ReLoadXmlFile ( xfile , topNode.ChildNodes[ic] , "mx-reloadxml" );
							LoadDbList ( xfile , topNode.ChildNodes[ic] , "mx-loaddblist" );
							LoadSdiFile ( xfile , topNode.ChildNodes[ic] , "mx-loadsdifile" );
							LoadSdiList ( xfile , topNode.ChildNodes[ic] , "mx-loadsdilist" );
							AddTemplate ( xfile , topNode.ChildNodes[ic] , "mx-addtemplate" ) ;
							GetProfile ( xfile , topNode.ChildNodes[ic] , "mx-getprofile" ) ;
							WriteProfile ( xfile , topNode.ChildNodes[ic] , "mx-writeprofile" ) ;
							GetProfiles ( xfile , topNode.ChildNodes[ic] , "mx-getprofiles" ) ;
							WriteProfiles ( xfile , topNode.ChildNodes[ic] , "mx-writeprofiles" ) ;
							GetSetJCode ( xfile , topNode.ChildNodes[ic] , "mx-jcode" ) ;
							GetSystemFile ( xfile , topNode.ChildNodes[ic] , "mx-loadsysfile" ) ;
							AddSiki ( xfile , topNode.ChildNodes[ic] , "mx-addsiki" ) ;
							ReadSiki ( xfile , topNode.ChildNodes[ic] , "mx-readsiki" ) ;
							WriteSiki ( xfile , topNode.ChildNodes[ic] , "mx-writesiki" ) ;
							UpdSiki ( xfile , topNode.ChildNodes[ic] , "mx-updsiki" ) ;
							DelSiki ( xfile , topNode.ChildNodes[ic] , "mx-delsiki" ) ;
							BmpCount ( xfile , topNode.ChildNodes[ic] , "mx-bmpcount" ) ;
							CalcRonri ( xfile , topNode.ChildNodes[ic] , "mx-calcronri" ) ;
							GetListByBmp ( pr , xfile , topNode.ChildNodes[ic] , "mx-getlistbybmp" ) ;
							MakeMap ( pr , xfile , topNode.ChildNodes[ic] , "mx-makemap" ) ;
							UpdMap ( xfile , topNode.ChildNodes[ic] , "mx-updmap" ) ;
							SaveXmlFile ( xfile , topNode.ChildNodes[ic] , "mx-savexml" ) ;
							GetCodeKeyData ( xfile , topNode.ChildNodes[ic] , "mx-getcode" ) ;
							LoadFiles ( xfile , topNode.ChildNodes[ic] , "mx-loadfiles" ) ;
							NewNode ( xfile , topNode.ChildNodes[ic] , "mx-newnode" ) ;
							DelNode ( xfile , topNode.ChildNodes[ic] , "mx-delnode" ) ;
							GetTable ( xfile , topNode.ChildNodes[ic] , "mx-gettable" ) ;
							UpdGraphGroup ( xfile , topNode.ChildNodes[ic] , "mx-updgraphgroup" ) ;
							UpdGraphNode ( xfile , topNode.ChildNodes[ic] , "mx-updgraphnode" ) ;
							GetNodeData ( xfile , topNode.ChildNodes[ic] , "mx-getnodedata" ) ;
							SetNodePath ( xfile , topNode.ChildNodes[ic] , "mx-setnodepath" ) ;
							ChildUpdData ( xfile , topNode.ChildNodes[ic] , "mx-childupddata" ) ;
							UpdGraphData ( xfile , topNode.ChildNodes[ic] , "mx-updgraphdata" ) ;
							SavePathData ( xfile , topNode.ChildNodes[ic] , "mx-savepathdata" ) ;
							GetMainInfo ( pr , xfile , topNode.ChildNodes[ic] , "mx-getmaininfo" ) ;
							GetDbRec ( xfile , topNode.ChildNodes[ic] , "mx-dbrec" ) ;
							GetIpc ( xfile , topNode.ChildNodes[ic] , "mx-getipc" ) ;
							SetFlow ( xfile , topNode.ChildNodes[ic] , "mx-flow" ) ;
							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-toflow"];
							if ( xcon != null ) {
								SetToFlow ( xfile , topNode.ChildNodes[ic] , xcon.Value ) ;
								ix2 = 1;
							}
							FlowStat ( xfile , topNode.ChildNodes[ic] , "mx-flowstat" ) ;
							AddInfoFunc ( xfile , topNode.ChildNodes[ic] , "mx-addinfo" ) ;
							EditTable ( topNode.ChildNodes[ic] , "mx-edit" ) ;

							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-savefile"];
							if ( xcon != null ) {
								SaveRirekiFile ( xserver , xfile , flow , topNode.ChildNodes[ic] , xcon.Value , pr ) ;
								ix2 = 1;
							}

							xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-loadfile"];
							if ( xcon != null ) {
								LoadFile ( xfile , flow , topNode.ChildNodes[ic] , xcon.Value , pr ) ;
								ix2 = 1;
							}

							// The `mx-save` family runs before the recursion, so it sees the
							// element as the steps above left it, not its processed children.
							SaveNode ( xfile , topNode.ChildNodes[ic] , "mx-savenode" ) ;
							SaveNodeData ( xserver , xfile , flow , topNode , topNode.ChildNodes[ic] , "mx-save" , pr ) ;
							SaveNodeDatas ( xfile , topNode.ChildNodes[ic] , "mx-saves" ) ;
							UpdNodeDatas ( xfile , topNode.ChildNodes[ic] , "mx-upd" ) ;
							// Unless a step above filled the element, its own children are
							// processed next. `mx-envfile` loads a document under `m_envpath` into
							// the shared field `m_edoc` just for this nested pass, and the field
							// is reset to null afterwards.
							if ( ix2 == 0 ) {
								// 項目情報 
								xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-envfile"];
								if ( xcon != null ) {
									m_edoc = new XmlDocument ();
									m_edoc.Load ( m_envpath + "\\Patent\\" + xcon.Value ) ;
								}
								SetXmlData ( xserver , xfile , flow , topNode.ChildNodes[ic] , pr ) ; 
								m_edoc = null;
							}
							// `mx-aftersave` runs after the recursion, so unlike `mx-save` it sees
							// the children in their processed state.
							SaveNodeData ( xserver , xfile , flow , topNode , topNode.ChildNodes[ic] , "mx-aftersave" , pr ) ;
							ClearSession ( topNode.ChildNodes[ic] , "mx-clearsession" ) ;
						}
						// These two session writes run after whichever branch handled the element.
						// The stored node therefore holds its final content.
						xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-session"];
						if ( xcon != null ) {
							SetSessionValue ( xcon.Value , topNode.ChildNodes[ic] ) ;
						}

						xcon = (XmlAttribute)topNode.ChildNodes[ic].Attributes["mx-selsession"];
						if ( xcon != null ) {
							SaveSession ( xcon.Value , topNode.ChildNodes[ic] ) ;
						}

				}
			}
		}
	}

}

}
