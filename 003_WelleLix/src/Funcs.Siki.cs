/*
 * Loads and saves per-user profile values, template fragments, JCode data and saved Siki files
 * into the XML page tree, and builds search bitmaps for Siki entries. Most public methods take a
 * node and an attribute name, split that attribute on commas, pass parts through ConvertData, and
 * often act only when a named request parameter is present. Each Siki element holds a No and a
 * Ronris list whose Ronri children carry Nao, Key, Value and a Bmps block. AddSiki and
 * CalcBaseSiki fill Bmps through GetKeyInfo, Kensaku and SetBmps. WriteSiki strips Bmps before
 * saving, so ReadSiki rebuilds them, and session values carry the edited tree between requests.
 */
namespace WelleLix
{
	using System;
	using System.IO;
	using System.Web;
	using System.Xml;
	using EvsaVik;
	using xdbrtlib;

	public partial class Funcs {

////////
	public void GetProfile(XdbFile xfile, XmlNode pNode, String tag)
	{
		// The attribute reads "section,key,default[,param]"; when the request carries the named
		// param, its value is used directly and the profile file is never opened.
		XmlAttribute attr = pNode.Attributes[tag];
		String fl;
		String t;
		String[] data;
		if (attr != null) {
			t = null;
			data = attr.Value.Split(',');
			if (data.Length > 3) {
				t = Request.Params[data[3]];
			}
			if (t == null) {
				// Profile values live in one file per login under m_sdn\Def; every profile method
				// here builds the same path and passes the same second argument, so reads and
				// writes meet.
				fl = m_sdn + "\\Def\\" + m_usInfo.Login;
				Profile pro = new Profile(fl, "myuPMain");
				data[1] = ConvertData(data[1], pNode, null);
				if (data[1] != null && data[1] != "") {
					// Slashes in the key become dashes, so a key "a/b" is stored and read as
					// "a-b"; the write methods apply the same change.
					data[1] = data[1].Replace('/', '-');
					// The two placeholder defaults pick a fallback by key: with %Prog1%, key
					// "zindex" gives "1" and any other key "2"; with %Prog2%, "zindex" gives
					// "gaid" and others "list".
					if (data[2] == "%Prog1%") {
						if (data[1] == "zindex") {
							data[2] = "1";
						} else {
							data[2] = "2";
						}
					} else if (data[2] == "%Prog2%") {
						if (data[1] == "zindex") {
							data[2] = "gaid";
						} else {
							data[2] = "list";
						}
					}
					pNode.InnerText = pro.GetProfileString(data[0], data[1], data[2]);
				}
			} else {
				pNode.InnerText = t;
			}
		}
	}
	public void WriteProfile(XdbFile xfile, XmlNode pNode, String tag)
	{
		// The attribute reads "trigger,section,key[,value]"; nothing is written unless the trigger
		// parameter is in the request.
		XmlAttribute attr = pNode.Attributes[tag];
		String fl;
		String[] data;
		if (attr != null) {
			data = attr.Value.Split(',');
			if (Request.Params[data[0]] != null) {
				fl = m_sdn + "\\Def\\" + m_usInfo.Login;
				Profile pro = new Profile(fl, "myuPMain");
				// ConvertData's result is used without a null check here, unlike GetProfile.
				data[2] = ConvertData(data[2], pNode, null);
				data[2] = data[2].Replace('/', '-');
				// With a fourth part, that converted value is stored and also shown in the node;
				// otherwise the node's current text is stored as is.
				if (data.Length > 3) {
					String vl = ConvertData(data[3], pNode, null);
					pro.WriteProfileString(data[1], data[2], vl);
					pNode.InnerText = vl;
				} else {
					pro.WriteProfileString(data[1], data[2], pNode.InnerText);
				}
				// WriteProfileString alone does not persist; SaveProfile must follow it.
				pro.SaveProfile();
			}
		}
	}
	public void GetProfiles(XdbFile xfile, XmlNode pNode, String tag)
	{
		XmlAttribute attr = pNode.Attributes[tag];
		String fl;
		if (attr != null) {
			fl = m_sdn + "\\Def\\" + m_usInfo.Login;
			Profile pro = new Profile(fl, "myuPMain");

			String[] data = attr.Value.Split(',');

			data[1] = ConvertData(data[1], pNode, null);
			if (data[1] != null && data[1] != "") {
				data[1] = data[1].Replace('/', '-');
				// Values come back split on '|' and each becomes its own Dat child, so "a|b"
				// appends two Dat elements in order; a null result adds nothing.
				String[] vl = pro.GetProfileStrings(data[0], data[1], data[2], '|');
				if (vl != null) {
					for (int i = 0; i < vl.Length; i++) {
						XmlNode nNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Dat", "");
						nNode.InnerText = vl[i];
						pNode.AppendChild(nNode);
					}
				}
			}
		}
	}
	/// <summary>
	/// Follows the same attribute layout and steps as WriteProfile, storing one string under the
	/// given section and key.
	/// </summary>
	public void WriteProfiles(XdbFile xfile, XmlNode pNode, String tag)
	{
		XmlAttribute attr = pNode.Attributes[tag];
		String fl;
		String[] data;
		if (attr != null) {
			data = attr.Value.Split(',');
			if (Request.Params[data[0]] != null) {
				fl = m_sdn + "\\Def\\" + m_usInfo.Login;
				Profile pro = new Profile(fl, "myuPMain");
				data[2] = ConvertData(data[2], pNode, null);
				data[2] = data[2].Replace('/', '-');
				if (data.Length > 3) {
					String vl = ConvertData(data[3], pNode, null);
					pro.WriteProfileString(data[1], data[2], vl);
					pNode.InnerText = vl;
				} else {
					pro.WriteProfileString(data[1], data[2], pNode.InnerText);
				}
				pro.SaveProfile();
			}
		}
	}

