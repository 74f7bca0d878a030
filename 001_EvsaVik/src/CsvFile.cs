/*
 * Reads and writes delimited Shift-JIS text either all at once into head and dar, or row by row
 * through m_sr. The row-by-row order is Open, then optionally ReadHead, then ReadLine until it
 * returns null, then Close. Every read path splits lines with GetDataByLine, which honours
 * double-quoted fields. GetHead and GetDatas can put extra columns in front of each row.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;

namespace EvsaVik
{
	public class CsvFile
	{
		public string[]     head;
		public ArrayList    dar;
		public int          Count = -1;
		public StreamReader m_sr;
		public char         m_kgr;
		public int          m_col = -1;

		public CsvFile()
		{
			head = null;
			dar = new ArrayList();
		}

		/// <summary>
		/// Counts separators outside double quotes, plus one. An empty line gives 1, and a,"b,c"
		/// gives 2.
		/// </summary>
		public int GetCoumnCount(string line, int kgr)
		{
			char[] kk = line.ToCharArray();
			int    i;
			int    flg = 0;
			int    co = 0;
			for(i=0;i<kk.Length;i++)
			{
				if(kk[i] == '\"')
				{
					if(flg == 0)
					{
						flg = 1;
					}
					else
					{
						flg = 0;
					}
				}
				else if(kk[i] == kgr && flg == 0)
				{
					co++;
				}
			}
			co++;
			return co;
		}

		/// <summary>
		/// flg is 0 outside quotes, 1 inside them and 2 just after a closing quote. A non-space
		/// character after a closing quote reopens the field, so a doubled quote stays inside it.
		/// The result always has len slots: extra fields are dropped and missing ones stay null.
		/// </summary>
		public string[] GetDataByLine(string line, int len, char kgr) {
			if (len == -1)
				len = GetCoumnCount(line, kgr);
			string[] dd = new string[len];
			char[]   tmch={' ','\0'};
			char[]   kk = line.ToCharArray();
			int      i;
			int      p = 0;
			int      v = 0;
			int      flg = 0;
			for (i=0;i<kk.Length;i++) {
				if (kk[i] == '\"') {
					if (flg == 0) {
						flg = 1;
					} else {
						flg = 2;
					}
				} else if (kk[i] == kgr) {
					if (flg != 1) {
						if (v < len) {
							dd[v] = new string(kk, p, i-p);
							// Trailing spaces and NULs are removed. Outer quotes are stripped only
							// when the field starts and ends with a quote, and inner doubled
							// quotes are kept as they are.
							dd[v] = dd[v].TrimEnd(tmch);
							string[] tt = dd[v].Split('\"');
							if (tt.Length > 2 && tt[0] == "" && tt[tt.Length-1] == "") {
								dd[v] = dd[v].Substring(1,dd[v].Length-2);
							}
							dd[v] = dd[v].TrimEnd(tmch);
						}
						p = i + 1;
						v++;
						flg = 0;
					}
				} else if (kk[i] != ' ' && flg == 2) {
					flg = 1;
				}
			}
			// Stores the last field, which has no trailing separator.
			if (v < len) {
				dd[v] = new string(kk, p, i-p);
				dd[v] = dd[v].TrimEnd(tmch);
				string[] tt = dd[v].Split('\"');
				if (tt.Length > 2 && tt[0] == "" && tt[tt.Length-1] == "") {
					dd[v] = dd[v].Substring(1,dd[v].Length-2);
				}
				dd[v] = dd[v].TrimEnd(tmch);
			}
			return dd;
		}

		public int ReadCsv(string fname, char kgr, int header)
		{
			dar.Clear();
			Count = 0;

			// 入出力
			string   line;
			string[] dd;
			int rt = -1;
			int w = -1;
			Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
			try {
                StreamReader sr = new System.IO.StreamReader(fname, enc);
                // With a header, its width fixes the length of every row. Without one, w stays -1
                // and each row is sized by its own field count.
                if (header == 1)
                {
                    line = sr.ReadLine(); // ラベル行
                    head = GetDataByLine(line, -1, kgr);
                    w = head.Length;
                }
                line = sr.ReadLine();
                while (line != null)
                {
                    if (line != "")
                    {
                        dd = GetDataByLine(line, w, kgr);
                        dar.Add(dd);
                    }
                    line = sr.ReadLine();
                }
                rt = dar.Count;
                Count = rt;
                sr.Close(); // 閉じる
            }
			catch {
			}
			return rt;
		}

		public int ReadCsvCrLf(string fname, char kgr, int header)
		{
			dar.Clear();
			Count = 0;

			// 入出力
			string[] ln;
			string[] dd;
			int rt = -1;
			int w = -1;
			int i;
			Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
			try {
				StreamReader sr = new System.IO.StreamReader(fname, enc);
				string line = sr.ReadToEnd(); // ファイル全部
				sr.Close(); // 閉じる
				// Only CRLF ends a record, so a bare LF inside a field stays in it. Unlike
				// ReadCsv, blank lines, including one after a final CRLF, become rows.
				line = line.Replace("\r\n","\0");
				ln = line.Split('\0');
				i = 0;
				if (header == 1) {
					head = GetDataByLine(ln[i], -1, kgr);
					i++;
					w = head.Length;
				}
				while (i < ln.Length) {
					dd = GetDataByLine(ln[i], w, kgr);
					dar.Add(dd);
					i++;
				}
				rt = dar.Count;
				Count = rt;
			}
			catch {
			}
			return rt;
		}

		/// <summary>
		/// Concatenates ah then dat, treating null as empty, so two nulls give an empty array.
		/// </summary>
		public string[] AddArray(string[] ah, string[] dat)
		{
			string[] da = null;
			int      ww = 0;
			if (ah != null) {
				ww=ah.Length;
			}
			if (dat != null) {
				ww += dat.Length;
			}
			da = new string[ww];
			ww = 0;
			if (ah != null) {
				for (int i=0;i<ah.Length;i++) {
					da[ww] = ah[i];
					ww++;
				}
			}
			if (dat != null) {
				for (int i=0;i<dat.Length;i++) {
					da[ww] = dat[i];
					ww++;
				}
			}
			return da;
		}

		public string[] GetHead(string[] add)
		{
			string[] da = null;
			da=AddArray(add,head);
			return da;
		}

		public string[][] GetDatas(string[] add)
		{
			string[][] da = null;
			// Returns null, not an empty array, when no rows are loaded.
			if (dar.Count > 0) {
				da = new string[dar.Count][];
				for (int i=0;i<dar.Count;i++) {
					da[i] = AddArray(add, (string[])dar[i]);
				}
			}
			return da;
		}

		public bool Open(string fname, char kgr)
		{
			bool rt = true;

			Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
			try {
                m_sr = new System.IO.StreamReader(fname, enc);
                m_kgr = kgr;
			}
			catch {
				rt = false;
			}
			return rt;
		}

		public string[] ReadHead()
		{
			string   line;
			line = m_sr.ReadLine(); // ラベル行
            string[] head = GetDataByLine(line, -1, m_kgr);
            m_col = head.Length;
			return head;
		}

		public string[] ReadLine()
		{
			string[] dd = null;
			string line;
            line = m_sr.ReadLine();
			if (line != null) {
                dd = GetDataByLine(line, m_col, m_kgr);
				// If ReadHead was not called, the first row read fixes the width for all later
				// rows.
				if (m_col == -1)
				{
					m_col = dd.Length;
				}
            }
			return dd;
		}

		public void Close()
		{
			m_sr.Close(); // 閉じる
		}

		public string GetLineByData(string[] head, char kgr)
		{
			string s = "";
			for(int j=0;j<head.Length;j++)
			{
				if(j>0)
				{
					s = s + kgr;
				}
				// Every field is quoted, and a null field is written as an empty pair of quotes.
				s = s + "\"" + head[j] + "\"";
			}
			return s;
		}

		public void WriteCsv(string fname, char kgr, int header)
		{
			Encoding enc = Encoding.GetEncoding("SHIFT-JIS");
			try {
				string line;
				// Overwrites fname, and any failure is swallowed.
				StreamWriter sw = new System.IO.StreamWriter(fname, false, enc);
				if (header == 1) {
					line=GetLineByData(head, kgr);
					sw.WriteLine(line);
				}
				for(int i=0;i<dar.Count;i++) {
					string[] dd = (string[])dar[i];
					line=GetLineByData(dd, kgr);
					sw.WriteLine(line);
				}
				sw.Close(); // 閉じる
			} catch {
			}
		}
	}
}
