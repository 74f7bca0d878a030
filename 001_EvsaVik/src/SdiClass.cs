/*
 * Reads per-user XML records stored under the folder in m_sdn. GetSdiList scans the SDI subfolder
 * for the user's files, and GetSdiListXml turns that list into SdiList elements. GetSdiXml returns
 * one SDI document with matching entries merged in from the JCode subfolder via GetJCodeByDvd, and
 * GetDocList renders a document as text lines. Every path is checked with IsUnderFolder before it
 * is read, and read errors inside GetSdiList's loop, GetSdiXml and GetDocList are caught so those
 * calls yield empty results.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;

//////////////////////////////////////////////////////////////////////////////
//SDI情報を検索。
namespace EvsaVik
{

	public class SdiClass
	{
		public string m_sdn = "";

		//パスが指定フォルダ内にあるかどうか
		private static bool IsUnderFolder(string folder, string path)
		{
			// Both paths are made absolute so that .. segments are resolved first. The added
			// separator stops a sibling folder whose name merely starts with the same text from
			// matching, and case is ignored.
			string b = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(b, StringComparison.OrdinalIgnoreCase);
		}

		//指定したユーザのSDI情報をすべて取得する
		public string[] GetSdiList(string user)
		{
			string[] s = null;
			// With m_sdn empty the result is null, the same as when no file qualifies.
			if (m_sdn != "")
			{
				string path = m_sdn + "\\SDI";
				//SDIのXMLはユーザ名-日付.xmlで保存されているので
				//引数のユーザ名でファイルを検索する
				string[] files = Directory.GetFiles(path, user + "-*.xml");
				ArrayList s1 = new ArrayList();
				//見つかったファイルのルートタグ内容（日付）を解析して配列に格納する
				for (int j = 0; j < files.Length; j++)
				{
					// A file that fails to load or parse is skipped without notice.
					try
					{
						if (!IsUnderFolder(path, files[j]))
						{
							continue;
						}
						//文書を読む
						XmlDocument xdoc = new XmlDocument();
						xdoc.Load(files[j]);
						//SDI文書かどうか
						XmlNode info = xdoc.SelectSingleNode("/top/SdiInfo");
						if (info != null)
						{
							//含まれているメディア数を求める
							XmlNodeList xnl = xdoc.SelectNodes("/top/Dvds/Dvd/Files/File");
							// Each entry holds Date, File, Title and the count of File elements,
							// separated by tabs; GetSdiListXml splits on the same tabs.
							string file = XmlUtil.GetInnerText(info, "Date", "");
							file += "\t";
							file += XmlUtil.GetInnerText(info, "File", "");
							file += "\t";
							file += XmlUtil.GetInnerText(info, "Title", "");
							file += "\t";
							file += xnl.Count.ToString();
							s1.Add(file);
						}
					}
					catch
					{
					}
				}
				//Stringに返す
				if (s1.Count > 0)
				{
					// Sorting compares whole strings, so entries order by their leading Date text;
					// copying them from the end gives descending order.
					s1.Sort();
					s = new string[s1.Count];
					for (int j = 0; j < s1.Count; j++)
					{
						s[j] = (string)s1[s1.Count - j - 1];
					}
				}
			}
			return s;
		}

		//指定したユーザのSDI情報をすべて取得する
		public string GetSdiListXml(string user)
		{
			string xml = "";
			//指定したユーザのSDI

			string[] s = GetSdiList(user);
			// Without a list the result is an empty string.
			if (s != null)
			{
				XmlDocument xresdoc = new XmlDocument();
				// Only top's inner XML is returned, so callers get a fragment of SdiList elements
				// without the declaration.
				xresdoc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top/>");
				XmlNode xresnode = xresdoc.SelectSingleNode("/top");

				for (int j = 0; j < s.Length; j++)
				{
					XmlNode newnode = xresdoc.CreateNode(XmlNodeType.Element, "SdiList", "");
					string[] s1 = s[j].Split('\t');
					XmlUtil.SetInnerText(newnode, "Date", s1[0]);
					XmlUtil.SetInnerText(newnode, "File", s1[1]);
					XmlUtil.SetInnerText(newnode, "Title", s1[2]);
					XmlUtil.SetInnerText(newnode, "Count", s1[3]);
					xresnode.AppendChild(newnode);
				}

				xml = xresnode.InnerXml;
			}

			return xml;
		}

		//指定したメディア番号のKSコードを返す、ない場合はnullを返す
		public XmlNode GetJCodeByDvd(string user, int dvdno)
		{
			// Reads the file named user-dvdno.xml and returns its JCodes node, or null when the
			// file is missing or lies outside the JCode folder; load errors are not caught here.
			string path = m_sdn + "\\JCode\\" + user + "-" + dvdno.ToString() + ".xml";
			if (File.Exists(path) && IsUnderFolder(m_sdn + "\\JCode", path))
			{
				XmlDocument xdoc = new XmlDocument();
				xdoc.Load(path);
				XmlNode xn = xdoc.SelectSingleNode("/top/JCodes");
				return xn;
			}
			return null;
		}

		public string GetSdiXml(string file, string user, string[] jckey)
		{
			string sdidata = "";
			string path = m_sdn + "\\SDI\\" + file + ".xml";
			if (File.Exists(path) && IsUnderFolder(m_sdn + "\\SDI", path))
			{
				try
				{
					XmlDocument xdoc = new XmlDocument();
					xdoc.Load(path);
					// Only whether jckey is null matters here; a null jckey returns the document
					// without merging.
					if (jckey != null)
					{	//KSJデータを含む
						XmlNode xn = xdoc.SelectSingleNode("/top/Dvds");
						for (int i = 0; i < xn.ChildNodes.Count; i++)
						{
							//メディア番号を求める
							int mno = XmlUtil.GetInnerInt(xn.ChildNodes[i], "No", -1);
							//KSJデータ
							XmlNode jxn = GetJCodeByDvd(user, mno);
							// For each file entry of this Dvd, the JCode with equal Ks and File is
							// looked up, and its Datas content is copied into a new Datas element
							// appended to that entry.
							if (jxn != null)
							{
								XmlNode xf = xn.ChildNodes[i].SelectSingleNode("Files");
								for (int j = 0; j < xf.ChildNodes.Count; j++)
								{
									//SDI文書のデータ検索キー
									string ks = XmlUtil.GetInnerText(xf.ChildNodes[j], "KS", "");
									// XPathLiteral quotes ks and fs, so their text is matched as
									// literal strings inside the query.
									string fs = XmlUtil.GetInnerText(xf.ChildNodes[j], "File", "");
									//対応するKSJデータを探す
									XmlNode jn = jxn.SelectSingleNode("JCode[Ks=" + XmlUtil.XPathLiteral(ks) + " and File=" + XmlUtil.XPathLiteral(fs) + "]/Datas");
									if (jn != null)
									{
										//見つけたらSDI文書に挿入
										XmlNode newn = xdoc.CreateNode(XmlNodeType.Element, "Datas", "");
										// Copying through InnerXml re-parses the JCode content as
										// nodes owned by xdoc.
										newn.InnerXml = jn.InnerXml;
										xf.ChildNodes[j].AppendChild(newn);
									}
								}
							}
						}
					}
					// Any exception, such as one from a missing Dvds node, leaves sdidata empty.
					sdidata = xdoc.OuterXml;
				}
				catch
				{
				}
			}
			return sdidata;
		}

		//指定したユーザのSDIを探す
		public string GetDocList(string file)
		{
			WsString s = new WsString();
			string path = m_sdn + "\\SDI\\" + file + ".xml";
			if (File.Exists(path) && IsUnderFolder(m_sdn + "\\SDI", path))
			{
				try
				{
					//文書を読む
					XmlDocument xdoc = new XmlDocument();
					xdoc.Load(path);
					//SDI文書ヘッダ情報
					XmlNode xn = xdoc.SelectSingleNode("/top/SdiInfo");
					//タイトル
					string title = XmlUtil.GetInnerText(xn, "Title", "");
					//作成日
					string date = XmlUtil.GetInnerText(xn, "Date", "");
					// Writes one header line, then for each Dvd a line with Type and HDate,
					// followed by one Key line per file entry.
					s.Write("ＳＤＩタイトル：" + title + " 作成日時：" + date + "\r\n");
					//文書数分再生
					xn = xdoc.SelectSingleNode("/top/Dvds");
					for (int i = 0; i < xn.ChildNodes.Count; i++)
					{
						//メディア番号
						int mno = XmlUtil.GetInnerInt(xn.ChildNodes[i], "No", -1);
						//宅配文書類型
						string type = XmlUtil.GetInnerText(xn.ChildNodes[i], "Type", "");
						//発行日
						string hdate = XmlUtil.GetInnerText(xn.ChildNodes[i], "HDate", "");
						s.Write("ＤＶＤ情報：" + type + hdate + "\r\n");
						XmlNode xf = xn.ChildNodes[i].SelectSingleNode("Files");
						// A Dvd without Files still gets its header line.
						if (xf != null)
						{
							for (int j = 0; j < xf.ChildNodes.Count; j++)
							{
								string ks = XmlUtil.GetInnerText(xf.ChildNodes[j], "KS", "");
								// The file parameter is reused here to hold each entry's File
								// text.
								file = XmlUtil.GetInnerText(xf.ChildNodes[j], "File", "");
								string wpno = XmlUtil.GetInnerText(xf.ChildNodes[j], "WPn", "");
								title = XmlUtil.GetInnerText(xf.ChildNodes[j], "Title", "");
								s.Write("Key: " + mno.ToString() + " " + ks + " " + file + " 公報番号：" + wpno + " 名称：" + title + "\r\n");
							}
						}
					}
				}
				catch
				{
				}
			}
			return s.GetString();
		}

	}
}
