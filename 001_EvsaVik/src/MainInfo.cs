/*
 * Holds one record's fields and turns them into an output line. The record is built either empty
 * or from a string array whose list columns are XML fragments. MakeTitle(su, pver, ref pos, pr,
 * mkver, enc) asks GetTitleLen for the predicted size. While that size reaches the limit, it drops
 * an ipc entry, shortens title or drops a pa entry, then calls the positional MakeTitle with the
 * remaining counts. GetPatPath and OutPatPath build nested directory paths by grouping the
 * trailing digits of file into buckets. GetItemData joins the fields chosen by key into
 * CRLF-separated text, and Clone copies a record with new lists.
 */
using System;
using System.Text;
using System.Collections;
using System.Xml;

namespace EvsaVik
{
	public class MainInfo
	{
		/// <summary>
		/// These start at -1; the array constructor sets dbno, and sets dvdno only when its column
		/// parses as an integer.
		/// </summary>
		public int Id = -1;
		public int dvdno = -1;
		public int dbno = -1;
		public string bk;
		public string pn;
		public string wpn;
		public string pd;
		public string an;
		public string ad;
		public string title;
		public string file;
		public string eban;
		/// <summary>
		/// si and ipc hold strings and pa holds CdPaInfo objects; MakeTitle, GetPaLength, GetAr and
		/// Clone cast the items to those types.
		/// </summary>
		public ArrayList si;
		public ArrayList ipc;
		public ArrayList pa;
		public int pos;
		public string ks;
		public int kstype;
		public int ksno;
		public int kssno;
		public string dockey = "";
		/// <summary>
		/// Searched by GetMainKeyInfo, which casts each item to MainKeyInfo.
		/// </summary>
		public ArrayList keyar = new ArrayList();
		public int fimg = -1;
		public object Tag;

		/// <summary>
		/// Sets every string to "" and every list to empty, so serialization can read them without
		/// null checks; Clone depends on this because it adds items into the new instance's lists.
		/// </summary>
		public MainInfo()
		{
			this.bk = "";
			this.si = new ArrayList();
			this.pn = "";
			this.wpn = "";
			this.pd = "";
			this.an = "";
			this.ad = "";
			this.title = "";
			this.ipc = new ArrayList();
			this.pa = new ArrayList();
			this.pos = 0;
			this.file = "";
			this.eban = "";
			this.ks = "";
			this.kstype = -1;
			this.ksno = 0;
		}
		/// <summary>
		/// Reads columns by index: 2 dbno, 3 bk, 4 both pn and wpn, 5 an, 6 title, 7 file, 8 ks, 9
		/// to 11 XML lists, 12 dvdno, 15 dockey, 16 fimg. The array needs at least 17 elements, and
		/// column 2 must be numeric because its conversion is not caught.
		/// </summary>
		public MainInfo(string[] dat)
		{
			this.dbno = System.Convert.ToInt32(dat[2]);
			this.bk = dat[3];
			this.pn = dat[4];
			this.wpn = dat[4];
			this.pd = "";
			this.an = dat[5];
			this.ad = "";
			this.title = dat[6];
			this.si = new ArrayList();
			// The column is a run of sibling elements with no root, so it is wrapped in <top>, and
			// each child's InnerText becomes one entry; "<a>X</a><a>Y</a>" gives "X" and "Y".
			if (dat[9] != "") {
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top>" + dat[9] + "</top>");
				XmlNode top = doc.SelectSingleNode("/top");
				for (int i = 0; i < top.ChildNodes.Count; i++) {
					this.si.Add(top.ChildNodes[i].InnerText);
				}
			}
			this.ipc = new ArrayList();
			if (dat[10] != "") {
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top>" + dat[10] + "</top>");
				XmlNode top = doc.SelectSingleNode("/top");
				for (int i = 0; i < top.ChildNodes.Count; i++) {
					this.ipc.Add(top.ChildNodes[i].InnerText);
				}
			}
			this.pa = new ArrayList();
			// Each child element becomes a CdPaInfo, with "" passed to XmlUtil.GetInnerText as the
			// fallback for a missing co, name or num.
			if (dat[11] != "") {
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<?xml version=\"1.0\" encoding=\"Shift_JIS\"?><top>" + dat[11] + "</top>");
				XmlNode top = doc.SelectSingleNode("/top");
				for (int i = 0; i < top.ChildNodes.Count; i++) {
					CdPaInfo pa = new CdPaInfo();
					pa.co = XmlUtil.GetInnerText(top.ChildNodes[i], "co", "");
					pa.name = XmlUtil.GetInnerText(top.ChildNodes[i], "name", "");
					pa.num = XmlUtil.GetInnerText(top.ChildNodes[i], "num", "");
					this.pa.Add(pa);
				}
			}
			this.ks = dat[8];
			this.file = dat[7];
			// A failed conversion is swallowed, so dvdno and fimg stay at -1.
			try {
				this.dvdno = System.Convert.ToInt32(dat[12]);
			}
			catch {
			}
			this.dockey = dat[15];
			try {
				this.fimg = System.Convert.ToInt32(dat[16]);
			}
			catch {
			}
		}

