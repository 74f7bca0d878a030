/*
 * Saves posted form data into XML page nodes and from there into tables reached through an
 * RtObject from the XdbFile. SaveNodeData is the main entry: it copies values from Request.Params
 * into nodes under pNode and, when GetSubmit returns 0, stores either a sub node, the node itself
 * (SaveXmlNodeFunc) or its children (the mx-xmls path), each update followed by Commit. Uploaded
 * or compressed payloads travel between SetNodeFile, SetCompressNode and SaveXmlNodeFunc through
 * mx-* attributes and the far list. SaveFlow then updates a flow record and may send mail through
 * SendMailFunc and ExChangeMoji. Other helpers build children and attributes from mx-* settings,
 * fetch link maps for queries and format pattern text.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using System.Drawing.Imaging;
using EvsaVik;
using xdbrtlib;

namespace WelleLix
{
	public partial class Funcs
	{
		/// <summary>
		/// Fills a mail template: tokens become the recipient name, the sender name, the current
		/// local time and the DocList/dockey text of doc.
		/// </summary>
		public string ExChangeMoji(string msg,string tom,string fromm,XmlDocument doc)
		{
			// The clock is read once, so the date-time string and the date string describe the
			// same instant.
			DateTime tnow = DateTime.Now;
			// Built by hand with zero-padded fields, giving yyyy/MM/dd HH:mm:ss whatever the
			// culture's date pattern is.
			string tday = tnow.Year.ToString("0000")+"/"+tnow.Month.ToString("00")+"/"+tnow.Day.ToString("00")+" "+tnow.Hour.ToString("00")+":"+tnow.Minute.ToString("00")+":"+tnow.Second.ToString("00");
			string hday = tnow.Year.ToString("0000")+"/"+tnow.Month.ToString("00")+"/"+tnow.Day.ToString("00");
			string dockey = "";
			// With no DocList/dockey in doc, the token is replaced by an empty string.
			XmlNode wNode = doc.SelectSingleNode("DocList/dockey");
			if(wNode!=null)
			{
				dockey = wNode.InnerText;
			}
			// Replacements run one after another over the whole string, so a name containing a
			// later token such as #from# is itself rewritten by the later step.
			msg = msg.Replace("#br#","\r\n");
			msg = msg.Replace("#to#",tom);
			msg = msg.Replace("#from#",fromm);
			msg = msg.Replace("#todaytime#",tday);
			msg = msg.Replace("$today#",hday);
			msg = msg.Replace("#dockey#",dockey);

			return msg;
		}

		/// <summary>
		/// Sends mail only when the owner document has a non-empty /top/Mail/smtp and sfNode's
		/// mail/stat is exactly "0". xdat is the saved record XML; its DocList/to and DocList/from
		/// hold record numbers that are looked up in the mail/table table. Any missing piece ends
		/// the method without sending.
		/// </summary>
		public void SendMailFunc(XdbFile xfile,XmlNode sfNode,string xdat)
		{
			// The absolute path reads the settings from the root of sfNode's document; the port
			// comes from a "port" sibling of smtp and defaults to 25.
			XmlNode smtpNode = sfNode.OwnerDocument.SelectSingleNode("/top/Mail/smtp");
			if(smtpNode != null && smtpNode.InnerText != "")
			{
				XmlNode statNode = sfNode.SelectSingleNode("mail/stat");
				if(statNode != null && statNode.InnerText == "0")
				{
					XmlNode tabNode = sfNode.SelectSingleNode("mail/table");
					if(tabNode!=null)
					{
						RtObject rtb = xfile.GetMyRtObject(tabNode.InnerText);
						XmlDocument xdoc = new XmlDocument();
						xdoc.LoadXml(xdat);
						XmlNode wNode = xdoc.SelectSingleNode("DocList/to");
						if(wNode!=null)
						{
							// ada is [name, email] of the recipient record; Convert.ToInt32 throws
							// if DocList/to is not numeric.
							string[] ada = rtb.GetDataByNo(tabNode.InnerText,"name,email".Split(','),Convert.ToInt32(wNode.InnerText));
							if(ada!=null)
							{
								wNode = xdoc.SelectSingleNode("DocList/from");
								if(wNode!=null)
								{
									string[] adaa = rtb.GetDataByNo(tabNode.InnerText,"name,email".Split(','),Convert.ToInt32(wNode.InnerText));
									// Subject and body get the same substitution, using both names
									// and xdoc's dockey.
									string subject = XmlUtil.GetInnerText(sfNode,"mail/subject","");
									subject = ExChangeMoji(subject,ada[0],adaa[0],xdoc);
									string body = XmlUtil.GetInnerText(sfNode,"mail/body","");
									body = ExChangeMoji(body,ada[0],adaa[0],xdoc);
									gMail gnail = new gMail();
									// The two addresses go both to SendMail and into the message
									// data built by MakeSendMailData.
									gnail.SendMail(smtpNode.InnerText,XmlUtil.GetInnerInt(smtpNode.ParentNode,"port",25),"","",ada[1],adaa[1],gnail.MakeSendMailData(ada[1],adaa[1],subject,"","",body,null,"","",0,""));

								}

							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The attribute named xadat holds "env:flow:tag". Example: "A:F1:t" opens FlowEnv.xml
		/// under m_envpath\A, takes the Flow whose co is F1 and its SaveFlow whose tag is t after
		/// ConvertData. A value with fewer than three parts makes da[2] throw.
		/// </summary>
		public void SaveFlow(XdbFile xfile,XmlNode pNode,string xadat)
		{
			XmlAttribute xa = pNode.Attributes[xadat];
			if(xa!=null)
			{
				string[] da = xa.Value.Split(':');
				// Only the tag passes through ConvertData; env and flow name are used as written.
				da[2] = ConvertData(da[2],pNode,null);
				string fn = xfile.m_envpath+"\\"+da[0] + "\\FlowEnv.xml";
				if(File.Exists(fn)==true)
				{
					XmlDocument xdoc = new XmlDocument();
					xdoc.Load(fn);
					XmlNode fgNode = xdoc.SelectSingleNode("/top/Flows/Flow[co='" + da[1] + "']");
					if(fgNode != null)
					{
						XmlNode saNode = fgNode.SelectSingleNode("SaveFlows/SaveFlow[tag='" + da[2] + "']");
						if(saNode!=null)
						{
							int rs = 0;
							string table = XmlUtil.GetInnerText(saNode,"table","");
							string sid = XmlUtil.GetInnerText(saNode,"id","");
							// rs marks the step that stopped the save: 1 no table or id, 2 id
							// empty after conversion, 3 no save node, 4 no RtObject, 5 empty
							// record XML; it stays 0 on success.
							if(table != "" && sid != "")
							{
								sid = ConvertData(sid,pNode,null);
								if(sid != "")
								{
									XmlNode snNode = GetSaveFlowNode(saNode);
									if(snNode != null)
									{
										RtObject rtb = xfile.GetMyRtObject(table);
										if(rtb != null)
										{
											// A non-negative id loads that record by number; a
											// negative id starts from the table's GetBaseNode XML.
											int iid = Convert.ToInt32(sid);
											string xml =  "";
											if(iid > -1)
											{
												xml = rtb.GetNodeByNo(table,iid);
												
											}
											else
											{
												xml = rtb.GetBaseNode(table);
											}
											if(xml  != "")
											{
												// The data is merged before UpdNode and Commit, and
												// mail is built from the merged XML, so DocList/to
												// and DocList/from carry the saved values.
												xml = SetDocListData(pNode,saNode,xml,snNode);
												rtb.UpdNode(table,xml);
												rtb.Commit(table);
												SendMailFunc(xfile,saNode,xml);
											}
											else
											{
												rs = 5;
											}
										}
										else
										{
											rs = 4;
										}
									}
									else
									{
										rs = 3;
									}
								}
								else
								{
									rs = 2;
								}
							}
							else
							{
								rs = 1;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Returns the value of the first name in the comma list that is present in Request.Params,
		/// or null when none is; list order sets the priority when several are posted.
		/// </summary>
		public string GetSaveButtons(string svss)
		{
			string[] da = svss.Split(',');
			for(int i=0;i<da.Length;i++)
			{
				string st = Request.Params[da[i]];
				if(st != null)
				{
					return st;
				}
			}
			return null;
		}

		/// <summary>
		/// Stores pNode in the table named by xa after '^' conversion. ReadNodeData and
		/// AutoNumberFunc change pNode itself, while scrambling and removal of read attributes act
		/// only on a clone, so the page node keeps readable values. rsNode becomes "0" on success
		/// and "-1" when no RtObject is found.
		/// </summary>
		public void SaveXmlNodeFunc(XdbFile xfile,ArrayList far,XmlNode pNode,XmlAttribute xa,XmlNode rsNode)
		{
			string smwk = ConvertDataDiv(xa.Value,'^',pNode);
			RtObject rtb = xfile.GetMyRtObject(smwk);
			if(rtb != null)
			{
				ReadNodeData(pNode,1);
				AutoNumberFunc(xfile,pNode);
				XmlNode nNode = pNode.Clone();
				XmlAttribute xtt = nNode.Attributes["mx-hscramble"];
				if(xtt != null)
				{
					HScrambleNode(nNode,xtt.Value);
				}
				DeleteReadAttr(nNode);
				rtb.UpdNode(smwk,nNode.OuterXml);
				for(int i=0;i<far.Count;i++)
				{
					SaveFileInfo sf = (SaveFileInfo)far[i];
					// Each queued payload is stored as text decoded with the platform default
					// encoding, under the name kept in fname.
					rtb.AddClass(smwk,sf.fname,System.Text.Encoding.Default.GetString(sf.buf));
				}
				// Commit runs once, after the node update and every AddClass.
				rtb.Commit(smwk);
				if(rsNode != null)
				{
					rsNode.InnerText = "0";
				}
			}
			else
			{
				if(rsNode != null)
				{
					rsNode.InnerText = "-1";
				}
			}

		}

		/// <summary>
		/// When mx-byte and mx-orglen are both non-empty, the mx-byte text is decoded with
		/// ToByte62, decompressed to mx-orglen bytes and queued in far under the name pkv; this
		/// reads the form that SetNodeFile writes with Compress and ToString62.
		/// </summary>
		public void SetCompressNode(ArrayList far,XmlNode vcNode,string pkv)
		{
			XmlAttribute xa = vcNode.Attributes["mx-byte"];
			XmlAttribute xb = vcNode.Attributes["mx-orglen"];
			if(xa != null && xb != null && xa.Value != "" && xb.Value != "")
			{
				SaveFileInfo sfi = new SaveFileInfo();
				sfi.fname = pkv;
				int len = Convert.ToInt32(xb.Value);
				byte[] wbuf = ByteFunc.ToByte62(xa.Value);
				ByteFunc bf = new ByteFunc();
				sfi.buf = bf.DeCompress(wbuf,len);
				far.Add(sfi);
			}

		}

		/// <summary>
		/// scr is a comma list of XPaths relative to pNode; the first match of each has its text
		/// replaced by su.HScramble of that text, and paths with no match are skipped.
		/// </summary>
		public void HScrambleNode(XmlNode pNode,string scr)
		{
			StringUtil su = new StringUtil();
			string[] das = scr.Split(',');
			for(int i=0;i<das.Length;i++)
			{
				XmlNode tgtn = pNode.SelectSingleNode(das[i]);
				if(tgtn!=null)
				{
					tgtn.InnerText = su.HScramble(tgtn.InnerText);

				}

			}
		}


		/// <summary>
		/// Runs only when the attribute named xadat exists and GetSubmit returns 0 or more. Every
		/// accepted submit copies request values into nodes, but only ty 0 writes to tables;
		/// SaveFlow runs in all accepted cases.
		/// </summary>
		public void SaveNodeData(XdbServer xserver,XdbFile xfile,string flow,XmlNode topNode,XmlNode pNode,string xadat,PatReki pr)
		{
			XmlAttribute xa = pNode.Attributes[xadat];
			if(xa != null)
			{
				string sub = xa.Value;
				int ty = GetSubmit(sub);
				if(ty > -1)
				{
					// The result node defaults to "result" under pNode; mx-result overrides it,
					// and a leading "/" resolves it from the document root. An empty mx-result
					// makes Substring throw.
					string rs = "result";
					xa = pNode.Attributes["mx-result"];
					if(xa!=null)
					{
						rs = xa.Value;
					}
					XmlNode rsNode = null;
					if(rs.Substring(0,1) == "/")
					{
						rsNode = pNode.OwnerDocument.SelectSingleNode(rs);
					}
					else
					{
						rsNode = pNode.SelectSingleNode(rs);
					}

					// Sub-node mode: the posted subcode picks the element at the mx-subnodepath
					// path whose text equals it, and "/.." selects its parent, which receives the
					// savesubcode_<child> values.
					xa = pNode.Attributes["mx-subnodepath"];  // 存在チェック配下
					if(xa!=null)
					{
						string saveSC = Request.Params["subcode"];
						if(saveSC != null)
						{
							// XPathLiteral quotes the posted subcode, so quotes inside it cannot
							// end the literal.
							XmlNode sbNode = pNode.SelectSingleNode(xa.Value+"[.=" + XPathLiteral(saveSC) + "]/..");
							if(sbNode != null)
							{
								for(int i=0;i<Request.Params.AllKeys.Length;i++)
								{
									string ky = Request.Params.AllKeys[i];
									// Only keys with exactly one underscore qualify, so a child
									// name containing "_" cannot be targeted.
									string[] das = ky.Split('_');
									if (das.Length == 2)
									{
										if(das[0] == "savesubcode")
										{
											string gtds = Request.Params[ky];
											if(gtds != null)
											{
												XmlNode sgNode = sbNode.SelectSingleNode(das[1]);
												if(sgNode != null)
												{
													sgNode.InnerText = gtds;
												}
											}
										}
									}
								}
								if(ty == 0)
								{
					
									xa = pNode.Attributes["mx-xmls"];
									if(xa != null)
									{

										string rtab = ConvertDataDiv(xa.Value,'^',pNode);
										RtObject rtb = xfile.GetMyRtObject(rtab);
										if(rtb != null)
										{
											// This branch stores only the matched parent, as outer
											// XML, without ReadNodeData, AutoNumberFunc or
											// attachments.
											XmlNode nNode = sbNode.Clone();
											DeleteReadAttr(nNode);
											rtb.UpdNode(rtab,nNode.OuterXml);
											rtb.Commit(rtab);
											if(rsNode != null)
											{
												rsNode.InnerText = "0";
											}
										}
									}
								}
							}
						}
					}
					else
					{
						// far gathers decompressed payloads from posted nodes that carry mx-byte
						// and mx-orglen, for SaveXmlNodeFunc.
						ArrayList far = new ArrayList();
						for(int i=0;i<Request.Params.AllKeys.Length;i++)
						{
							string ky = Request.Params.AllKeys[i];
							// node_<path> sets a node under pNode; node_<path>_<sub> sets a node
							// under that one, e.g. "node_item_name" targets pNode/item/name.
							string[] das = ky.Split('_');
							if(das.Length == 2)
							{
								if(das[0] == "node")
								{
									string gtd = Request.Params[ky];
									if(gtd != null)
									{
										XmlNode gtNode = pNode.SelectSingleNode(das[1]);
										if(gtNode != null)
										{
											gtNode.InnerText = gtd;
											// Called after the text is set, so the posted value
											// also becomes the attachment name.
											SetCompressNode(far,gtNode,gtd);
										}
									}
								}
							}
							else if(das.Length == 3)
							{
								if(das[0] == "node")
								{
									string gtd = Request.Params[ky];
									if(gtd != null)
									{
										XmlNode gtNode = pNode.SelectSingleNode(das[1]);
										if(gtNode != null)
										{
											XmlNode gtkNode = gtNode.SelectSingleNode(das[2]);
											if(gtkNode != null)
											{
												gtkNode.InnerText = gtd;
												SetCompressNode(far,gtkNode,gtd);
											}
										}
									}
								}
							}
						}
						if(ty == 0)
						{
							// mx-xml on pNode saves pNode; otherwise every direct child with
							// mx-xml is saved with the same far and rsNode, so each gets all
							// attachments and the last save sets rsNode.
							xa = pNode.Attributes["mx-xml"];
							if(xa != null)
							{
								SaveXmlNodeFunc(xfile,far,pNode,xa,rsNode);
							}
							else
							{
								for(int i=0;i<pNode.ChildNodes.Count;i++)
								{
									xa = pNode.ChildNodes[i].Attributes["mx-xml"];
									if(xa != null)
									{
										SaveXmlNodeFunc(xfile,far,pNode.ChildNodes[i],xa,rsNode);
									}
								}
							}
							xa = pNode.Attributes["mx-xmls"];
							// The mx-xmls save runs after SetXmlData, stores pNode's inner XML
							// (its children) and is skipped when pNode is empty.
							if(xa != null && pNode.InnerXml != "")
							{
								SetXmlData(xserver,xfile,flow,pNode,pr);
								string rtab = ConvertDataDiv(xa.Value,'^',pNode);
								RtObject rtb = xfile.GetMyRtObject(rtab);
								if(rtb != null)
								{
									XmlNode nNode = pNode.Clone();
									DeleteReadAttr(nNode);
									rtb.UpdNode(rtab,nNode.InnerXml);
									rtb.Commit(rtab);
									if(rsNode != null)
									{
										rsNode.InnerText = "0";
									}
								}
								else
								{
									if(rsNode != null)
									{
										rsNode.InnerText = "-1";
									}
								}
							}
						}
					}
					SaveFlow(xfile,pNode,"mx-saveflow");
				}
			}
		}

		/// <summary>
		/// XPath 1.0 literals have no escapes: single quotes are used when s has no apostrophe,
		/// double quotes when it has no double quote, else concat. Example: a'b"c gives
		/// concat('a',"'",'b"c').
		/// </summary>
		private static string XPathLiteral(string s)
		{
			if(s.IndexOf('\'') < 0)
			{
				return "'" + s + "'";
			}
			if(s.IndexOf('"') < 0)
			{
				return "\"" + s + "\"";
			}
			return "concat('" + s.Replace("'","',\"'\",'") + "')";
		}

		/// <summary>
		/// "3,5,8" gives {3,5,8}; an empty or non-numeric item, including an empty input, throws
		/// FormatException.
		/// </summary>
		public int[] ConvertNos(string snos)
		{
			string[] da = snos.Split(',');
			int[] dai = new int[da.Length];
			for(int i=0;i<da.Length;i++)
			{
				dai[i] = Convert.ToInt32(da[i]);
			}
			return dai;
		}

		/// <summary>
		/// Saves only when the submit named by the attribute is present in Request.Params. Records
		/// listed in mx-delids are deleted first, then pNode's inner XML is stored and committed,
		/// and mx-error, if present, is set to "0".
		/// </summary>
		public void SaveNodeDatas(XdbFile xfile,XmlNode pNode,string xadat)
		{
			XmlAttribute xa = pNode.Attributes[xadat];
			if(xa != null)
			{
				string sub = xa.Value;
				if(Request.Params[sub] != null)
				{
					string table = GetAttributeValue(pNode,"mx-xmls","");
					if(table != "")
					{
						table = ConvertDataDiv(table,'^',pNode);
						RtObject rtb = xfile.GetMyRtObject(table);
						if(rtb != null)
						{
							string delid = GetAttributeValue(pNode,"mx-delids","");
							if(delid != "")
							{
								// DeleteByNos takes groups of numbers; here there is a single
								// group.
								int[][] dels = new int[1][];
								dels[0] = ConvertNos(delid);
								rtb.DeleteByNos(table,dels);
							}
							rtb.UpdNode(table,pNode.InnerXml);
							rtb.Commit(table);
							xa = pNode.Attributes["mx-error"];
							if(xa != null)
							{
								xa.Value = "0";
							}
						}
					}
				}
			}
		}

		public void UpdNodeDatas(XdbFile xfile,XmlNode pNode,string xadat)
		{

			XmlAttribute xa = pNode.Attributes[xadat];
			if(xa != null)
			{
				string sub = xa.Value;
				string val =Request.Params[sub];
			}
		}
		/// <summary>
		/// dat "#field" names an uploaded file. Its name without directory goes into fNode's text,
		/// and with mx-setattr "a=..,b=.." the compressed bytes as base-62 text go into attribute a
		/// and the original length into b, but only where those attributes already exist. Returns 0
		/// when a named file was posted, -1 otherwise.
		/// </summary>
		public int SetNodeFile(XmlNode fNode,string dat)
		{
			if(dat!="" && dat.Substring(0,1)=="#")
			{
				HttpPostedFile f = Request.Files[dat.Substring(1)];
				if(f!=null)
				{
					if(f.FileName != "")
					{
						FileInfo fi = new FileInfo(f.FileName);
						fNode.InnerText = fi.Name;
						XmlAttribute xa = fNode.Attributes["mx-setattr"];
						if(xa != null)
						{
							byte[] data = new byte[(int)f.InputStream.Length];
							f.InputStream.Read(data,0,(int)f.InputStream.Length);
							ByteFunc bf = new ByteFunc();
							byte[] zdata = bf.Compress(data);
							// Only the names before "=" are used; for example
							// "mx-byte=x,mx-orglen=y" fills the attributes SetCompressNode later
							// reads.
							string[] sas = xa.Value.Split(',');
							if(sas.Length == 2)
							{
								string[] das = sas[0].Split('=');
								if(das.Length == 2)
								{
									xa = fNode.Attributes[das[0]];
									if(xa != null)
									{
										xa.Value = ByteFunc.ToString62(zdata);
									}
								}
								das = sas[1].Split('=');
								if(das.Length == 2)
								{
									xa = fNode.Attributes[das[0]];
									if(xa != null)
									{
										xa.Value = data.Length.ToString();
									}
								}
							}
						}
						return 0;
					}
				}
			}
			return -1;
		}
		/// <summary>
		/// Joins the first column of each row with tabs: {{"A"},{"B"}} gives "A\tB". No separator
		/// is added while the result is still empty, so a leading empty value drops one:
		/// {{""},{"B"}} gives "B".
		/// </summary>
		public string MakeTab(string[][] kdat)
		{
			string sts = "";
			for(int i=0;i<kdat.Length;i++)
			{
				if(sts != "")
				{
					sts += "\t";
				}
				sts += kdat[i][0];
			}
			return sts;
		}
		/// <summary>
		/// Only type "49" with non-empty data is converted through pr.GetSysDocByJp; anything else
		/// is returned unchanged.
		/// </summary>
		public string CnvInputData(string type,string dat,PatReki pr)
		{
			string rs = dat;
			if(type == "49" && dat != "")
			{
				rs = pr.GetSysDocByJp(dat);
			}
			return rs;

		}

		/// <summary>
		/// xtable is "db^table" and select is "key=value". The link definition comes from
		/// links/link for table sda[1], falling back to table 'defalut'. When a Sioris/Siori path
		/// exists for the key, the linked table's base map is filtered by GetLinkMap; otherwise the
		/// value may be converted and the map comes from GetMap, a "→" chain or a single link.
		/// Returns null when the Siori node or link is missing.
		/// </summary>
		public byte[] GetMapBySelect(ByteFunc bf,XdbFile xfile,string xtable,string select,XmlNode pNode,XmlNode miNode,PatReki pr)
		{
			RtObject rtb = xfile.GetMyRtObject(xtable);
			string[] sda = xtable.Split('^');
			string[] qry = select.Split('=');
			string r1table = "";
			XmlNode selNode = miNode.SelectSingleNode("links/link[table='" + sda[1] + "']/dat");
			if(selNode!=null)
			{
				r1table = selNode.InnerText;
			}
			else
			{
				selNode = miNode.SelectSingleNode("links/link[table='defalut']/dat");
				if(selNode != null)
				{
					r1table = selNode.InnerText;
				}
			}
			selNode = miNode.SelectSingleNode("Sioris/Siori[key='" + qry[0] + "']/path");
			if(selNode != null)
			{
				XmlNode tsNode = pNode.OwnerDocument.SelectSingleNode(selNode.InnerText);
				if(tsNode != null)
				{
					// Everything after the first "=" is the value, so a value containing "=" is
					// kept whole here, unlike qda[1] below.
					string sval = select.Substring(qry[0].Length+1);
					if(r1table != "")
					{
						string[] rdd = r1table.Split(',');
						RtObject rXb = xfile.GetMyRtObject(sda[0],rdd[0]);
						string[][] wpi = rtb.GetPathInfo(sda[0],sda[1],rdd[1].Split(','),0);  //相手テーブル、キー取得
						byte[] wData = rXb.GetBaseMap(sda[0],rdd[0]);
						wData = rtb.GetLinkMap(xtable,wData,(string)null,sval,wpi[0][1]);
						return wData;
					}
				}
			}
			else
			{
				string[] qda = select.Split('=');
				XmlNode cpNode = miNode.SelectSingleNode("cnvdata");
				if(cpNode != null)
				{
					XmlNode rsNode = pNode.OwnerDocument.SelectSingleNode(cpNode.InnerText);
					if(rsNode!=null)
					{
						StringUtil sf = new StringUtil();
						// The value is converted with ToHankaku mode 0, then by CnvInputData using
						// the type text found at the cnvdata path.
						qda[1] = sf.ToHankaku(qda[1],0);
						qda[1] = CnvInputData(rsNode.InnerText,qda[1],pr);
					}
				}
				if(r1table == "")
				{
					byte[] lData = rtb.GetMap(xtable,qda[0],qda[1]);
					return lData;
				}
				// "paths→column,table,paths": keys found in this table for the query are
				// tab-joined by MakeTab and used to filter the linked table's base map; with no
				// matches the unfiltered base map is returned.
				if(r1table.IndexOf("→") > -1)
				{
					string[] lda =  r1table.Split('→');
					string[][] rpi = rtb.GetPathInfo(sda[0],sda[1],lda[0].Split(','),0);  //相手テーブル、キー取得
					string[][] ddd = rtb.GetDatas(sda[0],sda[1],rpi,qda[0],qda[1]);
					string dds = null;
					if(ddd != null)
					{
						dds = MakeTab(ddd);
					}
					string[] dda= lda[1].Split(',');
					RtObject rXb = xfile.GetMyRtObject(sda[0],dda[1]);
					string[][] zpi = rtb.GetPathInfo(sda[0],sda[1],dda[2].Split(','),0);  //相手テーブル、キー取得
					// An empty second path entry falls back to the first.
					if(zpi[0][1] == "")
					{
						zpi[0][1] = zpi[0][0];
					}
					byte[] zData = rXb.GetBaseMap(sda[0],dda[1]);
					if(dds != null)
					{
						zData = rXb.GetLinkMap(sda[0],dda[1],zData,dda[0],dds,zpi[0][1]);
					}
					return zData;
				}

				{
					// Single-link form "table,paths": the linked table's base map is filtered
					// directly by the query key and value.
					string[] dda= r1table.Split(',');
					RtObject rXb = xfile.GetMyRtObject(sda[0],dda[0]);
					string[][] zpi = rtb.GetPathInfo(sda[0],sda[1],dda[1].Split(','),0);  //相手テーブル、キー取得
					if(zpi[0][1] == "")
					{
						zpi[0][1] = zpi[0][0];
					}
					byte[] zData = rXb.GetBaseMap(sda[0],dda[0]);
					zData = rtb.GetLinkMap(xtable,zData,qda[0],qda[1],zpi[0][1]);
					return zData;
				}

			}
			return null;
		}

		/// <summary>
		/// dat "^xpath" selects a node in fNode's document; each child's text is wrapped in a font
		/// tag coloured by its color attribute, red by default. The replace works on raw markup, so
		/// every occurrence is wrapped, including text already wrapped for an earlier child.
		/// </summary>
		public void HantenColor(XmlNode fNode,string dat)
		{
			if(dat!="" && dat.Substring(0,1)=="^")
			{
				XmlNode nNode = fNode.OwnerDocument.SelectSingleNode(dat.Substring(1));
				if(nNode != null)
				{
					for(int i=0;i<nNode.ChildNodes.Count;i++)
					{
						string co = "red";
						XmlAttribute xss = nNode.ChildNodes[i].Attributes["color"];
						if(xss!=null)
						{
							co = xss.Value;
						}
						string tt = "<font color=\"" + co + "\">" + nNode.ChildNodes[i].InnerText +"</font>";
						fNode.InnerXml = fNode.InnerXml.Replace(nNode.ChildNodes[i].InnerText,tt);

					}
				}
			}
		}


		/// <summary>
		/// Cuts line into chunks of len characters ending in CRLF, with a last piece shorter than
		/// len; llen gets that piece's length. Example: "abcdefg", len 3 gives "abc\r\ndef\r\ng"
		/// and llen 1; "abcdef" ends with "def\r\n" and llen 0. len must be positive for the loop
		/// to end.
		/// </summary>
		public string DivLine(string line,int len,ref int llen)
		{
			WsString wa = new WsString();
			int flg = 0;
			while(flg == 0)
			{
				if(line.Length < len)
				{
					wa.Write(line);
					flg = 1;
				}
				else
				{
					string tx = line.Substring(0,len);
					wa.Write(tx + "\r\n");
					line = line.Substring(len);
				}
			}
			llen = line.Length;
			return wa.GetString();
		}

		/// <summary>
		/// dat gives the line width after ConvertData; only text nodes that are direct children of
		/// top-level SDO elements are split, and the inner XML of the wrapper is returned.
		/// </summary>
		public string InsBr(string nai,XmlNode pNode,string dat)
		{
			dat = ConvertData(dat,pNode,null);
			int len = Convert.ToInt32(dat);
			XmlDocument zdoc = new XmlDocument();
			// nai must be well-formed once wrapped in top; GetPatDocument escapes & before
			// calling.
			zdoc.LoadXml("<top>" + nai + "</top>");
			XmlNodeList sdoNodes = zdoc.SelectNodes("/top/SDO");
			int tlen = 0;

			for(int i=0;i<sdoNodes.Count;i++)
			{
				for(int j=0;j<sdoNodes[i].ChildNodes.Count;j++)
				{
					XmlNode xNode = sdoNodes[i].ChildNodes[j];
					if(xNode.NodeType==XmlNodeType.Text)
					{
						int llen = 0;
						xNode.InnerText = DivLine(xNode.InnerText,len,ref llen);
						tlen += llen;
					}
					else if(xNode.Name == "br")
					{
						tlen = 0;
					}
				}
			}
			XmlNode tNode = zdoc.SelectSingleNode("/top");
			return tNode.InnerXml;
		}

		/// <summary>
		/// Needs mx-xml. dat, after ',' conversion, is a list whose eighth item is the ZMap id, 0
		/// when missing or not numeric; the list and the mx-sdo names go to GetPatText, and the
		/// text becomes fNode's content with optional wrapping and colouring.
		/// </summary>
		public void GetPatDocument(XdbFile xfile,XmlNode fNode,string dat)
		{
			XmlAttribute xa = fNode.Attributes["mx-xml"];
			if(xa != null)
			{
				string path = ConvertDataDiv(xa.Value,'^',fNode);
				string[] sodNode = null;
				xa = fNode.Attributes["mx-sdo"];
				if(xa != null)
				{
					if(xa.Value != "")
					{
						string sdo = ConvertData(xa.Value,fNode,null);
						if(sdo != "")
						{
							sodNode = sdo.Split(',');
						}
					}
				}
				dat = ConvertDataDiv(dat,',',fNode);
				string[] das = dat.Split(',');
				if(das[0] != "")
				{
					int zid = 0;
					try
					{
						zid = Convert.ToInt32(das[7]);
					}
					catch
					{
					}
					string[] syss = xfile.GetZMapInfo(zid);
					RtObject sRtObj = xfile.GetZMapRemote(syss);
					if(sRtObj != null)
					{
						string rsa = sRtObj.GetPatText(das,sodNode);
						xa = fNode.Attributes["mx-insbr"];
						// & is escaped so the text can be parsed as XML by InsBr and InnerXml.
						rsa = rsa.Replace("&","&amp;");
						if(xa != null)
						{
							rsa = InsBr(rsa,fNode,xa.Value);
							// The CRLFs inserted by DivLine become br elements.
							rsa = rsa.Replace("\r\n","<br/>");
						}
						fNode.InnerXml = rsa;
						xa = fNode.Attributes["mx-color"];
						if(xa != null)
						{
							HantenColor(fNode,xa.Value);
						}
					}
				}
			}
		}

		/// <summary>
		/// select is "key=value"; up to getcount rows from GetKeyDatas starting at 0 give their
		/// first column, each wrapped in a code element; no rows gives "".
		/// </summary>
		public string GetCodeDatas(XdbFile xfile,string xtable,string select,int getcount)
		{
			string xRs = "";
			RtObject rtb = xfile.GetMyRtObject(xtable);
			string[] qry = select.Split('=');
			string[][] ss = rtb.GetKeyDatas(xtable,qry[0],qry[1],0,getcount);
			if(ss != null)
			{
				WsString ws = new WsString();
				for(int i=0;i<ss.Length;i++)
				{
					ws.Write("<code>" + ss[i][0] + "</code>");
				}
				xRs = ws.GetString();
			}
			return xRs;
		}

		/// <summary>
		/// dat is "source,element": source, converted by ConvertData, is a comma list, and every
		/// value not already the text of some child of pNode is appended as a new element named
		/// element. With mx-if "source=value", only positions where the converted mx-if list holds
		/// that value are added.
		/// </summary>
		public void SetsChildData(string dat,XmlNode pNode)
		{
			string[] das = dat.Split(',');
			das[0] = ConvertData(das[0],pNode,null);
			if(das[0] != null)
			{
				string nd = das[1];
				string[] dd = das[0].Split(',');
				string[] done = null;
				XmlAttribute xa = pNode.Attributes["mx-if"];
				if(xa != null)
				{
					// das is reused here, so das[1] now holds the mx-if value; the element name
					// was kept in nd first.
					das = xa.Value.Split('=');
					das[0] = ConvertData(das[0],pNode,null);
					done = das[0].Split(',');
				}
				for(int i=0;i<dd.Length;i++)
				{
					int flg = 0;
					if(done != null)
					{
						flg = 1;
						if(done[i] == das[1])
						{
							flg = 0;
						}
					}
					if(flg == 0)
					{
						int nashi = 0;
						for(int j=0;j<pNode.ChildNodes.Count;j++)
						{
							if(pNode.ChildNodes[j].InnerText == dd[i])
							{
								nashi = 1;
							}
						}
						if(nashi == 0)
						{
							XmlNode pdNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element,nd,"");
							pdNode.InnerText = dd[i];
							pNode.AppendChild(pdNode);
						}
					}
				}
			}
		}

		/// <summary>
		/// The attribute holds "name:value"; every element child lacking that attribute gets it,
		/// existing values are kept and the value is used as written.
		/// </summary>
		public void SetsDefAttr(XmlNode pNode,string xadat)
		{
			XmlAttribute xa = pNode.Attributes[xadat];
			if(xa != null)
			{
				string dto = xa.Value;
				string[] das = dto.Split(':');
				for(int i=0;i<pNode.ChildNodes.Count;i++)
				{
					if(pNode.ChildNodes[i].NodeType == XmlNodeType.Element)
					{
						xa = pNode.ChildNodes[i].Attributes[das[0]];
						if(xa == null)
						{
							xa = pNode.OwnerDocument.CreateAttribute(das[0]);
							xa.Value = das[1];
							pNode.ChildNodes[i].Attributes.Append(xa);
						}
					}
				}
			}
		}
		/// <summary>
		/// The attribute holds "elem:match,attr:value", both parts converted. Children whose text
		/// equals match get attr set, created if absent; when none match, a new elem with text
		/// match and that attribute is appended.
		/// </summary>
		public void AddChildAttr(XmlNode pNode,string xadat)
		{
			XmlAttribute xa = pNode.Attributes[xadat];
			if(xa != null)
			{
				string dto = xa.Value;
				string[] das = dto.Split(',');
				if(das.Length == 2)
				{
					string[] ds = das[0].Split(':');
					ds[1] = ConvertData(ds[1],pNode,null);
					if(ds[1] != null)
					{
						int nashi = 0;
						for(int i=0;i<pNode.ChildNodes.Count;i++)
						{
							if(pNode.ChildNodes[i].InnerText == ds[1])
							{
								nashi = 1;
								ds = das[1].Split(':');
								ds[1] = ConvertData(ds[1],pNode,null);
								xa = pNode.ChildNodes[i].Attributes[ds[0]];
								if(xa == null)
								{
									xa = pNode.OwnerDocument.CreateAttribute(ds[0]);
									pNode.ChildNodes[i].Attributes.Append(xa);
								}
								xa.Value =  ds[1];

							}
						}
						if(nashi == 0)
						{
							XmlNode pdNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element,ds[0],"");
							pdNode.InnerText = ds[1];
							ds = das[1].Split(':');
							ds[1] = ConvertData(ds[1],pNode,null);
							if(ds[1] != null)
							{
								xa = pNode.OwnerDocument.CreateAttribute(ds[0]);
								xa.Value = ds[1];
								pdNode.Attributes.Append(xa);
							}
							pNode.AppendChild(pdNode);
						}
					}
				}
			}
		}

		/// <summary>
		/// Replaces pNode's whole content with the table's base node, taken from GetBaseNode
		/// through GetTopNode.
		/// </summary>
		public void SetBase(XdbFile xfile,XmlNode pNode,string xadat)
		{
			XmlAttribute xa = pNode.Attributes[xadat];
			if(xa != null)
			{
				string dto = xa.Value;
				string rs = ConvertDataDiv(dto,'^',pNode);
				RtObject rtb = xfile.GetMyRtObject(rs);
				if(rtb != null)
				{
					string xss = rtb.GetBaseNode(rs);
					XmlNode nNode = GetTopNode(xss,0);
					pNode.InnerXml = nNode.OuterXml;
				}
			}
		}
	}
}