	public void AddTemplate(XdbFile xfile, XmlNode pNode, String tag)
	{
		XmlAttribute attr = pNode.Attributes[tag];
		if (attr != null) {
			// Entries are separated by '|', each "targetXPath,parentPath,elementName"; entries
			// without exactly three parts are skipped.
			String[] datas = attr.Value.Split('|');
			String[] data;
			for (int j = 0; j < datas.Length; j++) {
				data = datas[j].Split(',');
				if (data.Length == 3) {
					String filename = m_sdn + "\\xsl\\Template.xml";
					if (System.IO.File.Exists(filename)) {
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						// The template file is reloaded for every entry rather than once per call.
						doc.Load(filename);
						// The template node is found by joining the second and third parts, so
						// "Forms,Item" selects Forms/Item.
						XmlNode tNode = doc.SelectSingleNode(data[1] + "/" + data[2]);
						XmlNodeList nNode = pNode.SelectNodes(data[0]);
						for (int i = 0; i < nNode.Count; i++) {
							XmlNode tpNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, data[2], "");
							// Only the template node's text and attributes are copied into the new
							// element, not its child elements.
							tpNode.InnerText = tNode.InnerText;
							for (int k = 0; k < tNode.Attributes.Count; k++) {
								XmlAttribute nAttr = pNode.OwnerDocument.CreateAttribute(tNode.Attributes[k].Name);
								nAttr.Value = tNode.Attributes[k].Value;
								tpNode.Attributes.Append(nAttr);
							}
							nNode[i].AppendChild(tpNode);
						}
					}
				}
			}
		}
	}
	public String GetJCodeData(String jdat)
	{
		String vl = "";
		// jdat must have exactly four parts "a,b,Ks,File": the file is JCode\a-b.xml and the entry
		// is chosen by its Ks and File values; any other shape returns the empty string.
		String[] jdats = jdat.Split(',');
		if (jdats.Length == 4) {
			String filename = m_sdn + "\\JCode\\" + jdats[0] + "-" + jdats[1] + ".xml";
			if (System.IO.File.Exists(filename)) {
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(filename);
				// InnerXml of the matched Datas is returned, so callers receive markup, not plain
				// text.
				XmlNode pNode = doc.SelectSingleNode("/top/JCodes/JCode[Ks='" + jdats[2] + "' and File='" + jdats[3] + "']/Datas");;
				if (pNode != null) {
					vl = pNode.InnerXml;
				}
			}
		}
		return vl;	
	}
	public void SetJCodeData(String jdat, String nai)
	{
		String[] jdats = jdat.Split(',');
		if (jdats.Length == 4) {
			String filename = m_sdn + "\\JCode\\" + jdats[0] + "-" + jdats[1] + ".xml";
			if (System.IO.File.Exists(filename)) {
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(filename);
				XmlNode pNode = doc.SelectSingleNode("/top/JCodes/JCode[Ks='" + jdats[2] + "' and File='" + jdats[3] + "']/Datas");;
				// A missing entry is created as JCode with Ks, File and an empty Datas under
				// /top/JCodes; if JCodes itself is absent nothing is added.
				if (pNode == null) {
					XmlNode tNode = doc.SelectSingleNode("/top/JCodes");
					if (tNode != null) {
						XmlNode nNode;
						nNode = doc.CreateNode(XmlNodeType.Element, "JCode", "");
						XmlUtil.SetInnerText(nNode, "Ks", jdats[2]);
						XmlUtil.SetInnerText(nNode, "File", jdats[3]);
						pNode = doc.CreateNode(XmlNodeType.Element, "Datas", "");
						nNode.AppendChild(pNode);
						tNode.AppendChild(nNode);
					}
				}
				if (pNode != null) {
					pNode.InnerXml = nai;
				}
				// The file is saved whenever it exists, even when no node was changed.
				doc.Save(filename);
			}
		}
	}
	public void GetSetJCode(XdbFile xfile, XmlNode pNode, String tag)
	{
		XmlAttribute attr = pNode.Attributes[tag];
		if (attr != null) {
			// ConvertDataDiv resolves the comma-separated parts before the four-part JCode key is
			// used for both load and save.
			String jdat = ConvertDataDiv(attr.Value, ',', pNode);
			pNode.InnerXml = GetJCodeData(jdat);
			// mx-go reads "trigger,codeListXPath"; without the trigger the stored Datas is only
			// displayed.
			attr = pNode.Attributes["mx-go"];
			if (attr != null) {
				String[] datas = attr.Value.Split(',');
				if (Request.Params[datas[0]] != null) {
					XmlNode cNode = pNode.OwnerDocument.SelectSingleNode(datas[1]);
					if (cNode != null) {
						for (int i = 0; i < cNode.ChildNodes.Count; i++) {
							String cds = XmlUtil.GetInnerText(cNode.ChildNodes[i], "Code", "");
							// Only codes whose "Save_"+code parameter is present are updated, so
							// unchecked codes keep their stored value.
							if (cds != "" && Request.Params["Save_" + cds] != null) {
								String vl = Request.Params[cds];
								// A code flagged for saving but with no value parameter is stored
								// as an empty string.
								if (vl == null) { vl = ""; }
								XmlNode nNode = pNode.SelectSingleNode("Data[Key='" + cds + "']");
								if (nNode == null) {
									nNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Data", "");
									XmlUtil.SetInnerText(nNode, "Key", cds);
									XmlUtil.SetInnerText(nNode, "Dat", "");
									pNode.AppendChild(nNode);
								}
								XmlNode tNode = nNode.SelectSingleNode("Dat");
								if (tNode != null) {
									// Commas in the submitted value are stored as tabs, so "x,y"
									// is saved as "x\ty".
									tNode.InnerText = vl.Replace(',', '\t');
								}
							}
						}
					}
					// The whole node, including entries untouched in this request, is written back
					// as the new Datas content.
					SetJCodeData(jdat, pNode.InnerXml);
				}
			}
		}
	}