		/// <summary>
		/// Linear search that returns the first entry whose key matches, or null.
		/// </summary>
		public MainKeyInfo GetMainKeyInfo(string key)
		{
			for (int i = 0; i < this.keyar.Count; i++) {
				MainKeyInfo ar = (MainKeyInfo)this.keyar[i];
				if (ar.key == key) {
					return ar;
				}
			}

			return null;
		}

		/// <summary>
		/// Predicts the bytes MakeTitle writes for the first panum entries: a 2-digit length, co, a
		/// 3-digit length, name, and 11 bytes of num. For co of 4 bytes and name of 10 bytes that
		/// is 2+4+3+10+11 = 30. panum must not exceed pa.Count.
		/// </summary>
		public int GetPaLength(StringUtil su, int panum)
		{
			int len = 0;
			for (int i = 0; i < panum; i++) {
				CdPaInfo cp = (CdPaInfo)this.pa[i];
				len += 2 + su.GetStringLength(cp.co, su.mEncEUC) + 3 + su.GetStringLength(cp.name, su.mEncEUC) + 11;
			}

			return len;
		}

		/// <summary>
		/// A -1 in any ref argument means "use the full value". It is replaced in place so the
		/// caller's trimming loop keeps the actual count. The 36 covers the fixed fields of the
		/// three-digit-header layout with one si slot, plus CRLF. Two ipc entries, a 40-byte title
		/// and no pa give 36+40+3+40+2+0 = 121.
		/// </summary>
		public int GetTitleLen(StringUtil su, ref int ipcnum, ref int titlelen, ref int panum)
		{
			if (ipcnum == -1) {
				ipcnum = this.ipc.Count;
			}
			if (titlelen == -1) {
				titlelen = su.GetStringLength(this.title, su.mEncEUC);
			}
			if (panum == -1) {
				panum = this.pa.Count;
			}
			int len = 36 + (ipcnum * 20) + 3 + titlelen + 2 + this.GetPaLength(su, panum);
			return len;
		}

