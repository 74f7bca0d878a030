/*
 * Builds page XML for calendars, flow lookups and record lists, and edits list nodes from posted
 * form values. The flow methods read FlowEnv.xml under xfile.m_envpath for the folder and Flow
 * code given in a colon-separated attribute. They then query the RtObject for the named table and
 * write the result into pNode. The ronri helpers keep line numbers, and the expressions that refer
 * to them, consistent when a line is removed. MakeXmlNodeByData turns store rows into elements
 * after optional sorting, key trimming and merging of extra values.
 */
using System;
using System.Xml;
using System.IO;
using System.Data;
using System.Collections;
using System.Security;
using EvsaVik;
using xdbrtlib;

namespace WelleLix
{
    public partial class Funcs
    {
        /// <summary>
        /// For a blank cell, -1 formats its day as "-01", so the key is not an eight-digit date.
        /// </summary>
        public CalendarUtil.NationalInfo GetNationalType(int yy, int mm, int dd, ArrayList nadays)
        {
			String s1 = yy.ToString("0000") + mm.ToString("00") + dd.ToString("00");
			for(int j=0;j<nadays.Count;j++)
			{
				CalendarUtil.NationalInfo ninfo = (CalendarUtil.NationalInfo)nadays[j];
				if (ninfo.date == s1)
					return ninfo;
			}

			return null;
		}

        /// <summary>
        /// Blank calendar cells are held as -1 and printed as empty text.
        /// </summary>
        public String PrintDay(int dd)
        {
			String ret = "";

			if (dd > -1)
				ret = dd.ToString();

			return ret;
		}

        /// <summary>
        /// Renders the month containing the date in the xadat attribute into pNode as a param
        /// block, a date block and rows of weeks. An empty attribute means %today%; the value is
        /// expanded and read as yyyymmdd. The name and nosubmit request values are escaped before
        /// they are placed in the XML, and holidays come from national.xml under the environment
        /// path.
        /// </summary>
        public void SetCalender(XdbFile xfile,System.Xml.XmlNode pNode, string xadat)
        {
            System.Xml.XmlAttribute attr = pNode.Attributes[xadat];
            if (attr != null)
            {
                String nuri = attr.Value;
                if (nuri == "")
                    nuri = "%today%";
                nuri = ConvertData(nuri, pNode, null);
                DateTime dat = new DateTime(Convert.ToInt32(nuri.Substring(0,4)), Convert.ToInt32(nuri.Substring(4,2)), Convert.ToInt32(nuri.Substring(6,2)));

                String nbo = "";

                string nname;
                nname = Request.Params["name"];
                if (nname == null)
                    nname = "";

                string nosubmit;
                nosubmit = Request.Params["nosubmit"];
                if (nosubmit == null)
                    nosubmit = "";

                nbo += "<param>";
                nbo += "<name>" + SecurityElement.Escape(nname) + "</name>";
                nbo += "<nosubmit>" + SecurityElement.Escape(nosubmit) + "</nosubmit>";
                nbo += "</param>";
                nbo += "<date>";
                nbo += "<year>" + dat.Year + "</year>";
                nbo += "<month>" + dat.Month + "</month>";
                nbo += "<dday>" + dat.Day + "</dday>";
                nbo += "</date>";

				// days holds the current week's day numbers by weekday, with Sunday at 0 and -1
				// for cells outside the month.
				int[] days = new int[7];

                CalendarUtil caldat = new CalendarUtil(xfile.m_envpath + "\\national.xml");
				ArrayList nadays = caldat.GetNationalDayByYear(dat.Year);

				int dayflg = 0;
                nbo += "<month>";
                String dclass = "";

				for(int i=0;i<7;i++)
					days[i] = -1;

				DateTime dt = new DateTime(dat.Year,dat.Month,1);
				// Each day goes into its weekday slot, and reaching a Sunday writes the week built
				// so far. dayflg skips that write on the first day, so a month beginning on Sunday
				// does not start with an empty week. For a month starting on Wednesday, slots 0 to
				// 2 stay blank, days 1 to 4 fill slots 3 to 6, and day 5 writes that first week.
				for(int j=1;j<32;j++)
				{
					if ((dt.DayOfWeek == DayOfWeek.Sunday) && (dayflg == 1))
					{
						nbo += "<week>";
						for(int i=0;i<7;i++)
						{
							dclass = "";
							CalendarUtil.NationalInfo ninfo = GetNationalType(dat.Year,dat.Month,days[i],nadays);
							// The dt attribute is the holiday type plus 2 for a holiday; otherwise
							// it is 0 for Sunday and 1 for Saturday.
							if (ninfo != null)
								dclass = " dt=\"" + (ninfo.type+2).ToString() + "\" title=\"" + ninfo.title + "\"";
							else if (i == 0)
								dclass = " dt=\"0\"";		// 日曜日
							else if (i == 6)
								dclass = " dt=\"1\"";		// 土曜日
							nbo += "<day"+ dclass + ">" + PrintDay(days[i]) + "</day>";

							// Clearing each slot as it is printed leaves blanks after the last day
							// of the month in the final week.
							days[i] = -1;
						}
						nbo += "</week>";
					}
					switch(dt.DayOfWeek)
					{
						case DayOfWeek.Sunday	: days[0] = dt.Day;	break;
						case DayOfWeek.Monday	: days[1] = dt.Day;	break;
						case DayOfWeek.Tuesday	: days[2] = dt.Day;	break;
						case DayOfWeek.Wednesday: days[3] = dt.Day;	break;
						case DayOfWeek.Thursday	: days[4] = dt.Day;	break;
						case DayOfWeek.Friday	: days[5] = dt.Day;	break;
						case DayOfWeek.Saturday	: days[6] = dt.Day;	break;
					}

					dt = dt.AddDays(1);
					// Rolling over to day 1 marks the end of the month, and setting j past 31 ends
					// the loop.
					if (dt.Day == 1)
						j = 33;

					dayflg = 1;
				}

				// The final partial week has no following Sunday inside the month, so it is
				// written here.
				nbo += "<week>";
				for(int i=0;i<7;i++)
				{
					dclass = "";
					CalendarUtil.NationalInfo ninfo = GetNationalType(dat.Year,dat.Month,days[i],nadays);
					if (ninfo != null)
						dclass = " dt=\"" + (ninfo.type+2).ToString() + "\" title=\"" + ninfo.title + "\"";
					else if (i == 0)
						dclass = " dt=\"0\"";		// 日曜日
					else if (i == 6)
						dclass = " dt=\"1\"";		// 土曜日
					nbo += "<day"+ dclass + ">" + PrintDay(days[i]) + "</day>";
					days[i] = -1;
				}
				nbo += "</week>";
                nbo += "</month>";

                pNode.InnerXml = nbo;
            }
        }

