/*
 * Holds a saved search made of numbered groups of key=value conditions plus a top-level logic
 * string, loads and saves it as XML, and runs it to produce per-index byte bitmaps of hits.
 * Kensaku walks each group's conditions in order, resolves each key through GetKeyInfoByKey, and
 * fetches bitmaps through KensakuByKeyInfo. Those bitmaps come from the XdbServer indexes named in
 * m_idx or, when m_idx is null, from the PCdrom array, and are folded with ByteFunc AND/OR. Group
 * results are then combined by myCalcRonri according to Ronri, while CalcRonri is a separate
 * evaluator for strings of 1-based operand numbers joined by *, + and brackets.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Windows.Forms;

using EvsaVik;
using xdbrtlib;

namespace zallaRen
{
	/// <summary>
	/// SikiInfo の概要の説明です。
	/// </summary>
	public class SikiInfo
	{
		/// <summary>
		/// Used by KensakuByKeyInfo only when m_idx is null; Kensaku replaces it when given a
		/// non-null array.
		/// </summary>
		public PCdrom[] m_cdroms;
		public string m_cdn="";
		public string Name="";
		public string Creator="";
		public string EditDate="";
		public string Comment1="";
		public string Comment2="";
		public string Ronri="";
		public ArrayList Sikis=new ArrayList();
		/// <summary>
		/// Index names; when non-null, searches and key lookups go through m_xserver instead of
		/// m_cdroms or m_keyNode.
		/// </summary>
		public string[] m_idx;
		public XdbServer m_xserver;
		public XmlNode m_keyNode;
		public JCodeClass m_jclass;
		public ByteFunc m_bf=new EvsaVik.ByteFunc();
		public EvsaVik.myCalcRonri mycr=new EvsaVik.myCalcRonri();
		public string m_login="";

		/// <summary>
		/// Describes one searchable key; Type selects the lookup path in KensakuByKeyInfo (0, 8, 9,
		/// 1000 or other) and Sys of 2 or more routes it through the JCode table.
		/// </summary>
		public class KeyInfo
		{
			public string Title="";
			public string Key="";
			public int Type=-1;
			public int mode=-1;
			public int Update=-1;
			public int GaidCodeType=0;
			public int Hide=0;
			public int Sys=0;
			public XmlDocument GaidDoc=new XmlDocument();

			public KeyInfo()
			{
			}
			public override string  ToString()
			{
				return Title;
			}
		}

		public class SikiRonriInfo
		{
			public int Nao=-1;
			public string Key="";
			public string Value="";
			public int Type=-1;
			public int Count=-1;

			public SikiRonriInfo()
			{
			}
			/// <summary>
			/// Nao 3 (a logic line) gets no prefix, and Count is appended only when it has been set
			/// above -1.
			/// </summary>
			public override string  ToString()
			{
				string s;
				s="";
				if (Nao==0)
				{
					s+="新規 ";
				}
				else if (Nao==1)
				{
					s+="AND  ";
				}
				else if (Nao==2)
				{
					s+="OR   ";
				}
				s+=Key+"="+Value;
				if (Count>-1)
				{
					s+=" "+Count;
				}
				return s;
			}
		}

		/// <summary>
		/// One numbered group; Ronris holds SikiRonriInfo conditions evaluated in list order, and
		/// result holds the byte[][] from the last Kensaku run.
		/// </summary>
		public class SikiNoInfo
		{
			public int No=-1;
			public ArrayList Ronris=new ArrayList();
			public object result;
			public int Count=-1;

			public SikiNoInfo()
			{
			}
		}

		/// <summary>
		/// Wires the calculator's AND and OR callbacks to in-place bitmap operations on m_bf; the
		/// other constructors do not contain these subscriptions.
		/// </summary>
		public SikiInfo()
		{
			mycr.CalcAnd+=new EvsaVik.myCalcRonri.myCalcRonriCalcAnd(mycr_CalcAnd);
			mycr.CalcOr+=new EvsaVik.myCalcRonri.myCalcRonriCalcAnd(mycr_CalcOr);
		}

		private void mycr_CalcAnd(object obj1, object obj2)
		{
			m_bf.Cdrom_bm_and((byte[][])obj1,(byte[][])obj2,0);
		}

		private void mycr_CalcOr(object obj1, object obj2)
		{
			m_bf.Cdrom_bm_or((byte[][])obj1,(byte[][])obj2,0);
		}

		/// <summary>
		/// Returns null when no source yields the key: with m_idx set, KeyList.xml is fetched from
		/// the PatDB object on every call; otherwise m_keyNode is searched, falling back to
		/// m_jclass.
		/// </summary>
		public KeyInfo GetKeyInfoByKey(string key)
		{
			KeyInfo ki=null;
			if (key!="Rrx")
			{
				if (m_idx!=null)
				{
					RtObject myobj;
					string s;
					XmlDocument doc=new XmlDocument();
					XmlNode no;
					
					myobj=m_xserver.GetMyObject("PatDB");
					s=myobj.GetXmlFile("KeyList.xml");
					if (s!="")
					{
						doc.LoadXml(s);
						no=doc.SelectSingleNode("/top/Groups/Group/KeyLists/KeyList[Key='"+key+"']");
						if (no!=null)
						{
							ki=new KeyInfo();
							ki.Key=EvsaVik.XmlUtil.GetInnerText(no,"Key","");
							ki.Title=EvsaVik.XmlUtil.GetInnerText(no,"Title","");
							// A missing Type or Sys element reads as 0, so such a key takes the
							// Type 0 main-table path.
							ki.Type=EvsaVik.XmlUtil.GetInnerInt(no,"Type",0);
							ki.Sys=EvsaVik.XmlUtil.GetInnerInt(no,"Sys",0);
						}
					}
				}
				else if (m_keyNode!=null)
				{
					XmlNode no;
					no=m_keyNode.SelectSingleNode("Group/KeyLists/KeyList[Key='"+key+"']");
					if (no!=null)
					{
						ki=new KeyInfo();
						ki.Key=EvsaVik.XmlUtil.GetInnerText(no,"Key","");
						ki.Title=EvsaVik.XmlUtil.GetInnerText(no,"Title","");
						ki.Type=EvsaVik.XmlUtil.GetInnerInt(no,"Type",0);
						ki.Sys=EvsaVik.XmlUtil.GetInnerInt(no,"Sys",0);
					}
					else
					{
						if (m_jclass!=null)
						{
							ki=m_jclass.GetKeyInfo(key);
						}
					}
				}

			}
			else
			{
				// The pseudo-key Rrx stands for a nested search expression; Type 1000 makes
				// KensakuByKeyInfo return null for it.
				ki=new KeyInfo();
				ki.Title="<検索式>";
				ki.Key="Rrx";
				ki.Type=1000;
			}
			return ki;
		}

		/// <summary>
		/// A missing file leaves every field at its default and Sikis empty; each child of
		/// /top/Sikis becomes a group and each child of its Ronris a condition, with Type
		/// defaulting to -1.
		/// </summary>
		public SikiInfo(string fname)
		{
			if (File.Exists(fname))
			{
				XmlDocument doc=new XmlDocument();
				XmlNode top,hin;
				int i,chno;

				doc.Load(fname);
				top=doc.SelectSingleNode("/top/SikiInfo");
				Name=EvsaVik.XmlUtil.GetInnerText(top,"Name","");
				Creator=EvsaVik.XmlUtil.GetInnerText(top,"Creator","");
				EditDate=EvsaVik.XmlUtil.GetInnerText(top,"EditDate","");
				Comment1=EvsaVik.XmlUtil.GetInnerText(top,"Comment1","");
				Comment2=EvsaVik.XmlUtil.GetInnerText(top,"Comment2","");
				Ronri=EvsaVik.XmlUtil.GetInnerText(top,"Ronri","");

				top=doc.SelectSingleNode("/top/Sikis");
				for (i=0;i<top.ChildNodes.Count;i++)
				{
					SikiNoInfo sni=new SikiNoInfo();
					sni.No=EvsaVik.XmlUtil.GetInnerInt(top.ChildNodes[i],"No",0);
					hin=top.ChildNodes[i].SelectSingleNode("Ronris");
					for (chno=0;chno<hin.ChildNodes.Count;chno++)
					{
						SikiRonriInfo sri=new SikiRonriInfo();
						sri.Nao=EvsaVik.XmlUtil.GetInnerInt(hin.ChildNodes[chno],"Nao",0);
						sri.Key=EvsaVik.XmlUtil.GetInnerText(hin.ChildNodes[chno],"Key","");
						sri.Value=EvsaVik.XmlUtil.GetInnerText(hin.ChildNodes[chno],"Value","");
						sri.Type=EvsaVik.XmlUtil.GetInnerInt(hin.ChildNodes[chno],"Type",-1);
						sni.Ronris.Add(sri);
					}
					Sikis.Add(sni);
				}
			}
		}
		/// <summary>
		/// Maps the list view's full-width labels to Nao codes; any unrecognised text gives 0,
		/// which starts a new result.
		/// </summary>
		public int GetRonriNoByListView(string ronri)
		{
			int nao=0;
			if (ronri=="新規")
			{
				nao=0;
			}
			else if(ronri=="ＡＮＤ")
			{
				nao=1;
			}
			else if (ronri=="ＯＲ")
			{
				nao=2;
			}
			else if (ronri=="論理")
			{
				nao=3;
			}
			return nao;
		}
		 

		/// <summary>
		/// Columns are number, logic label, key and value; a row with a blank number continues the
		/// previous group, so the first row must carry a number.
		/// </summary>
		public SikiInfo(System.Windows.Forms.ListView lv,string ronri)
		{
			Ronri=ronri;
			SikiNoInfo sni=null;
			for (int i=0;i<lv.Items.Count;i++)
			{
				if (lv.Items[i].SubItems[0].Text!="")
				{
					sni=new SikiNoInfo();
					sni.No=Convert.ToInt32(lv.Items[i].SubItems[0].Text);
					Sikis.Add(sni);
				}
				SikiRonriInfo sri=new SikiRonriInfo();
				sri.Nao=GetRonriNoByListView(lv.Items[i].SubItems[1].Text);
				sri.Key=lv.Items[i].SubItems[2].Text;
				sri.Value=lv.Items[i].SubItems[3].Text;
				sni.Ronris.Add(sri);
			}
		}

		public SikiInfo(string name,string creator)
		{
			Name=name;
			Creator=creator;
		}

		/// <summary>
		/// Writes dn\Creator\Name.rrx, creating both directories if needed and replacing any
		/// existing file; Count and result are not stored.
		/// </summary>
		public void Save(string dn)
		{
			if (!Directory.Exists(dn))
			{
				Directory.CreateDirectory(dn);
			}
			if (!Directory.Exists(dn+@"\"+Creator))
			{
				Directory.CreateDirectory(dn+@"\"+Creator);
			}

			string fname;

			fname=dn+@"\"+Creator+@"\"+Name+".rrx";
			XmlDocument doc=new XmlDocument();
			// The Shift_JIS declaration sets the encoding doc.Save uses, and the skeleton matches
			// the paths the file constructor reads back.
			doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><SikiInfo/><Sikis/></top>");
			XmlNode top=doc.SelectSingleNode("/top/SikiInfo");
			EvsaVik.XmlUtil.SetInnerText(top,"Name",Name);
			EvsaVik.XmlUtil.SetInnerText(top,"Creator",Creator);
			EvsaVik.XmlUtil.SetInnerText(top,"EditDate",EditDate);
			EvsaVik.XmlUtil.SetInnerText(top,"Comment1",Comment1);
			EvsaVik.XmlUtil.SetInnerText(top,"Comment2",Comment2);
			EvsaVik.XmlUtil.SetInnerText(top,"Ronri",Ronri);
			
			top=doc.SelectSingleNode("/top/Sikis");
			int i,j;
			SikiNoInfo sni;
			XmlNode no,hin;
			for (i=0;i<Sikis.Count;i++)
			{
				sni=(SikiNoInfo)Sikis[i];
				no=doc.CreateNode(XmlNodeType.Element,"Siki","");
				EvsaVik.XmlUtil.SetInnerInt(no,"No",sni.No);
				hin=doc.CreateNode(XmlNodeType.Element,"Ronris","");
				no.AppendChild(hin);
				for (j=0;j<sni.Ronris.Count;j++)
				{
					SikiRonriInfo sri;
					XmlNode hh;
					sri=(SikiRonriInfo)sni.Ronris[j];
					hh=doc.CreateNode(XmlNodeType.Element,"Ronri","");
					EvsaVik.XmlUtil.SetInnerInt(hh,"Nao",sri.Nao);
					EvsaVik.XmlUtil.SetInnerText(hh,"Key",sri.Key);
					EvsaVik.XmlUtil.SetInnerText(hh,"Value",sri.Value);
					EvsaVik.XmlUtil.SetInnerInt(hh,"Type",sri.Type);
					hin.AppendChild(hh);
				}
				top.AppendChild(no);
			}
			doc.Save(fname);
		}

		private int GetPPKenItem(string msg,int[] pp)
		{
			int i=Convert.ToInt32(msg)-1;
			return pp[i];
		}

		/// <summary>
		/// Operand text is 1-based while the table keys are 0-based, so "3" reads pp[2]; a
		/// non-numeric operand throws, and an absent key yields null.
		/// </summary>
		private byte[][] GetPPKenItem(string msg,Hashtable pp)
		{
			int i=Convert.ToInt32(msg)-1;
			return (byte[][])pp[i];
		}

		/// <summary>
		/// Copies both the outer array and each inner byte array, so later in-place AND/OR on the
		/// copy leaves the source bitmaps untouched; null entries stay null.
		/// </summary>
		private byte[][] CloneBitmaps(byte[][] src)
		{
			byte[][] dst=(byte[][])src.Clone();
			for (int k=0;k<dst.Length;k++)
			{
				if (dst[k]!=null)
				{
					dst[k]=(byte[])dst[k].Clone();
				}
			}
			return dst;
		}

		/// <summary>
		/// Evaluates a flat chain of operand numbers joined only by * (flg 0) or only by + (flg 1),
		/// left to right; oprt stays -1 until the first operand has been merged.
		/// </summary>
		private object CalcKenItemSub(string ronri,Hashtable pp,int np,int flg)
		{
			byte[][] s=null;
			ByteFunc bf=new EvsaVik.ByteFunc();
			string si;
			int fp,m;
			string c="*";
			if (flg==1)
			{
				c="+";
			}
			int oprt;
			
			oprt=-1;
			fp=0;
			for (;fp!=-1;)
			{
				m=ronri.IndexOfAny(c.ToCharArray(),fp);
				if(m>-1)
				{
					// When an operator directly follows another or starts the string, the empty
					// operand is skipped and the operator is not recorded.
					if (m>fp)
					{
						si=ronri.Substring(fp,m-fp);
						s=MergeOperand(s,GetPPKenItem(si,pp),oprt,bf);
						si=ronri.Substring(m,1);
						if (si=="*")
						{
							oprt=1;
						}
						else if (si=="+")
						{
							oprt=2;
						}
					}
					fp=m+1;
				}
				else
				{
					// The operand after the final operator is merged into s; a lone operand,
					// where oprt is still -1, is cloned.
					if (fp<ronri.Length)
					{
						si=ronri.Substring(fp);
						s=MergeOperand(s,GetPPKenItem(si,pp),oprt,bf);
					}
					fp=-1;
				}
			}
			return s;
		}

		/// <summary>
		/// Merges the operand ss into s by oprt: -1 (the first operand) sets s to a copy of ss, so
		/// that the following in-place AND/OR does not overwrite the bitmap array stored in pp; 1
		/// ANDs and 2 ORs. A missing operand leaves s as it is.
		/// </summary>
		private byte[][] MergeOperand(byte[][] s,byte[][] ss,int oprt,ByteFunc bf)
		{
			if (ss!=null)
			{
				if (oprt==-1)
				{
					s=CloneBitmaps(ss);
				}
				else if (oprt==1)
				{
					if (s!=null)
					{
						bf.Cdrom_bm_and(s, ss, 0);
					}
				}
				else if (oprt==2)
				{
					if (s!=null)
					{
						bf.Cdrom_bm_or(s, ss, 0);
					}
				}
			}
			return s;
		}

		/// <summary>
		/// Recursive evaluator for bracketed expressions: results are stored in pp under fresh slot
		/// numbers starting at np, and each bracket or term is replaced by its 1-based operand
		/// number (slot plus one) before evaluation continues.
		/// </summary>
		private object CalcKenItem(string ronri,Hashtable pp,int np)
		{
			string ri,s;
			int p,m;
			// かっこに囲まれた式の計算
			int fc=0;
			for (;fc==0;)
			{
				p=ronri.IndexOf("(",0);
				if(p>-1)
				{
					m=StringUtil.GetTojiKakko(ronri,p+1);
					ri=ronri.Substring(p+1,m-p-1);
					pp[np]=CalcKenItem(ri,pp,np);
					// The whole bracket text is replaced by its operand number, so every identical
					// copy of that bracket is rewritten with the same number in one step.
					ronri=ronri.Replace("("+ri+")",(np+1).ToString());
					np++;
				}
				else
				{
					fc=1;
				}
			}
			ri="";
			p=0;
			// Splits on + so that * binds tighter: each term is evaluated on its own, stored in a
			// new slot, and ri is rebuilt as a chain of slot numbers.
			for (;p!=-1;)
			{
				m=ronri.IndexOfAny("+".ToCharArray(),p);
				if(m>-1)
				{
					if (m>p)
					{
						s=ronri.Substring(p,m-p);
						// The recursive call for a term can write slots from np upward, but the
						// result it returns is stored at np and the next slot continues from np+1.
						pp[np]=CalcKenItem(s,pp,np);
						ri+=(np+1).ToString();
						ri+=ronri.Substring(m,1);
						np++;
					}
					p=m+1;
				}
				else
				{
					if (p<ronri.Length)
					{
						s=ronri.Substring(p);
						pp[np]=CalcKenItemSub(s,pp,np,0);
						ri+=(np+1).ToString();
						np++;
					}
					p=-1;
				}
			}
			// Final pass ORs the term results; for a single term ri holds one number, and the
			// result is a copy of that term.
			pp[np]=CalcKenItemSub(ri,pp,np,1);
			return pp[np];
		}

		/// <summary>
		/// Example with three groups in ht (keys 0 to 2) and "1*2+3": slot 3 gets ht[0] AND ht[1],
		/// slot 4 gets a copy of ht[2], and slot 5, returned, is slot 3 OR slot 4.
		/// </summary>
		public object CalcRonri(Hashtable ht,string ronri)
		{
			object result;

			result=CalcKenItem(ronri,ht,Sikis.Count);
			return result;
		}

		/// <summary>
		/// For each index, reads the name of the highest-numbered cdinfo record returned by GetNos
		/// and joins the names with spaces; needs m_idx to be non-null.
		/// </summary>
		public string GetLastDvd()
		{
			string ret="";
			for (int i=0;i<m_idx.Length;i++)
			{
				RtObject robj=m_xserver.GetMyObject(m_idx[i],"cdinfo");
				int[][] nos=robj.GetNos(m_idx[i],"cdinfo",null,null,1000);
				if (nos!=null)
				{
					int[] nn=nos[nos.Length-1];
					string[] s=robj.GetDataByNo(m_idx[i],"cdinfo","name".Split(','),nn[nn.Length-1]);
					if (s!=null)
					{
						if (ret!="")
						{
							ret+=" ";
						}
						ret+=s[0];
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Joins, with spaces, the text of every child of /top/Names in each index's TohDvds file
		/// under m_cdn; indexes without a file add nothing.
		/// </summary>
		public string GetLastTohDvd()
		{
			string ret="";
			for (int i=0;i<m_idx.Length;i++)
			{
				string fname=m_cdn+"\\TohDvds-"+m_idx[i]+".xml";
				if (File.Exists(fname))
				{
					XmlDocument xmldoc=new XmlDocument();
					xmldoc.Load(fname);
					XmlNode no=xmldoc.SelectSingleNode("/top/Names");
					for (int j=0;j<no.ChildNodes.Count;j++)
					{
						if (ret!="")
						{
							ret+=" ";
						}
						ret+=no.ChildNodes[j].InnerText;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Only one placeholder kind is expanded per call: when #LastDvd# is present, #LastTohDvd#
		/// is left as written, and nothing changes while m_idx is null.
		/// </summary>
		public string ConvTeikei(string moji)
		{
			string toh=moji;
			if (m_idx!=null)
			{
				if (moji.IndexOf("#LastDvd#")>-1)
				{
					string ld=GetLastDvd();
					toh=toh.Replace("#LastDvd#",ld);
				}
				else if (moji.IndexOf("#LastTohDvd#")>-1)
				{
					string ltd=GetLastTohDvd();
					toh=toh.Replace("#LastTohDvd#",ltd);
				}
			}
			return toh;
		}

		/// <summary>
		/// Joins the fourth column of every row with tabs; null or empty input yields an empty
		/// string.
		/// </summary>
		public string MakeDocString(string[][] dat)
		{
			string s="";
			if (dat!=null)
			{
				WsString wss=null;
				for (int i=0;i<dat.Length;i++)
				{
					if (wss==null)
					{
						wss=new WsString();
						wss.Write(dat[i][3]);
					}
					else
					{
						wss.Write("\t"+dat[i][3]);
					}
				}
				if (wss!=null)
				{
					s=wss.GetString();
				}
			}
			return s;
		}

		/// <summary>
		/// Finds JCode rows whose jkey field matches jdat, joins their fourth column with tabs and
		/// looks that text up under dockey in the index's main table; returns null when the JCode
		/// table is absent.
		/// </summary>
		public byte[] GetMapJCode(string idx, string jkey,string jdat)
		{
			byte[] jkeymap=null;
			RtObject jtbl=m_xserver.GetMyObject("JCode","keys");
			if (jtbl!=null)
			{
				string[][] pathinfo=jtbl.GetPathInfo("JCode","keys",(string[])null,0);
				string[][] jkeys=jtbl.GetDatas("JCode","keys",pathinfo,jkey,jdat);
				string doc=MakeDocString(jkeys);
				RtObject rb=m_xserver.GetMyObject(idx,"main");
				jkeymap=rb.GetMap(idx,"main","dockey",doc);
			}
			return jkeymap;
		}

		/// <summary>
		/// Returns one bitmap per index, or null for a key of Type 1000; entries stay null where a
		/// lookup yields nothing.
		/// </summary>
		public byte[][] KensakuByKeyInfo(KeyInfo ki,string moji)
		{
			byte[][] bm=null;
			
			if (ki.Type!=1000)
			{
				moji=ConvTeikei(moji);
				// The spaced & and + must be replaced before single spaces, or their surrounding
				// spaces would become tabs first; for example "a & b + c d" becomes "a\nb\tc\td".
				moji=moji.Replace(" & ","\n");
				moji=moji.Replace(" + ","\t");
				moji=moji.Replace(' ','\t');
				if (m_idx!=null)
				{
					bm=new byte[m_idx.Length][];
					ByteFunc bf=new EvsaVik.ByteFunc();
					for (int i=0;i<m_idx.Length;i++)
					{
						// Sys below 2 queries the index tables directly, while 2 or more
						// translates each key through GetMapJCode.
						if (ki.Sys<2)
						{
							if (ki.Type==8)
							{
								//cdkak 
								RtObject myoj;
								myoj=m_xserver.GetMyObject(m_idx[i],"cdinfo");
								string[][] hinoj;
								hinoj=myoj.GetPathInfo(m_idx[i],"cdinfo",null,0);
								string[][] hinok;
								hinok=myoj.GetDatas(m_idx[i],"cdinfo",hinoj,"name",moji);
								// Column three of each cdinfo row whose name matches is collected,
								// tab-joined, and used as the cdno search value in the main table.
								if (hinok!=null)
								{
									string cdno="";
									for (int cc=0;cc<hinok.Length;cc++)
									{
										if (cdno!="")
										{
											cdno+="\t";
										}
										cdno+=hinok[cc][2];
									}
									myoj=m_xserver.GetMyObject(m_idx[i],"main");
									bm[i]=myoj.GetMap(m_idx[i],"main","cdno",cdno);
								}
							}
							else if (ki.Type==9)
							{
								//ks
								RtObject myoj;
								myoj=m_xserver.GetMyObject(m_idx[i],"main");
								bm[i]=myoj.GetMap(m_idx[i],"main","ks",moji);
							}
							else if (ki.Type==0)
							{
								RtObject mymain;
								mymain=m_xserver.GetMyObject(m_idx[i],"main");
								bm[i]=mymain.GetMap(m_idx[i],"main",ki.Key,moji);
							}
							else
							{
								//いろいろ
								RtObject mykeys;
								mykeys=m_xserver.GetMyObject(m_idx[i],"keys");
								string[] ss;
								// A Key holding several names separated by / searches each one;
								// the first map becomes bm[i] and later maps are passed with it to
								// bm_or.
								ss=ki.Key.Split('/');
								for (int j=0;j<ss.Length;j++)
								{
									if (bm[i]==null)
									{
										bm[i]=mykeys.GetMap(m_idx[i],"keys",ss[j],moji);
									}
									else
									{
										byte[] bbm;
										bbm=mykeys.GetMap(m_idx[i],"keys",ss[j],moji);
										bf.bm_or(bm[i],bbm,0);
									}
								}

							}
						}
						else
						{
							string[] ss;
							ss=ki.Key.Split('/');
							for (int j=0;j<ss.Length;j++)
							{
								if (bm[i]==null)
								{
									bm[i]=GetMapJCode(m_idx[i],ss[j],moji);
								}
								else
								{
									byte[] bbm;
									bbm=GetMapJCode(m_idx[i],ss[j],moji);
									bf.bm_or(bm[i],bbm,0);
								}
							}

						}
					}

				}
				else
				{
					// Without index names, each non-null PCdrom runs its own Kensaku; null drives
					// leave their slot null.
					bm=new byte[m_cdroms.Length][];
				
					for (int i=0;i<m_cdroms.Length;i++)
					{
						if (m_cdroms[i]!=null)
						{
							bm[i]=m_cdroms[i].Kensaku(ki.Key,moji);
						}
					}
				}
			}

			return bm;
		}

		/// <summary>
		/// Each group's result is rebuilt from scratch, and the results are collected in ar by
		/// position in Sikis, not by group No; that position is the object number used by both Nao
		/// 3 lines and Ronri.
		/// </summary>
		public byte[][] Kensaku(PCdrom[] cdrom)
		{
			if (cdrom!=null)
			{
				m_cdroms=cdrom;
			}
			ArrayList ar=new ArrayList();
			for (int i=0;i<Sikis.Count;i++)
			{
				SikiNoInfo sni;
				sni=(SikiNoInfo)Sikis[i];
				sni.result=null;
				for (int j=0;j<sni.Ronris.Count;j++)
				{
					SikiRonriInfo sri;
					sri=(SikiRonriInfo)sni.Ronris[j];
					// The key is looked up even for Nao 3 rows, where the value is a logic string
					// and the KeyInfo goes unused.
					KeyInfo ki=GetKeyInfoByKey(sri.Key);
					if (sri.Nao==0)
					{
						sni.result=KensakuByKeyInfo(ki,sri.Value);
					}
					else if (sri.Nao==1)
					{
						byte[][] bm=KensakuByKeyInfo(ki,sri.Value);
						// AND and OR update the group's current result in place, so a group needs
						// an earlier Nao 0 or Nao 3 row to have a result to combine with.
						m_bf.Cdrom_bm_and((byte[][])sni.result,bm,0);
					}
					else if (sri.Nao==2)
					{
						byte[][] bm;
						bm=KensakuByKeyInfo(ki,sri.Value);
						m_bf.Cdrom_bm_or((byte[][])sni.result,bm,0);
					}
					else if (sri.Nao==3)
					{
						// A fresh LineRonri is loaded with the results of earlier groups only,
						// because ar does not yet contain the current group.
						LineRonri lro=new LineRonri();
						lro.mycr.SetRonri(sri.Value);
						for (int ij=0;ij<ar.Count;ij++)
						{
							lro.mycr.SetObject(ij,(byte[][])ar[ij]);
						}
						sni.result=(byte[][])lro.mycr.GoCalc();
					}
				}
				ar.Add(sni.result);
			}
			// Combines all group results with the top-level logic string using this object's
			// calculator and its m_bf callbacks.
			mycr.SetRonri(Ronri);
			for (int i=0;i<ar.Count;i++)
			{
				mycr.SetObject(i,(byte[][])ar[i]);
			}
			byte[][] retbm=(byte[][])mycr.GoCalc();
			return retbm;
		}

		



		/// <summary>
		/// The group number is printed only beside its first condition; later conditions of the
		/// group are tab-indented, and EditDate is not included.
		/// </summary>
		public override string ToString()
		{
			string ss="";
			ss="名称："+Name+"\r\n";
			ss+="作成者："+Creator+"\r\n";
			ss+="コメント１："+Comment1+"\r\n";
			ss+="コメント２："+Comment2+"\r\n";
			ss+="論理式："+Ronri+"\r\n";
			for (int i=0;i<Sikis.Count;i++)
			{
				SikiNoInfo ri=(SikiNoInfo)Sikis[i];
				for (int j=0;j<ri.Ronris.Count;j++)
				{
					SikiRonriInfo ro;
					ro=(SikiRonriInfo)ri.Ronris[j];
					if (j==0)
					{
						ss+=ri.No+"\t"+ro.ToString()+"\r\n";
					}
					else
					{
						ss+="\t"+ro.ToString()+"\r\n";
					}
				}
			}
			return ss;
		}

		/// <summary>
		/// Holds a second calculator with its own ByteFunc for Nao 3 lines, so evaluating a line
		/// does not use the outer mycr.
		/// </summary>
		public class LineRonri
		{
			public EvsaVik.myCalcRonri mycr=new EvsaVik.myCalcRonri();
			public EvsaVik.ByteFunc m_bf1=new EvsaVik.ByteFunc();

			public LineRonri()
			{
				mycr.CalcAnd+=new EvsaVik.myCalcRonri.myCalcRonriCalcAnd(mycr_CalcAnd);
				mycr.CalcOr+=new EvsaVik.myCalcRonri.myCalcRonriCalcAnd(mycr_CalcOr);
			}

			private void mycr_CalcAnd(object obj1, object obj2)
			{
				m_bf1.Cdrom_bm_and((byte[][])obj1,(byte[][])obj2,0);
			}

			private void mycr_CalcOr(object obj1, object obj2)
			{
				m_bf1.Cdrom_bm_or((byte[][])obj1,(byte[][])obj2,0);
			}
		}

	}
}