	public void GetSystemFile(XdbFile xfile, XmlNode pNode, String tag)
	{
		XmlAttribute attr = pNode.Attributes[tag];
		if (attr != null) {
			String jdat = ConvertDataDiv(attr.Value, ',', pNode);
			String[] jdats = jdat.Split(',');

			// The attribute resolves to "fileName,path": m_sdn\fileName.xml is read and
			// /top/path's inner XML replaces the node's content.
			String filename = m_sdn + "\\" + jdats[0] + ".xml";
			if (System.IO.File.Exists(filename)) {
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(filename);
				XmlNode tNode = doc.SelectSingleNode("/top/" + jdats[1]);
				pNode.InnerXml = tNode.InnerXml;
			}
		}
	}

	public int GetNextSikiNo(XmlNode pNode)
	{
		// Counts children whose Nao text reads "0", with "0" passed as the fallback for a missing
		// Nao, and returns one more; two such children give 3.
		int aNo = 0;
		for (int i = 0; i < pNode.ChildNodes.Count; i++) {
			if (XmlUtil.GetInnerText(pNode.ChildNodes[i], "Nao", "0") == "0") {
				aNo += 1;
			}
		}
		return aNo + 1;
	}

	public XmlNode GetKeyInfo(XmlNode pNode, String selkey)
	{
		// Returns null when the key is not listed; callers then skip the search and leave the
		// bitmap empty.
		XmlNode rNode = pNode.OwnerDocument.SelectSingleNode("/top/form/KeyInfo/Groups/Group/KeyLists/KeyList[Key='" + selkey + "']");
		return rNode;
	}