        /// <summary>
        /// Repeats a template once per value. The xadat attribute is
        /// "templateXPath,value,childXPath". The value is expanded and split on commas; for each
        /// part, the template's child text is set and the template's outer XML is appended to
        /// pNode. The template itself is changed and keeps the last value. A null expansion leaves
        /// pNode untouched.
        /// </summary>
        public void SetNodes(System.Xml.XmlNode pNode, string xadat)
        {
            System.Xml.XmlAttribute attr = pNode.Attributes[xadat];
            if (attr != null)
            {
                String nuri = attr.Value;

                String[] ninp = nuri.Split(',');

                System.Xml.XmlNode node;
                node = pNode.OwnerDocument.SelectSingleNode(ninp[0]);
                if (node != null)
                {
                    String dat = ConvertData(ninp[1], pNode, null);
                    if (dat != null)
                    {
                        pNode.InnerXml = "";
                        String[] datas = dat.Split(',');
						for(int i=0;i<datas.Length;i++)
						{
							System.Xml.XmlNode nNode = node.SelectSingleNode(ninp[2]);
							if (nNode != null)
							{
								nNode.InnerText = datas[i];
								pNode.InnerXml += node.OuterXml;
							}
						}
                    }
                }
            }
        }

		/// <summary>
		/// Adds each tab-separated entry of dat[0] to usar unless it is already present; a null or
		/// empty dat[0] adds nothing.
		/// </summary>
		public void AddFlowStat(ArrayList usar,String[] dat)
		{
			if (dat != null)
			if (dat[0] != null)
			if (dat[0] != "")
			{
				String[] sdat = dat[0].Split('\t');

				for(int k=0;k<sdat.Length;k++)
				{
					if (usar.IndexOf(sdat[k]) == -1)
					{
						usar.Add(sdat[k]);
					}
				}
			}
		}

