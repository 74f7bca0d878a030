/*
 * Reads the header of a disc directory (ABSTRACT.CSV, a binary ABSTRACT file, or an .xml file
 * named by dn), loads each ks's document records into CdKsInfo.contentsar and each key's values
 * into CdKeyListInfo.ht, and answers searches as bitmaps. It can also write the ABSTRACT,
 * CONTENTS, INDEX, KEYINDEX, CONTROL and IDTABLE files back out from loaded data. The calls go in
 * this order: Open, then ReadContents (which fills posht so stored byte positions map back to
 * contents indexes), then ReadKeyList and ReadKeyData, then GetCdList, whose m_cdlst defines bit i
 * of every global bitmap. Per-ks searches instead return KsMapInfo lists whose bit j is contentsar
 * index j. The document, image and PDF getters share the single m_pd, opening it with m_pr for one
 * document and closing it before they return.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;

namespace EvsaVik
{
	public partial class PCdrom
	{
		/// <summary>
		/// ver, hdate, cdtype, nnen, nban and ban hold the header fields that Open parses from the
		/// ABSTRACT file. GetCdId, GetCdName and GetCdTohId concatenate some of them, and
		/// MakeAbstruct writes them back.
		/// </summary>
		public string ver = "";
		public string hdate = "";
		public string cdtype = "";
		public string nnen = "";
		public string nban = "";
		public string ban = "";
		/// <summary>
		/// o_hdate and o_cdtype keep the header text exactly as read: 16 bytes each in the binary
		/// header, whole fields in CSV. When they are non-empty, MakeAbstruct writes them unchanged
		/// instead of rebuilding the text from hdate and cdtype.
		/// </summary>
		public string o_hdate = "";
		public string o_cdtype = "";
		/// <summary>
		/// Holds one CdKsInfo per ks line or binary ks record, in file order. Every offset that
		/// maps a per-ks index to a global bit walks this list in the same order.
		/// </summary>
		public ArrayList ksar = new ArrayList();
		public string m_dn = "";
		/// <summary>
		/// Layout selector set by Open: 1 for ABSTRACT.CSV, 2 when its first line is "D2", 0 for
		/// the binary ABSTRACT file, and 10 when dn is an .xml file. It stays -1 until Open finds a
		/// header. It picks the branch in MakeFileName, ConvertVerData, MakeAbstruct and the
		/// MainInfo.GetPatPath calls.
		/// </summary>
		public int m_pver = -1;
		/// <summary>
		/// Passed unchanged to GetPdf and GetDocPageInfo.
		/// </summary>
		public int m_orgpver = -1;
		/// <summary>
		/// Open sets this to 10 for "D2" files, to m_pr.GetMVer(ver) for other CSV headers (only
		/// when m_pr is set), to 0 for binary headers and to 20 for xml. ReadKsContents replaces -1
		/// with 1 or 2 depending on the width of the first field. MakeAbstruct uses 1 to pick 3- or
		/// 4-digit line lengths, and GetBlockData reformats IC values only when this is below 2.
		/// </summary>
		public int m_mver = 0;
		/// <summary>
		/// Union of the key lists of all ks, deduplicated by key; AddKeyList keeps the first
		/// CdKeyListInfo seen for each key.
		/// </summary>
		public ArrayList keyar = new ArrayList();
		/// <summary>
		/// The /top node of PCdrom.xml, loaded by SetBaseKey. While it is null, GetKeyName,
		/// GetKeyType, GetKeyNode, GetKeysByType and GetPathInfo return empty results.
		/// </summary>
		public XmlNode m_topNode = null;
		/// <summary>
		/// Folder given to PosInfo.LoadXsl in MakeKaniIndex when m_pver is 1.
		/// </summary>
		public string m_xslpath = @"G:\PatXsl";
		public string m_zidxpath = "";
		/// <summary>
		/// Comma-separated key codes that IsMKey matches exactly, case included.
		/// </summary>
		public string m_mkeys = "PR,PRD,DS,IC,FI,ICF,OC,IN,PA,PAC,AS,ASC,AT,TI,AB";
		public string m_preki = "";
		/// <summary>
		/// Set only by the string constructor or copied by Clone. Open reads m_mver from it only
		/// when it is not null. Conversions, file names and every m_pd.Open call use it.
		/// </summary>
		public PatReki m_pr;
		/// <summary>
		/// Total number of contentsar entries over ksar. ReadContents adds to it per ks without
		/// resetting, and Close sets it back to 0. The full-text index is sized from it.
		/// </summary>
		public int Count = 0;
		public int m_cnvpori = 1;
		/// <summary>
		/// Rebuilt by every GetCdList call, including the calls inside Kensaku, DataKensaku,
		/// KaniKensaku and MakeKaniIndex. Bit i of a global bitmap stands for m_cdlst[i]. It is
		/// null until the first call.
		/// </summary>
		public ArrayList m_cdlst;
		/// <summary>
		/// Suffix appended to the ABSTRACT, CONTENTS and INDEX names. The value "1" switches binary
		/// records to 4-digit lengths, a counted si list and a length-prefixed number field.
		/// </summary>
		public string m_extendkey = "";
		/// <summary>
		/// Font data and index read from the GAIJI folder by Open after a successful header read.
		/// Left null when the folder is missing.
		/// </summary>
		public byte[] m_gaiji;
		public byte[] m_gindex;
		/// <summary>
		/// All file text except the length prefixes is encoded and decoded as EUC-JP through this
		/// instance.
		/// </summary>
		System.Text.Encoding enc = System.Text.Encoding.GetEncoding("EUC-JP");
		/// <summary>
		/// KensakuFunc compares a "cdno" or "dvdno" query with the decimal text of this value.
		/// </summary>
		public int m_openno = -1;

		public static int TypeDVD = 0;
		public static int TypeCD = 1;
		/// <summary>
		/// One document reader shared by all getters. Each getter opens it for one path and closes
		/// it before returning.
		/// </summary>
		public myuPatDoc m_pd = new myuPatDoc();
		/// <summary>
		/// ImageNos node from ChoosenImgList.xml. When it is set, GetFirstImageNo takes image
		/// numbers from it instead of from the .pos files.
		/// </summary>
		public XmlNode m_INode = null;
		/// <summary>
		/// MakeAbstruct takes its CSV path when this is 1 and m_pver is 1. GetBlockData keeps the
		/// unconverted IC text on the contents when this is not 0.
		/// </summary>
		public int m_thru = 0;
		/// <summary>
		/// Block counts left by CalcBlockCount for the last ks it processed. MakeDataBlock adds
		/// them to the block numbers it writes, so CalcBlockCount must run first on the same
		/// CdKsInfo.
		/// </summary>
		int m_b1cnt = 0;
		int m_b2cnt = 0;
		int m_bacnt = 0;
		public PCdrom()
		{
		}
		/// <summary>
		/// Only this constructor creates m_pr. A PCdrom built with the empty constructor and not
		/// cloned has m_pr null. Open tolerates that, but the conversions and document getters need
		/// m_pr.
		/// </summary>
		public PCdrom(string preki)
		{
			m_preki = preki;
			m_pr = new PatReki(preki);
		}
		/// <summary>
		/// Requires GetCdList to have run, because m_cdlst is null before that.
		/// </summary>
		public int GetCount()
		{
			int cnt = m_cdlst.Count;
			return cnt;
		}
		public byte[] GetAllMap(int flg)
		{
			// The byte count is the number of m_cdlst entries rounded up to whole bytes. For
			// example, 17 entries give 16/8+1 = 3 bytes. 0 entries give -1/8+1 = 1 byte, because
			// integer division truncates toward zero.
			byte[] ret = new byte[(m_cdlst.Count - 1) / 8 + 1];
			// flg 0 returns an empty map; the loop only re-zeroes a fresh array. Any other value
			// sets bits 0 to Count-1 and leaves the padding bits of the last byte clear.
			if (flg == 0)
			{
				for (int i = 0; i < ret.Length; i++)
				{
					ret[i] = (byte)0;
				}
			}
			else
			{
				ByteFunc bf = new ByteFunc();
				for (int i = 0; i < m_cdlst.Count; i++)
				{
					bf.bm_set(ret, i);
				}
			}
			return ret;
		}
		public int SetMapByDockey(byte[] ret, string dockey)
		{
			// dockey is "ks@file", the form SetDatasByMainInfo produces for "dockey". Without an
			// '@', the tmp[1] index throws.
			string[] tmp = dockey.Split('@');
			for (int i = 0; i < m_cdlst.Count; i++)
			{
				MainInfo mi = (MainInfo)m_cdlst[i];
				if (mi.ks == tmp[0] && mi.file == tmp[1])
				{
					// ret may be null to look up the index only; otherwise the matching bit is set
					// in it.
					if (ret != null)
					{
						ByteFunc bf = new ByteFunc();
						bf.bm_set(ret, i);
					}

					// Returns the first m_cdlst index whose ks and file both match, or -1 when
					// there is none.
					return i;
				}
			}
			return -1;
		}
		
		/// <summary>
		/// 指定の領域のパテントマップイメージを返す
		/// </summary>
		/// <param name="ks">公報種別</param>
		/// <param name="file">ファイル</param>
		/// <param name="id">画像番号</param>
		/// <returns></returns>
		public byte[] GetImageData(string ks,string file,int id)
		{
			byte[] ret = null;
			// A negative id returns null without touching m_pd.
			if (id > -1)
			{
				MainInfo mi = new MainInfo();
				mi.file = file;
				mi.ks = ks;
				// The temporary MainInfo carries only ks and file, which is all GetPatPath needs
				// here.
				string cPath = mi.GetPatPath(m_dn, m_pver);
				if (this.m_pd.Open(this.m_pr, cPath))
				{
					m_pd.OpenImageFile();
					TiffItem ti = m_pd.GetTiffItem(id);
					if (ti != null)
					{
						MemoryStream ms = m_pd.GetImageOne(ti);
						ms.Flush();
						// The stream is rewound before reading so the copy starts at byte 0. Null
						// is returned when the document does not open or GetTiffItem finds no
						// item.
						ms.Seek(0,System.IO.SeekOrigin.Begin);

						ret = new byte[ms.Length];
						ms.Read(ret,0,(int)ms.Length);
						ms.Close();
					}
					m_pd.Close();
				}
			}
			return ret;
		}

		/// <summary>
		/// 指定の領域のパテントマップイメージを返す
		/// </summary>
		/// <param name="ks">公報種別</param>
		/// <param name="file">ファイル</param>
		/// <param name="id">画像番号</param>
		/// <returns></returns>
		public byte[] GetRawImageData(string ks,string file,int id)
		{
			byte[] ret = null;
			MainInfo mi = new MainInfo();
			mi.file = file;
			mi.ks = ks;
			string cPath = mi.GetPatPath(m_dn, m_pver);
			if (this.m_pd.Open(this.m_pr, cPath))
			{
				// Unlike GetImageData, this path calls SetSgml with no keys before GetTiffItem. It
				// returns GetTiffData's raw bytes rather than a decoded image stream.
				m_pd.SetSgml(-1,null,null,null,null,-1);
				TiffItem ti = m_pd.GetTiffItem(id);
				ret = m_pd.GetTiffData(ti);
				m_pd.Close();
			}
			return ret;
		}

		/// <summary>
		/// 指定の領域のPDFデータを返す
		/// </summary>
		/// <param name="mi">文献情報</param>
		/// <param name="sdo">抽出Sdo配列</param>
		/// <param name="pages">出力ページ数</param>
		/// <returns></returns>
		public byte[] GetPdfData(MainInfo mi, string[] sdo,int pages,string pfont,bool Sample)
		{
			byte[] ret = null;
			string patpath = mi.GetPatPath(m_dn, m_pver);
			// Returns null when GetPatPath gives null or the document does not open.
			if (patpath != null)
			{
				if (m_pd.Open(m_pr, patpath))
				{
					// The sample flag must be set on the shared m_pd before SetSgml and GetPdf
					// run, because the field keeps whatever value was last assigned.
					m_pd.m_Sample = Sample;
					m_pd.SetSgml(mi.kstype,null,null,null,sdo,-1);
					string retIYSdo = "";
					// The retIYSdo output of GetPdf is discarded here.
					ret = m_pd.GetPdf(sdo,"",-1,-1,pages,pfont,m_orgpver,ref retIYSdo);
					m_pd.Close();
				}
			}
			return ret;
		}

		/// <summary>
		/// 指定の領域のXMLを返す
		/// </summary>
		/// <param name="mi">文献情報</param>
		/// <param name="sdo">抽出Sdo配列</param>
		/// <returns></returns>
		public myuPatDoc.DocSdoInfo GetSdoXml(MainInfo mi, string[] sdo)
		{
			myuPatDoc.DocSdoInfo ret = null;
			string patpath = mi.GetPatPath(m_dn, m_pver);
			if (this.m_pd.Open(this.m_pr, patpath))
			{
				// SetSgml receives the same sdo list that GetDocSdoInfo then extracts.
				m_pd.SetSgml(-1,null,null,null,sdo,-1);
				ret = m_pd.GetDocSdoInfo(sdo);
				m_pd.Close();
			}
			return ret;
		}
		
		/// <summary>
		/// 指定の領域のPageXmlを返す
		/// </summary>
		/// <param name="mi">文献情報</param>
		/// <param name="sdo">抽出Sdo配列</param>
		/// <returns></returns>
		public myuPatDoc.DocPageInfo GetPageXml(MainInfo mi, string[] sdo,int page,int fs,int fh,int gkan)
		{
			myuPatDoc.DocPageInfo ret = null;
			string patpath = mi.GetPatPath(m_dn, m_pver);
			if (this.m_pd.Open(this.m_pr, patpath))
			{
				// The count that SetSgml returns for this page is passed on to GetDocPageInfo.
				int cntSlogan = m_pd.SetSgml(-1,null,null,null,sdo,page);
				ret = m_pd.GetDocPageInfo(sdo,page,fs,fh,gkan,this.m_orgpver,cntSlogan);
				m_pd.Close();
			}
			if (ret != null)
			{
				// m_AbjImage is read from m_pd after Close, so it holds what this call's
				// GetDocPageInfo left there.
				ret.m_AbjImage = m_pd.m_AbjImage;
			}

			return ret;
		}

		/// <summary>
		/// 出力ファイル情報
		/// </summary>
		/// <param name="sInfo"></param>
		/// <returns></returns>
		public SyourokuInfo GetSyourokuInfo(SyourokuInfo sInfo)
		{
			// Fills m_items of every listed document in place and returns the same sInfo.
			// Documents whose path does not open keep their previous m_items.
			for (int l = 0; l < sInfo.m_mis.Count; l++)
			{
				SyourokuInfo.SyourokuDoc sDoc = (SyourokuInfo.SyourokuDoc)sInfo.m_mis[l];
				MainInfo mInfo = new MainInfo();
				mInfo.file = sDoc.file;
				mInfo.ks = sDoc.ks;
				string patpath = mInfo.GetPatPath(m_dn, m_pver);
				if (this.m_pd.Open(this.m_pr, patpath))
				{
					m_pd.SetSgml(mInfo.kstype,null,null,null,null,-1);
					
					// One pass collects the positions of the four SDO kinds; GetSdoString then
					// pulls each kind's text from that list.
					System.Collections.ArrayList tmpSb = m_pd.GetSdoPosRec("BIJ,ABJ,CLJ,DEJ".Split(new char[] {','}));
					string bibri = m_pd.GetSdoString(tmpSb,"BIJ");
					string abstr = m_pd.GetSdoString(tmpSb,"ABJ");
					string claim = m_pd.GetSdoString(tmpSb,"CLJ");
					string detas = m_pd.GetSdoString(tmpSb,"DEJ");
					// The first image number comes from ChoosenImgList.xml when it is loaded,
					// otherwise from the document's .pos file, with 1 as the default.
					int imageno = GetFirstImageNo(mInfo.ks,mInfo.file,1);
					sDoc = (SyourokuInfo.SyourokuDoc)sInfo.m_mis[l];
					sDoc.m_items = sInfo.GetLayoutData(m_pd,sInfo.GetKsItems(sDoc.ks),bibri,abstr,claim,detas,0,imageno);
					m_pd.Close();		
				}
			}

			return sInfo;
		}
		public string GetDrjImageNos(string ks,string file)
		{
			string ret = "";
			myuPatDoc.DocSdoInfo sinf = null;
			MainInfo mInfo = new MainInfo();
			mInfo.ks = ks;
			mInfo.file = file;
			string patpath = mInfo.GetPatPath(m_dn, m_pver);
			if (this.m_pd.Open(this.m_pr, patpath))
			{
				m_pd.SetSgml(-1,null,null,null,"DRJ".Split(new char[] {','}),-1);
				sinf = m_pd.GetDocSdoInfo("DRJ".Split(new char[] {','}));
				// Only the first DRJ record is read. The method returns "" when the document does
				// not open or has no DRJ record.
				if (sinf.Sdos.Count > 0)
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top><ImageInfos/></top>");
					XmlNode node = doc.SelectSingleNode("/top/ImageInfos");
					myuPatDoc.DocSdoRec sRec = (myuPatDoc.DocSdoRec)sinf.Sdos[0];
					string Title = "";
					char[] tchar = "\r\n".ToCharArray();
					for (int k = 0; k < sRec.Items.Count; k++)
					{
						myuPatDoc.DocSdoItem sItem = (myuPatDoc.DocSdoItem)sRec.Items[k];
						// A TXF item sets the title, with trailing CR and LF removed, for every
						// EMI item that follows until the next TXF.
						if (sItem.Type == "TXF")
						{
							Title = sItem.Text.TrimEnd(tchar);
						}
                        else if (sItem.Type == "EMI")
						{
							XmlNode inode = doc.CreateNode(XmlNodeType.Element,"ImageInfo","");
							XmlUtil.SetInnerInt(inode,"Id",sItem.ID);
							XmlUtil.SetInnerText(inode,"Title",Title);
							// Pw and Ph stay -1 when the image number has no TiffItem.
							int pw = -1;
							int ph = -1;
							TiffItem ti = m_pd.GetTiffItem(sItem.ID);
							if (ti != null)
							{
								pw = ti.GetValue(TiffItem.Pw);
								ph = ti.GetValue(TiffItem.Ph);
							}
							XmlUtil.SetInnerInt(inode,"Pw",pw);
							XmlUtil.SetInnerInt(inode,"Ph",ph);
							node.AppendChild(inode);
						}
					}
					ret = doc.OuterXml;
				}
				m_pd.Close();		
			}

			return ret;
		}

		/// <summary>
		/// GAIJI,GAIINDEXファイルを読み込む
		/// </summary>
		/// <returns></returns>
		public byte[][] GetGaiji()
		{
			// Both entries stay null when the GAIJI folder is missing. These are the same two
			// files that Open loads into m_gaiji and m_gindex.
			byte[][] datar = new byte[2][];
			if (System.IO.Directory.Exists(m_dn + "\\GAIJI"))
			{
				ByteFile bf = new ByteFile();
				datar[0] = bf.ReadFile(m_dn+"\\GAIJI\\font.32");
				datar[1] = bf.ReadFile(m_dn+"\\GAIJI\\GAIINDEX");
			}
			return datar;
		}

		/// <summary>
		/// Returns 0 for ABSTRACT.CSV, 1 for a binary ABSTRACT, 2 when ABSTRACT1 also exists, and
		/// -1 when there is none. CSV wins when both forms exist, matching the order Open checks
		/// them in.
		/// </summary>
		public static int IsKeyPori(string dn)
		{
			string fname;
			fname = dn + "\\ABSTRACT.CSV";
			if (System.IO.File.Exists(fname))
			{
				return 0;
			}
			fname = dn + "\\ABSTRACT";
			if (System.IO.File.Exists(fname))
			{
				fname = dn + "\\ABSTRACT1";
				if (System.IO.File.Exists(fname))
				{
					return 2;
				}
				else
				{
					return 1;
				}
			}
			return -1;
		}

		/// <summary>
		/// Runs the same block layout as MakeDataBlock without writing anything, only to learn how
		/// many blkr1 and blkr2 blocks the ks needs; MakeDataBlock then adds those counts to the
		/// block numbers it stores. The counts depend only on key and list lengths, so the stale
		/// m_b1cnt values used inside this method do not change them.
		/// </summary>
		public void CalcBlockCount(CdKsInfo cki)
		{
			ArrayList blkr1 = new ArrayList();
			ArrayList blkr2 = new ArrayList();
			ArrayList blkr3 = new ArrayList();
			StringUtil su = new StringUtil();
			int fbcnt = 0;
			int cbcnt = 0;
			// Every block starts with a 2-byte record count, so writing starts at offset 2.
			int pos1 = 2;
			int pos2 = 2;
			int dcnt2 = 0;
			int dcnt4 = 0;
			int blkno3 = 0;
			byte[] buf = new byte[cki.buflen];
			byte[] buf2 = new byte[cki.buflen];
			byte[] buf3 = new byte[cki.buflen];
			for (int k = 0; k < cki.keyar.Count; k++)
			{
				CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[k];
				ckli.nblk1 = 0;
				ckli.nblk2 = 0;
				// sblk1 and sblk2 are absolute block numbers in KEYINDEX. blkr1 blocks come first
				// and blkr2 blocks follow them, so a blkr2 index is offset by the blkr1 total.
				ckli.sblk1 = blkr1.Count;
				ckli.sblk2 = m_b1cnt + blkr2.Count;
				int i, j;
				int sbcnt = 0;
				int scnt = 0;
				pos2 = 2;
				dcnt4 = 0;
				int lastlen = -1;
				string lastDat = "";
				for (i = 0; i < ckli.ht.hsidx.Count; i++)
				{
					HTable.HTableObj hto = (HTable.HTableObj)ckli.ht.hsidx[i];
					string data = hto.key;
					// keylen 65535 marks variable-length keys, measured in EUC-JP bytes. Any other
					// value is the fixed width used for every key in this list.
					if (ckli.keylen == 65535)
					{
						scnt = su.GetStringLength(data,"EUC-JP");
					}
					else
					{
						scnt = ckli.keylen;
					}
					// The 10 bytes cover the largest fixed part of a record: either the 4+2+2 list
					// header or the 4+4 pointer, plus the 2-byte length. For example, with buflen
					// 2048, pos2 at 2040 and a 9-byte key, 2059 > 2048, so the block is closed
					// before the record is written.
					if (pos2 + scnt + 10 > cki.buflen)
					{
						// Before the blkr2 block is closed, the blkr1 block must have room for its
						// entry: a 2-byte block number, a 2-byte length and lastlen key bytes.
						if (pos1 + 4 + lastlen > cki.buflen)
						{
							ByteFunc.SetShort(dcnt2,buf,0);
							dcnt2 = 0;
							blkr1.Add(buf);
							ckli.nblk1++;
							buf = new byte[cki.buflen];
							pos1 = 2;
						}

						if (pos1 + 4 + lastlen <= cki.buflen)
						{
							ByteFunc.SetShort(m_b1cnt + blkr2.Count,buf,pos1);
							pos1 += 2;
							ByteFunc.SetShort(lastlen,buf,pos1);
							pos1 += 2;
							ByteFunc.SetString(lastDat,buf,pos1,lastlen,enc);
							pos1 += lastlen;
							dcnt2++;
						}
						else
						{
							fbcnt ++;
							pos1 = 6 + lastlen;
						}
						
						ByteFunc.SetShort(sbcnt,buf2,0);
						sbcnt = 0;
						blkr2.Add(buf2);
						ckli.nblk2++;
						buf2 = new byte[cki.buflen];
						pos2 = 2;
					}
					lastlen = scnt;
					// Only the first object list of each hash entry is indexed.
					DocPtr[] obj = (DocPtr[])hto.objs[0];
					if (ckli.keydoc == 0)
					{
						// keydoc 0 stores a count and a (block, offset) pointer into blkr3, where
						// 8-byte (doc, pos) pairs follow. Any other keydoc stores a single pair
						// inline.
						int bcnt = 8;
						ByteFunc.SetInt(obj.Length,buf2,pos2);
						pos2 += 4;
						ByteFunc.SetShort(m_b1cnt+m_b2cnt+blkno3,buf2,pos2);
						pos2 += 2;
						ByteFunc.SetShort(dcnt4,buf2,pos2);
						pos2 += 2;
						for (j = 0; j < obj.Length; j++)
						{
							// A pair that would cross the buflen boundary starts a new blkr3
							// block. The reader indexes blkr3 contiguously from the stored
							// pointer, so a run that spans blocks reads back intact when buflen is
							// a multiple of 8.
							if (dcnt4 + bcnt > cki.buflen)
							{
								blkno3++;
								blkr3.Add(buf3);
								buf3 = new byte[cki.buflen];
								dcnt4 = 0;
							}
							ByteFunc.SetInt(obj[j].doc, buf3, dcnt4);
							dcnt4 += 4;
							ByteFunc.SetInt(GetPosByMainNo(cki,obj[j].ptr), buf3, dcnt4);
							dcnt4 += 4;
						}
					}
					else
					{
						ByteFunc.SetInt(obj[0].doc,buf2,pos2);
						pos2 += 4;
						ByteFunc.SetInt(GetPosByMainNo(cki,obj[0].ptr),buf2,pos2);
						pos2 += 4;
					}
					ByteFunc.SetShort(scnt,buf2,pos2);
					pos2 += 2;
					ByteFunc.SetString(data,buf2,pos2,scnt,enc);
					pos2 += scnt;
					lastDat = data;
					sbcnt++;
				}
				// After the last key, the open blkr2 block still needs its blkr1 entry. blkr1 is
				// then closed unconditionally, so the next key list starts in a fresh blkr1 block.
				if (pos1 + 4 + lastlen > cki.buflen)
				{
					ByteFunc.SetShort(dcnt2,buf,0);
					blkr1.Add(buf);
					dcnt2 = 0;
					ckli.nblk1++;
					buf = new byte[cki.buflen];
					pos1 = 2;
				}
				ByteFunc.SetShort(m_b1cnt + blkr2.Count,buf,pos1);
				pos1 += 2;
				ByteFunc.SetShort(lastlen,buf,pos1);
				pos1 += 2;
				ByteFunc.SetString(lastDat,buf,pos1,lastlen,enc);
				pos1 += lastlen;
				dcnt2++;
				ByteFunc.SetShort(dcnt2,buf,0);
				dcnt2 = 0;
				blkr1.Add(buf);
				ckli.nblk1++;
				buf = new byte[cki.buflen];
				fbcnt++;

				// pos2 > 2 means the block holds at least one record; an empty block is not added.
				if (pos2 > 2)
				{
					cbcnt++;
					ByteFunc.SetShort(sbcnt,buf2,0);
					sbcnt = 0;
					blkr2.Add(buf2);
					ckli.nblk2++;
					buf2 = new byte[cki.buflen];
				}
				pos1 = 2;
				pos2 = 2;
				// The last blkr3 block is closed when it is not empty, so the next key's lists
				// start at offset 0 of a new block.
				if (dcnt4 > 0)
				{
					blkr3.Add(buf3);
					buf3 = new byte[cki.buflen];
					blkno3++;
					dcnt4 = 0;
				}
			}
			// These totals supply MakeDataBlock's block numbers for this same ks.
			m_b1cnt = blkr1.Count;
			m_b2cnt = blkr2.Count;
			m_bacnt = blkr3.Count;
		}
		public int GetPosByMainNo(CdKsInfo cki,int no)
		{
			// Turns a contentsar index into that record's byte position in the CONTENTS file
			// (MainInfo.pos), which is what the key index stores. -1 stays -1.
			if (no == -1) return -1;
			MainInfo mi = (MainInfo)cki.contentsar[no];
			return mi.pos;
		}
		/// <summary>
		/// Writes DOCUMENT\ks\INDEX{mkver}\KEYINDEX under odn: all blkr1 blocks, then all blkr2
		/// blocks, then all blkr3 blocks, each exactly buflen bytes. The block numbers it writes
		/// include m_b1cnt and m_b2cnt, so CalcBlockCount must run on the same cki first. Contents
		/// positions must already be set, because GetPosByMainNo writes them into the records.
		/// </summary>
		public void MakeDataBlock(CdKsInfo cki,string odn,string mkver)
		{
			ArrayList blkr1 = new ArrayList();
			ArrayList blkr2 = new ArrayList();
			ArrayList blkr3 = new ArrayList();
			StringUtil su = new StringUtil();
			int fbcnt = 0;
			int cbcnt = 0;
			int pos1 = 2;
			int pos2 = 2;
			int dcnt2 = 0;
			int dcnt4 = 0;
			int blkno3 = 0;
			byte[] buf = new byte[cki.buflen];
			byte[] buf2 = new byte[cki.buflen];
			byte[] buf3 = new byte[cki.buflen];
			for (int k = 0; k < cki.keyar.Count; k++)
			{
				CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[k];
				ckli.nblk1 = 0;
				ckli.nblk2 = 0;
				// ReadKsKeyData seeks to sblk2 * buflen. That lands on this key's first blkr2
				// block, because the blkr1 blocks precede the blkr2 blocks in the file.
				ckli.sblk1 = blkr1.Count;
				ckli.sblk2 = m_b1cnt + blkr2.Count;
				int i, j;
				int sbcnt = 0;
				int scnt = 0;
				pos2 = 2;
				dcnt4 = 0;
				int lastlen = -1;
				string lastDat = "";
				for (i = 0; i < ckli.ht.hsidx.Count; i++)
				{
					HTable.HTableObj hto = (HTable.HTableObj)ckli.ht.hsidx[i];
					string data = hto.key;
					if (ckli.keylen == 65535)
					{
						scnt = su.GetStringLength(data,"EUC-JP");
					}
					else
					{
						scnt = ckli.keylen;
					}
					if (pos2 + scnt + 10 > cki.buflen)
					{
						if (pos1 + 4 + lastlen > cki.buflen)
						{
							ByteFunc.SetShort(dcnt2,buf,0);
							dcnt2 = 0;
							blkr1.Add(buf);
							ckli.nblk1++;
							buf = new byte[cki.buflen];
							pos1 = 2;
						}

						// The entry names the blkr2 block being closed by its file block number
						// (m_b1cnt plus its index, taken before the Add below) and holds the last
						// key written to that block.
						if (pos1 + 4 + lastlen <= cki.buflen)
						{
							ByteFunc.SetShort(m_b1cnt + blkr2.Count,buf,pos1);
							pos1 += 2;
							ByteFunc.SetShort(lastlen,buf,pos1);
							pos1 += 2;
							ByteFunc.SetString(lastDat,buf,pos1,lastlen,enc);
							pos1 += lastlen;
							dcnt2++;
						}
						else
						{
							fbcnt ++;
							pos1 = 6 + lastlen;
						}
						
						ByteFunc.SetShort(sbcnt,buf2,0);
						sbcnt = 0;
						blkr2.Add(buf2);
						ckli.nblk2++;
						buf2 = new byte[cki.buflen];
						pos2 = 2;
					}
					lastlen = scnt;
					DocPtr[] obj = (DocPtr[])hto.objs[0];
					if (ckli.keydoc == 0)
					{
						int bcnt = 8;
						ByteFunc.SetInt(obj.Length,buf2,pos2);
						pos2 += 4;
						// The blkr3 pointer is also a file block number: the blkr1 total plus the
						// blkr2 total plus the index in blkr3. GetBlockData subtracts b1 and b2 to
						// get the index back.
						ByteFunc.SetShort(m_b1cnt+m_b2cnt+blkno3,buf2,pos2);
						pos2 += 2;
						ByteFunc.SetShort(dcnt4,buf2,pos2);
						pos2 += 2;
						for (j = 0; j < obj.Length; j++)
						{
							if (dcnt4 + bcnt > cki.buflen)
							{
								blkno3++;
								blkr3.Add(buf3);
								buf3 = new byte[cki.buflen];
								dcnt4 = 0;
							}
							ByteFunc.SetInt(obj[j].doc, buf3, dcnt4);
							dcnt4 += 4;
							ByteFunc.SetInt(GetPosByMainNo(cki,obj[j].ptr), buf3, dcnt4);
							dcnt4 += 4;
						}
					}
					else
					{
						// Single-document keys keep doc and record position inline in 8 bytes, so
						// no blkr3 space is used.
						ByteFunc.SetInt(obj[0].doc,buf2,pos2);
						pos2 += 4;
						ByteFunc.SetInt(GetPosByMainNo(cki,obj[0].ptr),buf2,pos2);
						pos2 += 4;
					}
					// Every record ends with the 2-byte key length and the key bytes. With a fixed
					// keylen, the string is written to that width.
					ByteFunc.SetShort(scnt,buf2,pos2);
					pos2 += 2;
					ByteFunc.SetString(data,buf2,pos2,scnt,enc);
					pos2 += scnt;
					lastDat = data;
					sbcnt++;
				}
				if (pos1 + 4 + lastlen > cki.buflen)
				{
					ByteFunc.SetShort(dcnt2,buf,0);
					blkr1.Add(buf);
					dcnt2 = 0;
					ckli.nblk1++;
					buf = new byte[cki.buflen];
					pos1 = 2;
				}
				ByteFunc.SetShort(m_b1cnt + blkr2.Count,buf,pos1);
				pos1 += 2;
				ByteFunc.SetShort(lastlen,buf,pos1);
				pos1 += 2;
				ByteFunc.SetString(lastDat,buf,pos1,lastlen,enc);
				pos1 += lastlen;
				dcnt2++;
				ByteFunc.SetShort(dcnt2,buf,0);
				dcnt2 = 0;
				blkr1.Add(buf);
				ckli.nblk1++;
				buf = new byte[cki.buflen];
				fbcnt++;

				if (pos2 > 2)
				{
					cbcnt++;
					ByteFunc.SetShort(sbcnt,buf2,0);
					sbcnt = 0;
					blkr2.Add(buf2);
					ckli.nblk2++;
					buf2 = new byte[cki.buflen];
				}
				pos1 = 2;
				pos2 = 2;
				if (dcnt4 > 0)
				{
					blkr3.Add(buf3);
					buf3 = new byte[cki.buflen];
					blkno3++;
					dcnt4 = 0;
				}
			}
			// These counts go into the CONTROL header, from which ReadKsKeyList restores them for
			// reading.
			cki.b1 = blkr1.Count;
			cki.b2 = blkr2.Count;
			cki.ba = blkr3.Count;
			
			// mkver is part of the folder name, so a caller writing INDEX without a suffix passes
			// "".
			string fname = odn + "\\DOCUMENT\\" + cki.ks + "\\INDEX" + mkver+"\\KEYINDEX";
			System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Create);
			if (fs != null)
			{
				for (int i = 0; i < blkr1.Count; i++)
				{
					byte[] tmp = (byte[])blkr1[i];
					fs.Write(tmp,0,cki.buflen);
				}
				for (int i = 0; i < blkr2.Count; i++)
				{
					byte[] tmp = (byte[])blkr2[i];
					fs.Write(tmp,0,cki.buflen);
				}
				for (int i = 0; i < blkr3.Count; i++)
				{
					byte[] tmp = (byte[])blkr3[i];
					fs.Write(tmp,0,cki.buflen);
				}
				fs.Close();
			}

		}
		/// <summary>
		/// Groups keys for ConvertVerData: 0 for AN, PN, TN and ON; 1 for the listed date keys; 2
		/// for ANI and PNI; 3 for RN; 4 for IC. -1 leaves a key untouched.
		/// </summary>
		public int GetKeyDataType(string key)
		{
			if (key == "AN" ||
				key == "PN" ||
				key == "TN" ||
				key == "ON")
			{
				return 0;
			}
			else if (key == "AD" ||
				key == "PD" ||
				key == "PAD" ||
				key == "PDI" ||
				key == "PRD" ||
				key == "PDP" ||
				key == "RD" ||
				key == "PDU" ||
				key == "DD" ||
				key == "OPD")
			{
				return 1;
			}
			else if (key == "ANI" ||
				key == "PNI")
			{
				return 2;
			}
			else if (key == "RN")
			{
				return 3;
			}
			else if (key == "IC")
			{
				return 4;
			}
			return -1;
		}
		public int GetHeaderMojiType(string gdata)
		{
			// Classifies by the first character: '0' gives 2, '1' to '9' give 0, 'A' to 'H' give
			// 1, and anything else or an empty string gives -1. '0' is tested first, so the digit
			// range never sees it.
			int ret = -1;
			if (gdata != "")
			{
				char c = gdata[0];
				if (c == '0')
				{
					ret = 2;
				}
				else if (c >= '0' && c <= '9')
				{
					ret = 0;
				}
				else if (c >= 'A' && c <= 'H')
				{
					ret = 1;
				}
			}
			return ret;
		}
		/// <summary>
		/// 日付データを文字列変換に変える
		/// </summary>
		/// <param name="cver"></param>
		public void ConvertVerData(string cver)
		{
			int i, j, k;
			if (cver == "")
			{
				// With no target version, only m_pver 1 data is converted. keylen is set to the
				// fixed width of the new form so the block writer sizes each key to it.
				if (m_pver == 1)
				{
					for (i = 0; i < ksar.Count; i++)
					{
						CdKsInfo cki = (CdKsInfo)ksar[i];
						for (j = 0; j < cki.keyar.Count; j++)
						{
							CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[j];
							int kdt = GetKeyDataType(ckli.key);
							switch (kdt)
							{
								case 0:
									// Fixed key widths for the converted form are 9, 7, 10, 8 and
									// 17 bytes for groups 0 to 4. Other groups keep their keylen.
									ckli.keylen = 9;
									break;
								case 1:
									ckli.keylen = 7;
									break;
								case 2:
									ckli.keylen = 10;
									break;
								case 3:
									ckli.keylen = 8;
									break;
								case 4:
									ckli.keylen = 17;
									break;
							}
							for (k = 0; k < ckli.ht.hsidx.Count; k++)
							{
								HTable.HTableObj hto = (HTable.HTableObj)ckli.ht.hsidx[k];
								string data = hto.key;
								switch (kdt)
								{
									case 0:
										hto.key = m_pr.CnvNumber(data,"","",m_pr.DVYYYYNNNNNN,m_pr.IYYNNNNNN);
										break;
									case 1:
										hto.key = m_pr.CnvDate(data,m_pr.YYYYMMDD,m_pr.IYYMMDD);
										break;
									case 2:
										hto.key = m_pr.CnvNumber(data,"","",m_pr.WOYYYYNNNNNN,m_pr.WOYYNNNNNN);
										break;
									case 3:
										hto.key = m_pr.CnvNumber(data,"","",m_pr.DVRRRRRRRRRR,m_pr.RRRRRRRR);
										break;
									case 4:
									{
										// Group 4 converts according to the header type. Type 1
										// moves the 8 characters from offset 15 to the front
										// through GetIpcHan. Type 0 expands the first character
										// back. Other types leave the key as it is. Type 1 needs
										// at least 24 characters and type 0 at least 18.
										int m = GetHeaderMojiType(data);
										if (m == 1)
										{
											string dt = data.Substring(15,8);
											string kaku = m_pr.GetIpcHan(dt,m_pr.DATE2HAN);
											hto.key = kaku + data.Substring(0,15) + data.Substring(23,1);
										}
										else if (m == 0)
										{
											string kaku = data.Substring(0,1);
											string dtkaku = m_pr.GetIpcHan(kaku,m_pr.HAN2DATE);
											hto.key = data.Substring(1,4) + " " + data.Substring(5,9) + " " + dtkaku + data.Substring(17,1);
										}
										break;
									}
								}
							}
						}
					}
				}
			}
			else
			{
				// With a target version, m_pver 0 data is converted the other way and widened to
				// 12, 8, 12, 12 and 24 bytes. Here group 4 always takes the type-0 path without
				// checking the header type.
				if (m_pver == 0)
				{
					for (i = 0; i < ksar.Count; i++)
					{
						CdKsInfo cki = (CdKsInfo)ksar[i];
						for (j = 0; j < cki.keyar.Count; j++)
						{
							CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[j];
							int kdt = GetKeyDataType(ckli.key);
							switch (kdt)
							{
								case 0:
									ckli.keylen = 12;
									break;
								case 1:
									ckli.keylen = 8;
									break;
								case 2:
									ckli.keylen = 12;
									break;
								case 3:
									ckli.keylen = 12;
									break;
								case 4:
									ckli.keylen = 24;
									break;
							}
							for (k = 0; k < ckli.ht.hsidx.Count; k++)
							{
								HTable.HTableObj hto = (HTable.HTableObj)ckli.ht.hsidx[k];
								string data = hto.key;
								switch (kdt)
								{
									case 0:
										hto.key = m_pr.CnvNumber(data,"","",m_pr.IYYNNNNNN,m_pr.DVYYYYNNNNNN);
										break;
									case 1:
										hto.key = m_pr.CnvDate(data,m_pr.IYYMMDD,m_pr.YYYYMMDD);
										break;
									case 2:
										hto.key = m_pr.CnvNumber(data,"","",m_pr.WOYYNNNNNN,m_pr.WOYYYYNNNNNN);
										break;
									case 3:
										hto.key = m_pr.CnvNumber(data,"","",m_pr.RRRRRRRR,m_pr.DVRRRRRRRRRR);
										break;
									case 4:
									{
										// The result is characters 1 to 4, a space, characters 5
										// to 13, a space, the GetIpcHan result for character 0,
										// and character 17. Characters 14 to 16 are dropped.
										string kaku = data.Substring(0,1);
										string dtkaku = m_pr.GetIpcHan(kaku,m_pr.HAN2DATE);
										hto.key = data.Substring(1,4) + " " + data.Substring(5,9) + " " + dtkaku + data.Substring(17,1);
										break;
									}
								}
							}
						}
					}
				}
				else if (m_pver == 2)
				{
					for (i = 0; i < ksar.Count; i++)
					{
						CdKsInfo cki = (CdKsInfo)ksar[i];
						for (j = 0; j < cki.keyar.Count; j++)
						{
							CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[j];
							int kdt = GetKeyDataType(ckli.key);
							for (k = 0; k < ckli.ht.hsidx.Count; k++)
							{
								HTable.HTableObj hto = (HTable.HTableObj)ckli.ht.hsidx[k];
								string data = hto.key;
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// ContentsFileリストを文字列にする
		/// </summary>
		/// <param name="contentsar"></param>
		/// <param name="dps"></param>
		/// <returns></returns>
		public string GetContentsFile(ArrayList contentsar,DocPtr[] dps)
		{
			string ret = "";
			for (int i = 0; i < dps.Length; i++)
			{
				MainInfo mi = (MainInfo)contentsar[(int)dps[i].ptr];
				if (ret != "")
				{
					ret = ret + ",";
				}
				ret = ret + mi.file + mi.eban;
			}
			return ret;
		}

		/// <summary>
		/// kid毎にキーファイルを作る
		/// </summary>
		/// <param name="ckli"></param>
		public void WriteKeyIndex(string fname,CdKeyListInfo ckli,ArrayList contentsar,Encoding enc)
		{
			// Writes one text file per key, named by kid: a count line, then
			// "key,n,file1,...,filen" for each value. SetHTableKey reads this back, matching the
			// files with GetMainNoByData.
			System.IO.FileStream fs = new System.IO.FileStream(fname+"\\"+ckli.kid,System.IO.FileMode.Create);
			string tmp = "";
			byte[] bar;
			int cnt = ckli.ht.hsidx.Count;
			tmp = cnt.ToString()+"\r\n";
			bar = enc.GetBytes(tmp);
			fs.Write(bar,0,bar.Length);
			for (int i = 0; i < ckli.ht.hsidx.Count; i++)
			{
				HTable.HTableObj hto = (HTable.HTableObj)ckli.ht.hsidx[i];
				DocPtr[] dar = (DocPtr[])hto.objs[0];
				tmp = hto.key + "," + dar.Length.ToString() + "," + GetContentsFile(contentsar,dar) + "\r\n";
				bar = enc.GetBytes(tmp);
				fs.Write(bar,0,bar.Length);
			}
			fs.Close();
		}

		/// <summary>
		/// 見出し文字列を作る
		/// </summary>
		/// <param name="su"></param>
		/// <param name="mi"></param>
		/// <returns></returns>
		public string MakeTitle(StringUtil su,MainInfo mi,ref int pos,string mkn)
		{
			string ret = "";
			if (mkn == "1")
			{
				// Counts are two digits and text lengths three digits. ReadKsContents finds each
				// list by these counts, so a value containing a comma would shift every later
				// field.
				ret = mi.bk + "," + su.StringFmt(mi.pn,' ',13,0) + "," + su.StringFmt(mi.an,' ',11,0) + "," + mi.si.Count.ToString("00");
				for (int j = 0; j < mi.si.Count; j++)
				{
					ret = ret + "," + (string)mi.si[j];
				}
				ret = ret + "," + mi.ipc.Count.ToString("00");
				for (int j = 0; j < mi.ipc.Count; j++)
				{
					ret = ret + "," + (string)mi.ipc[j];
				}
				// ReadKsContents reads this length field only to check whether it is above 0, then
				// takes the next field as the title.
				ret = ret + "," + su.GetStringLength(mi.title).ToString("000") + "," + mi.title;
				ret = ret + "," + mi.pa.Count.ToString("00");
				for (int j = 0; j < mi.pa.Count; j++)
				{
					CdPaInfo pinf = (CdPaInfo)mi.pa[j];
					// Each pa contributes five fields (co length, co, num, name length, name),
					// matching the j*5 stride ReadKsContents uses.
					ret = ret + "," + su.GetStringLength(pinf.co).ToString("00") + "," + pinf.co + "," + pinf.num + "," + su.GetStringLength(pinf.name).ToString("000") + "," + pinf.name;
				}
			}
			else
			{
				ret = mi.bk + "," + su.StringFmt(mi.pn,' ',13,0) + "," + su.StringFmt(mi.an,' ',11,0) + ","+mi.si.Count.ToString("00");
				// This form always writes 7 si slots, padding missing ones with two spaces. It
				// then writes only the first ipc and the first pa, with blanks when they are
				// absent.
				for (int j = 0; j < 7; j++)
				{
					if (j < mi.si.Count)
					{
						ret = ret + "," + (string)mi.si[j];
					}
					else
					{
						ret = ret + ",  ";
					}
				}
				if (mi.ipc.Count > 0)
				{
					ret = ret + "," + (string)mi.ipc[0];
				}
				else
				{
					ret = ret + ",                    ";
				}

				ret = ret + "," + mi.title;
				if (mi.pa.Count > 0)
				{
					CdPaInfo pinf = (CdPaInfo)mi.pa[0];
					ret = ret + "," + pinf.co + "," + pinf.num + "," + pinf.name;
				}
				else
				{
					ret = ret + ",,,";
				}

			}

			return ret;
		}
		/// <summary>
		/// Collects pa name-to-num pairs across the written records. MakeAbstruct later writes them
		/// as IDTABLE with parentheses trimmed from num.
		/// </summary>
		public void SetIdTable(HTable itht,MainInfo mi)
		{
			for (int j = 0; j < mi.pa.Count; j++)
			{
				CdPaInfo pinf = (CdPaInfo)mi.pa[j];
				itht.HTableAdd(pinf.name,pinf.num);
			}
		}
		/// <summary>
		/// Writes the disc files for the current m_pver: the "D2" CSV set when m_pver is 2 and
		/// mkver is ""; the CSV plus binary index set when m_pver is 1 and m_thru is 1; otherwise a
		/// binary ABSTRACT{mkver} with binary CONTENTS and INDEX. Each branch writes CONTENTS
		/// before INDEX so that MainInfo.pos holds the byte offsets the index stores.
		/// </summary>
		public void MakeAbstruct(string outd,string cdid,string mkver)
		{
			HTable itht = new HTable();

			if (m_pver == 2 && mkver == "")
			{
				string fname = outd + @"\" + cdid + @"\ABSTRACT.CSV";
				PatUtil.MakePatPathDir(fname);
				StringUtil su = new StringUtil();
				// The "D2" first line is what makes Open choose m_pver 2 when reading. The date
				// and cdtype lines are rebuilt from hdate through m_pr.
				string tmp = "D2" +"\r\n";
				tmp = tmp + m_pr.CnvDate(hdate,m_pr.YYYYMMDD,m_pr.WWYNMGDPKYYYYDMDDD)+"\r\n";
				tmp = tmp + cdtype + m_pr.CnvDate(hdate,m_pr.YYYYMMDD,m_pr.WYYKYYYYK) + "-" + nban + "\r\n";
				tmp = tmp + ban+"\r\n";
				for (int i = 0; i < ksar.Count; i++)
				{
					CdKsInfo ki = (CdKsInfo)ksar[i];
					// Each ks line is name, ename, ks, brange and Count: the five fields Open
					// reads back by position.
					tmp = tmp + ki.name + "," + ki.ename + "," + ki.ks + "," + ki.brange + "," + ki.Count.ToString() + "\r\n";
				}
				su.WriteFileString(fname,tmp,su.mEncEUC);

				//  mainFileCSV
				for (int i = 0; i < ksar.Count; i++)
				{
					CdKsInfo cki = (CdKsInfo)ksar[i];
					if (cki.contentsar.Count > 0)
					{
						if (PatUtil.GetKsType(cki.ks,0) < 1000)
						{
							fname = outd + @"\" + cdid + @"\DOCUMENT\" + cki.ks + @"\CONTENTS.CSV";
							PatUtil.MakePatPathDir(fname);
							System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Create);
							// ReadKsContents locates columns by these exact titles on the first
							// line and skips the second, English line. The titles and the leading
							// empty column, which holds si, must stay as written.
							tmp = ",登録番号,意匠分類,意匠に係る物品,登録日,出願番号,出願日,都道府県国等,意匠権者\r\n";
							byte[] buf = enc.GetBytes(tmp);
							fs.Write(buf,0,buf.Length);
							tmp = ",Registration Number,Classification,Article,Registration Date,Application Number,Application Date,Area,Owner\r\n";
							buf = enc.GetBytes(tmp);
							fs.Write(buf,0,buf.Length);
							for (int j = 0; j < cki.contentsar.Count; j++)
							{
								MainInfo mi = (MainInfo)cki.contentsar[j];
								int dlen = -1;
								// mi.pos is taken before each write, so it is the byte offset of
								// the record just written. The record is written with the length
								// that MainInfo.MakeTitle returns in dlen.
								buf = mi.MakeTitle(su,m_pver,ref dlen,m_pr,mkver,enc);
								mi.pos = (int)fs.Position;
								fs.Write(buf,0,dlen);
								SetIdTable(itht,mi);
							}
							fs.Close();
						}
					}
				}
				for (int i = 0; i < ksar.Count; i++)
				{
					CdKsInfo cki = (CdKsInfo)ksar[i];
					if (cki.contentsar.Count > 0)
					{
						// Index folders are written only for ks whose GetKsType value is below
						// 3000, or for every ks when m_pver is 1.
						if (m_pver == 1 || PatUtil.GetKsType(cki.ks,0) < 3000)
						{
							fname = outd + @"\" + cdid + @"\DOCUMENT\" + cki.ks + @"\INDEX";
							if (!System.IO.Directory.Exists(fname))
							{
								System.IO.Directory.CreateDirectory(fname);
							}
							// CONTROL.CSV starts with the key count, which ReadKsKeyList skips.
							// Each following line is name, ename, lkey, kid and keynum.
							tmp = cki.keyar.Count.ToString() + "\r\n";
							for (int j = 0; j < cki.keyar.Count; j++)
							{
								CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[j];
								tmp = tmp + ckli.name + "," + ckli.ename + "," + ckli.lkey + "," + ckli.kid + "," + ckli.keynum.ToString() + "\r\n";
								WriteKeyIndex(fname,ckli,cki.contentsar,enc);
							}
							su.WriteFileString(fname + @"\CONTROL.CSV",tmp,su.mEncEUC);
						}
					}
				}
				return;
			}
			if (m_pver == 1 && m_thru == 1)
			{
				string fname = outd + @"\" + cdid + @"\ABSTRACT.CSV";
				PatUtil.MakePatPathDir(fname);
				StringUtil su = new StringUtil();
				// The first line is ver, date, cdtype and ban joined by commas, which Open's
				// non-"D2" branch splits by position. The stored raw date and cdtype are used in
				// preference when present.
				string tmp = ver + ",";
				if (o_hdate != "")
				{
					tmp = tmp + o_hdate + ",";
				}
				else
				{
					tmp = tmp + m_pr.CnvDate(hdate,m_pr.YYYYMMDD,m_pr.WWYNMGDPKYYYYDMDDD)+",";
				}
				if (o_cdtype != "")
				{
					tmp = tmp + o_cdtype + ",";
				}
				else
				{
					tmp = tmp + cdtype + m_pr.CnvDate(hdate,m_pr.YYYYMMDD,m_pr.WYYKYYYYK) + "-" + nban + ",";
				}
				tmp = tmp + ban + "\r\n";
				for (int i = 0; i < ksar.Count; i++)
				{
					CdKsInfo cki = (CdKsInfo)ksar[i];
					// The name is padded to 40, the range "fpn～epn" is padded to 24, and the count
					// is written as five digits. Open takes ks from the parentheses in the name.
					tmp = tmp + su.StringFmt(cki.name,' ',40,0)+","+su.StringFmt(cki.fpn+"～"+cki.epn,' ',24,0)+","+cki.Count.ToString("00000")+"\r\n";
				}
				su.WriteFileString(fname,tmp,su.mEncEUC);

				System.IO.FileStream fs = null;
				byte[] buf = null;
				for (int i = 0; i < ksar.Count; i++)
				{
					CdKsInfo cki = (CdKsInfo)ksar[i];
					// Only ks with kshts below 100 get CONTENTS files here.
					if (cki.contentsar.Count > 0 && cki.kshts < 100)
					{
						fname = outd + @"\" + cdid + @"\DOCUMENT\" + cki.ks + @"\CONTENTS1.CSV";
						PatUtil.MakePatPathDir(fname);
						fs = new System.IO.FileStream(fname,System.IO.FileMode.Create);
						for (int j = 0; j < cki.contentsar.Count; j++)
						{
							MainInfo mi = (MainInfo)cki.contentsar[j];
							int dlen = -1;
							string tmp1 = MakeTitle(su,mi,ref dlen,"1");
							string tmp2 = "";
							// The leading number is the whole line length, including itself, its
							// comma and the CRLF. With m_mver 1, a 3-digit prefix adds 6; if that
							// total exceeds 999, the prefix becomes 4 digits and one more is
							// added. For example, a 994-long body gives 1000, written as "1001,".
							// Other versions always use a 5-digit prefix and add 8.
							if (m_mver == 1)
							{
								int tlen = su.GetStringLength(tmp1) + 6;
								if (tlen > 999)
								{
									tlen = tlen + 1;
									tmp2 = tlen.ToString("0000") + "," + tmp1 + "\r\n";
								}
								else
								{
									tmp2 = tlen.ToString("000") + "," + tmp1 + "\r\n";
								}
							}
							else
							{
								int tlen = su.GetStringLength(tmp1) + 8;
								tmp2 = tlen.ToString("00000") + "," + tmp1 + "\r\n";
							}
							buf = enc.GetBytes(tmp2);
							// Positions come from CONTENTS1.CSV only. CONTENTS2.CSV below leaves
							// mi.pos unchanged, so the index points into CONTENTS1.CSV.
							mi.pos = (int)fs.Position;
							fs.Write(buf,0,buf.Length);

							SetIdTable(itht,mi);
						}
						fs.Close();
						// 画像付き
						fname = outd + @"\" + cdid + @"\DOCUMENT\" + cki.ks + @"\CONTENTS2.CSV";
						fs = new System.IO.FileStream(fname,System.IO.FileMode.Create);
						for (int j = 0; j < cki.contentsar.Count; j++)
						{
							MainInfo mi = (MainInfo)cki.contentsar[j];
							int dlen = -1;
							string tmp1 = MakeTitle(su,mi,ref dlen,"2");
							string tmp2 = "";
							if (m_mver == 1)
							{
								int tlen = su.GetStringLength(tmp1) + 6;
								if (tlen > 999)
								{
									tlen = tlen + 1;
									tmp2 = tlen.ToString("0000") + "," + tmp1 + "\r\n";
								}
								else
								{
									tmp2 = tlen.ToString("000") + "," + tmp1 + "\r\n";
								}
							}
							else
							{
								int tlen = su.GetStringLength(tmp1) + 8;
								tmp2 = tlen.ToString("00000") + "," + tmp1 + "\r\n";
							}
							buf = enc.GetBytes(tmp2);
							fs.Write(buf,0,buf.Length);
							
						}
						fs.Close();

					}
				}
				for (int i = 0; i < ksar.Count; i++)
				{
					CdKsInfo cki = (CdKsInfo)ksar[i];
					if (cki.contentsar.Count > 0)
					{
						if (m_pver == 1 || PatUtil.GetKsType(cki.ks,0) < 3000)
						{
							fname = outd + @"\" + cdid + @"\DOCUMENT\" + cki.ks + @"\INDEX";
							if (!System.IO.Directory.Exists(fname))
							{
								System.IO.Directory.CreateDirectory(fname);
							}
							// CalcBlockCount has to run just before MakeDataBlock on the same cki,
							// because it leaves the block totals that MakeDataBlock adds to its
							// block numbers.
							CalcBlockCount(cki);
							MakeDataBlock(cki,outd+@"\"+cdid,mkver);
							fname = fname + @"\CONTROL";
							fs = new System.IO.FileStream(fname,System.IO.FileMode.Create);
							// CONTROL is a 10-byte header (key count, buflen, b1, b2 and ba as
							// 2-byte values) followed by one 38-byte record per key from offset
							// 10. Each record holds the name (20 bytes at +0), the key (3 bytes,
							// space-padded, at +20), the keydoc flag at +23, then keylen, keynum
							// (4 bytes), sblk1, nblk1, sblk2 and nblk2. ReadKsKeyList reads the
							// same offsets.
							int wlen = cki.keyar.Count * 38 + 10;
							buf = new byte[wlen];
							ByteFunc.SetShort(cki.keyar.Count,buf,0);
							ByteFunc.SetShort(cki.buflen,buf,2);
							ByteFunc.SetShort(cki.b1,buf,4);
							ByteFunc.SetShort(cki.b2,buf,6);
							ByteFunc.SetShort(cki.ba,buf,8);
							for (int j = 0; j < cki.keyar.Count; j++)
							{
								CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[j];
								ByteFunc.SetString(ckli.key,buf,38*j+30,3,(byte)' ',enc);
								ByteFunc.SetString(ckli.name,buf,38*j+10,20,enc);
								// 'N' marks keydoc 0, a list stored in blkr3. ReadKsKeyList maps
								// any other byte to keydoc 1.
								if (ckli.keydoc == 0)
								{
									ByteFunc.SetString("N",buf,38*j+33,1);
								}
								else
								{
									ByteFunc.SetString("1",buf,38*j+33,1);
								}
								ByteFunc.SetShort(ckli.keylen,buf,38*j+34);
								ByteFunc.SetInt(ckli.keynum,buf,38*j+36);
								ByteFunc.SetShort(ckli.sblk1,buf,38*j+40);
								ByteFunc.SetShort(ckli.nblk1,buf,38*j+42);
								ByteFunc.SetShort(ckli.sblk2,buf,38*j+44);
								ByteFunc.SetShort(ckli.nblk2,buf,38*j+46);
							}
							fs.Write(buf,0,wlen);
							fs.Close();
						}
					}
				}
				
				fname = outd + @"\" + cdid + @"\IDTABLE.CSV";
				tmp = "";
				char[] tchar = "()".ToCharArray();
				for (int j = 0; j < itht.hsidx.Count; j++)
				{
					HTable.HTableDat hto = (HTable.HTableDat)itht.hsidx[j];
					// Trim removes parentheses only at the ends; for example, "(123)" becomes
					// "123".
					tmp = tmp + hto.key + "," + hto.dat.Trim(tchar) + "\r\n";
				}
				su.WriteFileString(fname,tmp,su.mEncEUC);

				return;
			}

			{
			string fname = outd + @"\" + cdid + @"\ABSTRACT"+mkver;
			PatUtil.MakePatPathDir(fname);
			StringUtil su = new StringUtil();
			byte[] buf = new byte[2000];
			string tohcd;
			System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Create);
			// Every binary ABSTRACT record begins with its total length as 3 digits. The header
			// record is 45 bytes, so it starts with "045", and Open subtracts those 3 bytes after
			// reading them.
			ByteFunc.SetString("045",buf,0,3);
			ByteFunc.SetString(ver,buf,3,2);
			string tmp = "";
			if (o_hdate != "")
			{
				tmp = o_hdate;
			}
			else
			{
				tmp = m_pr.CnvDate(hdate,m_pr.YYYYMMDD,m_pr.WYYKYYYYKDMMDDD);
			}
			// The date occupies 16 bytes at offset 5, after the 2-byte ver at 3, which is where
			// Open reads it back.
			ByteFunc.SetString(enc.GetBytes(tmp),buf,5,16);
			string[] tmps = null;
			if (o_cdtype != "")
			{
				// The stored raw cdtype (16 bytes), ban (6 bytes) and CRLF fill the 24 bytes from
				// offset 21, reproducing what Open read.
				tmp = o_cdtype + ban + "\r\n";
				ByteFunc.SetString(enc.GetBytes(tmp),buf,21,24);
			}
			else
			{
				// Otherwise cdtype takes 2 bytes, and the rest is the date text before its first
				// '.', then "-", nban, and ban as 6 digits, plus CRLF. ban must parse as an
				// integer.
				ByteFunc.SetString(enc.GetBytes(cdtype),buf,21,2);
				tmps = tmp.Split('.');
				int iban = System.Convert.ToInt32(ban);
				tmp = tmps[0] + "-" + nban + iban.ToString("000000") + "\r\n";
				ByteFunc.SetString(enc.GetBytes(tmp),buf,23,22);
			}
			fs.Write(buf,0,45);
			for (int k = 0; k < ksar.Count; k++)
			{
				CdKsInfo cki = (CdKsInfo)ksar[k];
				int vlen = cki.bar.Count;
				if (vlen > 100)
				{
					vlen = 100;
				}
				// For m_pver 0 the record is 70 fixed bytes plus up to 100 entries of 13 bytes;
				// for example, 3 entries give 109. Other versions use a fixed 83 bytes. The
				// 2000-byte buffer holds the largest record, 1370 bytes.
				int dlen = (m_pver == 0) ? 70 + vlen*13 : 83;
				ByteFunc.SetString(dlen.ToString("000"),buf,0,3);
				tohcd = "";
				// m_pver 2 appends "(ks)" to the name so that Open can recover ks from the
				// parentheses. The 40-byte field cuts off the padding.
				if (m_pver == 2)
				{
					tohcd = cki.name + "(" + cki.ks + ")                                        ";
					ByteFunc.SetString(enc.GetBytes(tohcd),buf,3,40);
				}
				else
				{
					ByteFunc.SetString(enc.GetBytes(cki.name),buf,3,40);
				}
				if (m_pver == 0 || m_pver == 2)
				{
					// With no stored brange, the range is fpn, "～", and the part of epn after its
					// '-'; for example, epn "X-9" gives fpn + "～9". An epn with no dash or several
					// dashes is used whole.
					if (cki.brange == "")
					{
						string[] epns = cki.epn.Split('-');
						if (epns.Length == 2)
						{
							tohcd = cki.fpn + "～" +epns[1];
						}
						else
						{
							tohcd = cki.fpn + "～" +cki.epn;
						}
					}
					else
					{
						tohcd = cki.brange;
					}
				}
				else
				{
					// m_pver 1 ranges are split at "～". kstype 0 converts the first number and
					// keeps the part of the second after '-'. Other types keep characters 2 to 9
					// of each side, so both sides need at least 10 characters.
					tmp = cki.brange.Replace('～','\t');
					tmps = tmp.Split('\t');
					if (cki.kstype == 0)
					{
						tmp = m_pr.CnvNumber(tmps[0],"","",m_pr.YYYYHNNNNNN,m_pr.WYYHNNNNNN);
						string[] epns = tmps[1].Split('-');
						tohcd = tmp + "～" +epns[1];
					}
					else
					{
						tohcd = tmps[0].Substring(2,8) + "～" + tmps[1].Substring(2,8);
					}
				}
				// These offsets match Open's parser: name 40 bytes at 3, range 19 bytes at 43,
				// count 4 bytes at 62, entry count 2 bytes at 66, entries from 68.
				ByteFunc.SetString(enc.GetBytes(tohcd),buf,43,19);
				tmp = cki.contentsar.Count.ToString("0000");
				ByteFunc.SetString(tmp,buf,62,4);
				if (m_pver == 0)
				{
					ByteFunc.SetString(vlen.ToString("00"),buf,66,2);
					int i;
					for (i = 0; i < vlen; i++)
					{
						ByteFunc.SetString((string)cki.bar[i],buf,68+i*13,13);
					}
					ByteFunc.SetString("\r\n",buf,68+i*13,2);
					fs.Write(buf,0,70+vlen*13);
				}
				else
				{
					// The "00" entry count and a CRLF, padded into 17 bytes, make up the fixed
					// 83-byte record.
					ByteFunc.SetString("00\r\n",buf,66,17);
					fs.Write(buf,0,83);
				}
			}
			fs.Close();

			// ディレクトリ毎
			//  mainFileCSV
			for (int k = 0; k < ksar.Count; k++)
			{
				CdKsInfo cki = (CdKsInfo)ksar[k];
				if (cki.contentsar.Count > 0)
				{
					if (PatUtil.GetKsType(cki.ks,0) < 1000)
					{
						// Binary CONTENTS records are produced by MainInfo.MakeTitle. mi.pos is
						// the offset before each write, as GetMainInfo and the key index expect.
						fname = outd + @"\" + cdid + @"\DOCUMENT\" + cki.ks + @"\CONTENTS" + mkver;
						PatUtil.MakePatPathDir(fname);
						fs = new System.IO.FileStream(fname,System.IO.FileMode.Create);
						for (int j = 0; j < cki.contentsar.Count; j++)
						{
							MainInfo mi = (MainInfo)cki.contentsar[j];
							int dlen = -1;
							buf = mi.MakeTitle(su,m_pver,ref dlen,m_pr,mkver,enc);
							mi.pos = (int)fs.Position;
							fs.Write(buf,0,dlen);
						}
						fs.Close();
					}
				}
			}
			for (int k = 0; k < ksar.Count; k++)
			{
				CdKsInfo cki = (CdKsInfo)ksar[k];
				if (cki.contentsar.Count > 0)
				{
					if (m_pver == 1 || PatUtil.GetKsType(cki.ks,0) < 3000)
					{
						fname = outd + @"\" + cdid + @"\DOCUMENT\" + cki.ks + @"\INDEX" + mkver;
						if (!System.IO.Directory.Exists(fname))
						{
							System.IO.Directory.CreateDirectory(fname);
						}
						CalcBlockCount(cki);
						MakeDataBlock(cki,outd+@"\"+cdid,mkver);
						fname = fname + @"\CONTROL";
						fs = new System.IO.FileStream(fname,System.IO.FileMode.Create);
						int wlen = cki.keyar.Count * 38 + 10;
						buf = new byte[wlen];
						ByteFunc.SetShort(cki.keyar.Count,buf,0);
						ByteFunc.SetShort(cki.buflen,buf,2);
						ByteFunc.SetShort(cki.b1,buf,4);
						ByteFunc.SetShort(cki.b2,buf,6);
						ByteFunc.SetShort(cki.ba,buf,8);
						for (int j = 0; j < cki.keyar.Count; j++)
						{
							CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[j];
							ByteFunc.SetString(ckli.key,buf,38*j+30,3,(byte)' ',enc);
							ByteFunc.SetString(ckli.name,buf,38*j+10,20,enc);
							if (ckli.keydoc == 0)
							{
								ByteFunc.SetString("N",buf,38*j+33,1);
							}
							else
							{
								ByteFunc.SetString("1",buf,38*j+33,1);
							}
							ByteFunc.SetShort(ckli.keylen,buf,38*j+34);
							ByteFunc.SetInt(ckli.keynum,buf,38*j+36);
							ByteFunc.SetShort(ckli.sblk1,buf,38*j+40);
							ByteFunc.SetShort(ckli.nblk1,buf,38*j+42);
							ByteFunc.SetShort(ckli.sblk2,buf,38*j+44);
							ByteFunc.SetShort(ckli.nblk2,buf,38*j+46);
						}
						fs.Write(buf,0,wlen);
						fs.Close();
					}
				}
			}
			// The binary layout writes IDTABLE, without an extension, from the same itht table.
			fname = outd + @"\" + cdid + @"\IDTABLE";
			tmp = "";
			char[] ttchar = "()".ToCharArray();
			for (int j = 0; j < itht.hsidx.Count; j++)
			{
				HTable.HTableDat hto = (HTable.HTableDat)itht.hsidx[j];
				tmp = tmp + hto.key + "," + hto.dat.Trim(ttchar) + "\r\n";
			}
			su.WriteFileString(fname,tmp,su.mEncEUC);
			}
		}
		/// <summary>
		/// Copies the header fields, m_dn and m_pver; m_pr is shared rather than copied. Each ksar
		/// and keyar element is cloned. Every other field keeps its constructor value; for example,
		/// m_cdlst stays null and m_mver stays 0.
		/// </summary>
		public PCdrom Clone()
		{
			PCdrom ret = new PCdrom();
			ret.m_pr = m_pr;
			ret.ver = ver;
			ret.hdate = hdate;
			ret.cdtype = cdtype;
			ret.nnen = nnen;
			ret.nban = nban;
			ret.ban = ban;
			ret.m_dn = m_dn;
			ret.m_pver = m_pver;
			for (int i = 0; i < ksar.Count; i++)
			{
				CdKsInfo ki = (CdKsInfo)ksar[i];
				ret.ksar.Add(ki.Clone());
			}
			for (int i = 0; i < keyar.Count; i++)
			{
				CdKeyListInfo kli = (CdKeyListInfo)keyar[i];
				ret.keyar.Add(kli.Clone());
			}

			return ret;
		}
		/// <summary>
		/// Returns the text between the first '(' and the next ')', with trailing spaces trimmed;
		/// for example, "Name(AB )" gives "AB". Without a closing parenthesis the result is "".
		/// </summary>
		public string GetKsFromName(string name)
		{
			string ret = "";
			char[] schar = " ".ToCharArray();
			int sidx = name.IndexOf("(");
			if (sidx > -1)
			{
				int eidx = name.IndexOf(")",sidx);
				if (eidx > -1)
				{
					ret = name.Substring(sidx + 1,eidx-sidx-1);
					ret = ret.TrimEnd(schar);
				}
			}
			return ret;
		}
		/// <summary>
		/// Column lookup for the CONTENTS.CSV title line. The title list is kept, and data lines
		/// are indexed by the position of a matching title.
		/// </summary>
		public class ISTitle
		{
			public string[] tts;
			public ISTitle(string line) 
			{
				string[] tmp = line.Split(new char[] {','});
				tts = tmp;
			}
			/// <summary>
			/// Uses the first column whose title equals title. flg 0 returns the whole field, 1 the
			/// part before the first '/', and 2 the part after it or "". A missing title gives "",
			/// and a data line shorter than the matched column throws.
			/// </summary>
			public string GetDataFunc(string[] tmp,string title,int flg)
			{
				for (int i = 0; i < tts.Length; i++)
				{
					if (tts[i] == title)
					{
						if (flg == 0)
						{
							return tmp[i];
						}
						else if (flg == 1)
						{
							string[] tmp1 = tmp[i].Split(new char[] {'/'});
							return tmp1[0];
						}
						else if (flg == 2)
						{
							string[] tmp1 = tmp[i].Split(new char[] {'/'});
							if (tmp1.Length > 1)
							{
								return tmp1[1];
							}
							return "";
						}
					}
				}
				return "";
			}
			public string GetData(string[] tmp,string title)
			{
				string ret = GetDataFunc(tmp,title,0);
				return ret;
			}
			public string GetData(string[] tmp,string title,int flg)
			{
				string ret = GetDataFunc(tmp,title,flg);
				return ret;
			}
		}
		/// <summary>
		/// Parses header pieces: flg 0 to 3 serve the binary and plain CSV headers, and 10 to 13
		/// serve "D2" files. Flags 10, 12 and 13 return "" when their marker is absent, where flags
		/// 0, 2 and 3 throw.
		/// </summary>
		public string CnvPCd(string hdat,int flg)
		{
			string ret = "";
			if (flg == 0)
			{
				// For example, "X(ab).3.4" gives "ab0304": the text in parentheses before the
				// first '.', then the next two parts as two-digit numbers.
				string[] hds = hdat.Split('.');
				int i1 = hds[0].IndexOf('(');
				int i2 = hds[0].IndexOf(')');
				string ss = hds[0].Substring(i1+1,i2-i1-1);
				int yy = System.Convert.ToInt32(hds[1]);
				int mm = System.Convert.ToInt32(hds[2]);
				ret = ss+yy.ToString("00")+mm.ToString("00");
			}
			else if (flg == 1)
			{
				ret = hdat.Substring(0,1);
			}
			else if (flg == 2)
			{
				int i1 = hdat.IndexOf('(');
				int i2 = hdat.IndexOf(')');
				ret = hdat.Substring(i1+1,i2-i1-1);
			}
			else if (flg == 3)
			{
				// Returns the part after the first '-'. flg 3 throws when there is none; flg 13
				// returns "" instead.
				string[] nbs = hdat.Split('-');
				ret = nbs[1];
			}

			else if (flg == 10)
			{
				// For example, "x(ab.3.4)" gives "ab0304": inside the parentheses, the first part
				// is kept and the next two are padded to two digits.
				int i1 = hdat.IndexOf('(');
				int i2 = hdat.IndexOf(')');
				if (i1 > -1)
				{
					string ss = hdat.Substring(i1+1,i2-i1-1);
					string[] hds = ss.Split('.');
					ret = hds[0] + System.Convert.ToInt32(hds[1]).ToString("00") + System.Convert.ToInt32(hds[2]).ToString("00");
				}
			}
			else if (flg == 11)
			{
				ret = hdat.Substring(0,1);
			}
			else if (flg == 12)
			{
				int i1 = hdat.IndexOf('(');
				int i2 = hdat.IndexOf(')');
				if (i1 > -1)
				{
					ret = hdat.Substring(i1+1,i2-i1-1);
				}
			}
			else if (flg == 13)
			{
				string[] nbs = hdat.Split('-');
				if (nbs.Length > 1)
				{
					ret = nbs[1];
				}
			}
			return ret;
		}
		/// <summary>
		/// Returns 0 on success, -1 when no header exists, and -2 when reading one throws. It
		/// checks ABSTRACT.CSV first, then ABSTRACT plus m_extendkey, then dn itself as an .xml
		/// file. ksar is appended to, not cleared; Close empties it.
		/// </summary>
		public int Open(string dn)
		{
			int err = 0;
			m_dn = dn;
			string fname = dn + "\\ABSTRACT.CSV";
			if  (System.IO.File.Exists(fname))
			{
				string[] tmps;
				m_pver = 1;
				try
				{
					System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Open,System.IO.FileAccess.Read);
					System.IO.StreamReader sr = new System.IO.StreamReader(fs,enc);
					string line = sr.ReadLine();
					// "D2" files have fixed lines: the date, the cdtype line, ban, and then one
					// five-field ks line per remaining line.
					if (line == "D2")
					{
						m_mver = 10;
						m_pver = 2;
						line = sr.ReadLine();
						hdate = CnvPCd(line,10);
						line = sr.ReadLine();
						cdtype = CnvPCd(line,11);
						nnen = CnvPCd(line,12);
						nban = CnvPCd(line,13);
						ban = sr.ReadLine();
						line = sr.ReadLine();
						while (line != null)
						{
							CdKsInfo cki = new CdKsInfo();
							tmps = line.Split(new char[]{','});
							cki.name = tmps[0];
							cki.ename = tmps[1];
							cki.ks = tmps[2];
							// ksno and kshts both take GetKsType's type-0 value; kstype takes its
							// type-1 value.
							cki.ksno = PatUtil.GetKsType(cki.ks,0);
							cki.kstype = PatUtil.GetKsType(cki.ks,1);
							cki.kshts = PatUtil.GetKsType(cki.ks,0);
							cki.brange = tmps[3];
							cki.Count = System.Convert.ToInt32(tmps[4]);
							ksar.Add(cki);
							line = sr.ReadLine();
						}
					}
					else
					{
						// Other CSV headers put ver, date, cdtype and ban on one comma-separated
						// line. The raw date and cdtype are kept in o_hdate and o_cdtype for
						// rewriting.
						tmps = line.Split(new char[]{','});
						ver = tmps[0];
						if (m_pr != null)
						{
							m_mver = m_pr.GetMVer(ver);
						}
						// 日付
						o_hdate = tmps[1];
						hdate = CnvPCd(tmps[1],0);

						// CD種別
						o_cdtype = tmps[2];
						cdtype = CnvPCd(tmps[2],1);
						nnen = CnvPCd(tmps[2],2);
						nban = CnvPCd(tmps[2],3);
						ban = tmps[3];
						line = sr.ReadLine();
						while (line != null)
						{
							CdKsInfo cki = new CdKsInfo();
							tmps = line.Split(new char[]{','});
							cki.name = tmps[0];
							cki.ks = GetKsFromName(cki.name);
							cki.ksno = PatUtil.GetKsType(cki.ks,0);
							cki.kstype = PatUtil.GetKsType(cki.ks,1);
							cki.kshts = PatUtil.GetKsType(cki.ks,0);
							cki.brange = tmps[1];
							cki.Count = System.Convert.ToInt32(tmps[2]);
							ksar.Add(cki);
							line = sr.ReadLine();
						}
					}
					sr.Close();
					fs.Close();
				}
				catch
				{
					err = -2;
				}
			}
			else
			{
				// The binary header's name carries m_extendkey, so ABSTRACT1 is read only when the
				// suffix is "1".
				fname = dn + @"\ABSTRACT" + m_extendkey;
				if  (System.IO.File.Exists(fname))
				{
					m_pver = 0;
					m_mver = 0;
					try
					{
						System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Open,System.IO.FileAccess.Read);
						byte[] buf = new byte[3];
						int cnt = 0;
						// Records are read by their 3-digit length prefix until fewer than 3 bytes
						// remain. The first record is the header and every later one is a ks.
						int ret = fs.Read(buf,0,3);
						while (ret == 3)
						{
							// A prefix that does not parse gives -1. The body is not skipped, so
							// the next read starts right after those 3 bytes, and cnt still counts
							// it as a record.
							int blen = CnvToInt(buf);
							if (blen > -1)
							{
								// The prefix counts itself, so 3 is subtracted; a "045" header has
								// 42 body bytes.
								blen = blen - 3;
								byte[] tbuf = new byte[blen];
								fs.Read(tbuf,0,blen);
								// Header body offsets: ver 2 bytes at 0, date 16 bytes at 2,
								// cdtype 16 bytes at 18, ban 6 bytes at 34.
								if (cnt == 0)
								{
									ver = enc.GetString(tbuf,0,2);
									string st = enc.GetString(tbuf,2,16);
									o_hdate = st;
									hdate = CnvPCd(st,0);
									string kind = enc.GetString(tbuf,18,16);
									o_cdtype = kind;
									cdtype = CnvPCd(kind,1);
									nnen = CnvPCd(kind,2);
									nban = CnvPCd(kind,3);
									ban = enc.GetString(tbuf,34,6);
								}
								else
								{
									// A ks record body is the name (40 bytes), brange (19 bytes at
									// 40), the count (4 bytes at 59) and the entry count (2 bytes
									// at 63). That many 13-byte entries follow.
									CdKsInfo cki = new CdKsInfo();
									cki.name = enc.GetString(tbuf,0,40);
									cki.ks = GetKsFromName(cki.name);
									cki.kstype = PatUtil.GetKsType(cki.ks,1);
									cki.kshts = PatUtil.GetKsType(cki.ks,0);
									cki.brange = enc.GetString(tbuf,40,19);
									string data = "";
									int pos = 59;
									if (m_extendkey == "")
									{
										data = enc.GetString(tbuf,pos,4);
										pos += 4;
									}
									else
									{
										data = enc.GetString(tbuf,pos,4);
										pos += 4;
									}
									cki.Count = System.Convert.ToInt32(data);
									data = enc.GetString(tbuf,pos,2);
									pos += 2;
									int vlen = System.Convert.ToInt32(data);
									for (int i = 0; i < vlen; i++)
									{
										data = enc.GetString(tbuf,pos+i*13,13);
										cki.bar.Add(data);
									}
									ksar.Add(cki);
								}
							}
							cnt++;
							ret = fs.Read(buf,0,3);
						}

						fs.Close();
					}
					catch
					{
						err = -2;
					}
				}
				else if  (System.IO.File.Exists(dn))
				{
					System.IO.FileInfo fi = new System.IO.FileInfo(dn);
					if (fi.Extension.ToLower() == ".xml")
					{
						// The xml form only sets m_pver 10 and m_mver 20 and reads through the
						// file; no ks is added to ksar.
						m_pver = 10;
						m_mver = 20;
						WsString wbuf = new WsString();
						System.IO.FileStream fs = new System.IO.FileStream(dn,System.IO.FileMode.Open,System.IO.FileAccess.Read);
						System.IO.StreamReader sr = new System.IO.StreamReader(fs,Encoding.ASCII);
						string line = sr.ReadLine();
						while (line != null)
						{
							if (line == "<?xml version=\"1.0\" encoding=\"UTF-8\"?>")
							{
								string ret = wbuf.GetString();
								wbuf = new WsString();
								wbuf.Write(line);
							}
							else
							{
								wbuf.Write(line);
							}
							line = sr.ReadLine();
						}
						string rret = wbuf.GetString();
						sr.Close();
						fs.Close();
					}
				}
				else
				{
					err = -1;
				}
			}
			// Gaiji data is loaded for every successful layout, from the same folder GetGaiji
			// reads.
			if (err == 0)
			{
				if (System.IO.Directory.Exists(m_dn + @"\GAIJI"))
				{
					ByteFile bf = new ByteFile();
					m_gaiji = bf.ReadFile(m_dn+@"\GAIJI\font.32");
					m_gindex = bf.ReadFile(m_dn+@"\GAIJI\GAIINDEX");
				}
			}

			return err;
		}
		/// <summary>
		/// Empties every loaded list and resets Count. m_dn, m_pver and the header fields are kept.
		/// </summary>
		public void Close()
		{
			for (int i = 0; i < ksar.Count; i++)
			{
				int j;
				CdKsInfo cki = (CdKsInfo)ksar[i];
				cki.contentsar.Clear();
				for (j = 0; j < cki.keyar.Count; j++)
				{
					CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[j];
					ckli.ht.hsidx.Clear();
				}
			}
			ksar.Clear();
			keyar.Clear();
			if (m_cdlst != null)
			{
				m_cdlst.Clear();
			}
			Count = 0;
		}
		public void SetBaseKey(string cdn)
		{
			string fname = cdn + @"\PCdrom.xml";
			if (System.IO.File.Exists(fname))
			{
				XmlDocument doc = new XmlDocument();
				// Resolution of external resources is disabled for this load. Without the file,
				// m_topNode keeps its previous value.
				doc.XmlResolver = null;
				doc.Load(fname);
				m_topNode = doc.SelectSingleNode("/top");
			}
		}
		public void SetChoosenImgList()
		{
			if (System.IO.File.Exists(m_dn + @"\ChoosenImgList.xml"))
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(m_dn + @"\ChoosenImgList.xml");
				m_INode = doc.SelectSingleNode("/top/ImageNos");
			}
		}
		/// <summary>
		/// With m_INode loaded, the number comes from the ImageNo entry whose Ks and File match,
		/// and the .pos file is not consulted. A missing entry gives def, and an entry of -1 gives
		/// 1. Without m_INode, the .pos file next to the kstype-0 document path decides.
		/// </summary>
		public int GetFirstImageNo(string ks,string file,int def)
		{
			int ret = def;

			if (m_INode != null)
			{
				XmlNode cNode = m_INode.SelectSingleNode("ImageNo[Ks=" + XmlUtil.XPathLiteral(ks) + " and File=" + XmlUtil.XPathLiteral(file) + "]");
				if (cNode != null)
				{
					ret = XmlUtil.GetInnerInt(cNode,"No",def);
					if (ret == -1)
					{
						ret = 1;
					}
				}
			}
			else
			{
				string cPath = GetPatPath(ks,0,file);
				ret = PatUtil.GetFirstImageNoByPosFile(cPath+".pos",m_pver);
			}
			return ret;
		}
		/// <summary>
		/// Exact, case-sensitive match: "PR" is a key, "pr" is not.
		/// </summary>
		public bool IsMKey(string key)
		{
			string[] sar = m_mkeys.Split(new char[] {','});
			foreach (string str in sar)
			{
				if (str == key)
				{
					return true;
				}
			}
			return false;
		}
		public string GetCdId()
		{
			string ret = hdate + cdtype + ver + ban + nban;
			return ret;
		}
		public string GetCdName()
		{
			string ret = cdtype + hdate;
			return ret;
		}
		public string GetCdTohId()
		{
			string ret = cdtype + hdate + nban;
			return ret;
		}
		/// <summary>
		/// Returns the file name for a number string according to m_pver and cki.kstype. Any parse
		/// failure is swallowed and yields "", as does an unhandled kstype.
		/// </summary>
		public string MakeFileName(string pn,CdKsInfo cki,string mkver,ref string eban)
		{
			string ret = "";
			try
			{
				if (m_pver == 0)
				{
					string[] strs;
					switch (cki.kstype)
					{
						case 0:
							ret = m_pr.CnvNumber(pn,"","",m_pr.WYYHNNNNNN,m_pr.YYNNNNNN);
							break;
						case 1:
							// For example, "X-123" gives "00000123": the number after '-' padded
							// to 8 digits.
							strs = pn.Split(new char[]{'-'});
							int ino = System.Convert.ToInt32(strs[1]);
							ret = ino.ToString("00000000");
							break;
						case 2:
							// For example, "ab12/34" gives "12000034": the part before '/' without
							// its first two characters, then the number after '/' padded to 6
							// digits.
							strs = pn.Split(new char[]{'/'});
							ino = System.Convert.ToInt32(strs[1]);
							ret = strs[0].Substring(2) + ino.ToString("000000");
							break;
						case 3:
							ino = System.Convert.ToInt32(pn);
							ret = ino.ToString("00000000");
							break;
					}
				}
				else if (m_pver == 1)
				{
					string[] strs;
					switch (cki.kstype)
					{
						case 0:
							// For example, "A-12" gives "A000012".
							strs = pn.Split(new char[]{'-'});
							int ino = System.Convert.ToInt32(strs[1]);
							ret = strs[0] + ino.ToString("000000");
							break;
						case 1:
							strs = pn.Split(new char[]{'-'});
							ino = System.Convert.ToInt32(strs[1]);
							ret = ino.ToString("0000000000");
							break;
						case 2:
							strs = pn.Split(new char[]{'/'});
							ino = System.Convert.ToInt32(strs[1]);
							ret = strs[0].Substring(2) + ino.ToString("000000");
							break;
					}
				}
				else if (m_pver == 2)
				{
					string[] strs;
					switch (cki.kstype)
					{
						case 10:
							// For example, "A/5" gives "A" with eban "_005". Without a '/', eban
							// keeps its previous value.
							strs = pn.Split(new char[]{'/'});
							if (strs.Length > 1)
							{
								int ino = System.Convert.ToInt32(strs[1]);
								ret = strs[0];
								eban = "_" + ino.ToString("000");
							}
							else
							{
								ret = strs[0];
							}
							break;
					}
				}
			}
			catch
			{
			}
			return ret;
		}
		/// <summary>
		/// Collects file names only at depth 3 below the starting folder (dn\a\b\c\file). It keeps
		/// .xml, .txt and .sgm names up to the first '.'; for example, "123.abc.xml" gives "123".
		/// The result is not deduplicated.
		/// </summary>
		public void GetXmlTxtFiles(ArrayList ar,string dn,int lvl)
		{
			if (lvl == 3)
			{
				string[] fnames = System.IO.Directory.GetFiles(dn);
				foreach (string fname in fnames)
				{
					System.IO.FileInfo fi = new System.IO.FileInfo(fname);
					if (fi.Extension.ToLower() == ".xml" || fi.Extension.ToLower() == ".txt" || fi.Extension.ToLower() == ".sgm")
					{
						string[] str = fi.Name.Split(new char[] {'.'});
						ar.Add(str[0]);
					}
				}
			}
			else
			{
				if (System.IO.Directory.Exists(dn))
				{
					string[] ps = System.IO.Directory.GetDirectories(dn);
					for (int i = 0; i < ps.Length; i++)
					{
						GetXmlTxtFiles(ar,ps[i],lvl + 1);
					}
				}
			}
		}
		public ArrayList GetXmlTxtFiles(string dn)
		{
			ArrayList ret = new ArrayList();
			GetXmlTxtFiles(ret,dn,0);
			return ret;
		}
		/// <summary>
		/// Counts ASCII digit bytes from pos, at most 10; for example, "012AB" gives 3.
		/// </summary>
		public int GetNumberLenFromBuf(byte[] lbuf,int pos)
		{
			int ret = 0;
			for (int i = 0; i < 10; i++)
			{
				if (lbuf[pos+i] < 48 || lbuf[pos+i] > 57)
				{
					return ret;
				}
				ret++;
			}
			return ret;
		}
		/// <summary>
		/// Reads one document record at byte offset mpos of the binary CONTENTS file, or of
		/// CONTENTS1.CSV (as ReadKsContents reads it, m_pr set). Returns null when CONTENTS.csv
		/// exists, when the prefix is blank or no record starts at mpos.
		/// </summary>
		public MainInfo GetMainInfo(string ks,int mpos)
		{
			MainInfo mi = null;
			string fname = m_dn + "\\DOCUMENT\\" + ks + "\\CONTENTS1.CSV";
			// Contents sources are tried in order: CONTENTS1.CSV, CONTENTS.CSV, then the binary
			// CONTENTS file. Only the binary file is parsed directly here.
			if (!System.IO.File.Exists(fname))
			{
				fname = m_dn + "\\DOCUMENT\\" + ks + "\\CONTENTS.CSV";
				if (!System.IO.File.Exists(fname))
				{
					fname = m_dn + "\\DOCUMENT\\" + ks + "\\CONTENTS" + m_extendkey;
					if (System.IO.File.Exists(fname))
					{
						char[] trimchar = " \0".ToCharArray();
						System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Open,System.IO.FileAccess.Read);
						fs.Seek(mpos,System.IO.SeekOrigin.Begin);
						// The length prefix is 3 digits, or 4 when m_extendkey is "1". It counts
						// itself, so it is subtracted before the body is read.
						int lketa = 3;
						if (m_extendkey == "1")
						{
							lketa = 4;
						}
						byte[] fbuf = new byte[lketa];
						int rsize = fs.Read(fbuf,0,lketa);
						if (rsize == lketa)
						{
							string lstr = System.Text.Encoding.Default.GetString(fbuf);
							lstr = lstr.TrimEnd(trimchar);
							// A blank or NUL-filled prefix means there is no record at mpos, and
							// null is returned.
							if (lstr != "")
							{
								int dtotal = System.Convert.ToInt32(lstr);
								dtotal = dtotal - lketa;
								byte[] buf = new byte[dtotal];
								rsize = fs.Read(buf,0,dtotal);
								
								int pos = 0;
								mi = new MainInfo();
								mi.pos = mpos;
								mi.ks = ks;
								mi.kstype = PatUtil.GetKsType(mi.ks,0);
								// Field order: bk (5 bytes), si, the number, an (11 bytes), the
								// ipc count (2 bytes) plus 20 bytes per ipc, an optional title,
								// then the names.
								mi.bk = System.Text.Encoding.Default.GetString(buf,pos,5);
								pos = pos + 5;
								// 索引記号
								string data = "";
								// Without a suffix, si is one 2-byte slot that two spaces leave
								// empty. With a suffix, it is a 2-digit count followed by 2-byte
								// entries.
								if (m_extendkey == "")
								{
									data = enc.GetString(buf,pos,2);
									pos = pos + 2;
									if (data != "  ")
									{
										mi.si.Add(data);
									}
								}
								else
								{
									data = enc.GetString(buf,pos,2);
									pos += 2;
									int si0 = System.Convert.ToInt32(data);
									for (int j = 0; j < si0; j++)
									{
										data = enc.GetString(buf,pos,2);
										pos += 2;
										mi.si.Add(data);
									}
								}
							
								// 登録番号
							
								int keta = 11;
								// The suffix "1" prefixes the number with its 2-digit length;
								// otherwise it is 11 bytes. Here the number becomes wpn, while
								// ReadKsContents stores the same field in pn.
								if (m_extendkey == "1")
								{
									data = System.Text.Encoding.Default.GetString(buf,pos,2);
									pos = pos + 2;
									keta = System.Convert.ToInt32(data);
									mi.wpn = enc.GetString(buf,pos,keta);
									pos = pos + keta;
								}
								else
								{
									mi.wpn = enc.GetString(buf,pos,keta);
									pos = pos + keta;
								}
								CdKsInfo cki = GetKsInfo(ks);
								mi.file = MakeFileName(mi.wpn, cki, m_extendkey,ref mi.eban);

								// 願書番号
								mi.an = enc.GetString(buf,pos,11);
								pos = pos + 11;
								data = System.Text.Encoding.Default.GetString(buf,pos,2);
								pos = pos + 2;
								int ipcc = System.Convert.ToInt32(data);
								for (int j = 0; j < ipcc; j++)
								{
									data = enc.GetString(buf,pos,20);
									pos = pos + 20;
									mi.ipc.Add(data);
								}

								// Title
								int titlen = GetNumberLenFromBuf(buf,pos);
								if (titlen == 3)
								{
									data = enc.GetString(buf,pos,3);
									pos = pos + 3;
									int tlen = System.Convert.ToInt32(data);
									if (tlen > 0)
									{
										mi.title = enc.GetString(buf,pos,tlen);
										pos = pos + tlen;
									}
								}

								// 名称データ
								data = enc.GetString(buf,pos,2);
								pos = pos + 2;
								int nc = System.Convert.ToInt32(data);
								for (int j = 0; j < nc; j++)
								{
									CdPaInfo pinf = new CdPaInfo();
									data = enc.GetString(buf,pos,2);
									pos = pos + 2;
									keta = System.Convert.ToInt32(data);
									pinf.co = enc.GetString(buf,pos,keta);
									pos = pos + keta;
									data = enc.GetString(buf,pos,3);
									pos = pos + 3;
									keta = System.Convert.ToInt32(data);
									pinf.name = enc.GetString(buf,pos,keta);
									pos = pos + keta;
									pinf.num = enc.GetString(buf,pos,11);
									pos = pos + 11;
									mi.pa.Add(pinf);
								}
							}
						}
						fs.Close();
					}
				}
			}
			else if (GetKsInfo(ks) != null)
			{
				// For CSV contents, the list is loaded on first use and searched for the record
				// whose pos equals mpos. With no match, null is returned.
				CdKsInfo cki = GetKsInfo(ks);
				if (cki.contentsar.Count == 0)
				{
					ReadKsContents(cki);
				}
				foreach (MainInfo m in cki.contentsar)
				{
					if (m.pos == mpos)
					{
						mi = m;
					}
				}
			}
			return mi;
		}
		/// <summary>
		/// Fills cki.contentsar from the first source found: CONTENTS1.CSV, CONTENTS.CSV, the
		/// binary CONTENTS file, or else one bare entry per document file. Each entry's pos is the
		/// offset ReadContents maps back, and records keep their file order.
		/// </summary>
		public void ReadKsContents(CdKsInfo cki)
		{
			string fname = m_dn + "\\DOCUMENT\\" + cki.ks + "\\CONTENTS1.CSV";
			if (System.IO.File.Exists(fname))
			{
				PatReki.KsInfo ksinf = m_pr.GetKsInfo("key",cki.ks.ToUpper());
				LineFile lf = new LineFile();
				if (lf.Open(fname,enc))
				{
					lf.bufsize = (int)lf.Length;
					char[] trimchar = " ".ToCharArray();
					int pos = 0;
					string line = lf.ReadLine();
					while (line != null)
					{
						string[] tmps = line.Split(new char[] {','});
						// With m_mver at -1, the first field's width decides: a 5-digit length
						// prefix means 2 and anything else means 1, matching MakeAbstruct's prefix
						// widths.
						if (m_mver == -1)
						{
							if (tmps[0].Length == 5)
							{
								m_mver = 2;
							}
							else
							{
								m_mver = 1;
							}
						}
						MainInfo mi = new MainInfo();
						mi.pos = pos;
						mi.ks = cki.ks;
						mi.kstype = PatUtil.GetKsType(mi.ks,0);
						mi.kssno = ksinf.sort;
						mi.bk = tmps[1].TrimEnd(trimchar);
						mi.pn = tmps[2].TrimEnd(trimchar);
						// The file name is made from pn; wpn is then taken from
						// PatUtil.GetDocumentTitle for that file.
						mi.file = MakeFileName(mi.pn,cki,"",ref mi.eban);
						mi.wpn = PatUtil.GetDocumentTitle(m_pr,mi.ks,mi.file);
						mi.an = tmps[3].TrimEnd(trimchar);
						// Field positions follow MakeTitle's "1" form: tmps[4] is the si count,
						// followed by the ipc count and list, the title length, the title, the pa
						// count, and five fields per pa.
						int cnt = System.Convert.ToInt32(tmps[4]);
						for (int j = 0; j < cnt; j++)
						{
							mi.si.Add(tmps[5+j]);
						}
						int cnt1 = System.Convert.ToInt32(tmps[5+cnt]);
						for (int j = 0; j < cnt1; j++)
						{
							mi.ipc.Add(tmps[5+cnt+1+j]);
						}
						// The title length is only tested for being above 0. cnt2 is clamped to 1,
						// so the title is the single field that follows.
						int cnt2 = System.Convert.ToInt32(tmps[5+cnt+1+cnt1]);
						if (cnt2 > 0)
						{
							cnt2 = 1;
						}
						if (cnt2 > 0)
						{
							mi.title = tmps[5+cnt+1+cnt1+cnt2];
						}
						// The pa count sits two fields after the ipc list, skipping the title
						// length and the title even when the title is empty.
						int cnt3 = System.Convert.ToInt32(tmps[5+cnt+1+cnt1+2]);
						for (int j = 0; j < cnt3; j++)
						{
							CdPaInfo pi = new CdPaInfo();
							// For each pa the fields are co length, co, num, name length and name.
							// The lengths are skipped, and the j*5 stride moves on to the next pa.
							pi.co = tmps[5+cnt+1+cnt1+4+j*5];
							pi.num = tmps[5+cnt+1+cnt1+5+j*5];
							pi.name = tmps[5+cnt+1+cnt1+7+j*5];
							mi.pa.Add(pi);
						}
						cki.contentsar.Add(mi);
						// curPos after a line is the start of the next one, so each record's pos
						// is where its own line begins.
						pos = lf.curPos;
						line = lf.ReadLine();
					}
					lf.Close();
				}
			}
			else
			{
				fname = m_dn + "\\DOCUMENT\\" + cki.ks + "\\CONTENTS.CSV";
				if (System.IO.File.Exists(fname))
				{
					LineFile lf = new LineFile();
					if (lf.Open(fname,enc))
					{
						char[] trimchar = " ".ToCharArray();
						int pos = 0;
						// Contentsは行番号が必要
						string line = lf.ReadLine();
						// The first line holds the column titles. The second line is skipped, and
						// positions start at the third.
						ISTitle it = new ISTitle(line);

						line = lf.ReadLine();

						// ここでpos位置を決める
						pos = lf.curPos;
						line = lf.ReadLine();
						while (line != null)
						{
							string[] tmps = line.Split(new char[] {','});
							MainInfo mi = new MainInfo();
							mi.pos = pos;
							mi.ks = cki.ks;
							mi.kstype = PatUtil.GetKsType(mi.ks,0);
							mi.bk = "";
							// Column 0 holds si; an empty value adds nothing.
							if (tmps[0] != "")
							{
								mi.si.Add(tmps[0]);
							}
							// Values are fetched by the Japanese column titles that MakeAbstruct
							// writes, not by position.
							mi.wpn = it.GetData(tmps,"登録番号",0);
							mi.file = MakeFileName(mi.wpn,cki,"", ref mi.eban);
							mi.pd = it.GetData(tmps,"登録日");
							mi.an = it.GetData(tmps,"出願番号");
							mi.ad = it.GetData(tmps,"出願日");
							mi.ipc.Add(it.GetData(tmps,"意匠分類"));
							mi.title = it.GetData(tmps,"意匠に係る物品");
							CdPaInfo pi = new CdPaInfo();
							pi.co = it.GetData(tmps,"都道府県国等");
							pi.name = it.GetData(tmps,"意匠権者");
							mi.pa.Add(pi);
							cki.contentsar.Add(mi);
							pos = lf.curPos;
							line = lf.ReadLine();
						}
						lf.Close();
						return;
					}
				}
				else
				{
					fname = m_dn + "\\DOCUMENT\\" + cki.ks + "\\CONTENTS" + m_extendkey;
					if (System.IO.File.Exists(fname))
					{
						PatReki.KsInfo ksinf = m_pr.GetKsInfo("key",cki.ks.ToUpper());
						char[] trimchar = " \0".ToCharArray();
						System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Open,System.IO.FileAccess.Read);
						int keta = 3;
						if (m_extendkey == "1")
						{
							keta = 4;
						}
						byte[] fbuf = new byte[keta];
						// spos tracks the stream offset of each record's prefix, which is the
						// value the key index stores.
						int spos = 0;
						int rsize = fs.Read(fbuf,0,keta);
						while (rsize == keta)
						{
							string lstr = System.Text.Encoding.Default.GetString(fbuf);
							lstr = lstr.TrimEnd(trimchar);
							// Blank prefixes are padding. No record is added, but the offset still
							// advances past them.
							if (lstr != "")
							{
								int dtotal = System.Convert.ToInt32(lstr);
								dtotal = dtotal - keta;
								byte[] buf = new byte[dtotal];
								rsize = fs.Read(buf,0,dtotal);
							
								int pos = 0;
								MainInfo mi = new MainInfo();
								mi.pos = spos;
								mi.ks = cki.ks;
								mi.kstype = PatUtil.GetKsType(mi.ks,0);
								mi.kssno = ksinf.sort;
								mi.bk = System.Text.Encoding.Default.GetString(buf,pos,5);
								pos = pos + 5;
								// 索引記号
								string data = "";
								if (m_extendkey == "")
								{
									data = enc.GetString(buf,pos,2);
									pos = pos + 2;
									if (data != "  ")
									{
										mi.si.Add(data);
									}
								}
								else
								{
									data = enc.GetString(buf,pos,2);
									pos += 2;
									int si0 = System.Convert.ToInt32(data);
									for (int j = 0; j < si0; j++)
									{
										data = enc.GetString(buf,pos,2);
										pos += 2;
										mi.si.Add(data);
									}
								}
							
								// 登録番号
							
								int pnketa = 11;
								if (m_extendkey == "1")
								{
									data = System.Text.Encoding.Default.GetString(buf,pos,2);
									pos = pos + 2;
									pnketa = System.Convert.ToInt32(data);
									mi.pn = enc.GetString(buf,pos,pnketa);
									pos = pos + pnketa;
								}
								else
								{
									mi.pn = enc.GetString(buf,pos,pnketa);
									pos = pos + pnketa;
								}
								mi.file = MakeFileName(mi.pn, cki, m_extendkey,ref mi.eban);

								// 願書番号
								mi.an = enc.GetString(buf,pos,11);
								pos = pos + 11;
								// Here the field is stored in pn and wpn is derived from the file
								// name, the reverse of GetMainInfo.
								mi.wpn = PatUtil.GetDocumentTitle(m_pr, mi.ks, mi.file);
								data = System.Text.Encoding.Default.GetString(buf,pos,2);
								pos = pos + 2;
								int ipcc = System.Convert.ToInt32(data);
								for (int j = 0; j < ipcc; j++)
								{
									data = enc.GetString(buf,pos,20);
									pos = pos + 20;
									mi.ipc.Add(data);
								}

								// Title
								int titlen = GetNumberLenFromBuf(buf,pos);
								if (titlen == 3)
								{
									data = enc.GetString(buf,pos,3);
									pos = pos + 3;
									int tlen = System.Convert.ToInt32(data);
									if (tlen > 0)
									{
										mi.title = enc.GetString(buf,pos,tlen);
										pos = pos + tlen;
									}
								}

								// 名称データ
								data = enc.GetString(buf,pos,2);
								pos = pos + 2;
								int nc = System.Convert.ToInt32(data);
								for (int j = 0; j < nc; j++)
								{
									CdPaInfo pinf = new CdPaInfo();
									data = enc.GetString(buf,pos,2);
									pos = pos + 2;
									dtotal = System.Convert.ToInt32(data);
									pinf.co = enc.GetString(buf,pos,dtotal);
									pos = pos + dtotal;
									data = enc.GetString(buf,pos,3);
									pos = pos + 3;
									dtotal = System.Convert.ToInt32(data);
									pinf.name = enc.GetString(buf,pos,dtotal);
									pos = pos + dtotal;
									pinf.num = enc.GetString(buf,pos,11);
									pos = pos + 11;
									mi.pa.Add(pinf);
								}

								cki.contentsar.Add(mi);
							}
							// The position after this record is the start of the next prefix.
							spos = (int)fs.Seek(0,System.IO.SeekOrigin.Current);
							rsize = fs.Read(fbuf,0,keta);
						}

						fs.Close();
						return;
					}
					// With no contents file, documents are found as files three folders down. When
					// none are found, "99999999.TXT" directly in the ks folder is used.
					fname = m_dn + "\\DOCUMENT\\" + cki.ks;
					ArrayList el = GetXmlTxtFiles(fname);
					if (el.Count == 0)
					{
						fname = fname + @"\99999999.TXT";
						if (System.IO.File.Exists(fname))
						{
							el.Add("99999999");
						}
					}
					// Entries are sorted with the default comparer. Every entry gets pos -1 and an
					// empty bk, wpn, an and title.
					el.Sort();
					for (int i = 0; i < el.Count; i++)
					{
						string fn = (string)el[i];
						MainInfo mi = new MainInfo();
						mi.pos = -1;
						mi.ks = cki.ks;
						mi.kstype = PatUtil.GetKsType(mi.ks,0);
						mi.bk = "";
						mi.wpn = "";
						mi.file = fn;
						mi.an = "";
						mi.title = "";
						cki.contentsar.Add(mi);
					}
				}
			}
		}
		/// <summary>
		/// Must run before any key data is read. posht maps each record's stored pos to its
		/// contentsar index, which GetMainNoByPos uses to turn key index pointers into indexes.
		/// </summary>
		public void ReadContents()
		{
			for (int i = 0; i < ksar.Count; i++)
			{
				CdKsInfo cki = (CdKsInfo)ksar[i];
				ReadKsContents(cki);
				for (int j = 0; j < cki.contentsar.Count; j++)
				{
					MainInfo mi = (MainInfo)cki.contentsar[j];
					cki.posht[mi.pos] = new PosId(j);
				}
				// Count grows by each ks's entry count and is not reset here; Close resets it.
				Count = Count + ((CdKsInfo)ksar[i]).contentsar.Count;
			}
		}
		/// <summary>
		/// Boxes a contentsar index for storage in posht.
		/// </summary>
		public class PosId
		{
			public int Id = -1;
			public PosId(int id)
			{
				Id = id;
			}
		}
		/// <summary>
		/// Maps the English key titles of CONTROL.CSV to short key codes. An unknown title is
		/// returned unchanged, and an empty one stays empty.
		/// </summary>
		public string ConvertShortKeyName(string lkey)
		{
			if (lkey == "Registration Number")
			{
				return "RN";
			}
			else if (lkey == "Article")
			{
				return "AR";
			}
			else if (lkey == "Classification")
			{
				return "OC";
			}
			else if (lkey == "Locarno Classification")
			{
				return "LC";
			}
			else if (lkey == "D-term")
			{
				return "DT";
			}
			else if (lkey == "Application Number")
			{
				return "AN";
			}
			else if (lkey == "Priority Number")
			{
				return "PR";
			}
			else if (lkey == "Number of Appeal/Trial")
			{
				return "TN";
			}
			else if (lkey == "Creator")
			{
				return "CT";
			}
			else if (lkey == "Identification Number (Owner)")
			{
				return "ASC";
			}
			else if (lkey == "Owner")
			{
				return "AS";
			}
			else if (lkey == "Identification Number (Attorney)")
			{
				return "ATC";
			}
			else if (lkey == "Attorney")
			{
				return "AT";
			}
			else if (lkey == "")
			{
				return "";
			}
			else if (lkey == "")
			{
				return "";
			}
			else if (lkey == "")
			{
				return "";
			}
			else if (lkey == "")
			{
				return "";
			}
			else if (lkey == "")
			{
				return "";
			}
			else if (lkey == "")
			{
				return "";
			}
			return lkey;
		}
		/// <summary>
		/// Reads cki's key list from the binary CONTROL file that MakeAbstruct writes, or else from
		/// INDEX\CONTROL.CSV. The binary form restores block sizes and per-key block ranges. The
		/// CSV form has neither, so it sets buflen to 2048 and records kid for the per-key files.
		/// </summary>
		public void ReadKsKeyList(CdKsInfo cki)
		{
			string fname = m_dn + "\\DOCUMENT\\" + cki.ks + "\\INDEX"+m_extendkey+"\\CONTROL";
			if (System.IO.File.Exists(fname))
			{
				System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Open,System.IO.FileAccess.Read);
				byte[] buf = new byte[(int)fs.Length];
				fs.Read(buf,0,(int)fs.Length);
				fs.Close();
				// The offsets mirror the writer: header shorts at 0 to 8, then 38-byte records
				// from offset 10.
				int knum = ByteFunc.SubShort(buf,0);
				cki.buflen = ByteFunc.SubShort(buf,2);
				cki.b1 = ByteFunc.SubShort(buf,4);
				cki.b2 = ByteFunc.SubShort(buf,6);
				cki.ba = ByteFunc.SubShort(buf,8);
				char[] trimchar = " \0".ToCharArray();
				for (int i = 0; i < knum; i++)
				{
					CdKeyListInfo ckli = new CdKeyListInfo();
					ckli.key = ByteFunc.SubString(buf,38*i+30,3,enc);
					ckli.key = ckli.key.TrimEnd(trimchar);
					ckli.name = ByteFunc.SubString(buf,38*i+10,20,enc);
					ckli.name = ckli.name.TrimEnd(trimchar);
					// 'N' means keydoc 0, a list stored in blkr3. Any other byte means one
					// document stored inline.
					if (buf[38*i+33] == 'N')
					{
						ckli.keydoc = 0;
					}
					else
					{
						ckli.keydoc = 1;
					}
					ckli.keylen = ByteFunc.SubShort(buf,38*i+34);
					ckli.keynum = ByteFunc.SubInt(buf,38*i+36);
					ckli.sblk1 = ByteFunc.SubShort(buf,38*i+40);
					ckli.nblk1 = ByteFunc.SubShort(buf,38*i+42);
					ckli.sblk2 = ByteFunc.SubShort(buf,38*i+44);
					ckli.nblk2 = ByteFunc.SubShort(buf,38*i+46);
					cki.keyar.Add(ckli);
				}
			}
			else
			{
				string fname2 = m_dn + "\\DOCUMENT\\" + cki.ks + "\\INDEX\\CONTROL.CSV";
				if (System.IO.File.Exists(fname2))
				{
					cki.buflen = 2048;
					LineFile lf = new LineFile();
					if (lf.Open(fname2,enc))
					{
						// The first line is the key count written by MakeAbstruct, and it is
						// dropped.
						string line = lf.ReadLine();
						line = lf.ReadLine();
						while (line != null)
						{
							CdKeyListInfo ckli = new CdKeyListInfo();
							string[] tmps = line.Split(new char[] {','});
							ckli.name = tmps[0];
							ckli.ename = tmps[1];
							// The short code comes from the English name in column 1. lkey and kid
							// are kept as written.
							ckli.key = ConvertShortKeyName(tmps[1]);
							ckli.lkey = tmps[2];
							ckli.kid = tmps[3];
							ckli.keynum = System.Convert.ToInt32(tmps[4]);
							cki.keyar.Add(ckli);
							line = lf.ReadLine();
						}
						lf.Close();
					}
				}
			}
		}
		public bool IsKeyArray(string key)
		{
			for (int i = 0; i < keyar.Count; i++)
			{
				CdKeyListInfo ckf = (CdKeyListInfo)keyar[i];
				if (ckf.key == key)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Adds keys not yet in keyar. A key already present keeps its first CdKeyListInfo, so
		/// keyar holds one entry per key code across all ks.
		/// </summary>
		public void AddKeyList(ArrayList kar)
		{
			for (int j = 0; j < kar.Count; j++)
			{
				CdKeyListInfo ckli = (CdKeyListInfo)kar[j];
				if (!IsKeyArray(ckli.key))
				{
					keyar.Add(ckli);
				}
			}
		}
		public void ReadKeyList()
		{
			for (int i = 0; i < ksar.Count; i++)
			{
				CdKsInfo cki = (CdKsInfo)ksar[i];
				ReadKsKeyList(cki);
				// ksarのキーリストをarっぽくして本体に持つようにする
				AddKeyList(cki.keyar);
			}
		}
		/// <summary>
		/// Returns the keys whose PCdrom.xml Type equals gtype; keys with no Type entry count as
		/// "Other". With m_topNode null, the list is empty.
		/// </summary>
		public ArrayList GetKeysByType(string gtype)
		{
			ArrayList ret = new ArrayList();
			for (int i = 0; i < keyar.Count; i++)
			{
				CdKeyListInfo ckf = (CdKeyListInfo)keyar[i];
				if (m_topNode != null)
				{
					XmlNode keyNode = m_topNode.SelectSingleNode("Keys/Key/Id[.='"+ckf.key+"']/../Type");
					if (keyNode != null)
					{
						if (keyNode.InnerText == gtype)
						{
							ret.Add(ckf);
						}
					}
					else
					{
						if (gtype == "Other")
						{
							ret.Add(ckf);
						}
					}
				}
			}
			return ret;
		}
		/// <summary>
		/// Looks up the posht entry for a stored record pos and returns its contentsar index, or -1
		/// when no record starts there.
		/// </summary>
		public int GetMainNoByPos(CdKsInfo cki,int ptr)
		{
			if (cki.posht[ptr] != null)
			{
				PosId pi = (PosId)cki.posht[ptr];
				return pi.Id;
			}
			return -1;
		}
		/// <summary>
		/// Linear search on file plus eban, the strings GetContentsFile writes. Returns the first
		/// match, or -1.
		/// </summary>
		public int GetMainNoByData(CdKsInfo cki,string dat)
		{
			for (int i = 0; i < cki.contentsar.Count; i++)
			{
				MainInfo mi = (MainInfo)cki.contentsar[i];
				if (mi.file + mi.eban == dat)
				{
					return i;
				}
			}
			return -1;
		}
		/// <summary>
		/// Adds dat to the MainKeyInfo for key on every referenced record, creating it with uniq on
		/// first use. Pointers of -1 are skipped, and repeated values are added again.
		/// </summary>
		public void SetKeyToContent(CdKsInfo cki,string key,DocPtr[] dps,string dat,int uniq)
		{
			for (int i = 0; i < dps.Length; i++)
			{
				if (dps[i].ptr > -1)
				{
					MainInfo mi = (MainInfo)cki.contentsar[(int)dps[i].ptr];
					MainKeyInfo mki = mi.GetMainKeyInfo(key);
					if (mki == null)
					{
						mki = new MainKeyInfo(key);
						mki.uniq = uniq;
						mi.keyar.Add(mki);
					}
					mki.datar.Add(dat);
				}
			}
		}
		/// <summary>
		/// For example, "AB C  " becomes "AB_C": trailing spaces are removed and inner spaces
		/// become '_'.
		/// </summary>
		public string TrimBrank(string gdata)
		{
			gdata = gdata.TrimEnd(' ');
			gdata = gdata.Replace(' ','_');
			return gdata;
		}
		/// <summary>
		/// Decodes the blkr2 record at buf[spos + pos2] in the layout MakeDataBlock writes. It adds
		/// the value to ckli.ht and to the contents, then advances pos2 past the record.
		/// </summary>
		public void GetBlockData(CdKsInfo cki,CdKeyListInfo ckli,byte[] ablk,byte[] buf,int spos,ref int pos2)
		{
			DocPtr[] dps = null;
			int uniq = 0;
			int cpos = pos2;
			if (ckli.keydoc == 0)
			{
				uniq = 1;
				int gcnt = ByteFunc.SubInt(buf,spos + cpos);
				cpos = cpos + 4;
				int bpos = ByteFunc.SubShort(buf,spos + cpos);
				cpos = cpos + 2;
				int dpos = ByteFunc.SubShort(buf,spos + cpos);
				cpos = cpos + 2;
				dps = new DocPtr[gcnt];
				for (int i = 0; i < gcnt; i++)
				{
					dps[i] = new DocPtr();
					// bpos is a file block number; subtracting b1 and b2 gives the block inside
					// ablk, located with a 2048-byte stride. For example, b1 3, b2 5, bpos 9 and
					// dpos 16 read the first pair at 1*2048+16 = 2064.
					dps[i].doc = ByteFunc.SubInt(ablk,(bpos - cki.b1 - cki.b2)*2048 + dpos + i*8);
					int ptr = ByteFunc.SubInt(ablk,(bpos - cki.b1 - cki.b2)*2048 + dpos + i*8 + 4);
					dps[i].ptr = GetMainNoByPos(cki,ptr);
				}
			}
			else
			{
				dps = new DocPtr[1];
				dps[0] = new DocPtr();
				dps[0].doc = ByteFunc.SubInt(buf,spos + cpos);
				cpos = cpos + 4;
				int ptr = ByteFunc.SubInt(buf,spos + cpos);
				cpos = cpos + 4;
				dps[0].ptr = GetMainNoByPos(cki,ptr);
			}

			int datalen = ByteFunc.SubShort(buf,spos + cpos);
			cpos = cpos + 2;
			string data = ByteFunc.SubString(buf,spos + cpos,datalen,enc);
			cpos = cpos + datalen;
			string tmpDat = data;
			// PR values are stored with trailing spaces removed and inner spaces turned into '_'.
			if (ckli.key == "PR")
			{
				data = TrimBrank(data);
				tmpDat = data;
			}
			else if (ckli.key == "IC")
			{
				// For m_mver below 2, IC values are reordered as in ConvertVerData. When m_thru is
				// not 0, only the hash key gets the new form and the contents keep the stored
				// text.
				if (m_thru == 0)
				{
					if (m_mver < 2)
					{
						string ch = data.Substring(0,1);
						string ic = m_pr.GetIpcHan(ch,m_pr.HAN2DATE);
						data = data.Substring(1,4) + " " + data.Substring(5,9) + " " +	ic + data.Substring(17,1);
						tmpDat = data;
					}
				}
				else
				{
					if (m_mver < 2)
					{
						string ch = data.Substring(0,1);
						string ic = m_pr.GetIpcHan(ch,m_pr.HAN2DATE);
						data = data.Substring(1,4) + " " + data.Substring(5,9) + " " +	ic + data.Substring(17,1);
					}
				}

			}
			ckli.ht.HTableAddObject(data,dps);
			SetKeyToContent(cki,ckli.key,dps,tmpDat,uniq);
			pos2 = cpos;
		}
		/// <summary>
		/// Loads every key of cki from KEYINDEX, replacing any existing ht. Without KEYINDEX, it
		/// falls back to the per-key CSV files for keys whose ht is still null. ReadContents must
		/// have filled posht first.
		/// </summary>
		public void ReadKsKeyData(CdKsInfo cki)
		{
			string fname = m_dn + "\\DOCUMENT\\" + cki.ks + "\\INDEX"+m_extendkey+"\\KEYINDEX";
			if (System.IO.File.Exists(fname))
			{
				System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Open,System.IO.FileAccess.Read);
				// The whole file is read into memory. The blkr3 area starts after b1 + b2 blocks
				// and spans ba blocks.
				byte[] buf = new byte[fs.Length];
				fs.Read(buf,0,(int)fs.Length);
				System.IO.MemoryStream ms = new System.IO.MemoryStream(buf);
				byte[] ablk = new byte[cki.buflen*cki.ba];
				ms.Seek((cki.b1+cki.b2)*cki.buflen,System.IO.SeekOrigin.Begin);
				ms.Read(ablk,0,cki.buflen*cki.ba);

				for (int k = 0; k < cki.keyar.Count; k++)
				{
					CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[k];
					ckli.ht = new HTable();
					byte[] buf2 = new byte[ckli.nblk2*cki.buflen];
					// sblk2 is a file block number, so the seek lands on this key's first blkr2
					// block.
					ms.Seek(ckli.sblk2*cki.buflen,System.IO.SeekOrigin.Begin);
					ms.Read(buf2,0,ckli.nblk2*cki.buflen);
					int j;
					for (j = 0; j < ckli.nblk2; j++)
					{
						// Each blkr2 block starts with its record count, and the records follow
						// from offset 2.
						int rnum = ByteFunc.SubShort(buf2,j*2048);
						int cpos = 2;
						int i;
						for (i = 0; i < rnum; i++)
						{
							GetBlockData(cki,ckli,ablk,buf2,j*2048,ref cpos);
						}
					}
				}
				ms.Close();
				fs.Close();
				return;
			}
			for (int k = 0; k < cki.keyar.Count; k++)
			{
				CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[k];
				if (ckli.ht == null)
				{
					ckli.ht = SetHTableKey(cki,ckli.key);
				}
			}
		}
		/// <summary>
		/// キーによる相違があると思われる部分
		/// </summary>
		/// <param name="cki"></param>
		/// <param name="key"></param>
		/// <param name="flg"></param>
		/// <returns>ディレクトリ情報名</returns>
		public string GetDataByControl(CdKsInfo cki,string key,int flg)
		{
			for (int i = 0; i < cki.keyar.Count; i++)
			{
				CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[i];
				if (ckli.key == key)
				{
					return ckli.kid;
				}
			}
			return null;
		}
		/// <summary>
		/// Builds the table from the kid file of the CSV layout. Returns null when the key has no
		/// kid or the file is missing. Lines are "value,n,file1,...", matched to the contents with
		/// GetMainNoByData.
		/// </summary>
		public HTable SetHTableKey(CdKsInfo cki,string key)
		{
			HTable ret = null;
			string kid = GetDataByControl(cki,key,2);
			if (kid != null)
			{
				string fname = m_dn + "\\DOCUMENT\\" + cki.ks + "\\INDEX\\" + kid;
				if (System.IO.File.Exists(fname))
				{
					LineFile lf = new LineFile();
					if (lf.Open(fname,enc))
					{
						ret = new HTable();
						DocPtr[] dps = null;
						string line = lf.ReadLine();
						// The first line is the count, and it is skipped.
						line = lf.ReadLine();
						while (line != null)
						{
							string[] lars;
							lars = line.Split(new char[] {','});
							if (lars[1] == "1")
							{
								dps = new DocPtr[1];
								dps[0] = new DocPtr();
								dps[0].ptr = GetMainNoByData(cki,lars[2]);
							}
							else
							{
								int i, gcnt = System.Convert.ToInt32(lars[1]);
								dps = new DocPtr[gcnt];
								for (i = 0; i < gcnt; i++)
								{
									dps[i] = new DocPtr();
									dps[i].ptr = GetMainNoByData(cki,lars[2+i]);
								}
							}
							ret.HTableAddObject(lars[0],dps);
							line = lf.ReadLine();
						}
						lf.Close();
					}
				}
			}
			return ret;
		}
		/// <summary>
		/// Loads only the named key, and only when its ht is null, so keys already loaded are kept.
		/// Blocks are read by seeking in the file rather than loading the whole file.
		/// </summary>
		public void ReadKsKeyData(CdKsInfo cki,string key)
		{
			string fname = m_dn + "\\DOCUMENT\\" + cki.ks + "\\INDEX"+m_extendkey+"\\KEYINDEX";
			if (System.IO.File.Exists(fname))
			{
				System.IO.FileStream fs = new System.IO.FileStream(fname,System.IO.FileMode.Open,System.IO.FileAccess.Read);

				byte[] ablk = new byte[cki.buflen*cki.ba];
				fs.Seek((cki.b1+cki.b2)*cki.buflen,System.IO.SeekOrigin.Begin);
				fs.Read(ablk,0,cki.buflen*cki.ba);
				
				for (int k = 0; k < cki.keyar.Count; k++)
				{
					CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[k];
					if (ckli.key == key)
					{
						if (ckli.ht == null)
						{
							ckli.ht = new HTable();
							byte[] buf2 = new byte[ckli.nblk2*cki.buflen];
							fs.Seek(ckli.sblk2*cki.buflen,System.IO.SeekOrigin.Begin);
							fs.Read(buf2,0,ckli.nblk2*cki.buflen);
							int j;
							for (j = 0; j < ckli.nblk2; j++)
							{
								int rnum = ByteFunc.SubShort(buf2,j*2048);
								int cpos = 2;
								int i;
								for (i = 0; i < rnum; i++)
								{
									GetBlockData(cki,ckli,ablk,buf2,j*2048,ref cpos);
								}
							}
						}
					}
				}
				fs.Close();
				return;
			}
			for (int k = 0; k < cki.keyar.Count; k++)
			{
				CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[k];
				if (ckli.key == key)
				{
					if (ckli.ht == null)
					{
						ckli.ht = SetHTableKey(cki,key);
					}
				}
			}
		}
		public void ReadKeyData()
		{
			for (int i = 0; i < ksar.Count; i++)
			{
				CdKsInfo cki = (CdKsInfo)ksar[i];
				ReadKsKeyData(cki);
			}
		}
		public void ReadKeyData(string key)
		{
			for (int i = 0; i < ksar.Count; i++)
			{
				CdKsInfo cki = (CdKsInfo)ksar[i];
				ReadKsKeyData(cki,key);
			}
		}
		/// <summary>
		/// key may list several codes separated by '/'. Returns the first ckli that
		/// StringUtil.IsAttrs accepts against that list, or null.
		/// </summary>
		public CdKeyListInfo GetCdKeyListInfo(CdKsInfo cki,string key)
		{
			for (int i = 0; i < cki.keyar.Count; i++)
			{
				CdKeyListInfo ckli = (CdKeyListInfo)cki.keyar[i];
				if (StringUtil.IsAttrs(key.Split(new char[] {'/'})
					,ckli.key))
				{
					return ckli;
				}

			}
			return null;
		}
		/// <summary>
		/// Sets in map the contentsar index of every document linked to the values KensakuObject
		/// finds for dat; map bit j is contentsar index j. An unknown key, or a key whose ht was
		/// not loaded, leaves map unchanged.
		/// </summary>
		public void KensakuKs(byte[] map,CdKsInfo cki,string key,string dat,string dat1)
		{
			ByteFunc bf = new ByteFunc();
			CdKeyListInfo ckli = GetCdKeyListInfo(cki,key);
			if (ckli != null && ckli.ht != null)
			{
				System.Collections.Hashtable ht = new System.Collections.Hashtable();
				System.Collections.ArrayList ar = ckli.ht.KensakuObject(dat);
				if (ar != null)
				{
					for (int i = 0; i < ar.Count; i++)
					{
						DocPtr[] ptrs = (DocPtr[])ar[i];
						if (ptrs != null)
						{
							for (int j = 0; j < ptrs.Length; j++)
							{
								if (ptrs[j].ptr > -1)
								{
									bf.bm_set(map,(int)ptrs[j].ptr);

								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns a global bitmap whose bit i is m_cdlst[i], so GetCdList must have run. The "ks"
		/// and key branches lay out each ks with kshts below 100 as contentsar.Count consecutive
		/// bits in ksar order. This matches m_cdlst only when m_cdlst was built from all of those
		/// ks in that order.
		/// </summary>
		public byte[] KensakuFunc(ByteFunc bf,string key,string dat)
		{
			byte[] ret = null;
			if (key == "hdate")
			{
				ret = new byte[(m_cdlst.Count - 1) / 8 + 1];
				Regcmp rc = new Regcmp();
				// A miRegcmp result of 0 counts as a match. hdate is one value for the whole
				// object, so a match sets every bit.
				if (rc.miRegcmp(dat,this.hdate) == 0)
				{
					for (int i = 0; i < m_cdlst.Count; i++)
					{
						bf.bm_set(ret,i);
					}
				}
			}
			else if (key == "cdno" || key == "dvdno")
			{
				ret = new byte[(m_cdlst.Count - 1) / 8 + 1];
				if (dat == m_openno.ToString())
				{
					for (int i = 0; i < m_cdlst.Count; i++)
					{
						bf.bm_set(ret,i);
					}
				}
			}
			else if (key == "cdname")
			{
				ret = new byte[(m_cdlst.Count - 1) / 8 + 1];
				Regcmp rc = new Regcmp();
				if (rc.miRegcmp(dat,this.cdtype+this.hdate) == 0)
				{
					for (int i = 0; i < m_cdlst.Count; i++)
					{
						bf.bm_set(ret,i);
					}
				}
			}
			else
			{
				if (key == "ks")
				{
					ret = new byte[(m_cdlst.Count - 1) / 8 + 1];
					int st = 0;
					for (int i = 0; i < ksar.Count; i++)
					{
						CdKsInfo cki = (CdKsInfo)ksar[i];
						if (cki.kshts < 100)
						{
							// dat may name several ks separated by tabs.
							if (StringUtil.IsAttrs(dat.Split(new char[] {'\t'}),cki.ks))
							{
								for (int j = 0; j < cki.contentsar.Count; j++)
								{
									bf.bm_set(ret,j + st);
								}
							}
							// st advances only for ks with kshts below 100, the same filter the
							// key branch uses.
							st = st + cki.contentsar.Count;
						}
					}
					return ret;
				}
				else if (key == "全文")
				{
					return KaniKensaku(m_zidxpath,dat);
				}
				else if (key == "zindex")
				{
					return DataKensaku(dat);
				}
				else
				{
					ret = new byte[(m_cdlst.Count - 1) / 8 + 1];
					int si = 0;
					for (int i = 0; i < ksar.Count; i++)
					{
						CdKsInfo cki = (CdKsInfo)ksar[i];
						if (cki.kshts < 100)
						{
							PCdrom.KsMapInfo kmi = new PCdrom.KsMapInfo(cki.ks,cki.contentsar.Count);
							string ddat = dat;
							// IC values go through ConvertOrgIpcDat whatever m_thru is, and FI
							// values through ConvertOrgFiDat. Other keys are converted by
							// GuiKeyDataConvert only when m_pver is 1.
							if (key == "IC")
							{
								if (m_thru == 0)
								{
									ddat = StringUtil.ConvertOrgIpcDat(ddat);
								}
								else
								{
									ddat = StringUtil.ConvertOrgIpcDat(ddat);
								}
							}
							else if (key == "FI")
							{
								ddat = StringUtil.ConvertOrgFiDat(ddat);
							}
							else if (m_pver == 1)
							{
								ddat = StringUtil.GuiKeyDataConvert(key,ddat);
							}
							// The per-ks map is searched first; its bits are then copied to the
							// global map, shifted by si.
							KensakuKs(kmi.map,cki,key,ddat,"");
							for (int j = 0; j < cki.contentsar.Count; j++)
							{
								if (bf.bm_qus(kmi.
									map,j) == 1)
								{
									bf.bm_set(ret,j+si);
								}
							}
							si = si + cki.contentsar.Count;
						}
					}
				}
			}
			return ret;
		}
		/// <summary>
		/// Delegates for myCalcRonri; each combines map2 into map1 through ByteFunc's bm_and or
		/// bm_or.
		/// </summary>
		private void mycr_CalcAnd(object obj1,object obj2)
		{
			byte[] map1 = (byte[])obj1;
			byte[] map2 = (byte[])obj2;
			ByteFunc bf = new ByteFunc();
			bf.bm_and(map1,map2,0);
		}
		private void mycr_CalcOr(object obj1,object obj2)
		{
			byte[] map1 = (byte[])obj1;
			byte[] map2 = (byte[])obj2;
			ByteFunc bf = new ByteFunc();
			bf.bm_or(map1,map2,0);
		}

		/// <summary>
		/// Evaluates a logical expression over search terms. DatRonri splits dat into terms (rpar)
		/// and an expression (ronri). Each term is searched with KensakuFunc, and the expression
		/// combines the term maps through the And/Or delegates. The results for the keys in the '/'
		/// list are ORed; for example, "PA/AS" matches a document where either key satisfies the
		/// expression.
		/// </summary>
		public byte[] Kensaku(string keys,string dat)
		{
			byte[] ret = null;
			ByteFunc bf = new ByteFunc();
			string[] keyar = keys.Split(new char[] {'/'});
			DatRonri dr = new DatRonri(dat);
			for (int i = 0; i < keyar.Length; i++)
			{
				myCalcRonri mcr = new myCalcRonri(dr.ronri);
				mcr.CalcAnd += new myCalcRonri.myCalcRonriCalcAnd(mycr_CalcAnd);
				mcr.CalcOr += new myCalcRonri.myCalcRonriCalcAnd(mycr_CalcOr);
				for (int j = 0; j < dr.rpar.Count; j++)
				{
					byte[] tmp = KensakuFunc(bf,keyar[i],(string)dr.rpar[j]);
					mcr.SetObject(j,tmp);
				}
				// The first key's result becomes the accumulator, and later results are ORed into
				// it.
				if (ret == null)
				{
					ret = (byte[])mcr.GoCalc();
				}
				else
				{
					byte[] ret2 = (byte[])mcr.GoCalc();
					bf.bm_or(ret,ret2,0);
				}
			}
			return ret;
		}
		/// <summary>
		/// Per-ks variant that returns KsMapInfo maps whose bit j is contentsar index j. The
		/// full-text and zindex branches rebuild m_cdlst through GetCdList as a side effect.
		/// </summary>
		public ArrayList Kensaku(string keys,string dat,string dat1)
		{
			ArrayList ret = new ArrayList();
			string[] keyar = keys.Split(new char[] {'/'});
			for (int i = 0; i < keyar.Length; i++)
			{
				if (keyar[i] == "全文")
				{
					byte[] tret = KaniKensaku(m_zidxpath,dat);
					if (tret != null)
					{
						ByteFunc bf = new ByteFunc();
						ArrayList cdlist = GetCdList("",null,null,10000);
						int cnt = 0;
						for (int j = 0; j < cdlist.Count; j++)
						{
							MainInfo mi = (MainInfo)cdlist[j];
							// Records whose si contains "欠" are skipped, and cnt counts only the
							// rest. This matches MakeKaniIndex, which skips the same records when
							// building the index.
							if (IsKetuban(mi) == false)
							{
								if (bf.bm_qus(tret,cnt) == 1)
								{
									PCdrom.KsMapInfo kmi = GetKsMapInfoByKs(ret,mi.ks);
									if (kmi == null)
									{
										CdKsInfo ks1 = GetKsInfo(mi.ks);
										kmi = new KsMapInfo(ks1.ks,ks1.contentsar.Count);
										ret.Add(kmi);
									}
									// ksno, set by GetCdList, is the record's index in its
									// contentsar.
									bf.bm_set(kmi.map,mi.ksno);
								}
								cnt++;
							}
						}
					}
				}
				else if (keyar[i] == "zindex")
				{
					byte[] tret = DataKensaku(dat);
					if (tret != null)
					{
						ByteFunc bf = new ByteFunc();
						ArrayList cdlist = GetCdList("",null,null,10000);
						int cnt = 0;
						for (int j = 0; j < cdlist.Count; j++)
						{
							MainInfo mi = (MainInfo)cdlist[j];
							if (IsKetuban(mi) == false)
							{
								if (bf.bm_qus(tret,cnt) == 1)
								{
									PCdrom.KsMapInfo kmi = GetKsMapInfoByKs(ret,mi.ks);
									if (kmi == null)
									{
										CdKsInfo ks1 = GetKsInfo(mi.ks);
										kmi = new KsMapInfo(ks1.ks,ks1.contentsar.Count);
										ret.Add(kmi);
									}
									bf.bm_set(kmi.map,mi.ksno);
								}
								cnt++;
							}
						}
					}
				}
				else
				{
					// Every ks gets a map even without hits. Each further key adds another map for
					// the same ks rather than merging into the existing one.
					for (int j = 0; j < ksar.Count; j++)
					{
						CdKsInfo ks = (CdKsInfo)ksar[j];
						// ここで自分の種別毎にする
						PCdrom.KsMapInfo kmi = new PCdrom.KsMapInfo(ks.ks,ks.contentsar.Count);
						KensakuKs(kmi.map,ks,keyar[i],dat,dat1);
						ret.Add(kmi);
					}
				}
			}
			return ret;
		}
		/// <summary>
		/// A per-ks bitmap of cnt/8+1 bytes: 16 records give 3 bytes and 0 records give 1. When cnt
		/// is a positive multiple of 8, this is one byte more than GetAllMap allocates.
		/// </summary>
		public class KsMapInfo
		{
			public byte[] map;
			public string ks = "";
			public KsMapInfo(string lks,int cnt)
			{
				ks = lks;
				map = new byte[cnt / 8 + 1];
				for (int i = 0; i < map.Length; i++)
				{
					map[i] = 0;
				}
			}
			/// <summary>
			/// Copies lmap byte by byte, so the new map does not share storage with it; Clone
			/// relies on this.
			/// </summary>
			public KsMapInfo(string lks,byte[] lmap)
			{
				ks = lks;
				map = new byte[lmap.Length];
				for (int i = 0; i < map.Length; i++)
				{
					map[i] = lmap[i];
				}
			}
			public PCdrom.KsMapInfo Clone()
			{
				PCdrom.KsMapInfo kmi = new KsMapInfo(ks,map);
				return kmi;
			}
		}
		public PCdrom.KsMapInfo GetKsMapInfoByKs(System.Collections.ArrayList kmar,string ks)
		{
			for (int i = 0; i < kmar.Count; i++)
			{
				PCdrom.KsMapInfo kmi = (PCdrom.KsMapInfo)kmar[i];
				if (kmi.ks == ks)
				{
					return kmi;
				}
			}
			return null;
		}
		/// <summary>
		/// Keeps only ks present in both lists. Each kept map is ret1's own object, ANDed in place,
		/// so ret1's maps change too.
		/// </summary>
		public System.Collections.ArrayList ByteAnd(System.Collections.ArrayList ret1,System.Collections.ArrayList ret2)
		{
			System.Collections.ArrayList ret = new ArrayList();
			ByteFunc bf = new ByteFunc();
			for (int i = 0; i < ret1.Count; i++)
			{
				PCdrom.KsMapInfo kmi1 = (PCdrom.KsMapInfo)ret1[i];
				PCdrom.KsMapInfo kmi2 = GetKsMapInfoByKs(ret2,kmi1.ks);
				if (kmi2 != null)
				{
					bf.bm_and(kmi1.map,kmi2.map,0);
					ret.Add(kmi1);
				}
			}
			return ret;
		}
		/// <summary>
		/// Union by ks. For a ks in both lists, the maps are ORed into ret1's object; a ks in only
		/// one list is passed through as the same object.
		/// </summary>
		public System.Collections.ArrayList ByteOr(System.Collections.ArrayList ret1,System.Collections.ArrayList ret2)
		{
			System.Collections.ArrayList ret = new ArrayList();
			ByteFunc bf = new ByteFunc();
			for (int i = 0; i < ret1.Count; i++)
			{
				PCdrom.KsMapInfo kmi1 = (PCdrom.KsMapInfo)ret1[i];
				PCdrom.KsMapInfo kmi2 = GetKsMapInfoByKs(ret2,kmi1.ks);
				if (kmi2 != null)
				{
					bf.bm_or(kmi1.map,kmi2.map,0);
					ret.Add(kmi1);
				}
				else
				{
					ret.Add(kmi1);
				}
			}
			for (int i = 0; i < ret2.Count; i++)
			{
				PCdrom.KsMapInfo kmi2 = (PCdrom.KsMapInfo)ret2[i];
				PCdrom.KsMapInfo kmi1 = GetKsMapInfoByKs(ret1,kmi2.ks);
				if (kmi1 == null)
				{
					ret.Add(kmi2);
				}
			}
			return ret;
		}
		public int GetCountByKsMapArray(System.Collections.ArrayList ksmar)
		{
			ByteFunc bf = new ByteFunc();
			int cnt = 0;
			for (int i = 0; i < ksmar.Count; i++)
			{
				PCdrom.KsMapInfo kmi = (PCdrom.KsMapInfo)ksmar[i];
				cnt = cnt + bf.bm_count(kmi.map,0);
			}
			return cnt;
		}
		/// <summary>
		/// Returns the m_cdlst entries whose bits are set, in m_cdlst order.
		/// </summary>
		public System.Collections.ArrayList GetList(byte[] map)
		{
			ArrayList ret = new ArrayList();
			ByteFunc bf = new ByteFunc();
			for (int i = 0; i < m_cdlst.Count; i++)
			{
				if (bf.bm_qus(map,i) == 1)
				{
					ret.Add(m_cdlst[i]);
				}
			}

			return ret;
		}
		/// <summary>
		/// Rebuilds m_cdlst from the ks named in kss ("" means all) whose mi.kstype is below mtype,
		/// setting each record's ksno to its contentsar index. A non-null key returns the empty
		/// list without filling it.
		/// </summary>
		public ArrayList GetCdList(string kss,string key,string data,int mtype)
		{
			m_cdlst = new ArrayList();
			int alls = 0;
			if (kss == "")
			{
				alls = 1;
			}
			if (key == null)
			{
				for (int i = 0; i < ksar.Count; i++)
				{
					CdKsInfo cki = (CdKsInfo)ksar[i];
					if (alls == 1 || StringUtil.IsAttrs(kss,cki.ks))
					{
						for (int j = 0; j < cki.contentsar.Count; j++)
						{
							MainInfo mi = (MainInfo)cki.contentsar[j];
							if (mi.kstype < mtype)
							{
								mi.ksno = j;
								m_cdlst.Add(mi);
							}
						}
					}
				}
				return m_cdlst;
			}
			return m_cdlst;
		}
		/// <summary>
		/// ditems is a comma-separated list of "code|..." items; only the code before '|' is used.
		/// Each row is code, "", Type and Name from PCdrom.xml.
		/// </summary>
		public string[][] GetPathInfo(string ditems)
		{
			string[] tars = ditems.Split(new char[] {','});
			string[] pathar = new string[tars.Length];
			for (int i = 0; i < pathar.Length; i++)
			{
				string[] ars = tars[i].Split(new char[] {'|'});
				pathar[i] = ars[0];
			}
			string[][] ret = new string[pathar.Length][];
			for (int i = 0; i < ret.Length; i++)
			{
				XmlNode keyNode = GetKeyNode(pathar[i]);
				ret[i] = new string[4];
				ret[i][0] = pathar[i];
				ret[i][1] = "";
				ret[i][2] = XmlUtil.GetInnerText(keyNode,"Type","");
				ret[i][3] = XmlUtil.GetInnerText(keyNode,"Name","");
			}
			return ret;
		}
		/// <summary>
		/// With paths, each row is "table.path", "", Type and Name. With null paths, every Keys
		/// child of PCdrom.xml gives a row from its code. Returns null when neither applies.
		/// </summary>
		public string[][] GetPathInfo(string table,string[] paths,int mc)
		{
			string[][] ret = null;
			if (paths != null)
			{
				ret = new string[paths.Length][];
				for (int i = 0; i < ret.Length; i++)
				{
					ret[i] = new string[4];
					ret[i][0] = table + "." + paths[i];
					ret[i][1] = "";
					ret[i][2] = GetKeyType(paths[i]);
					ret[i][3] = GetKeyName(paths[i]);
				}
			}
			else
			{
				if (m_topNode != null)
				{
					XmlNode pNode = m_topNode.SelectSingleNode("Keys");
					ret = new string[pNode.ChildNodes.Count][];
					for (int i = 0; i < pNode.ChildNodes.Count;i++)
					{
						ret[i] = new string[4];
						ret[i][0] = XmlUtil.GetInnerText(pNode.ChildNodes[i],"code","");
						ret[i][1] = "";
						ret[i][2] = XmlUtil.GetInnerText(pNode.ChildNodes[i],"Type","");
						ret[i][3] = XmlUtil.GetInnerText(pNode.ChildNodes[i],"Name","");
					}
				}
			}
			return ret;
		}
		public CdKsInfo GetKsInfo(string ks)
		{
			for (int i = 0; i < ksar.Count; i++)
			{
				CdKsInfo cki = (CdKsInfo)ksar[i];
				if (cki.ks == ks)
				{
					return cki;
				}
			}
			return null;
		}
		/// <summary>
		/// Writes one row per set bit of kmi.map into ret, starting at index si; bit k is
		/// cki.contentsar[k]. ret must have room for all of them, and GetDatasByMap sizes it.
		/// </summary>
		public void SetDatas(ByteFunc bf,PCdrom.KsMapInfo kmi,string[][] ret,int si,string[][] paths)
		{
			int ic = si;
			int k;
			CdKsInfo cki = GetKsInfo(kmi.ks);
			if (cki != null)
			{
				for (k = 0; k < kmi.map.Length*8; k++)
				{
					if (bf.bm_qus(kmi.map,k) == 1)
					{
						ret[ic] = new string[paths.Length];
						MainInfo mi = (MainInfo)cki.contentsar[k];
						SetDatasByMainInfo(ret[ic],mi,paths);
						ic = ic + 1;
					}
				}
			}
		}
		/// <summary>
		/// One row of a document for paths of GetPathInfo ("main.wpn", "keys.IC" or a key code):
		/// its main field or its key data, several values joined by tabs.
		/// </summary>
		public void SetDatasByMainInfo(string[] dat,MainInfo mi,string[][] paths)
		{
			for (int i = 0; i < paths.Length; i++)
			{
				// The part after the first '.' picks the field; for example, "keys.IC" gives "IC".
				// A path without '.' is used whole, because IndexOf gives -1.
				string key = paths[i][0].Substring(paths[i][0].IndexOf('.') + 1);
				ArrayList ar = new ArrayList();
				switch (key)
				{
					case "bk": ar.Add(mi.bk); break;
					case "pn": ar.Add(mi.pn); break;
					case "wpn": ar.Add(mi.wpn); break;
					case "an": ar.Add(mi.an); break;
					case "title": ar.Add(mi.title); break;
					case "file": ar.Add(mi.file); break;
					case "ks": ar.Add(mi.ks); break;
					case "cdno": ar.Add(mi.dvdno.ToString()); break;
					case "hdate": ar.Add(hdate); break;
					case "dockey": ar.Add(mi.ks + "@" + mi.file); break;
					case "fimg": ar.Add(mi.fimg.ToString()); break;
					// sis and ipcs use the record's own lists. ToArray copies them before joining,
					// and the cast requires every element to be a string.
					case "sis": ar = mi.si; break;
					case "ipcs": ar = mi.ipc; break;
					case "pas":
						foreach (CdPaInfo pa in mi.pa)
						{
							ar.Add(pa.name);
						}
						break;
					// Any other name is looked up as key data attached by SetKeyToContent. If
					// there is none, the field is an empty string.
					default:
						MainKeyInfo mki = mi.GetMainKeyInfo(key);
						if (mki != null)
						{
							ar = mki.datar;
						}
						break;
				}
				dat[i] = String.Join("\t", (string[])ar.ToArray(typeof(string)));
			}
		}
		/// <summary>
		/// The ksar parameter is a KsMapInfo list, not the field. Rows are grouped by map, each
		/// group starting where the previous map's set-bit count ended.
		/// </summary>
		public string[][] GetDatasByMap(string[][] paths,ArrayList ksar)
		{
			ByteFunc bf = new ByteFunc();
			int cnt = GetCountByKsMapArray(ksar);
			string[][] ret = new string[cnt][];
			int i;
			int si = 0;
			for (i = 0; i < ksar.Count; i++)
			{
				PCdrom.KsMapInfo kmi = (PCdrom.KsMapInfo)ksar[i];
				SetDatas(bf,kmi,ret,si,paths);
				si = si + bf.bm_count(kmi.map,0);
			}
			return ret;
		}
		/// <summary>
		/// Global-map variant: bit i selects m_cdlst[i].
		/// </summary>
		public string[][] GetDatasByMap(string[][] paths,byte[] map)
		{
			ByteFunc bf = new ByteFunc();
			int cnt = bf.bm_count(map,0);
			string[][] ret = new string[cnt][];
			int i;
			int ic = 0;
			for (i = 0; i < map.Length * 8; i++)
			{
				if (bf.bm_qus(map,i) == 1)
				{
					ret[ic] = new string[paths.Length];
					MainInfo mi = (MainInfo)m_cdlst[i];
					SetDatasByMainInfo(ret[ic],mi,paths);
					ic++;
				}
			}
			return ret;
		}
		/// <summary>
		/// Appends the record for each set bit of kmi.map, in index order. An unknown ks adds
		/// nothing.
		/// </summary>
		public void SetMainInfos(ByteFunc bf,PCdrom.KsMapInfo kmi,ArrayList ret, int si)
		{
			int ic = si;
			int k;
			CdKsInfo cki = GetKsInfo(kmi.ks);
			if (cki != null)
			{
				for (k = 0; k < kmi.map.Length*8; k++)
				{
					if (bf.bm_qus(kmi.map,k) == 1)
					{
						MainInfo mi = (MainInfo)cki.contentsar[k];
						ret.Add(mi);
						ic = ic + 1;
					}
				}
			}
		}
		/// <summary>
		/// The argument is a global bitmap over m_cdlst, despite its name.
		/// </summary>
		public ArrayList GetMainInfos(byte[] ksar)
		{
			ByteFunc bf = new ByteFunc();
			ArrayList ret = new ArrayList();
			for (int i = 0; i < m_cdlst.Count; i++)
			{
				if (bf.bm_qus(ksar,i) == 1)
				{
					MainInfo mi = (MainInfo)m_cdlst[i];
					ret.Add(mi);
				}
			}
			return ret;
		}
		public string GetPatPath(string ks,int kstype,string file)
		{
			MainInfo mi = new MainInfo();
			mi.ks = ks;
			mi.kstype = kstype;
			mi.file = file;
			string ret = mi.GetPatPath(m_dn, m_pver);
			return ret;
		}
		/// <summary>
		/// Returns true when any si entry is exactly "欠". MakeKaniIndex and the per-ks Kensaku skip
		/// such records.
		/// </summary>
		public bool IsKetuban(MainInfo mi)
		{
			for (int i = 0; i < mi.si.Count; i++)
			{
				if ((string)mi.si[i] == "欠")
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Decodes with the system default encoding and parses the text; for example, the bytes
		/// "045" give 45. Anything that does not parse gives -1.
		/// </summary>
		public int CnvToInt(byte[] buf)
		{
			int ret = -1;
			try
			{
				string str = System.Text.Encoding.Default.GetString(buf);
				ret = System.Convert.ToInt32(str);
			}
			catch
			{
			}
			return ret;
		}
		/// <summary>
		/// Returns the Name of the first Keys/Key whose code equals key, or "" when there is none
		/// or PCdrom.xml is not loaded.
		/// </summary>
		public string GetKeyName(string key)
		{
			string ret = "";
			if (m_topNode != null)
			{
				XmlNode node = m_topNode.SelectSingleNode("Keys/Key/code[.='" + key + "']/../Name");
				if (node != null)
				{
					ret = node.InnerText;
				}
			}
			return ret;
		}
		public string GetKeyType(string key)
		{
			string ret = "";
			if (m_topNode != null)
			{
				XmlNode node = m_topNode.SelectSingleNode("Keys/Key/code[.='" + key + "']/../Type");
				if (node != null)
				{
					ret = node.InnerText;
				}
			}
			return ret;
		}
		public XmlNode GetKeyNode(string key)
		{
			if (m_topNode != null)
			{
				XmlNode node = m_topNode.SelectSingleNode("Keys/Key[code='" + key + "']");
				return node;
			}
			return null;
		}
		public string[] GetKeyData(string key)
		{
			string[] ret = GetKeyData(key,null);
			return ret;
		}
		/// <summary>
		/// 指定のキーデータ一覧を取得する
		/// </summary>
		/// <param name="key"></param>
		/// <param name="dat"></param>
		/// <returns></returns>
		public string[] GetKeyData(string key,string dat)
		{
			string[] ret = null;
			HTable tmp = new HTable();
		
			Regcmp rc = new Regcmp();
			if (key == "ks")
			{
				for (int i = 0; i < ksar.Count;i++)
				{
					CdKsInfo cki = (CdKsInfo)ksar[i];
					if (cki.kshts < 100 && cki.contentsar.Count > 0)
					{
						if (dat == null)
						{
							tmp.HTableAdd(cki.ks,cki.ks);
						}
						else if (rc.miRegcmp(dat,cki.ks) == 0)
						{
							tmp.HTableAdd(cki.ks,cki.ks);
						}
					}
				}
			}
			else if (key == "cdname")
			{
				if (dat == null)
				{
					tmp.HTableAdd(this.cdtype+this.hdate,this.cdtype+this.hdate);
				}
				else if (rc.miRegcmp(dat,this.cdtype+this.hdate) == 0)
				{
					tmp.HTableAdd(this.cdtype+this.hdate,this.cdtype+this.hdate);
				}
			}
			else
			{
				for (int i = 0; i < ksar.Count;i++)
				{
					CdKsInfo cki = (CdKsInfo)ksar[i];
					if (cki.kshts < 100)
					{
						CdKeyListInfo ckli = GetCdKeyListInfo(cki,key);
						if (ckli != null && ckli.ht != null)
						{
							for (int j = 0; j < ckli.ht.hsidx.Count;j++)
							{
								HTable.HTableObj hto = (HTable.HTableObj)ckli.ht.hsidx[j];
								if (dat == null)
								{
									tmp.HTableAdd(hto.key,hto.key);
								}
								else if (rc.miRegcmp(dat,hto.key) == 0)
								{
									tmp.HTableAdd(hto.key,hto.key);
								}
							}
						}
					}
				}
			}
			if (tmp.hsidx.Count > 0)
			{
				ret = new string[tmp.hsidx.Count];
				for (int i = 0; i < tmp.hsidx.Count; i++)
				{
					HTable.HTableDat dat1 = (HTable.HTableDat)tmp.hsidx[i];
					ret[i] = dat1.key;
				}
			}
			return ret;
		}
		/// <summary>
		/// Like GetKeyData, but it can truncate each value to dlen characters (dlen 4 turns
		/// "20010203" into "2001"). With gmap, it keeps only values linked to at least one document
		/// whose global bit is set. "cdno" returns hdate.
		/// </summary>
		public string[] GetKeyAllData(string ktype,string key,int dlen,byte[] gmap)
		{
			string[] ret = null;
			HTable tmp = new HTable();
			ByteFunc bf = new ByteFunc();
			int mapp = 0;
			if (key == "hdate")
			{
				string date = hdate;
				if (dlen > -1)
				{
					date = date.Substring(0,dlen);
				}
				tmp.HTableAdd(date,null);
			}
			else if (key == "cdno")
			{
				tmp.HTableAdd(this.hdate,null);
			}

			else if (key == "ks")
			{
				for (int i = 0; i < ksar.Count;i++)
				{
					CdKsInfo ks = (CdKsInfo)ksar[i];
					tmp.HTableAdd(ks.ks,null);
				}
			}
			else
			{
				for (int i = 0; i < ksar.Count;i++)
				{
					CdKsInfo cki = (CdKsInfo)ksar[i];
					if (cki.kshts < 100)
					{
						CdKeyListInfo ckli = GetCdKeyListInfo(cki,key);
						if (ckli != null && ckli.ht != null)
						{
							for (int j = 0; j < ckli.ht.hsidx.Count;j++)
							{
								HTable.HTableObj hto = (HTable.HTableObj)ckli.ht.hsidx[j];
								int fnd = 1;
								if (gmap != null)
								{
									fnd = 0;
									for (int k = 0; k < hto.objs.Count; k++)
									{
										DocPtr[] dp = (DocPtr[])hto.objs[k];
										if (dp != null)
										{
											for (int m = 0; m < dp.Length; m++)
											{
												if (dp[m].ptr > -1)
												{
													// The global bit is the contentsar index plus mapp,
													// the running total of earlier ks with kshts below
													// 100; this is the same layout KensakuFunc uses.
													if (bf.bm_qus(gmap,dp[m].ptr+mapp) == 1)
													{
														fnd = 1;
													}
												}
											}
										}
									}
								}
								if (fnd == 1)
								{
									string data = hto.key;
									if (dlen > -1)
									{
										data = data.Substring(0,dlen);
									}
									tmp.HTableAdd(data,null);
								}
							}
						}
						mapp = mapp + cki.contentsar.Count;
					}
				}
			}
			if (tmp.hsidx.Count > 0)
			{
				ret = new string[tmp.hsidx.Count];
				for (int i = 0; i < tmp.hsidx.Count; i++)
				{
					HTable.HTableDat dat1 = (HTable.HTableDat)tmp.hsidx[i];
					ret[i] = dat1.key;
				}
			}
			return ret;
		}
		/// <summary>
		/// Builds the full-text index only when its folder for GetCdTohId is missing, and returns true
		/// either way. Remove the folder to rebuild.
		/// </summary>
		public bool MakeKaniIndex()
		{
			string fdir = m_zidxpath;
			string cid = GetCdTohId();
			if (!System.IO.Directory.Exists(fdir+@"\"+cid))
			{
				System.IO.Directory.CreateDirectory(fdir+@"\"+cid);
				PosInfo pi = new PosInfo();
				// LoadXsl runs only when m_pver is 1.
				if (m_pver == 1)
				{
					pi.LoadXsl(m_xslpath,"-ShowText");
				}
				gProDB cdb = new gProDB(fdir,cid);
				cdb.BeginTohCd(-1,Count,4,"");
				// Documents are added in GetCdList order, skipping "欠" records and those with no
				// .xml file. The indexed text is the XML document's InnerText.
				ArrayList clist = GetCdList("",null,null,10000);
				for (int j = 0; j < clist.Count; j++)
				{
					MainInfo mi = (MainInfo)clist[j];
					if (IsKetuban(mi) == false)
					{
						string cPath = mi.GetPatPath(m_dn,m_pver);
						if (System.IO.File.Exists(cPath + ".xml"))
						{
							XmlDocument doc = new XmlDocument();
							doc.Load(cPath + ".xml");
							int eno = cdb.GetAddFileNo();
							cdb.AddFile(m_dn,"",mi.ks,mi.file,doc.InnerText,eno);
						}
					}
				}
				cdb.EndTohCd();
			}
			return true;
		}
		/// <summary>
		/// Searches the zindex database under m_dn, sized by the record count from GetCdList, which
		/// also rebuilds m_cdlst.
		/// </summary>
		public byte[] DataKensaku(string moji)
		{
			ArrayList pl = GetCdList("",null,null,10000);
			gProDB dbp = new gProDB(m_dn,"zindex");
			byte[] mapp = dbp.Kensaku(moji,null,pl.Count,null,null,pl.Count,0);
			return mapp;
		}
		/// <summary>
		/// Searches the full-text database under zdn named by GetCdTohId, the folder MakeKaniIndex
		/// creates, sized by Count. GetCdList is also called and rebuilds m_cdlst.
		/// </summary>
		public byte[] KaniKensaku(string zdn,string moji)
		{
			ByteFunc bf = new ByteFunc();
			ArrayList pl = GetCdList("",null,null,10000);
			gProDB dbp = new gProDB(zdn,GetCdTohId());
			int[] ids = null;
			byte[] mapp = dbp.KensakuCd(moji,"cd",ids,Count);
			return mapp;
		}
		/// <summary>
		/// Returns XML describing a linked file. link is "name.ext", and ext picks the case: "app"
		/// puts the file text in Nai; "xml" lists, under Files, the img-format and file attributes
		/// of each child of /jp:sequence-list/p; "pdf" only names the file. A link without '.'
		/// throws at strs[1].
		/// </summary>
		public string GetSansyouData(string ks,string file,string link,int amen)
		{
			System.Xml.XmlDocument doc = new XmlDocument();
			doc.LoadXml(@"<?xml version=""1.0"" encoding=""Shift_JIS""?><top><Type/><File/><Nai/><Files/></top>");
			MainInfo mi = new MainInfo();
			mi.ks = ks;
			mi.file = file;
			string ddn = mi.GetPatPath(m_dn,m_pver);
			char[] cs = new char[1];
			cs[0] = '.';
			string[] strs = link.Split(cs);
			if (strs[1] == "app")
			{
				string appath = "";
				// amen 0 looks in ddn\name and amen 1 in ddn\AMEN00001\name. Any other amen leaves
				// the path empty, which File.Exists rejects.
				if (amen == 0)
				{
					appath = ddn + "\\" + strs[0] + "\\" + link;
				}
				else if (amen == 1)
				{
					appath = ddn + "\\AMEN00001\\" + strs[0] + "\\" + link;
				}
				// A link whose full resolved path lies outside ddn is ignored, as IsUnderFolder
				// checks.
				if (System.IO.File.Exists(appath) && IsUnderFolder(ddn, appath))
				{
					StringUtil hs = new StringUtil();
					string data = hs.ReadFileString(appath);
					XmlNode node = doc.SelectSingleNode("/top/Nai");
					node.InnerText = data; 
					node = doc.SelectSingleNode("/top/Type");
					node.InnerText = "App"; 
					node = doc.SelectSingleNode("/top/File");
					node.InnerText = link; 
				}
			}
			else if (strs[1] == "xml")
			{
				string xpath = "";
				if (amen == 0)
				{
					xpath = ddn + "\\" + strs[0] + "\\" + link;
				}
				else if (amen == 1)
				{
					xpath = ddn + "\\AMEN00001\\" + strs[0] + "\\" + link;
				}
				if (System.IO.File.Exists(xpath) && IsUnderFolder(ddn, xpath))
				{
					XmlNode node = doc.SelectSingleNode("/top/Type");
					node.InnerText = "Xml"; 
					node = doc.SelectSingleNode("/top/Files");
					// 読み込んで画像情報だけ取り出してデータを作成する
					XmlDocument mdoc = new XmlDocument();
					mdoc.Load(xpath);
					XmlNamespaceManager mgr = new System.Xml.XmlNamespaceManager(mdoc.NameTable);
					mgr.AddNamespace("jp",@"http://www.jpo.go.jp");
					XmlNode xnode = mdoc.SelectSingleNode("/jp:sequence-list/p",mgr);

					if (xnode != null)
					{
						for (int k = 0; k < xnode.ChildNodes.Count; k++)
						{
							XmlNode fnode = doc.CreateNode(XmlNodeType.Element,"File","");
							XmlAttribute attr = xnode.ChildNodes[k].Attributes["img-format"];
							if (attr != null)
							{
								XmlUtil.SetInnerText(fnode,"Format",attr.Value);
							}
							attr = xnode.ChildNodes[k].Attributes["file"];
							if (attr != null)
							{
								XmlUtil.SetInnerText(fnode,"Name",attr.Value);
							}
							node.AppendChild(fnode);
						}
					}
				}
			}
			else if (strs[1] == "pdf")
			{
				// PDF links are resolved against the parent of the document folder; for example,
				// "x.pdf" becomes that parent's path plus "\x.pdf".
				System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(ddn);
				string appath = di.Parent.FullName + "\\" + link;
				if (System.IO.File.Exists(appath) && IsUnderFolder(di.Parent.FullName, appath))
				{
					XmlNode node = doc.SelectSingleNode("/top/Type");
					node.InnerText = "Pdf"; 
					node = doc.SelectSingleNode("/top/File");
					node.InnerText = link; 
				}
			}
			return doc.OuterXml;
		}
		/// <summary>
		/// Reads name from ddn\&lt;part of link before '.'&gt;\. Returns null when the file is
		/// missing or resolves outside ddn.
		/// </summary>
		public byte[] GetSansyouImage(string ks,string file,string link,string name,int amen)
		{
			byte[] data = null;
			MainInfo mi = new MainInfo();
			mi.ks = ks;
			mi.file = file;
			string ddn = mi.GetPatPath(m_dn,m_pver);
			char[] cs = new char[1];
			cs[0] = '.';
			string[] strs = link.Split(cs);
			string appath = ddn + "\\" + strs[0] + "\\" + name;
			if (System.IO.File.Exists(appath) && IsUnderFolder(ddn, appath))
			{
				StringUtil hs = new StringUtil();
				data = hs.ReadFileByte(appath);
			}
			return data;
		}
		/// <summary>
		/// Reads link from the document folder's parent. Returns null when the file is missing or
		/// resolves outside that folder.
		/// </summary>
		public byte[] GetSansyouPdf(string ks,string file,string link)
		{
			byte[] data = null;

			MainInfo mi = new MainInfo();
			mi.ks = ks;
			mi.file = file;
			string ddn = mi.GetPatPath(m_dn,m_pver);
			System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(ddn);
			string appath = di.Parent.FullName + "\\" + link;
			if (System.IO.File.Exists(appath) && IsUnderFolder(di.Parent.FullName, appath))
			{
				StringUtil hs = new StringUtil();
				data = hs.ReadFileByte(appath);
			}
			return data;
		}
		public static bool IsUnderFolder(string baseDir, string path)
		{
			try
			{
				// The root gets exactly one trailing separator, so "C:\doc" accepts "C:\doc\x" but
				// not "C:\docs\x". The comparison ignores case.
				string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string full = Path.GetFullPath(path);
				return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				// Paths that GetFullPath cannot resolve count as outside.
				return false;
			}
		}
	}
}