	/// <summary>
	/// Produces one bitmap per comma-separated name in idx, in the same order; an empty idx returns
	/// null.
	/// </summary>
	public byte[][] Kensaku(String idx, String key, int keytype, String dat)
	{
		byte[][] cmap = null;
		if (idx != "") {
			String[] args = idx.Split(',');
			cmap = new byte[args.Length][];
			for (int i = 0; i < args.Length; i++) {
				// Types 0, 8 and 9 query the "main" object; every other type queries "keys" once
				// per '/'-separated key.
				if (keytype == 0) {  //MAP
					xdbrtlib.RtObject rt = m_xserver.GetMyObject(args[i], "main");
					 cmap[i] = rt.GetMap(args[i], "main", key, dat);
				} else if (keytype == 8) { //CD
					xdbrtlib.RtObject rt = m_xserver.GetMyObject(args[i], "cdinfo");
					String[][] path = rt.GetPathInfo(args[i], "cdinfo", null, 0);
					// Type 8 first looks up matching names in "cdinfo", then joins the third
					// column of each row with tabs and searches "main" by "cdno"; if no rows come
					// back the slot stays null.
					String[][] cNos = rt.GetDatas(args[i], "cdinfo", path, "name", dat);
					if (cNos != null) {
						String ndat = "";
						for (int j = 0; j < cNos.Length; j++) {
							if (ndat != "") { ndat += "\t"; }
							ndat += cNos[j][2];
						}
						xdbrtlib.RtObject rt2 = m_xserver.GetMyObject(args[i], "main");
						cmap[i] = rt2.GetMap(args[i], "main", "cdno", ndat);
					}
				} else if (keytype == 9) { //KS
					xdbrtlib.RtObject rt = m_xserver.GetMyObject(args[i], "main");
					cmap[i] = rt.GetMap(args[i], "main", "ks", dat);
				}  else {
					ByteFunc bf = new ByteFunc();
					xdbrtlib.RtObject rt = m_xserver.GetMyObject(args[i], "keys");
					String[] keys = key.Split('/');
					for (int j = 0; j < keys.Length; j++) {
						// The first key's map becomes the slot and later keys are merged into it
						// with bm_or, so "k1/k2" yields one combined map.
						if (cmap[i] == null) {
							cmap[i] = rt.GetMap(args[i], "keys", keys[j], dat);
						} else {
							byte[] tmap = rt.GetMap(args[i], "keys", keys[j], dat);
							bf.bm_or(cmap[i], tmap, 0);
						}
					}
				}
			}
		}
		return cmap;
	}

	public byte[] TrimByte(byte[] cmap)
	{
		int ln = 0;
		// Counts zero bytes from the end and stops at the first non-zero one by setting i to -1;
		// {5,0,3,0,0} gives ln 2 and returns {5,0,3}, and an all-zero array returns an empty one.
		for (int i = cmap.Length - 1; i > -1; i--) {
			if (cmap[i] == 0) {
				ln += 1;
			} else {
				i = -1;
			}
		}
		byte[] smap = new byte[cmap.Length - ln];
		for (int i = 0; i < cmap.Length - ln; i++) {
			smap[i] = cmap[i];
		}
		return smap;
	}
	public void SetBmps(XmlNode pNode, byte[][] bmp)
	{
		// A null bitmap array writes no Bmp elements, and null slots are skipped, so the Bmp count
		// can be lower than the number of index names.
		if (bmp != null) {
			ByteFunc bf = new ByteFunc();
			for (int i = 0; i < bmp.Length; i++) {
				if (bmp[i] != null) {
					byte[] pmap = bf.Compress(bmp[i]);
					XmlNode nNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Bmp", "");
					// Length keeps the raw size and PressLen the compressed size before trailing
					// zeros are trimmed, so both sizes stay known after Dat is shortened.
					XmlUtil.SetInnerInt(nNode, "Length", bmp[i].Length);
					XmlUtil.SetInnerInt(nNode, "PressLen", pmap.Length);
					pmap = TrimByte(pmap);
					XmlUtil.SetInnerText(nNode, "Dat", ByteFunc.ToString62(pmap));
					pNode.AppendChild(nNode);
				}
			}
		}
	}