		/// <summary>
		/// Clears pNode's text unless the status in the third field of "folder:co:status:nums" is
		/// among those collected for the flow. The second field selects the Flow by co and is also
		/// split on commas as the column list for the reads. nums expands to "n0,n1": row n1 of
		/// gcotable, row n0 of ucotable and the matching lcotable row are merged into usar.
		/// </summary>
		public void FlowStat(XdbFile xfile,System.Xml.XmlNode pNode, string xadat)
		{
            System.Xml.XmlAttribute attr = pNode.Attributes[xadat];
            if (attr != null)
            {
                String nuri = attr.Value;

                String[] ninp = nuri.Split(':');

				String fenvpath = xfile.m_envpath + "\\" + ninp[0] + "\\FlowEnv.xml";
				if (File.Exists(fenvpath))
				{
     				System.Xml.XmlDocument xflow = new System.Xml.XmlDocument();
					xflow.XmlResolver = null;
					xflow.Load(fenvpath);

					System.Xml.XmlNode fNode = xflow.SelectSingleNode("/top/Flows/Flow[co='" + ninp[1] + "']");
					if (fNode != null)
					{
						ArrayList usar = new ArrayList();

						ninp[3] = ConvertDataDiv(ninp[3],',',pNode);
						String[] nums = ninp[3].Split(',');
						EnvOrganize env = new EnvOrganize(fNode);

						// When n1 is empty, nothing is read and pNode keeps its text.
						if (nums[1] != "")
						{
							{	// 自室の状態
								RtObject pobj = xfile.GetMyRtObject(env.gcotable);

								String[] dat = pobj.GetDataByNo(env.gcotable,ninp[1].Split(','),Convert.ToInt32(nums[1]));
								AddFlowStat(usar,dat);
							}
							{	// 次への室と行方向の状態
								RtObject pobj = xfile.GetMyRtObject(env.ucotable);

								// With a single column in the second field, appending ",lvl" makes
								// dat[1] the lvl value. That value is used below as the code of
								// the lcotable row.
								String[] dat = pobj.GetDataByNo(env.ucotable,(ninp[1] + ",lvl").Split(','),Convert.ToInt32(nums[0]));
								AddFlowStat(usar,dat);

								String noti = "";
								if (dat != null)
									if (dat[1] != null)
										noti = dat[1];

								if (noti != "")
								{
									pobj = xfile.GetMyRtObject(env.lcotable);

									String[] dat2 = pobj.GetData(env.lcotable,ninp[1].Split(','),"code", noti);
									AddFlowStat(usar,dat2);
								}
							}

							if (usar.IndexOf(ninp[2]) == -1)
							{
								pNode.InnerText = "";
							}
						}
					}
				}
            }
		}

        /// <summary>
        /// Removes the id attribute from each top-level element, but only when k is above zero and
        /// clearid is 1; otherwise xdat is returned unchanged. Wrapping in a top element lets
        /// several sibling elements parse as one document.
        /// </summary>
        public String ClearID(String xdat,int k, int clearid)
        {
            String rdat = xdat;

            if ((k > 0) && (clearid == 1))
            {
                System.Xml.XmlDocument xtmp = new System.Xml.XmlDocument();
                xtmp.XmlResolver = null;
                xtmp.LoadXml("<top>" + xdat + "</top>");
                System.Xml.XmlNode tmpc = xtmp.SelectSingleNode("/top");

                for (int i = 0; i < tmpc.ChildNodes.Count; i++)
                {
                    System.Xml.XmlAttribute attr = tmpc.ChildNodes[i].Attributes["id"];
                    if (attr != null)
                    {
                        tmpc.ChildNodes[i].Attributes.Remove(attr);
                    }
                }

                rdat = tmpc.InnerXml;
            }

            return rdat;
        }

        /// <summary>
        /// Expands every token that starts with ~, ^, # or * and runs to the next space or the end,
        /// replacing each occurrence with the ConvertData result. The search restarts from the
        /// beginning each time, so the loop ends only once no such character remains in dat.
        /// </summary>
        public String ConvertDataLine(String dat, System.Xml.XmlNode pNode)
        {
			// 遷移のみで使われる
			char[] charlist = "~^#*".ToCharArray();

			int idx = 0;

			int cpos = -1;
			while(idx != -1)
			{
				idx = dat.IndexOfAny(charlist);
				if (idx > -1)
				{
					String rdat = "";
					cpos = dat.IndexOf(" ",idx);
					if (cpos == -1)
					{
						rdat = dat.Substring(idx);
					}
					else
					{
						rdat = dat.Substring(idx,cpos-idx);
					}

					String udat = ConvertData(rdat, pNode, null);

					dat = dat.Replace(rdat,udat);
				}
			}

			return dat;
		}