		/// <summary>
		/// Writes into a 10000-byte buffer and leaves pos at the end of the data, so the caller
		/// must use pos, not res.Length, as the length. The header at offset 0 is filled last with
		/// the total length.
		/// </summary>
		public byte[] MakeTitle(StringUtil su, int pver, int ipcnum, int titlelen, int panum, ref int pos, PatReki pr, string mkver, System.Text.Encoding enc)
		{
			byte[] res = new byte[10000];
			string t = "";

			// An empty mkver selects the layout with a 3-digit header; any other value selects a
			// 4-digit header and variable-length fields.
			if (mkver == "") {
				pos = 3;
			}
			else {
				pos = 4;
			}

			ByteFunc.SetString(this.bk, res, pos, 5);
			pos += 5;

			// The older layout keeps only the first si entry in 2 bytes, or two spaces; the newer
			// one writes a 2-digit count followed by every entry.
			if (mkver == "") {
				if (this.si.Count > 0) {
					ByteFunc.SetString(enc.GetBytes((string)this.si[0]), res, pos, 2);
					pos += 2;
				}
				else {
					ByteFunc.SetString("  ", res, pos, 2);
					pos += 2;
				}
			}
			else {
				ByteFunc.SetString(this.si.Count.ToString("00"), res, pos, 2);
				pos += 2;
				for (int i = 0; i < this.si.Count; i++) {
					ByteFunc.SetString(enc.GetBytes((string)this.si[i]), res, pos, 2);
					pos += 2;
				}
			}

			int f;
			f = 11;

			// For ks types 0 and 5, pn is converted with pr.CnvNumber between the two formats
			// shown, in opposite directions for the two layouts; other types pass through
			// unchanged.
			if (mkver == "") {
				if (pver == 1) {
					int ktype = PatUtil.GetKsType(this.ks, 2);
					if (ktype == 0) {
						t = pr.CnvNumber(this.pn, "", "", pr.YYYYHNNNNNN, pr.WYYHNNNNNN);
					}
					else if (ktype == 5) {
						t = pr.CnvNumber(this.pn, "", "", pr.WOYYYYSNNNNNN, pr.WOYYSNNNNNN);
					}
					else {
						t = this.pn;
					}
				}
				else {
					t = this.pn;
				}
				ByteFunc.SetString(enc.GetBytes(t), res, pos, f);
				pos += f;
			}
			else {
				if (pver == 0) {
					int ktype = PatUtil.GetKsType(this.ks, 2);
					if (ktype == 0) {
						t = pr.CnvNumber(this.pn, "", "", pr.WYYHNNNNNN, pr.YYYYHNNNNNN);
					}
					else if (ktype == 5) {
						t = pr.CnvNumber(this.pn, "", "", pr.WOYYSNNNNNN, pr.WOYYYYSNNNNNN);
					}
					else {
						t = this.pn;
					}
				}
				else {
					t = this.pn;
				}

				// The newer layout trims trailing spaces and writes a 2-digit length before the
				// number instead of a fixed 11 bytes.
				char[] tr = " ".ToCharArray();
				t = t.TrimEnd(tr);
				f = su.GetStringLength(t);
				ByteFunc.SetString(f.ToString("00"), res, pos, 2);
				pos += 2;
				ByteFunc.SetString(enc.GetBytes(t), res, pos, f);
				pos += f;
			}

			// an always takes 11 bytes. It is converted only for pver 1 in the older layout when
			// non-empty, or for pver 0 in the newer layout unless it is eleven spaces.
			if (mkver == "") {
				if (pver == 1) {
					if (this.an != "") {
						t = pr.CnvNumber(this.an, "", "", pr.AUTONUMBER, pr.WYYHNNNNNN);
					}
					else {
						t = this.an;
					}
				}
				else {
					t = this.an;
				}
			}
			else {
				if (pver == 0) {
					if (this.an == "           ") {
						t = "           ";
					}
					else {
						t = pr.CnvNumber(this.an, "", "", pr.WYYHNNNNNN, pr.YYYYHNNNNNN);
					}
				}
				else {
					t = this.an;
				}
			}

			ByteFunc.SetString(enc.GetBytes(t), res, pos, 11);
			pos += 11;
			ByteFunc.SetString(ipcnum.ToString("00"), res, pos, 2);
			pos += 2;
			// Each ipc entry takes 20 bytes. For pver 1 it is rebuilt as 2 characters, a space,
			// the next 15 characters and two spaces, which needs at least 17 characters.
			for (int i = 0; i < ipcnum; i++) {
				t = (string)this.ipc[i];
				if (pver == 1) {
					t = t.Substring(0, 2) + " " + t.Substring(2, 15) + "  ";
				}
				ByteFunc.SetString(t, res, pos, 20);
				pos += 20;
			}
			// The title length comes from GetTitleLen, so it is in the same units as the size
			// prediction.
			ByteFunc.SetString(titlelen.ToString("000"), res, pos, 3);
			pos += 3;
			ByteFunc.SetString(enc.GetBytes(this.title), res, pos, titlelen);
			pos += titlelen;
			ByteFunc.SetString(panum.ToString("00"), res, pos, 2);
			pos += 2;
			for (int i = 0; i < panum; i++) {
				CdPaInfo cp = (CdPaInfo)this.pa[i];
				int len;
				len = su.GetStringLength(cp.co, su.mEncEUC);
				ByteFunc.SetString(len.ToString("00"), res, pos, 2);
				pos += 2;
				ByteFunc.SetString(enc.GetBytes(cp.co), res, pos, len);
				pos += len;
				len = su.GetStringLength(cp.name, su.mEncEUC);
				ByteFunc.SetString(len.ToString("000"), res, pos, 3);
				pos += 3;
				ByteFunc.SetString(enc.GetBytes(cp.name), res, pos, len);
				pos += len;
				ByteFunc.SetString(enc.GetBytes(cp.num), res, pos, 11);
				pos += 11;
			}
			// The header then records pos; a 121-byte line gets "121", or "0121" in the newer
			// layout.
			ByteFunc.SetString("\r\n", res, pos, 2);
			pos += 2;
			if (mkver == "") {
				ByteFunc.SetString(pos.ToString("000"), res, 0, 3);
			}
			else {
				ByteFunc.SetString(pos.ToString("0000"), res, 0, 4);
			}

			return res;
		}

