/*
 * Fills XML page nodes from a record store and from stored files, and acts on posted form
 * parameters to add, update, delete or save node content. Each method reads its settings from an
 * attribute of pNode, named by xadat or with an mx- prefix, and expands placeholders in them
 * through ConvertData or ConvertDataDiv. It then either writes the result into pNode or sends
 * pNode's content to the RtObject returned by GetMyRtObject. Most save and edit methods do nothing
 * unless the request carries the parameter named in the first field of their attribute. Text
 * handed to SaveFileString is always produced by writing an XmlDocument to a memory stream and
 * decoding the bytes as Shift-JIS.
 */
using Microsoft.Win32;
using System;
using System.Text;
using System.Xml;
using System.Web;
using EvsaVik;
using System.IO;

namespace WelleLix
{
	public partial class Funcs
	{
		public string GetSelectData(
			xdbrtlib.XdbFile		xfile,
			xdbrtlib.RtObject		remote,
			String		xtable,
			ByteFunc	bf,
			String		select,
			XmlNode		pNode,
			int			seltype)
		{
			string		buf;
			int			i;
			int			clrid = 0;
			string		path = "";
			string		sort = "";
			string		dlen = "";
			string		hscr = null;

			XmlAttribute attr;

			attr = pNode.Attributes["mx-id"];
			if (attr != null)
			{
				// Only the value clear2 sets clrid, which makes ClearID strip id attributes from
				// the results of the second and later alternatives.
				if (attr.Value == "clear2")
					clrid = 1;
			}

			attr = pNode.Attributes["mx-path"];
			if (attr != null)
			{
				path = attr.Value;
			}

			attr = pNode.Attributes["mx-sort"];
			if (attr != null)
			{
				sort = attr.Value;
			}

			attr = pNode.Attributes["mx-datalength"];
			if (attr != null)
			{
				dlen = attr.Value;
			}

			attr = pNode.Attributes["mx-hscramble"];
			if (attr != null)
			{
				hscr = attr.Value;
			}

			buf = "";

			// ">>"をタブに変換
			select = select.Replace(">>", "\t");

			//----------
			string[]	sa1 = select.Split('\t');
			int			isa;
			string[]	ssa;
			// The loop stops as soon as buf is non-empty, so later alternatives act as fallbacks.
			// An alternative that finds nothing, or throws inside a caught branch, leaves buf as
			// "" and the next one is tried.
			for (isa = 0; (isa < sa1.Length) && (buf == ""); isa++)
			{
				// セレクトのコンバート
				sa1[isa] = ConvertDataSub(sa1[isa], pNode, null, 0);
				if (sa1[isa] != null)
				{
					if (IsAndOr(sa1[isa]))
					{
						ssa = DivSelect(sa1[isa], 0);
						byte[] lmap = null;
						// Each part's map comes from AndSelectMap. The first becomes lmap, every
						// later one is passed to bm_or together with lmap, and lmap is then handed
						// to GetNodesByMap.
						for (i = 0; i < ssa.Length; i++)
						{
							byte[]	wmap;

							wmap = AndSelectMap(bf, remote, ssa[i], xtable, pNode);
							if (lmap == null)
								lmap = wmap;
							else
								bf.bm_or(lmap, wmap);
						}
						buf = remote.GetNodesByMap(xtable, lmap);

						// ClearID changes buf only when isa is above zero, so the first
						// alternative always keeps its ids.
						buf = ClearID(buf, isa, clrid);
					}
					else
					{
						sa1[isa] = ConvertDataDiv(sa1[isa], '=', pNode, seltype);

						string[] sa2 = sa1[isa].Split('=');
					
						// 添え字が指定された場合の処理*データベースの添え字から取得するので
						// 添え字は直接データを取得しに行く
						if (sa2[0] == "@id")
						{
							// A number that fails to convert is swallowed here, leaving buf empty
							// so that the next alternative is tried.
							try
							{
								if (sa2[1] != "")
								{
									int []ida = null;

									// id を変換
									if (seltype == 3)
									{	// ","の形式
										if (sa2[1] != "")
										{
											string[] sa = sa2[1].Split(',');
											ida = new int[sa.Length];
											for (i = 0; i < ida.Length; i++)
											{
												ida[i] = Convert.ToInt32(sa[i]);
											}
										}
									}
									else
									{	// \t の形式
										string[] sa = sa2[1].Split('\t');
										ida = new int[sa.Length];
										for (i = 0; i < sa.Length; i++)
										{
											ida[i] = Convert.ToInt32(sa[i]);
										}
									}

									if (ida != null)
									{
										string[] tags = null;
										// Without mx-path, every column reported by GetPathInfo is
										// used, taking the first entry of each row.
										if (path != "")
										{	    
											tags = path.Split(',');
										}
										else
										{
											string [][]paths = remote.GetPathInfo(xtable, null, 0);
											if (paths != null)
												tags = MakeTagArray(paths);
										}
										if (tags != null)
										{
											string[][] ddat = remote.GetDatasByNos(xtable, tags, ida);
											if (ddat != null)
											{
												string xtag = remote.GetTag(xtable);
												buf = MakeXmlNodeByData(xtag, tags, ddat, sort, dlen, -1, null, null, hscr);
											}
										}
										buf = ClearID(buf, isa, clrid);
									}
								}
							}
							catch
							{
							}
						}

						// ノード番号を直接指定しに行く場合の処理
						else if (sa2[0] == "@no")
						{
							try
							{
								string []tags = null;
								if (path != "")
								{	    
									tags = path.Split(',');
								}
								else
								{
									string [][]paths4 = remote.GetPathInfo(xtable, null, 0);
									if (paths4 != null)
										tags = MakeTagArray(paths4);
								}
								if (tags != null)
								{
									// The appended tab makes the split yield one extra empty
									// entry, which the length sa.Length - 1 drops. For example,
									// "4\t9" becomes {"4","9",""} and gives da {4, 9}. An empty
									// value gives {"",""}; its first entry fails to convert, and
									// the catch swallows the failure.
									sa2[1] = sa2[1] + "\t";
									string[] sa = sa2[1].Split('\t');
									int[] da = new int[sa.Length -1];
									for (int j = 0; j < da.Length; j++)
									{
										da[j] = Convert.ToInt32(sa[j]);
									}
									string[][] ddat = remote.GetDatasByNos(xtable, tags, da);
									if (ddat != null)
									{
										string xtag = remote.GetTag(xtable);
										buf = MakeXmlNodeByData(xtag, tags, ddat, sort, dlen, -1, null, null, hscr);
									}
								}
							}
							catch
							{
							}
						}
		
						// id, no 以外の検索要求の場合
						else if (sa2[0] != "")
						{
							// GetPathInfo is fetched even when mx-path is set, because
							// GetAddChilds below receives the full path table.
							string[][] paths = remote.GetPathInfo(xtable, null, 0);
							string[] tags = null;
							if (path != "")
							{
								tags = path.Split(',');
							}
							else if (paths != null)
							{
								tags = MakeTagArray(paths);
							}

							if (tags != null)
							{
								string[][] ddat = remote.GetDatas(xtable, tags, sa2[0], sa2[1]);
								if (ddat != null)
								{
									string xtag = remote.GetTag(xtable);

									string[] laddtags = null;
									string[][] laddvals = null;
									int laypos = -1;
									// With mx-addchilds, GetAddChilds returns extra child values
									// and fills laddtags and laypos by reference.
									// MakeXmlNodeByData then matches those values to each row
									// through column laypos.
									attr = pNode.Attributes["mx-addchilds"];
									if (attr != null)
									{
										laddvals = GetAddChilds(xfile, pNode, attr.Value, remote, paths, ref laypos, ddat, ref laddtags);
									}
									buf = MakeXmlNodeByData(xtag, tags, ddat, sort, dlen, laypos, laddtags, laddvals, hscr);
								}
							}
						}
					}
				}
			}

			return buf;
		}