		/// <summary>
		/// Reads the FlowList with the expanded tag from the Flow named in "folder:co:tag". Its dat
		/// line is expanded with ConvertDataLine, and pNode's content is replaced by the GetNodes
		/// result from its table. A missing file, Flow, list, table or dat leaves pNode untouched.
		/// </summary>
		public void SetFlow(XdbFile xfile,System.Xml.XmlNode pNode, string xadat)
		{
            System.Xml.XmlAttribute attr = pNode.Attributes[xadat];
            if (attr != null)
            {
                String nuri = attr.Value;

                String[] ninp = nuri.Split(':');
				ninp[2] = ConvertData(ninp[2], pNode, null);

				String fenvpath = xfile.m_envpath + "\\" + ninp[0] + "\\FlowEnv.xml";
				if (File.Exists(fenvpath))
				{
     				System.Xml.XmlDocument xflow = new System.Xml.XmlDocument();
					xflow.XmlResolver = null;
					xflow.Load(fenvpath);

					System.Xml.XmlNode fNode = xflow.SelectSingleNode("/top/Flows/Flow[co='" + ninp[1] + "']");
					if (fNode != null)
					{
						System.Xml.XmlNode tNode = fNode.SelectSingleNode("FlowLists/FlowList[tag='" + ninp[2] + "']");
						if (tNode != null)
						{
							System.Xml.XmlNode tbl = tNode.SelectSingleNode("table");
							if (tbl != null)
							{
								System.Xml.XmlNode ndat = tNode.SelectSingleNode("dat");
								if (ndat != null)
								{
									String dat = ConvertDataLine(ndat.InnerText, pNode);

									RtObject pobj = xfile.GetMyRtObject(tbl.InnerText);
									if (pobj != null)
									{
										String rets = pobj.GetNodes(tbl.InnerText, null, dat);
										pNode.InnerXml = rets;
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Splits on a multi-character separator by turning it into tabs first, so any tabs already
		/// in dat also split.
		/// </summary>
		public String[] SplitWord(String dat,String sp)
		{
			if (dat.IndexOf(sp) > -1)
			{
				dat = dat.Replace(sp,"\t");
			}

			String[] datss = dat.Split('\t');

			return datss;
		}

		/// <summary>
		/// Works like SetFlow but reads the ToFlows entry, always clears pNode first, and treats
		/// the expanded dat as "-&gt;"-separated alternatives. The first alternative whose GetNodes
		/// result is non-empty fills pNode; if none is, pNode stays empty.
		/// </summary>
		public void SetToFlow(XdbFile xfile, System.Xml.XmlNode pNode, String dat)
		{
			String[] ninp = dat.Split(':');
			ninp[2] = ConvertData(ninp[2], pNode, null);

			pNode.InnerXml = "";

			String fenvpath = xfile.m_envpath + "\\" + ninp[0] + "\\FlowEnv.xml";
			if (File.Exists(fenvpath))
			{
				System.Xml.XmlDocument xflow = new System.Xml.XmlDocument();
				xflow.XmlResolver = null;
				xflow.Load(fenvpath);

				System.Xml.XmlNode fNode = xflow.SelectSingleNode("/top/Flows/Flow[co='" + ninp[1] + "']");
				if (fNode != null)
				{
					EnvOrganize env = new EnvOrganize(fNode);

					System.Xml.XmlNode tNode = fNode.SelectSingleNode("ToFlows/ToFlow[tag='" + ninp[2] + "']");
					if (tNode != null)
					{
						System.Xml.XmlNode tbl = tNode.SelectSingleNode("table");
						if (tbl != null)
						{
							System.Xml.XmlNode ndat = tNode.SelectSingleNode("dat");
							if (ndat != null)
							{
								RtObject pobj = xfile.GetMyRtObject(tbl.InnerText);
								if (pobj != null)
								{
									dat = ConvertDataLine(ndat.InnerText, pNode);

									String[] datss = SplitWord(dat,"->");

									for(int k=0;k<datss.Length;k++)
									{
										String rets = pobj.GetNodes(tbl.InnerText, null, datss[k]);
										if (rets != "")
										{
											pNode.InnerXml = rets;
											k = datss.Length;
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Checks each child with nao="3" by splitting its inp expression on +, *, ( and ) and
		/// passing the operands with dno to StringUtil.IsAttrs. A true answer returns at once, and
		/// RemoveChildKenCtrl then keeps the line.
		/// </summary>
		public bool CheckUseRonri(System.Xml.XmlNode pNode, String dno)
		{
            for (int i = 0; i < pNode.ChildNodes.Count; i++)
            {
                System.Xml.XmlAttribute attr = pNode.ChildNodes[i].Attributes["nao"];
				if (attr != null)
				if (attr.Value == "3")
				{
					attr = pNode.ChildNodes[i].Attributes["inp"];
					if (attr != null)
					{
						String msg = attr.Value.Replace('+','\t').Replace('*','\t').Replace('(','\t').Replace(')','\t');

						String[] ronris = msg.Split('\t');
						if (StringUtil.IsAttrs(ronris,dno))
							return true;
					}
                }
            }

			return false;
		}

		/// <summary>
		/// Adds sa to every number greater than dno and copies operators unchanged. For example,
		/// with dno "4" and sa -1, "2+5*(7)" becomes "2+4*(6)". Adjacent operators produce no empty
		/// operand, but any operand that is not an integer makes Convert.ToInt32 throw.
		/// </summary>
		public String MenteRonriNumber(String rmsg, String dno, int sa)
		{
			String retv = "";

			char[] charlist = "+*()".ToCharArray();

			int idx = -1;
			int spos = 0;
			idx = rmsg.IndexOfAny(charlist,0);

			while(idx != -1)
			{
				// 演算子の前までの数字を見る
				if (idx > spos)
				{
					String nroon = rmsg.Substring(spos,idx - spos);
					if (Convert.ToInt32(nroon) > Convert.ToInt32(dno))
						retv += (Convert.ToInt32(nroon) + sa).ToString();
					else
						retv += nroon;
				}

				// 演算子を記録
				retv += rmsg.Substring(idx,1);
				idx++;
				spos = idx;
				idx = rmsg.IndexOfAny(charlist,idx);
			}

			if (spos >= 0 && spos < rmsg.Length)
			{
				String nroon = rmsg.Substring(spos);
				if (Convert.ToInt32(nroon) > Convert.ToInt32(dno))
					retv += (Convert.ToInt32(nroon) + sa).ToString();
				else
					retv += nroon;
			}

			return retv;
		}

		/// <summary>
		/// Removes the line whose rid equals the expanded second field of the xadat attribute, and
		/// renumbers the rest. This happens only when the first field expands to non-null. Nothing
		/// changes if that rid is empty or CheckUseRonri finds it still used.
		/// </summary>
		public void RemoveChildKenCtrl(System.Xml.XmlNode pNode, string xadat)
		{
            System.Xml.XmlAttribute attr = pNode.Attributes[xadat];
            if (attr != null)
            {
                String nuri = attr.Value;

                String[] ninp = nuri.Split(',');
				ninp[0] = ConvertData(ninp[0], pNode, null);

				//行削除が指定されている場合
				if (ninp[0] != null)
				{
					System.Xml.XmlNode rNode = null;
                    attr = pNode.Attributes["mx-map"];
                    if (attr != null)
                    {
						// mx-map names a node whose ronri child holds the XPath of the node that
						// receives the rebuilt rid list.
						System.Xml.XmlNode mNode = pNode.OwnerDocument.SelectSingleNode(attr.Value + "/ronri");
						if (mNode != null)
						{
							rNode = pNode.OwnerDocument.SelectSingleNode(mNode.InnerText);
						}
					}

					String retv = "";

					ninp[1] = ConvertData(ninp[1], pNode, null);

					// 番号消す
					if (ninp[1] != null)
					if (ninp[1] != "")
					if (CheckUseRonri(pNode,ninp[1]) == false)
					{
						int hs = 0;
						// Removes the matching line together with the empty-rid lines that follow
						// it, lowers higher rids by one, and joins the surviving rids with +. For
						// example, with rids 1, 2, "", 3, deleting 2 leaves 1 and 2 and the list
						// "1+2". Children with no rid attribute are skipped and do not end a
						// removal run. The i-- after each removal keeps the index on the next
						// sibling.
						for (int i = 0; i < pNode.ChildNodes.Count; i++)
						{
							attr = pNode.ChildNodes[i].Attributes["rid"];
							if (attr != null)
							{
								int bmn = 0;
								if (attr.Value == ninp[1])
								{
									hs = 1;
									pNode.RemoveChild(pNode.ChildNodes[i]);
									bmn = 1;
									i--;
								}
								else if (attr.Value == "")
								{
									if (hs == 1)
									{
										pNode.RemoveChild(pNode.ChildNodes[i]);
										bmn = 1;
										i--;
									}
								}
								else
								{
									if (Convert.ToInt32(attr.Value) > Convert.ToInt32(ninp[1]))
									{
										attr.Value = (Convert.ToInt32(attr.Value) - 1).ToString();
									}
									if (retv != "")
										retv += "+";
									retv += attr.Value;
									hs = 0;
								}

								// 論理演算のところを修正する
								if (bmn == 0)
								{
									// Expressions on the surviving nao 3 lines are renumbered the
									// same way, so their references keep pointing at the same
									// lines.
									attr = pNode.ChildNodes[i].Attributes["nao"];
									if (attr != null)
									{
										if (attr.Value == "3")
										{
											System.Xml.XmlAttribute attrs = pNode.ChildNodes[i].Attributes["inp"];
											if (attrs != null)
											{
												attrs.Value = MenteRonriNumber(attrs.Value, ninp[1], -1);
											}
										}
									}
								}
							}
						}

						if (rNode != null)
						{
							rNode.InnerText = retv;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the second colon field when the first expands to null, and "" otherwise.
		/// </summary>
		public String IsSelSession(String dat, System.Xml.XmlNode bNode)
		{
			String retv = "";

			String[] dats = dat.Split(':');

			String keystr;

			{
				keystr = ConvertData(dats[0], bNode, null);
				if (keystr == null)
				{
					retv = dats[1];
				}
			}

			return retv;
		}

		public void SaveSession(String dat, System.Xml.XmlNode bNode)
		{
			String[] dats = dat.Split(':');
			SetSessionValue(dats[2],bNode);
		}

		public String GetAttributeValue(System.Xml.XmlNode bNode, String attr, String def)
		{
			String retv = def;
			System.Xml.XmlAttribute nAttr = bNode.Attributes[attr];
			if (nAttr != null)
			{
				retv = nAttr.Value;
			}

			return retv;
		}

		/// <summary>
		/// Builds a new row from request keys of the form input_tag_field, skipping position; for
		/// example, input_row_price gives a price child. Names pass through
		/// XmlConvert.EncodeLocalName and values through SecurityElement.Escape. Only the third '_'
		/// part names the field, so a tag containing '_' never matches.
		/// </summary>
		public String GetNewNode(String tag)
		{
			String retv = "<" + tag + ">";

			for(int i=0;i<Request.Params.AllKeys.Length;i++)
			{
				String key = Request.Params.AllKeys[i];

				// tag配下を作る
				String[] tnam = key.Split('_');

				if (tnam.Length > 2)
				if (tnam[0] == "input")
				if (tnam[1] == tag)
				if (tnam[2] != "position")
				{
					String ename = XmlConvert.EncodeLocalName(tnam[2]);
					retv += "<" + ename + ">";
					retv += SecurityElement.Escape(Request.Params[key]);
					retv += "</" + ename + ">";
				}
			}

			retv += "</" + tag + ">";
			return retv;
		}

		/// <summary>
		/// Takes the same fields as GetNewNode without the wrapping element, and serves as the new
		/// content of an existing row.
		/// </summary>
		public String GetUpdNode(String tag)
		{
			String retv = "";

			for(int i=0;i<Request.Params.AllKeys.Length;i++)
			{
				String key = Request.Params.AllKeys[i];

				// tag配下を作る
				String[] tnam = key.Split('_');

				if (tnam.Length > 2)
				if (tnam[0] == "input")
				if (tnam[1] == tag)
				if (tnam[2] != "position")
				{
					String ename = XmlConvert.EncodeLocalName(tnam[2]);
					retv += "<" + ename + ">";
					retv += SecurityElement.Escape(Request.Params[key]);
					retv += "</" + ename + ">";
				}
			}

			return retv;
		}

		/// <summary>
		/// Applies action no (0 add, 1 update, 2 delete) to the mx-tagname rows under bNode. It
		/// runs only when mx-error exists. mx-error is reset, then set to "2" when an update or
		/// delete has no position, or to "1" when mx-uniq finds a duplicate.
		/// </summary>
		public void EditTableFunc(int no, System.Xml.XmlNode bNode)
		{
		    String tag = GetAttributeValue(bNode, "mx-tagname", "");
		    if (tag != "")
		    {
				{
					System.Xml.XmlAttribute attr = bNode.Attributes["mx-error"];
					if (attr != null)
					{
						attr.Value = "";

					    int chiok = 0;

					    // 位置番号があるなら調べる
					    int position = -1;
					    if (no != 0)
					    {
							// input_tag_position counts from 1 and becomes a child index; when it
							// is missing or empty, position stays -1.
							String sos = Request.Params["input_" + tag + "_position"];
							if (sos != null)
							if (sos != "")
							        position = Convert.ToInt32(Request.Params["input_" + tag + "_position"]) - 1;

							if (position == -1)
							{
					            attr.Value = "2";
							    chiok = 2;
							}
						}

						if (chiok == 0)
						{
						    // ユニークチェック
							String uniq = GetAttributeValue(bNode, "mx-uniq", "");
							if (uniq != "")
							{
								// On an add, any row holding the posted value is a duplicate. On
								// an update, the edited row is excluded so it can keep its own
								// value. A delete makes no uniqueness check.
								String val = Request.Params["input_" + tag + "_" + uniq];
								if (val != null)
							    for (int i = 0; i < bNode.ChildNodes.Count; i++)
							    {
							        System.Xml.XmlNode unode = bNode.ChildNodes[i].SelectSingleNode(uniq);
							        if (unode != null)
							        {
							            if (no == 0)
							            {
							                if (unode.InnerText == val)
							                {
							                    chiok = 1;
							                    if (attr != null)
							                        attr.Value = "1";
							                }
							            }
							            else if (no == 1)
							            {
							                if (i != position)
							                    if (unode.InnerText == val)
							                    {
							                        chiok = 1;
							                        if (attr != null)
							                            attr.Value = "1";
							                    }
							            }
							        }
							    }
							}
						}

					    if (chiok == 0)
					    {
					        if (no == 0)
					        {
					            String input = GetNewNode(tag);
					            bNode.InnerXml += input;
					        }
					        else if (no == 1)
					        {
					            if (position > -1)
					            {
					                System.Xml.XmlNode sozai = bNode.ChildNodes[position];
					                sozai.InnerXml = GetUpdNode(tag);
					            }
					        }
					        else if (no == 2)
					        {
					            if (position > -1)
					            {
					                // A deleted row's non-empty id is appended to the comma list
					                // in mx-delids when that attribute exists.
					                String dids = "";

					                System.Xml.XmlAttribute didn = bNode.ChildNodes[position].Attributes["id"];
					                if (didn != null)
					                if (didn.Value != "")
					                    dids = didn.Value;

					                bNode.RemoveChild(bNode.ChildNodes[position]);

					                if (dids != "")
					                {
					                    System.Xml.XmlAttribute nattr = bNode.Attributes["mx-delids"];
					                    if (nattr != null)
					                    {
					                        if (nattr.Value != "")
					                            nattr.Value += ",";
					                        nattr.Value += dids;
					                    }
					                }
					            }
					        }
					    }
					}
				}
			}
		}

		/// <summary>
		/// The xadat attribute lists the add, update and delete parameters in that order. Each one
		/// present in the request runs EditTableFunc with its index, and empty entries are skipped.
		/// </summary>
		public void EditTable(System.Xml.XmlNode bNode, string xadat)
		{
            System.Xml.XmlAttribute attr = bNode.Attributes[xadat];
            if (attr != null)
            {
                String nuri = attr.Value;

                String[] ninp = nuri.Split(',');

				for(int i=0;i<ninp.Length;i++)
				{
					if (ninp[i] != "")
					{
			            String xval = Request.Params[ninp[i]];
				        if (xval != null)
					    {
							EditTableFunc(i,bNode);
					    }
					}
				}
			}
		}


        /// <summary>
        /// Copies values only for attributes that pNode already has; any others on sNode are
        /// ignored.
        /// </summary>
        public void SetAllAttribute(System.Xml.XmlNode pNode, System.Xml.XmlNode sNode)
        {
			for(int i=0;i<sNode.Attributes.Count;i++)
			{
				System.Xml.XmlAttribute attr = pNode.Attributes[sNode.Attributes[i].Name];
				if (attr != null)
				{
					attr.Value = sNode.Attributes[i].Value;
				}
			}
		}

		/// <summary>
		/// Sorts by column no using DataComparer, with sort set to "dec" when sflg is 1, and
		/// returns a new outer array. The row arrays themselves are shared with dat.
		/// </summary>
		public String[][] SortData(int no, String[][] dat, int sflg)
		{
			ArrayList alist = new ArrayList();
			for(int i=0;i<dat.Length;i++)
			{
				alist.Add(dat[i]);
			}

			DataComparer dcom = new DataComparer();
			dcom.no = no;
			if (sflg == 1)
				dcom.sort = "dec";
			alist.Sort(dcom);

			String[][] ndat = new String[alist.Count][];
			for(int i=0;i<alist.Count;i++)
				ndat[i] = (String[])alist[i];

			return ndat;
		}

		/// <summary>
		/// Cuts column 0 of each row to ddatalength characters, rewriting dat's rows in place, then
		/// adds each row to an HTable under that key. For example, with length 4, keys ABCDE and
		/// ABCDF both become ABCD. The result takes objs[0] of each entry in hsidx order. A
		/// non-numeric length skips the cut.
		/// </summary>
		public String[][] DataLength(String ddatalength, String[][] dat)
		{
			HTable htable = new HTable();

			int len = -1;
			try	{
				len = Convert.ToInt32(ddatalength);
			} catch {
			}

			for(int k=0;k<dat.Length;k++)
			{
				if (len == -1)
					htable.HTableAddObject(dat[k][0],dat[k]);
				else
				{
					if (dat[k][0].Length > len)
						dat[k][0] = dat[k][0].Substring(0,len);
					htable.HTableAddObject(dat[k][0],dat[k]);
				}
			}

			String[][] ndat = new String[htable.hsidx.Count][];
			for(int k=0;k<htable.hsidx.Count;k++)
			{
				HTable.HTableObj obj = (HTable.HTableObj)htable.hsidx[k];
				ndat[k] = (String[])obj.objs[0];
			}

			return ndat;
		}

		/// <summary>
		/// Returns the index of the first entry equal to dsort (the first column in the overload),
		/// or -1.
		/// </summary>
		public int GetPathNo(String[] paths, String dsort)
		{
			for(int i=0;i<paths.Length;i++)
			if (paths[i] == dsort)
				return i;
			return -1;
		}

		public int GetPathNo(String[][] paths, String dsort)
		{
			for(int i=0;i<paths.Length;i++)
			if (paths[i][0] == dsort)
				return i;
			return -1;
		}

		/// <summary>
		/// Returns true when path appears in the comma list hscr; a null list matches nothing.
		/// </summary>
		public bool IsHScramble(String hscr, String path)
		{
			if (hscr != null)
			{
				String[] hscrs = hscr.Split(',');
				foreach(String hscrss in hscrs)
				{
					if (hscrss == path)
					{
						return true;
					}
				}
			}
			return false;
		}

		public String MakeXmlNodeByData(String tag, String[] paths, String[][] dat, String dsort, String ddatalength,int tno, String[] addtag, String[][] adddat, String hscr)
		{
			WsString result = new WsString();

			if (dsort != "")
			{
				int rsort = 0;
				if (dsort.Substring(0,1) == "-")
				{
					rsort = 1;
					dsort = dsort.Substring(1);
				}
				int dno = GetPathNo(paths,dsort);
				if (dno > -1)
				{
					dat = SortData(dno, dat, rsort);
				}
			}

			// Extra rows are indexed by their column 0 and matched to each output row through its
			// column tno.
			HTable hadd = null;
			if (adddat != null)
			{
				hadd = new HTable();
				for(int k=0;k<adddat.Length;k++)
					hadd.HTableAddObject(adddat[k][0],adddat[k]);
			}

			// Trimming runs after sorting, so the row kept for a shared key depends on the sort
			// order.
			if (ddatalength != "")
			{
				dat = DataLength(ddatalength,dat);
			}

			for(int k=0;k<dat.Length;k++)
			{
				result.Write("<" + tag);

				for(int m=0;m<paths.Length;m++)
				{
					if (paths[m] == "@id")
					{
						result.Write(" " + paths[m].Substring(1) + "=\"");
						if (dat[k][m] != null)
							result.Write(dat[k][m]);
						result.Write("\"");
					}
				}
				result.Write(">");

				for(int m=0;m<paths.Length;m++)
				{
					if (paths[m].Substring(0,1) != "@")
					{
						result.Write("<" + paths[m] + ">");
						if (dat[k][m] != null)
						{
							if (IsHScramble(hscr, paths[m]))
							{
								StringUtil stmp = new StringUtil();
								result.Write(stmp.HDeScramble(dat[k][m]));
							}
							else
								result.Write(dat[k][m]);
						}
						result.Write("</" + paths[m] + ">");
					}
				}

				// 追加データを足す
				if (addtag != null)
				{
					// Only the first extra row found for the key is used, and its entries from
					// index 1 become children named by addtag.
					ArrayList ablist = hadd.GetHsKeyObject(dat[k][tno]);
					String[] adts = (String[])ablist[0];
					for(int m=1;m<addtag.Length;m++)
					{
						result.Write("<" + addtag[m] + ">" + adts[m] + "</" + addtag[m] + ">");
					}
				}

				result.Write("</" + tag + ">");
			}

			String retv = result.GetString();
			return retv;
		}

		/// <summary>
		/// Takes the first column of each path row as the column list used by GetSelectData.
		/// </summary>
		public String[] MakeTagArray(String[][] pathh)
		{
			String[] tags = new String[pathh.Length];

			for(int i=0;i<pathh.Length;i++)
			{
				tags[i] = pathh[i][0];
			}

			return tags;
		}
	}
}