		/// <summary>
		/// Shortens title itself by 10 characters, so the record keeps the shorter title, and
		/// returns its new length. The title must have at least 10 characters or Substring throws.
		/// </summary>
		public int GetTrimTitle(StringUtil su, int tlen)
		{
			this.title = this.title.Substring(0, this.title.Length - 10);
			int ifz;
			ifz = su.GetStringLength(this.title, su.mEncEUC);
			return ifz;
		}

		/// <summary>
		/// flg 0 returns the first string, flg 1 returns "co,name" of the first CdPaInfo; an empty
		/// list or any other flg gives "".
		/// </summary>
		public string GetAr(System.Collections.ArrayList ar, int flg)
		{
			string s = "";
			if (flg == 0) {
				if (ar.Count > 0) {
					s = (string)ar[0];
				}
			}
			else if (flg == 1) {
				if (ar.Count > 0) {
					CdPaInfo cp = (CdPaInfo)ar[0];
					s = cp.co + "," + cp.name;
				}
			}

			return s;
		}

		/// <summary>
		/// pver 2 with an empty mkver bypasses the fixed layout and emits one comma-separated text
		/// line, with pos set to its byte count.
		/// </summary>
		public byte[] MakeTitle(StringUtil su, int pver, ref int pos, PatReki pr, string mkver, System.Text.Encoding enc)
		{
			byte[] res = null;

			if (pver == 2 && mkver == "") {
				string t;
				t = this.GetAr(this.si, 0) + "," + this.wpn + "," + this.GetAr(this.ipc, 0) + "," + this.title + "," + this.pd + "," + this.an
					+ "," + this.ad + "," + this.GetAr(this.pa, 1) + "\r\n";
				res = enc.GetBytes(t);
				pos = res.Length;
				return res;
			}

			int inum = -1;
			int tlen = -1;
			int panum = -1;
			int len = 0;
			int flg = 0;

			// The limit sits just under what the 3-digit or 4-digit header can hold.
			int mlen = (mkver == "") ? 997 : 9996;

			for (flg = 0; flg == 0; ) {
				len = this.GetTitleLen(su, ref inum, ref tlen, ref panum);
				if (len < mlen) {
					res = this.MakeTitle(su, pver, inum, tlen, panum, ref pos, pr, mkver, enc);
					flg = 1;
					break;
				}
				else {
					// Weighs the ipc count, title length / 20 and pa count * 2, then cuts the
					// largest. With inum 3, tlen 100 and panum 1 the weights are 3, 5 and 2, so
					// the title is trimmed; ties fall to dropping an ipc entry.
					int n1 = inum;
					int n2 = tlen / 20;
					int n3 = panum * 2;
					int n;
					n = 0;
					if (n2 > n1) {
						n = 1;
						if (n3 > n2) {
							n = 2;
						}
					}
					else if (n3 > n1) {
						n = 2;
					}

					if (n == 0) {
						inum--;
					}
					else if (n == 1) {
						tlen = this.GetTrimTitle(su, 10);
					}
					else if (n == 2) {
						panum--;
					}
				}
			}

			return res;
		}
		/// <summary>
		/// File "99999999" maps directly under ks. Otherwise the last 6 digits (8 for pver 1) are
		/// rounded down to the first number of their group of ten, giving three directory levels.
		/// For "AB000123" those levels are AB000001\AB000101\AB000121. Short or non-numeric names
		/// end in the catch and return "".
		/// </summary>
		public string GetPatPath(string dn, int pver)
		{
			string path = "";

			try {
				if (this.file == "99999999") {
					path = dn + "\\DOCUMENT\\" + this.ks + "\\" + this.file;
				}
				else if (pver == 0) {
					string fn = this.file.Substring(this.file.Length - 6, 6);
					int n = Convert.ToInt32(fn) - 1;
					n = ((int)(n / 10)) * 10 + 1;
					string p = n.ToString("000000");
					string p2 = p.Substring(0, 4) + "0" + p[5];
					string p3 = p.Substring(0, 3) + "00" + p[5];
					string t = this.file.Substring(0, this.file.Length - 6);
					path = dn + "\\DOCUMENT\\" + this.ks + "\\" + t + p3 + "\\" + t + p2 + "\\" + t + p + "\\" + this.file;
				}
				else if (pver == 1) {
					string fn = this.file.Substring(this.file.Length - 8, 8);
					int n = Convert.ToInt32(fn) - 1;
					n = ((int)(n / 10)) * 10 + 1;
					string p = n.ToString("00000000");
					string p2 = p.Substring(0, 6) + "0" + p[7];
					string p3 = p.Substring(0, 5) + "00" + p[7];
					string t = this.file.Substring(0, this.file.Length - 8);
					path = dn + "\\DOCUMENT\\" + this.ks + "\\" + t + p3 + "\\" + t + p2 + "\\" + t + p + "\\" + this.file;
				}
				else if (pver == 2) {
					string fn = this.file.Substring(this.file.Length - 6, 6);
					int n = Convert.ToInt32(fn) - 1;
					n = ((int)(n / 10)) * 10 + 1;
					string p = n.ToString("000000");
					string p2 = p.Substring(0, 4) + "0" + p[5];
					string p3 = p.Substring(0, 3) + "00" + p[5];
					string t = this.file.Substring(0, this.file.Length - 6);
					path = dn + "\\DOCUMENT\\" + this.ks + "\\" + t + p3 + "\\" + t + p2 + "\\" + t + p + "\\" + this.file + eban;
				}
			}
			catch {
			}

			return path;
		}
		/// <summary>
		/// Only type 1 produces a path; any other type returns "". It uses the same bucketing as
		/// GetPatPath on the last 6 digits. The prefix is the first 2 characters for pver 0 or 2,
		/// or otherwise the characters from index 2, and eban is appended to the file name. Nothing
		/// is caught here.
		/// </summary>
		public string OutPatPath(string odir, string cdname, int pver, int type)
		{
			string path = "";

			if (type == 1) {
				if (this.file == "99999999") {
					path = odir + "\\" + cdname + "\\DOCUMENT\\" + this.ks + "\\" + this.file;
				}
				else {
					string fn = this.file.Substring(this.file.Length - 6, 6);
					int n = Convert.ToInt32(fn) - 1;
					n = ((int)(n / 10)) * 10 + 1;
					string p = n.ToString("000000");
					string p2 = p.Substring(0, 4) + "0" + p[5];
					string p3 = p.Substring(0, 3) + "00" + p[5];
					string fl = "";
					if (pver == 0 || pver == 2) {
						fl = this.file.Substring(0, 2);
					}
					else {
						fl = this.file.Substring(2, this.file.Length - 8);
					}
					path = odir + "\\" + cdname + "\\DOCUMENT\\" + this.ks + "\\" + fl + p3 + "\\" + fl + p2 + "\\" + fl + p + "\\" + fl + fn + this.eban;
				}
			}

			return path;
		}