	public String AddItti(XmlNode pNode, String key, String keydat)
	{
		String kdat = keydat;
		// The key text is returned unchanged when it is empty, when mx-additti is absent or
		// converts to empty, or when the key type is 7.
		if (keydat != "") {
			XmlAttribute attr = pNode.Attributes["mx-additti"];
			if (attr != null) {
				String btyp = ConvertData(attr.Value, pNode, null);
				if (btyp != "") {
					PatReki pt = new PatReki(m_sdn + "\\PatDocReki.xml");
					StringUtil su = new StringUtil();
					int type = GetKeyType(key);
					if (type == 0) {
						kdat = su.MakeKenLine(pt, keydat, type, 0);
					} else if (type != 7) {
						// For types other than 0 and 7 the converted mx-additti value must be
						// numeric, since it is parsed with Convert.ToInt32.
						int btyp2 = Convert.ToInt32(btyp);
						kdat = su.MakeKenLine(pt, keydat, type, btyp2);
					}
				}
			}
		}
		return kdat;
	}

	public byte[][] GetLastSikiBmp(ByteFunc bf, XmlNode pNode)
	{
		byte[][] wbmp = null;
		// Folds the Ronri bitmaps of the last Siki only: Nao 0 replaces the running result, Nao 1
		// merges with Cdrom_bm_and and any other value with Cdrom_bm_or.
		if (pNode.LastChild != null) {
			XmlNode rNode = pNode.LastChild.SelectSingleNode("Ronris");
			for (int i = 0; i < rNode.ChildNodes.Count; i++) {
				int nao = XmlUtil.GetInnerInt(rNode.ChildNodes[i], "Nao", 0);
				XmlNode bNode = rNode.ChildNodes[i].SelectSingleNode("Bmps");

				if (nao == 0) {
					wbmp = GetBmps(bNode);
				} else {
					byte[][] bmp = GetBmps(bNode);
					if (nao == 1) {
						bf.Cdrom_bm_and(wbmp, bmp, 0);
					} else {
						bf.Cdrom_bm_or(wbmp, bmp, 0);
					}
				}
			}
		}
		return wbmp;
	}
	public void AddSiki(XdbFile xfile, XmlNode pNode, String tag)
	{
		XmlAttribute attr = pNode.Attributes[tag];
		if (attr != null) {
			// The attribute reads "trigger,nao,key,value,...,sikiXPath[,sessionKey]"; at least
			// five parts are required and part 5 is read, so six are needed in practice.
			String[] datas = attr.Value.Split(',');
			if (datas.Length > 4) {
				if (Request.Params[datas[0]] != null) {
					XmlAttribute attr2 = pNode.Attributes["mx-ronripath"];
					if (attr2 != null) {
						String idx = "";
						XmlAttribute attr3 = pNode.Attributes["mx-idx"];
						if (attr3 != null) {
							idx = ConvertData(attr3.Value,  pNode, null);
						}
						if (idx != "") {
							// The tree saved by an earlier request is restored first, so this
							// entry is added on top of the previous ones.
							if (datas.Length > 6 && GetSessionValue(datas[6]) != null) {
								pNode.InnerXml = (String)GetSessionValue(datas[6]);
							}
							XmlNode sNode = pNode.SelectSingleNode(datas[5]);
							ByteFunc bf = new ByteFunc();
							String sno = "";
							String nao = ConvertData(datas[1], pNode, null);
							// With no existing Siki, a non-zero Nao is forced to "0" so the first
							// entry always starts a new Siki.
							if (nao != "0" && sNode.ChildNodes.Count == 0) {
								nao = "0";
							}
							if (nao == "0") {
								// The number is taken before the new Siki is appended, so it
								// counts only existing children.
								sno = "" + GetNextSikiNo(sNode);
							}

							String skey = ConvertData(datas[2], pNode, null);
							String sdat = ConvertData(datas[3], pNode, null);
							sdat = AddItti(pNode, skey, sdat);
							XmlNode fNode = null;
							XmlNode rNode = null;
							if (sno != "") {
								fNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Siki", "");
								XmlUtil.SetInnerText(fNode, "No", sno);
								rNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Ronris", "");
								fNode.AppendChild(rNode);
							} else {
								// A non-zero Nao adds a Ronri to the last existing Siki instead of
								// creating one.
								fNode = sNode.LastChild;
								rNode = fNode.SelectSingleNode("Ronris");
							}
							XmlNode gNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Ronri", "");
							XmlUtil.SetInnerText(gNode, "Nao", nao);
							XmlUtil.SetInnerText(gNode, "Key", skey);
							XmlUtil.SetInnerText(gNode, "Value", sdat);
							if (sno != "") {
								XmlNode cNode = pNode.OwnerDocument.SelectSingleNode(attr2.Value);
								if (cNode != null) {
									// New Siki numbers are appended to the text at mx-ronripath
									// with "+" between them, so "1+2" becomes "1+2+3".
									if (cNode.InnerText != "") {
										cNode.InnerText += "+";
									}
									cNode.InnerText += sno;
								}
							}
							byte[][] cmap = null;
							XmlNode lNode = GetKeyInfo(pNode, skey);
							if (lNode != null) {
								if (nao == "0") {
									cmap = Kensaku(idx, skey, XmlUtil.GetInnerInt(lNode, "Type", 0), sdat);
								} else {
									// A non-zero Nao combines the last Siki's folded bitmap with
									// the new search, by AND for "1" and OR for "2"; if that Siki
									// has no bitmap, the new search alone is used.
									cmap = GetLastSikiBmp(bf, sNode);
									if (cmap != null) {
										byte[][] tmap = Kensaku(idx, skey, XmlUtil.GetInnerInt(lNode, "Type", 0), sdat);
										if (nao == "1") {
											bf.Cdrom_bm_and(cmap, tmap, 0);
										} else if (nao == "2") {
											bf.Cdrom_bm_or(cmap, tmap, 0);
										}
									} else {
										cmap = Kensaku(idx, skey, XmlUtil.GetInnerInt(lNode, "Type", 0), sdat);
									}
								}
							}
							XmlNode bNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Bmps", "");
							XmlAttribute bAttr = pNode.OwnerDocument.CreateAttribute("mx-bmpcount");
							// mx-bmpcount is added empty here and in CalcBaseSiki.
							bAttr.Value = "";
							bNode.Attributes.Append(bAttr);
							SetBmps(bNode, cmap);
							gNode.AppendChild(bNode);
							rNode.AppendChild(gNode);
							if (sno != "") {
								sNode.AppendChild(fNode);
							}

							// CalcRonriFunc runs after the new Ronri and Siki are in the tree, so
							// it sees the complete list.
							CalcRonriFunc(sNode, attr2.Value);

							// The updated tree is stored under the same session key read at the
							// start, keeping AddSiki calls cumulative.
							if (datas.Length > 6) {
								SetSessionValue(datas[6], pNode.InnerXml);
							}
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Rebuilds Bmps only for Ronri entries that lack them, which is the state WriteSiki leaves in
	/// saved files.
	/// </summary>
	public void CalcBaseSiki(XmlNode pNode, String idx)
	{
		ByteFunc bf = new ByteFunc();
		for (int i = 0; i < pNode.ChildNodes.Count; i++) {
			int sno = XmlUtil.GetInnerInt(pNode.ChildNodes[i], "No", 0);
			XmlNode rNode = pNode.ChildNodes[i].SelectSingleNode("Ronris");
			for (int j = 0; j < rNode.ChildNodes.Count; j++) {
				XmlNode bNode = rNode.ChildNodes[j].SelectSingleNode("Bmps");
				if (bNode == null) {
					String nao = XmlUtil.GetInnerText(rNode.ChildNodes[j], "Nao", "");
					String skey = XmlUtil.GetInnerText(rNode.ChildNodes[j], "Key", "");
					String sdat = XmlUtil.GetInnerText(rNode.ChildNodes[j], "Value", "");
					byte[][] cmap = null;
					XmlNode lNode = GetKeyInfo(pNode, skey);
					if (lNode != null) {
						if (nao == "0") {
							cmap = Kensaku(idx, skey, XmlUtil.GetInnerInt(lNode, "Type", 0), sdat);
						} else {
							// Unlike AddSiki, a non-zero Nao combines with the previous Ronri's
							// Bmps in the same Siki; the first Ronri of a Siki, or one whose
							// predecessor has no bitmap, uses its own search result.
							cmap = (j > 0) ? GetBmps(rNode.ChildNodes[j - 1].SelectSingleNode("Bmps")) : null;
							if (cmap != null) {
								byte[][] tmap = Kensaku(idx, skey, XmlUtil.GetInnerInt(lNode, "Type", 0), sdat);
								if (nao == "1") {
									bf.Cdrom_bm_and(cmap, tmap, 0);
								} else if (nao == "2") {
									bf.Cdrom_bm_or(cmap, tmap, 0);
								}
							} else {
								cmap = Kensaku(idx, skey, XmlUtil.GetInnerInt(lNode, "Type", 0), sdat);
							}
						}
					}
					bNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Bmps", "");
					XmlAttribute bAttr = pNode.OwnerDocument.CreateAttribute("mx-bmpcount");
					bAttr.Value = "";
					bNode.Attributes.Append(bAttr);
					SetBmps(bNode, cmap);
					rNode.ChildNodes[j].AppendChild(bNode);
				}
			}
		}
		// The ronri path is read from the parent node, so this node must sit directly under the
		// element carrying mx-ronripath.
		XmlAttribute attr2 = pNode.ParentNode.Attributes["mx-ronripath"];
		if (attr2 != null) {
			CalcRonriFunc(pNode, attr2.Value);
		}
	}

	/// <summary>
	/// Walks the page tree and the file tree in parallel by element name; each page leaf takes the
	/// inner XML of the first same-named node in the file.
	/// </summary>
	public void SetBaseFromFile(XmlNode pNode, XmlNode fNode, String idx)
	{
		if (pNode.ChildNodes.Count > 0) {
			for (int i = 0; i < pNode.ChildNodes.Count; i++) {
				String Name = pNode.ChildNodes[i].Name;
				XmlNode gNode = fNode.SelectSingleNode(Name);
				SetBaseFromFile(pNode.ChildNodes[i], gNode, idx);
			}
		} else {
			pNode.InnerXml = fNode.InnerXml;
			XmlAttribute attr = pNode.Attributes["mx-totalcount"];
			if (attr != null) {
				// Leaves marked mx-totalcount hold Siki lists, so their bitmaps are rebuilt right
				// after loading.
				CalcBaseSiki(pNode, idx);
			}
		}
	}

	public void ReadSiki(XdbFile xfile, XmlNode pNode, String tag)
	{
		XmlAttribute attr = pNode.Attributes[tag];
		if (attr != null) {
			String[] datas = attr.Value.Split(',');
			if (datas.Length > 1) {
				if (Request.Params[datas[0]] != null) {
					// After the trigger check the whole attribute is resolved with ConvertDataDiv
					// and re-split, so part 1 becomes the file title and part 2 the session key.
					String fn = ConvertDataDiv(attr.Value,  ',', pNode);
					datas = fn.Split(',');

					String[] sdatas = null;
					XmlAttribute attr2 = pNode.Attributes["mx-sikiname"];
					if (attr2 != null) {
						sdatas = attr2.Value.Split(',');
						if (sdatas.Length == 3) {
							sdatas[0] = ConvertData(sdatas[0], pNode, null);
							sdatas[1] = ConvertData(sdatas[1], pNode, null);
						}
					}
					if (sdatas != null) {
						String filename = m_sdn + "\\" + sdatas[0] + "\\" + sdatas[1] + "\\" + datas[1] + sdatas[2];
						if (System.IO.File.Exists(filename)) {
							String idx = "";
							XmlAttribute attr3 = pNode.Attributes["mx-idx"];
							if (attr3 != null) {
								idx = ConvertData(attr3.Value, pNode, null);
							}
							if (idx != "") {
								XmlDocument doc = new XmlDocument();
								doc.XmlResolver = null;
								doc.Load(filename);
								XmlNode rNode = doc.SelectSingleNode("/top");
								SetBaseFromFile(pNode, rNode, idx);
							}
						}
						// The session value is set even when the file is missing or idx is empty,
						// storing the node as it stands.
						if (datas.Length > 2) {
							SetSessionValue(datas[2], pNode.InnerXml);
							if (datas.Length > 3) {
								XmlNode qNode = pNode.OwnerDocument.SelectSingleNode(datas[3]);
								if (qNode != null) {
									// The node at the optional fourth part receives the loaded
									// title.
									qNode.InnerText = datas[1];
								}
							}
						}
					}
				}
			}
		}	
	}

	public String GetWriteFilename(String sikidn, String user, String title, String ext)
	{
		String dir = m_sdn + "\\" + sikidn;
		if (!System.IO.Directory.Exists(dir)) {
			System.IO.Directory.CreateDirectory(dir);
		}
		dir = m_sdn + "\\" + sikidn + "\\" + user;
		if (!System.IO.Directory.Exists(dir)) {
			System.IO.Directory.CreateDirectory(dir);
		}
		return m_sdn + "\\" + sikidn + "\\" + user + "\\" + title + ext;
	}
	
	/// <summary>
	/// Removes the Bmps block from every Ronri of every Siki under the node.
	/// </summary>
	public void RemoveBmps(XmlNode pNode)
	{
		for (int i = 0; i < pNode.ChildNodes.Count; i++) {
			XmlNode rNode = pNode.ChildNodes[i].SelectSingleNode("Ronris");
			for (int j = 0; j < rNode.ChildNodes.Count; j++) {
				XmlNode bNode = rNode.ChildNodes[j].SelectSingleNode("Bmps");
				if (bNode != null) {
					rNode.ChildNodes[j].RemoveChild(bNode);
				}
			}
		}
	}

	/// <summary>
	/// Walks the file template and fills each template leaf from the same-named page node; page
	/// nodes with no counterpart in the template are not written.
	/// </summary>
	public void WriteSikiFunc(XmlNode fNode, XmlNode pNode)
	{
		if (fNode.ChildNodes.Count > 0) {
			for (int i = 0; i < fNode.ChildNodes.Count; i++) {
				String Name = fNode.ChildNodes[i].Name;
				XmlNode gNode = pNode.SelectSingleNode(Name);
				WriteSikiFunc(fNode.ChildNodes[i], gNode);
			}
		} else {
			// mx-write supplies a converted text value in place of copying the page node's markup.
			XmlAttribute attr = pNode.Attributes["mx-write"];
			if (attr != null) {
				String t = ConvertData(attr.Value, pNode, null);
				fNode.InnerText = t;
			} else {
				fNode.InnerXml = pNode.InnerXml;
			}
			attr = pNode.Attributes["mx-totalcount"];
			if (attr != null) {
				// Bitmaps are stripped from saved Siki lists; CalcBaseSiki recomputes them on
				// reading.
				RemoveBmps(fNode);
			}
		}
	}
	public void WriteSiki(XdbFile xfile, XmlNode pNode, String tag)
	{
		XmlAttribute attr = pNode.Attributes[tag];
		if (attr != null) {
			String[] datas = attr.Value.Split(',');
			if (datas.Length > 1) {
				if (Request.Params[datas[0]] != null) {
					datas[1] = ConvertData(datas[1], pNode, null);
					String[] sdatas = null;
					XmlAttribute attr2 = pNode.Attributes["mx-sikiname"];
					if (attr2 != null) {
						sdatas = attr2.Value.Split(',');
						if (sdatas.Length == 3) {
							sdatas[0] = ConvertData(sdatas[0], pNode, null);
							sdatas[1] = ConvertData(sdatas[1], pNode, null);
						}
					}
					if (sdatas != null) {
						String fn = GetWriteFilename(sdatas[0], sdatas[1], datas[1] , sdatas[2]);
						XmlDocument doc = new XmlDocument();
						// The skeleton fixes which page nodes are saved: SikiInfo fields and
						// Sikis.
						doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><SikiInfo><Name/><Creator/><EditDate/><Comment1/><Comment2/><Ronri/></SikiInfo><Sikis/></top>");
						XmlNode rNode = doc.SelectSingleNode("/top");
						WriteSikiFunc(rNode, pNode);
						doc.Save(fn);
					}
				}
			}
		}
	}

	public void GetSession(XmlNode pNode, String tag)
	{
		XmlAttribute attr = pNode.Attributes[tag];
		if (attr != null) {
			String[] datas = attr.Value.Split(',');
			// The session copy is restored only when none of the parameters in parts 1 onward is
			// in the request; part 0 is the session key.
			int flg = 1;
			for (int i = 1; i < datas.Length; i++) {
				if (Request.Params[datas[i]] != null) {
					flg = 0;
				}
			}
			if (flg == 1 && GetSessionValue(datas[0]) != null) {
				pNode.InnerXml = (String)GetSessionValue(datas[0]);
			}
		}
	}

	public void ClearSession(XmlNode pNode, String tag)
	{
		XmlAttribute attr = pNode.Attributes[tag];
		if (attr != null) {
			String[] datas = attr.Value.Split(',');
			// Part 0 is the trigger parameter; every later part names a session key that is set to
			// null.
			if (Request.Params[datas[0]] != null) {
				for (int i = 1; i < datas.Length; i++) {
					SetSessionValue(datas[i], null);
				}
			}
		}
	}

	/// <summary>
	/// Copies smap into the start of cmap, so cmap must be at least as long as smap, and its
	/// remaining bytes are left as they were.
	/// </summary>
	public void SetByte(byte[] cmap, byte[] smap)
	{
		for (int i = 0; i < smap.Length; i++) {
			cmap[i] = smap[i];
		}
	}


	}
}
