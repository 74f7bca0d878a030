using System.IO;
using System.Text;

namespace EvsaVik
{
	/// <summary>
	/// A text buffer. As bytes and in files it is Shift_JIS, the encoding that the XML built
	/// with it declares.
	/// </summary>
	public class WsString
	{
		private StringBuilder m_sb = new StringBuilder();
		private static Encoding m_enc = Encoding.GetEncoding("shift_jis");

		public void Write(string s)
		{
			m_sb.Append(s);
		}
		public string GetString()
		{
			return m_sb.ToString();
		}
		public byte[] GetBuffer()
		{
			return m_enc.GetBytes(m_sb.ToString());
		}
		/// <summary>
		/// Writes the buffer to fname, replacing the file.
		/// </summary>
		public void Save(string fname)
		{
			File.WriteAllBytes(fname,GetBuffer());
		}
		/// <summary>
		/// Adds the buffer to the end of fname, creating the file when missing.
		/// </summary>
		public void Append(string fname)
		{
			using (FileStream fs = new FileStream(fname,FileMode.Append,FileAccess.Write))
			{
				byte[] b = GetBuffer();
				fs.Write(b,0,b.Length);
			}
		}
		public void Close()
		{
			m_sb = new StringBuilder();
		}
	}
}