		/// <summary>
		/// Values are appended in key order with CRLF between them. IPC and PA add one line per
		/// entry, with PA giving only names. Image, ABJ, CLJ and ABCLJ add the key text itself.
		/// Unknown keys are ignored, and null keys give "".
		/// </summary>
		public string GetItemData(string[] keys)
		{
			string dat = "";
			if (keys != null) {
				for (int i = 0; i < keys.Length; i++) {
					if (keys[i] == "PN") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += this.wpn;
					}
					else if (keys[i] == "AN") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += this.an;
					}
					else if (keys[i] == "IPC") {
						for (int n = 0; n < this.ipc.Count; n++) {
							if (dat != "") {
								dat += "\r\n";
							}
							dat += (string)this.ipc[n];
						}
					}
					else if (keys[i] == "PA") {
						for (int n = 0; n < this.pa.Count; n++) {
							if (dat != "") {
								dat += "\r\n";
							}
							CdPaInfo cp = (CdPaInfo)this.pa[n];
							dat += cp.name;
						}
					}
					else if (keys[i] == "Title") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += this.title;
					}
					else if (keys[i] == "Image") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += "Image";
					}
					else if (keys[i] == "ABJ") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += "ABJ";
					}
					else if (keys[i] == "CLJ") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += "CLJ";
					}
					else if (keys[i] == "ABCLJ") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += "ABCLJ";
					}
				}
			}
			return dat;
		}

		/// <summary>
		/// Same as the other overload, but a PN key also sets tagdat to kssno in four digits, "-"
		/// and file: kssno 7 with file "X" gives "0007-X". Without PN, tagdat is left unchanged.
		/// </summary>
		public string GetItemData(string[] keys, ref string tagdat)
		{
			string dat = "";
			if (keys != null) {
				for (int i = 0; i < keys.Length; i++) {
					if (keys[i] == "PN") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += this.wpn;
						tagdat = this.kssno.ToString("0000") + "-" + this.file;
					}
					else if (keys[i] == "AN") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += this.an;
					}
					else if (keys[i] == "IPC") {
						for (int n = 0; n < this.ipc.Count; n++) {
							if (dat != "") {
								dat += "\r\n";
							}
							dat += (string)this.ipc[n];
						}
					}
					else if (keys[i] == "PA") {
						for (int n = 0; n < this.pa.Count; n++) {
							if (dat != "") {
								dat += "\r\n";
							}
							CdPaInfo cp = (CdPaInfo)this.pa[n];
							dat += cp.name;
						}
					}
					else if (keys[i] == "Title") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += this.title;
					}
					else if (keys[i] == "Image") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += "Image";
					}
					else if (keys[i] == "ABJ") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += "ABJ";
					}
					else if (keys[i] == "CLJ") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += "CLJ";
					}
					else if (keys[i] == "ABCLJ") {
						if (dat != "") {
							dat += "\r\n";
						}
						dat += "ABCLJ";
					}
				}
			}
			return dat;
		}

		/// <summary>
		/// dbno, dockey and keyar are not copied, and kstype gets -1 from the constructor. The
		/// lists and pa entries are new objects, but Tag refers to the same object.
		/// </summary>
		public MainInfo Clone()
		{
			MainInfo info = new MainInfo();
			info.Id = this.Id;
			info.dvdno = this.dvdno;
			info.bk = this.bk;
			info.pn = this.pn;
			info.wpn = this.wpn;
			info.pd = this.pd;
			info.an = this.an;
			info.ad = this.ad;
			info.title = this.title;
			info.pos = this.pos;
			info.file = this.file;
			info.eban = this.eban;
			info.ks = this.ks;
			info.ksno = this.ksno;
			info.kssno = this.kssno;

			info.fimg = this.fimg;
			info.Tag = this.Tag;

			for (int i = 0; i < this.si.Count; i++) {
				info.si.Add((string)this.si[i]);
			}
			for (int i = 0; i < this.ipc.Count; i++) {
				info.ipc.Add((string)this.ipc[i]);
			}
			for (int i = 0; i < this.pa.Count; i++) {
				CdPaInfo pa = (CdPaInfo)this.pa[i];
				info.pa.Add(pa.Clone());
			}

			return info;
		}
	}

	public class CdPaInfo
	{
		public string co;
		public string num;
		public string name;

		public CdPaInfo()
		{
			this.co = "";
			this.num = "";
			this.name = "";
		}

		/// <summary>
		/// Returns a new instance holding the same three strings.
		/// </summary>
		public CdPaInfo Clone()
		{
			CdPaInfo res = new CdPaInfo();
			res.co = this.co;
			res.num = this.num;
			res.name = this.name;
			return res;
		}
	}

	/// <summary>
	/// Two integers that both start at 0.
	/// </summary>
	public class DocPtr
	{
		public int doc;
		public int ptr;

		public DocPtr()
		{
			this.doc = 0;
			this.ptr = 0;
		}
	}
}
