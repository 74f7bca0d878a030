/*
 * Shares a 10-byte status record through a file, laid out through ByteFunc as a short flag at
 * offset 0, an int count at 2 and an int total at 6. Each file access is retried up to 1000 times
 * with 50 ms pauses, about 50 seconds, whenever it throws. DispStatus turns the stored flag into a
 * status text.
 */
using System.IO;

namespace EvsaVik
{
	/// <summary>
	/// StatFile (Status File) の概要の説明。
	/// </summary>
	public class StatFile
	{
		public string m_fname="";
		public int m_flg=-1;
		public int m_cnt=0;
		public int m_total=0;
		public int m_error=0;

		public StatFile()
		{
		}
		/// <summary>
		/// Writes an all-zero record; FileMode.Create truncates any existing file. m_error is left
		/// unchanged.
		/// </summary>
		public void Create(string fname) {
			byte[] buf = new byte[10];
			int i;

			for (i=0; i<buf.Length; i++) {
				buf[i]=0;
			}
			this.m_fname = fname;
			int n = 0;
			while (n < 1000) {
				try {
					FileStream fs=new FileStream(fname,FileMode.Create, FileAccess.ReadWrite);
					fs.Write(buf,0,buf.Length);
					fs.Close();
					n = 1000;
				} catch {
					System.Threading.Thread.Sleep(50);
					n++;
				}
			}
		}
		/// <summary>
		/// A missing file sets m_error to -1, which turns SetStat and ReadStat into no-ops.
		/// </summary>
		public void Open(string fname) {
			this.m_fname = fname;
			if (!File.Exists(fname)) {
				this.m_error = -1;
			}
		}
		/// <summary>
		/// Read-modify-write of the record. The flag is always written, while a cnt or total of -1
		/// keeps the stored value; for example, SetStat(2, 5, -1) keeps the old total.
		/// </summary>
		public void SetStat(int flg, int cnt, int total) {
			if (this.m_error == 0) {
				int n = 0;
				while (n < 1000) {
					try {
						FileStream fs = new FileStream(this.m_fname, FileMode.Open, FileAccess.ReadWrite);
						byte[] buf = new byte[10];
						fs.Read(buf, 0, buf.Length);
						ByteFunc.SetShort(flg, buf, 0);
						if (cnt > -1) {
							ByteFunc.SetInt(cnt, buf, 2);
						}
						if (total > -1) {
							ByteFunc.SetInt(total, buf, 6);
						}
						fs.Seek(0, SeekOrigin.Begin);
						fs.Write(buf, 0, buf.Length);
						fs.Close();
						n = 1000;
					} catch {
						System.Threading.Thread.Sleep(50);
						n++;
					}
				}
			}
		}
		/// <summary>
		/// If every retry fails, buf stays zeroed and all three fields read as 0.
		/// </summary>
		public void ReadStat() {
			if (this.m_error == 0) {
				int n = 0;
				byte[] buf = new byte[10];
				while (n < 1000) {
					try {
						FileStream fs = new FileStream(this.m_fname, FileMode.Open, FileAccess.Read);
						fs.Read(buf, 0, buf.Length);
						fs.Close();
						n = 1000;
					} catch {
						System.Threading.Thread.Sleep(50);
						n++;
					}
				}
				this.m_flg = ByteFunc.SubShort(buf, 0);
				this.m_cnt = ByteFunc.SubInt(buf, 2);
				this.m_total = ByteFunc.SubInt(buf, 6);
			}
		}
		/// <summary>
		/// Flags -1 through 6 map to fixed texts, with count and total appended for some; any other
		/// flag gives "".
		/// </summary>
		public string DispStatus() {
			string tmp="";

			if (this.m_flg == -1) {
				tmp = "未変換";
			} else if (this.m_flg == 0) {
				tmp = "変換開始";
			} else if (this.m_flg == 1) {
				tmp = "変換開始:" + this.m_total;
			} else if (this.m_flg == 2) {
				tmp = "変換中:" + this.m_cnt + "/" + this.m_total;
			} else if (this.m_flg == 3) {
				tmp = "変換終了:" + this.m_total;
			} else if (this.m_flg == 4) {
				tmp = "登録開始:" + this.m_total;
			} else if (this.m_flg == 5) {
				tmp = "登録中:" + this.m_cnt + "/" + this.m_total;
			} else if (this.m_flg == 6) {
				tmp = "登録終了:" + this.m_total;
			}
			return tmp;
		}
	}
}