		/// <summary>
		/// Parses a compact date of four, six or eight digits: a year, then an optional two-digit
		/// month and day. The number of digits used is reported in len. A missing month or day
		/// becomes 1, so a six-digit input gives the first of that month with len 6. A
		/// five-character input counts as a year only, because the month is read only when there
		/// are at least six characters.
		/// </summary>
		public DateTime GetDateTimeFormData(string mdat, ref	int len)
		{
			int year = -1;
			int month = -1;
			int day = -1;

			year = Convert.ToInt32(mdat.Substring(0, 4));
			if (mdat.Length > 5)
				month = Convert.ToInt32(mdat.Substring(4, 2));
			if (mdat.Length > 7)
				day = Convert.ToInt32(mdat.Substring(6, 2));

			len = 8;
			if (day == -1)
			{
				day = 1;
				len = 6;
			}
			if (month == -1)
			{
				month = 1;
				len = 4;
			}

			DateTime dt = new DateTime(year, month, day);

			return dt;
		}

		/// <summary>
		/// Adds an offset to a compact date and returns the result with as many digits as the
		/// input. incv is a signed count followed by y, m or d; for example, "-2m" on a six-digit
		/// value returns the date two months back as six digits. Any other suffix returns "".
		/// Because a missing day is taken as 1, a day offset on a short input counts from the first
		/// of the month, and only the resulting year and month are kept.
		/// </summary>
		public string ForIncData(string mdat, string incv)
		{
			string retval = "";

			// 日付形式に日,月,年の指定がある場合の処理
			if (incv.Substring(incv.Length -1) == "y")
			{	// 年を加算
				int len;
				DateTime dt;
				int inct;
				int year;
				
				len = 8;
				dt = GetDateTimeFormData(mdat, ref len);
				inct = Convert.ToInt32(incv.Substring(0, incv.Length -1));
				dt = dt.AddYears(inct);
				year = dt.Year;
				retval = year.ToString("0000");
				if (len > 4)
				{
					retval += dt.Month.ToString("00");
					if (len > 6)
					{
						retval += dt.Day.ToString("00");
					}
				}
			}
			else if (incv.Substring(incv.Length -1) == "m")
			{	// 月を加算
				int len;
				DateTime dt;
				int inct;
				int year;
				
				len = 8;
				dt = GetDateTimeFormData(mdat, ref len);
				inct = Convert.ToInt32(incv.Substring(0, incv.Length -1));
				dt = dt.AddMonths(inct);
				year = dt.Year;
				retval = year.ToString("0000");
				if (len > 4)
				{
					retval += dt.Month.ToString("00");
					if (len > 6)
					{
						retval += dt.Day.ToString("00");
					}
				}
			}
			else if (incv.Substring(incv.Length -1) == "d")
			{	// 日を加算
				int len;
				DateTime dt;
				int inct;
				int year;
				
				len = 8;
				dt = GetDateTimeFormData(mdat, ref len);
				inct = Convert.ToInt32(incv.Substring(0, incv.Length -1));
				dt = dt.AddDays(inct);
				year = dt.Year;
				retval = year.ToString("0000");
				if (len > 4)
				{
					retval += dt.Month.ToString("00");
					if (len > 6)
					{
						retval += dt.Day.ToString("00");
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// A path starting with "/" is evaluated from the owning document; any other path is
		/// relative to pNode. An empty path throws, since its first character is read.
		/// </summary>
		public XmlNode GetUpDataNode(XmlNode pNode, String path)
		{
			XmlNode upDataNode = null;
			
			if (path.Substring(0, 1) == "/")
			{	// 相対パスでない場合は、ドキュメントを取得
				upDataNode = pNode.OwnerDocument.SelectSingleNode(path);
			}
			else
			{	
				upDataNode = pNode.SelectSingleNode(path);
			}

			return upDataNode;
		}

		/// <summary>
		/// Appends one child per stored file listed for the "type,code" pair in the xadat
		/// attribute; code is expanded first. Each child is named after pNode minus its last
		/// character, so items gives item. It holds the file name minus its last four characters
		/// and carries type and code attributes.
		/// </summary>
		public void GetServerFiles(xdbrtlib.XdbFile xfile, XmlNode pNode, string xadat)
		{
			//-------------------------------
			// @でFILESを番号取得しに行く

			// 取得する番号を求める
			XmlAttribute attr;

			attr = pNode.Attributes[xadat];
			if (attr != null)
			{
				string[] sa;
				string[] addatr = null;
				xdbrtlib.RtObject	lorg;
				int i;

				string dat = attr.Value;

				sa = dat.Split(',');
				// 添え字を展開する
				sa[1] = ConvertData(sa[1], pNode, null);

				attr = pNode.Attributes["mx-addattrs"];
				if (attr != null)
				{
					addatr = attr.Value.Split('|');
				}

				lorg = xfile.GetMyRtObject();
				if (lorg != null)
				{
					string[]	files = lorg.GetFiles(sa[0], sa[1]);
					if (files != null)
					{
						for (i = 0; i < files.Length; i++)
						{
							string tagName = pNode.Name.Substring(0, pNode.Name.Length -1);
							XmlNode datNode = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, tagName, "");
							FileInfo info = new FileInfo(files[i]);
							datNode.InnerText = info.Name.Substring(0, info.Name.Length - 4);
							attr = pNode.OwnerDocument.CreateAttribute("type");
							attr.Value = (string)sa[0];
							datNode.Attributes.Append(attr);
							attr = pNode.OwnerDocument.CreateAttribute("code");
							attr.Value = (string)sa[1];
							datNode.Attributes.Append(attr);
							// 追加属性をセットします
							if (addatr != null)
							{
								// For mx-addattrs given as "name,xpath|name,xpath", each file's
								// XML is loaded and every listed attribute is set from the text at
								// its XPath. When the XPath finds no node, the attribute is still
								// added, with an empty value.
								string s = lorg.GetFileString(sa[0], sa[1],datNode.InnerText + ".xml");
								if (s != "")
								{
									XmlDocument doc = new XmlDocument();
									int j;
									doc.LoadXml(s);
									for (j = 0; j < addatr.Length; j++)
									{
										string[] sb = addatr[j].Split(',');
										XmlAttribute nattr = pNode.OwnerDocument.CreateAttribute(sb[0]);
										XmlNode nvalNode = doc.SelectSingleNode(sb[1]);
										if (nvalNode != null) {
											nattr.Value = nvalNode.InnerText;
										}
										datNode.Attributes.Append(nattr);
									}
								}
							}
							pNode.AppendChild(datNode);
						}
					}
				}
			}
		}

		public void SetKensakuSiki(XmlNode pNode, string xadat)
		{
		}

		/// <summary>
		/// The cut is always four characters, made when the lower-cased extension equals ext. So
		/// ext must be lower case, and it is removed exactly only when it is four characters long,
		/// such as ".xml".
		/// </summary>
		public string RemoveExt(string fname, string ext)
		{
			string outstr = fname;
			FileInfo info = new FileInfo(fname);
			if (info.Extension.ToLower() == ext)
			{
				outstr = fname.Substring(0, fname.Length - 4);
			}
			return outstr;
		}

		/// <summary>
		/// Runs when the request has the parameter named in the first field of dat
		/// ("param,name,dir,code"). It stores XML as name.xml under dir and code through
		/// SaveFileString. Name and code are expanded first, and a trailing .xml on the name is
		/// removed so it is not doubled. A dir of "LIST" fills the flow's SaveList.xml template
		/// instead of pNode.
		/// </summary>
		public void SaveRirekiFile(xdbrtlib.XdbServer xserver, xdbrtlib.XdbFile xfile, string flow, System.Xml.XmlNode pNode, string dat, EvsaVik.PatReki pr)
		{
			string			xdat = dat;
			string[]		xdats;
			System.Text.Encoding sjisEnc;
			string th_file;
			MemoryStream inputStream;
			XmlDocument		xdoc;
			XmlNode			topNode;
			byte[] binfile;
			xdbrtlib.RtObject local;

			// サーバーへの保存要求が来ている場合
			xdats = xdat.Split(',');
			if (Request.Params[xdats[0]] != null)
			{
				// データベースから受け取るデータの文字コードに合わせる
				sjisEnc = System.Text.Encoding.GetEncoding("SHIFT-JIS");

				StringUtil util = new StringUtil();
				
				xdats[1] = ConvertData(xdats[1], pNode, null);
				xdats[1] = RemoveExt(xdats[1], ".xml");

				xdats[3] = ConvertData(xdats[3], pNode, null);

				if (xdats[2] == "LIST")
				{	// ソートしながらリスト保存する場合
					// The template is read from envpath\flow\SaveList.xml, filled by SetXmlData,
					// and has its mx-set attributes removed before it is written.
					string listpath = xfile.m_envpath + "\\" + flow + "\\SaveList.xml";

					if (File.Exists(listpath))
					{
						inputStream = new MemoryStream();

						xdoc = new XmlDocument();
						xdoc.Load(listpath);
						// n1を取得する
						topNode = xdoc.SelectSingleNode("/top");

						// データ設定を行う
						SetXmlData(xserver, xfile, flow, topNode, pr);						

						// n1以下のセットタグを削除
						DeleteReadAttr(topNode, "mx-set", 1);

						// XMLファイル保存
						xdoc.Save(inputStream);

						// ファイルデータをスワップストレージに保存
						if (inputStream.Length > 0) 
						{
							// 最近のデータをユーザーごとに保存(DBへは保存しない)
							binfile = new byte[inputStream.Length];
							// The stream is rewound before it is read back. XmlDocument.Save
							// writes in the encoding named by the document's declaration, and the
							// bytes are decoded here as Shift-JIS.
							inputStream.Seek(0, System.IO.SeekOrigin.Begin);
							inputStream.Read(binfile, 0, (int)inputStream.Length);
							th_file = sjisEnc.GetString(binfile);

							local = xfile.GetMyRtObject();
							if (local != null)
							{
								local.SaveFileString(xdats[2], xdats[3], xdats[1] + ".xml", th_file);
							}
						}
					}
				}
				else
				{
					// スワップストレージに保存するデータを作成
					SetXmlData(xserver, xfile, flow, pNode, pr);
				

					// ソートXSLデータを作成する
					XmlAttribute attr;
					XmlNode lineNode;

					// For an mx-sikicsv attribute given as "xpath,xslname" on the lines child, the
					// node at xpath is transformed with xslpath\m_flow\xslname.xsl and replaces
					// the content of lines. This path uses the m_flow field, not the flow
					// argument.
					lineNode = pNode.SelectSingleNode("lines");
					if (lineNode != null)
					{
						attr = lineNode.Attributes["mx-sikicsv"];
						if (attr != null)
						{
							string[] bname;
							XmlNode berekiNode;
							string ortext;

							// XSLで置換するチャンスをこっちで作ってやる
							bname = attr.Value.Split(',');
							berekiNode = pNode.OwnerDocument.SelectSingleNode(bname[0]);

							string brererekiText = berekiNode.OuterXml;

							string[] setparams = new string [6];
							setparams[0] = xfile.m_xslpath;
							setparams[1] = @"\";
							setparams[2] = m_flow;
							setparams[3] = @"\";
							setparams[4] = bname[1];
							setparams[5] = ".xsl";
							brererekiText = EvsaVik.XmlUtil.TransForm(brererekiText, string.Concat(setparams));
							lineNode.InnerXml = brererekiText;
						}
					}

					// ユーザーデータをスワップストレージに保存する
					// dbXmlドキュメントは新しく作らねばならないらしい
					XmlNode dbXmlDoc = pNode.Clone();
					DeleteReadAttr(dbXmlDoc);
					inputStream = new MemoryStream();
					xdoc = new XmlDocument();
					// The Shift_JIS declaration makes Save write Shift-JIS bytes, matching the
					// decoding below. The top root is the element that GetFileString reads back.
					xdoc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top>" + dbXmlDoc.InnerXml + "</top>");
				
					// XMLファイル保存
					xdoc.Save(inputStream);
				
					// ファイルデータをスワップストレージに保存
					if (inputStream.Length > 0) 
					{
						// 最近のデータをユーザーごとに保存(DBへは保存しない)
						binfile = new byte[inputStream.Length];
						inputStream.Seek(0, System.IO.SeekOrigin.Begin);
						inputStream.Read(binfile, 0, (int)inputStream.Length);
						th_file = sjisEnc.GetString(binfile);
									
						local = xfile.GetMyRtObject();
						if (local != null)
						{
							local.SaveFileString(xdats[2], xdats[3], xdats[1] + ".xml", th_file);
						}
					}
				}
			}
		}

		public void LoadFile(xdbrtlib.XdbFile xfile, string flow, System.Xml.XmlNode pNode, string dat, EvsaVik.PatReki pr)
		{
			string			xdat = dat;
			string[]		xdats;

			// サーバーへの保存要求が来ている場合
			xdats = xdat.Split(',');
			if (Request.Params[xdats[0]] != null)
			{
				xdats[1] = ConvertData(xdats[1], pNode, null);
			}
		}

		/// <summary>
		/// Runs only while pNode is empty. It tries each "&gt;&gt;"-separated "code,dir,name" entry
		/// of the xadat attribute and copies the top element's content from the first stored
		/// name.xml that is found. The second field is passed first, which is the argument order
		/// SaveRirekiFile uses for dir and code.
		/// </summary>
		public void GetFileString(xdbrtlib.XdbFile xfile, System.Xml.XmlNode pNode, string xadat)
		{
			// mx-setで指定したファイルがあったらinnerXmlを
			// 取ってきて表示する(入力できてもいいんだけど)
			XmlAttribute attr1;
			attr1 = pNode.Attributes[xadat];
			if (attr1 != null)
			{
				string dat = attr1.Value;

				// 指定ファイルがあったら取得する
				if (pNode.InnerXml == "")
				{
					dat = dat.Replace(">>", "\t");
					string[] sa1;
				
					// ">>"をタブに変換
					sa1 = dat.Split('\t');
				
					for (int i = 0; i < sa1.Length; i++) 
					{
						sa1[i] = ConvertDataDiv(sa1[i], ',', pNode);
						xdbrtlib.RtObject local = xfile.GetMyRtObject();
						if (local != null)
						{
							string[] sa2 = sa1[i].Split(',');
							string ret = local.GetFileString(sa2[1],
								sa2[0], sa2[2] + ".xml");
							if (ret != null)
							{	// ローカル内に見つかった場合
								XmlDocument doc = new XmlDocument();
								doc.LoadXml(ret);
								XmlNode dataNode = doc.SelectSingleNode("/top");
								pNode.InnerXml = dataNode.InnerXml;
								return;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Overwrites pNode's attributes from request parameters named tag_attr_attribute, and the
		/// text of its element children from tag_child. Absent parameters leave a value unchanged.
		/// With upd 0, a posted id becomes empty. Only direct children are read, and setting
		/// InnerText discards any markup they held.
		/// </summary>
		public void ReadNodeData(XmlNode pNode, int upd)
		{
            int i;
			for (i = 0; i < pNode.Attributes.Count; i++) { 
				// タグ＋＿＋属性名で値を取ってくる
				string sp = Request.Params[pNode.Name + 
					"_attr_" + pNode.Attributes[i].Name];
				if (sp != null) {
					if (upd == 0 && pNode.Attributes[i].Name == "id") {
						pNode.Attributes[i].Value = "";
					} else {
						pNode.Attributes[i].Value = sp;
					}
				};
			}

			for (i = 0; i < pNode.ChildNodes.Count; i++) {
				if (pNode.ChildNodes[i].NodeType == XmlNodeType.Element) {
					// タグ名で値を取ってくる
					string sp = Request.Params[pNode.Name + "_" +
						pNode.ChildNodes[i].Name];
					if (sp != null) {
						pNode.ChildNodes[i].InnerText = sp;
					}
				}
			}
		}

		
		/// <summary>
		/// Applies an add, update or delete to the store named by the expanded mx-xml attribute.
		/// Posted values are first merged into pNode's first child by ReadNodeData, and then
		/// pNode's whole InnerXml is sent and committed.
		/// </summary>
		public void	SaveNode(xdbrtlib.XdbFile xfile, XmlNode pNode, string xadat)
		{
			XmlAttribute attr1;
			attr1 = pNode.Attributes[xadat ];
			if (attr1 != null) {
				string dat = attr1.Value;
				string[] datas = dat.Split(',');
				int	i;
				int findp = -1;

				// The xadat attribute lists the add, update and delete button parameters. The
				// first one present in the request picks the action, and setting i to datas.Length
				// ends the search.
				for (i = 0; i < datas.Length; i++) {
					if (Request.Params[datas[i]] != null) {
						findp = i;
						i = datas.Length;
					}
				}

                // 以下ボタン定義(0:add,1:upd,2:del)
				if (findp > -1) {
					attr1 = pNode.Attributes["mx-xml"];
					if (attr1 != null) {
						string xml = ConvertDataDiv(attr1.Value, '^',
							pNode);
						if (findp == 0) {
							// 追加ボタンが現わされました
							ReadNodeData(pNode.FirstChild, 0);

							xdbrtlib.RtObject local = xfile.GetMyRtObject(xml);
                            if (local != null)
                            {
                                local.AddNode(xml, pNode.InnerXml);
                                local.Commit(xml);
                            }

						} else if (findp == 1) {
							// 更新ボタンが現わされました
							ReadNodeData(pNode.FirstChild, 1);

							xdbrtlib.RtObject local = xfile.GetMyRtObject(xml);
                            if (local != null)
                            {
                                local.UpdNode(xml, pNode.InnerXml);
                                local.Commit(xml);
                            }
						} else if (findp == 2) {
							// 削除ボタンが現わされました
							ReadNodeData(pNode.FirstChild, 1);

							xdbrtlib.RtObject local = xfile.GetMyRtObject(xml);
                            if (local != null)
                            {
                                local.DelNode(xml, pNode.InnerXml);
                                local.Commit(xml);
                            }
						}
					}
				}
			}
		}

		// 指定したリストを一括で更新する
		public void	UpdAll(xdbrtlib.XdbFile xfile, XmlNode pNode, string xadat)
		{
			// The expanded dat is read as "param,xpath,value,mode". When param is posted, the node
			// at xpath under every child gets value as its text, and the whole list is sent with
			// UpdNode and committed. A mode of "clear" then empties pNode. The fourth field is
			// read whenever param is posted.
			XmlAttribute attr1;
			attr1 = pNode.Attributes[xadat ];
			if (attr1 != null) {
				string dat = attr1.Value; // tag,t2,testt2,addあるいはdel
				attr1 = pNode.Attributes["mx-xmls"];
				if (attr1 != null) {
					string xml = ConvertDataDiv(attr1.Value, '^',
						pNode);
					dat = ConvertDataDiv(dat, ',', pNode);
					string[] datas = dat.Split(',');

					if (Request.Params[datas[0]] != null) {
						// 指定した位置に値を設定
						int i;
						XmlNode cNode;
						for (i = 0; i < pNode.ChildNodes.Count; i++) {
							cNode = pNode.ChildNodes[i].SelectSingleNode(
								datas[1]);
							if (cNode != null) {
								cNode.InnerText = datas[2];
							}
						}
					
						xdbrtlib.RtObject local = xfile.GetMyRtObject(xml);
                        if (local != null)
                        {
                            local.UpdNode(xml, pNode.InnerXml);
                            local.Commit(xml);
                        }
                    
						if (datas[3] == "clear") {
							// 削除なので全部の内容を消す
							pNode.InnerXml = "";
						}
					}
				}
			}
		}


		// 置き換えなしの完全に単純な検索文字列を作る
		public string ToFName(string tss)
		{
			string ss;
			string fss = "";
			ss = tss;

			string[] ss1;
			int i;

			// Joining the '|'-separated pieces drops the separators, so "ab|12|x" becomes "ab12x".
			ss1 = ss.Split('|');
			for (i = 0; i < ss1.Length; i++) {
				fss += ss1[i];
			}

			return fss;
		}


		
		/// <summary>
		/// When the first field of the xadat attribute is posted, pNode's content is wrapped in a
		/// top element and stored. The folder is the first '^' part of the expanded mx-xmls value.
		/// The name is the third field expanded with '|' and joined by ToFName, used with no
		/// extension added. "10" is passed as the first SaveFileString argument.
		/// </summary>
		public void	MakeDoc(xdbrtlib.XdbFile xfile, XmlNode pNode, string xadat)
		{
			XmlAttribute attr1;
			attr1 = pNode.Attributes[xadat ];
			if (attr1 != null) {
				string dat = attr1.Value;
				string[] datas = dat.Split(',');
				if (Request.Params[datas[0]] != null) {
					attr1 = pNode.Attributes["mx-xmls"];
					if (attr1 != null) {
						string xml = ConvertDataDiv(attr1.Value,
							'^', pNode);

						// 保存フォルダ名を確定する
						string[] dirs = xml.Split('^');
						// ファイル名を組み上げる
						datas[2] = ConvertDataDiv(datas[2], '|', pNode);
						string fname = ToFName(datas[2]);

						MemoryStream inputStream;
						XmlDocument		xdoc;
						inputStream = new MemoryStream();
						xdoc = new XmlDocument();
						xdoc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top>" + pNode.InnerXml + "</top>");
				
						// XMLファイル保存
						xdoc.Save(inputStream);

						System.Text.Encoding sjisEnc;
						// データベースから受け取るデータの文字コードに合わせる
						sjisEnc = System.Text.Encoding.GetEncoding("SHIFT-JIS");
					
						// ファイルデータを保存
						if (inputStream.Length > 0) 
						{
							// 最近のデータをユーザーごとに保存(DBへは保存しない)
							byte[] binfile = new byte[inputStream.Length];
							inputStream.Seek(0, System.IO.SeekOrigin.Begin);
							inputStream.Read(binfile, 0, (int)inputStream.Length);
							string th_file = sjisEnc.GetString(binfile);

							xdbrtlib.RtObject local = xfile.GetMyRtObject(xml);
							if (local != null)
							{
								local.SaveFileString("10", dirs[0], fname, th_file);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// For flg 11, a value whose characters at index 4 and 5 hold a month number becomes three
		/// column names. For example, "xxxx07" gives "y7,y7cnt,y7total", with no leading zero.
		/// Other flags, or a value that is too short or not numeric there, return dat unchanged.
		/// </summary>
		public string MakeRankingParam(int flg, string dat)
		{
			string sd = dat;

			if (flg == 11) {
				// データベース値をキーにした分類ランキング
				try {
					int month = Convert.ToInt32(dat.Substring(4, 2));
					sd = "y" + month + ",y" + month + "cnt,y" + month + "total";
				} catch {
				}
			}

			return sd;
		}
		
		/// <summary>
		/// Replaces pNode's content with the GetRanking result for the store named in mx-xmls.
		/// ranking expands to "flag,n,sd,cnt": the first two fields are parsed as integers, and the
		/// last two go through MakeRankingParam. These run before the null store check, so a bad
		/// number throws even when there is no store.
		/// </summary>
		public void	SetRankingData(xdbrtlib.XdbFile xfile, XmlNode pNode, string ranking)	
		{
			XmlAttribute attr1;
			attr1 = pNode.Attributes["mx-xmls"];
			if (attr1 != null) {
				string xml = attr1.Value;
				xml = ConvertDataDiv(xml, '^', pNode);
				
				ranking = ConvertDataDiv(ranking, ',', pNode);
				string[] sa4 = ranking.Split(',');
				// 第一要素にランキングの種別を入れる(2は売上で1は受発注)
			
				int flg = Convert.ToInt32(sa4[0]);
			
				xdbrtlib.RtObject local = xfile.GetMyRtObject(xml);
			
				// 2と1では、パラメータが評価のされ方が違うから連動しない
				string sd = MakeRankingParam(flg, sa4[2]);
				string cnt = MakeRankingParam(flg, sa4[3]);
				if (local == null) return;

				string s = local.GetRanking(xml, flg, 
					Convert.ToInt32(sa4[1]), sd, cnt);
				// 貼り付ける
				pNode.InnerXml = s;
			}
		}

		/// <summary>
		/// Returns the index of the first row whose column 1 (or column pno in the overload) equals
		/// tag, or -1.
		/// </summary>
		public int GetPathsNo(string[][] paths, string tag)
		{
			for (int i = 0; i < paths.Length; i++) {
				if (paths[i][1] == tag)
					return i;
			} 

			return -1;
		}
		public int GetPathsNo(string[][] paths, string tag, int pno)
		{
 			for (int i = 0; i < paths.Length; i++) {
				if (paths[i][pno] == tag)
					return i;
			}

			return -1;
		}
		
		/// <summary>
		/// Replaces each child's "tag:..." text with the index of the paths row whose column 1 is
		/// tag, or "" when none matches. For example, "price:x" with paths[3][1] == "price" becomes
		/// "3". The node's outer XML is returned as a row template.
		/// </summary>
		public string ChangeDatNumber(XmlNode pNode, string[][] paths)
		{
			for(int i = 0; i < pNode.ChildNodes.Count; i++) {
				string[] lstag = pNode.ChildNodes[i].InnerText.Split(':');
				int no = GetPathsNo(paths, lstag[0]);
				if (no > -1) {
					pNode.ChildNodes[i].InnerText = Convert.ToString(no);
				}  else {
					pNode.ChildNodes[i].InnerText = "";
				}
			}
	
			return pNode.OuterXml;
		}

		/// <summary>
		/// Concatenates one filled copy of the template per ddat row. Numbered children take
		/// ddat[i][p], as markup when paths[p][2] is "node" and as text otherwise, and empty
		/// children stay empty. The id attribute takes ddat[i][2]. adddat rows are matched by
		/// position i, and columns from 1 onward are appended under the addtag names.
		/// </summary>
		public string	MakeNodesByDat(
			string		bxml,
			string[][]	paths,
			string[][]	ddat,
			string[]	addtag,
			string[][]	adddat)
		{
			// bxml内のtag属性を、pathsからとってくる所属情報に書き換える
			XmlDocument bDoc = new System.Xml.XmlDocument();
			bDoc.LoadXml(bxml);
			XmlNode bNode = bDoc.SelectSingleNode("/top");
			bxml = ChangeDatNumber(bNode.FirstChild, paths);

			// bxmlを、dataの中味を埋めながら、totalxmlに追加連結する
			EvsaVik.WsString ws = new EvsaVik.WsString();
			for (int i = 0; i < ddat.Length; i++) {
				XmlDocument nDoc = new System.Xml.XmlDocument();
				// Reparsing bxml for every row gives each record a fresh copy of the template.
				nDoc.LoadXml(bxml);

				XmlNode nNode = nDoc.FirstChild;
				XmlAttribute attr = nNode.Attributes["id"];
				if (attr != null) {
					attr.Value = ddat[i][2];
				}

				int j;
				for (j = 0; j < nNode.ChildNodes.Count; j++) {
					if (nNode.ChildNodes[j].InnerText != "") {
						int p = Convert.ToInt32(nNode.ChildNodes[j].InnerText);
						if (paths[p][2] == "node") {
							nNode.ChildNodes[j].InnerXml = ddat[i][p];
						} else {
							nNode.ChildNodes[j].InnerText = ddat[i][p];
						}
					}
				}

				if (addtag != null) {
					for (j = 1; j < addtag.Length; j++) {
						if (adddat[i][j] != null) {
							XmlNode cNodex = nDoc.CreateNode(XmlNodeType.Element, addtag[j], "");
							cNodex.InnerXml = adddat[i][j];
							nNode.AppendChild(cNodex);
						}
					}
				}
				ws.Write(nNode.OuterXml);
			}

			string s = ws.GetString();
		
			return s;
		}

		/// <summary>
		/// Handles func="addlay,type,x,value". It writes value into the node at sa[1] inside the
		/// template's first child, then appends a copy of that child under the kss/ks items of that
		/// type. The copy is a new element with the same name and inner XML, so the template's
		/// attributes are not carried over, and the template keeps the written value.
		/// </summary>
		public void AddLayItem(xdbrtlib.XdbFile xfile, XmlNode pNode, string xadat)
		{
			XmlAttribute attr1;
			attr1 = pNode.Attributes[xadat ];
			if (attr1 != null) {
				string dat = attr1.Value;
				string fc = Request.Params["func"];
				if (fc != null) {
					string[] sf = fc.Split(',');
					if (sf[0] == "addlay") {
						// 位置情報を強制セットします
						string[] sa = dat.Split(',');
						XmlNode mNode = pNode.OwnerDocument.SelectSingleNode(sa[0]);
						if (mNode != null) {
							string[] swap = sf[2].Split('-');

							XmlNode lvNode = pNode.SelectSingleNode("kss/ks[type="
									+ ToXPathLiteral(sf[1]) + "]" + "/items");
							if (lvNode != null) {
								XmlNode pNode2;
								pNode2 = mNode.FirstChild.SelectSingleNode(sa[1]);
								if (pNode2 != null) {
									pNode2.InnerText = sf[3];
									XmlNode pNode3 = pNode.OwnerDocument.CreateNode(XmlNodeType.Element, mNode.FirstChild.Name, "");
									pNode3.InnerXml = mNode.FirstChild.InnerXml;
									lvNode.AppendChild(pNode3);
								}
							}
						}

					}
				}
			}
		}

		/// <summary>
		/// Handles func="dellay,type,pos" by removing the pos-th item, counted from 1, under the
		/// matching items node. A pos that is not an integer or is out of range removes nothing.
		/// </summary>
		public void DelLayItem(xdbrtlib.XdbFile xfile, XmlNode pNode, string xadat)
		{
			XmlAttribute attr1;
			attr1 = pNode.Attributes[xadat ];
			if (attr1 != null) {
				string dat = attr1.Value;
				string fc = Request.Params["func"];
				if (fc != null) {
					string[] sf = fc.Split(',');
					if (sf[0] == "dellay") {
						XmlNode lvNode = pNode.SelectSingleNode("kss/ks[type="
							+ ToXPathLiteral(sf[1]) + "]" + "/items");
						XmlNode cNode = null;
						int pos;
						if (lvNode != null && int.TryParse(sf[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out pos)) {
							cNode = lvNode.SelectSingleNode("item[position()=" + pos.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]");
						}
						if (cNode != null) {
							lvNode.RemoveChild(cNode);
						}
					}

				}
			}
		}

		// レイアウト情報(eksデータベースラインの値)
		public void SaveLayItem(xdbrtlib.XdbFile xfile, XmlNode pNode, string xadat)
		{
			// Handles func="savelay,type,pos" by copying request values named item_child into the
			// children of the pos-th item. Absent parameters leave a child unchanged.
			XmlAttribute attr1;
			attr1 = pNode.Attributes[xadat ];
			if (attr1 != null) {
				string dat = attr1.Value;
				string fc = Request.Params["func"];
				if (fc != null) {
					string[] sf = fc.Split(',');
					if (sf[0] == "savelay") {
						//sf[1] -> 画面定義番号
						//sf[2] -> アイテム番号
						XmlNode cNode = null;
						int pos;
						if (int.TryParse(sf[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out pos)) {
							cNode = pNode.SelectSingleNode("kss/ks[type="
								+ ToXPathLiteral(sf[1]) + "]" + "/items/item[position()=" + pos.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]");
						}
						if (cNode != null) {
							for (int i = 0; i < cNode.ChildNodes.Count; i++) {
								string pval = Request.Params[cNode.Name + "_" +
									cNode.ChildNodes[i].Name];
								if (pval != null) {
									cNode.ChildNodes[i].InnerText = pval;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// An XPath 1.0 literal cannot escape its own quote, so the value is wrapped in whichever
		/// quote it lacks. A value holding both kinds is split with concat: a'b"c gives
		/// concat('a',"'",'b"c').
		/// </summary>
		private static string ToXPathLiteral(string value)
		{
			if (value.IndexOf('\'') < 0)
				return "'" + value + "'";
			if (value.IndexOf('"') < 0)
				return "\"" + value + "\"";
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}

		/// <summary>
		/// If any comma field expands to null, the whole item is rejected with null.
		/// </summary>
		public string[] GetWParamItem(string item, XmlNode fNode, XmlNode toNode)
		{
			string[] sa;
			sa = item.Split(',');
		
			for (int i = 0; i < sa.Length; i++) {
				sa[i] = ConvertData(sa[i], fNode, toNode);
				if (sa[i] == null)
					return null;
			}
		
			return sa;
		}
		/// <summary>
		/// Returns the fields of the first "-&gt;"-separated alternative whose fields all expand,
		/// or null when none does. When that alternative had a single field, its expanded value is
		/// split on commas again, so one placeholder can supply a whole list.
		/// </summary>
		public string[] GetWParam(string rrkfile, XmlNode fNode, XmlNode toNode)
		{
			string ss;
			ss = rrkfile.Replace("->", "\t");
			string[] sa;
		
			// タブ文字区切りの項目群に分解
			sa = ss.Split('\t');
		
			for (int i = 0; i < sa.Length; i++) {
				string[] sb = GetWParamItem(sa[i], fNode, toNode);
				if (sb != null) {
					if (sb.Length == 1) {
						sb = sb[0].Split(',');
					}
					return sb;
				}
			}
		
			return null;
		}

	}
}
