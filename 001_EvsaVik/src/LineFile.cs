using System;
using System.IO;
using System.Text;

namespace EvsaVik
{
	/// <summary>
	/// Reads lines of a file, stream or byte array and keeps the byte offset: after ReadLine,
	/// curPos is the offset just past the line and its CR LF (or LF), which is where the next
	/// line starts. bufsize is the size of each read from the source.
	/// </summary>
	public class LineFile
	{
		public int curPos;
		public int bufsize = 4096;
		private Stream m_st;
		private bool m_own;
		private Encoding m_enc;
		private byte[] m_buf;
		private int m_blen;
		private int m_bpos;

		public long Length
		{
			get { return m_st.Length; }
		}
		/// <summary>
		/// False when the file is missing or cannot be opened.
		/// </summary>
		public bool Open(string fname,Encoding enc)
		{
			try
			{
				Stream st = new FileStream(fname,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
				Open(st,enc);
				m_own = true;
				return true;
			}
			catch (IOException)
			{
				return false;
			}
		}
		public bool Open(byte[] buf,Encoding enc)
		{
			Open(new MemoryStream(buf,false),enc);
			m_own = true;
			return true;
		}
		/// <summary>
		/// Reads st from its start. Close leaves st open.
		/// </summary>
		public bool Open(Stream st,Encoding enc)
		{
			m_st = st;
			m_own = false;
			m_enc = enc;
			Seek(0,SeekOrigin.Begin);
			return true;
		}
		public void Seek(long pos,SeekOrigin org)
		{
			curPos = (int)m_st.Seek(pos,org);
			m_blen = 0;
			m_bpos = 0;
		}
		/// <summary>
		/// The next line without its line end, or null at the end of the data.
		/// </summary>
		public string ReadLine()
		{
			MemoryStream line = new MemoryStream();
			bool any = false;
			while (true)
			{
				if (m_bpos >= m_blen)
				{
					if (m_buf == null || m_buf.Length != bufsize)
					{
						m_buf = new byte[bufsize];
					}
					m_blen = m_st.Read(m_buf,0,m_buf.Length);
					m_bpos = 0;
					if (m_blen <= 0)
					{
						m_blen = 0;
						if (!any)
						{
							return null;
						}
						break;
					}
				}
				any = true;
				int i = Array.IndexOf(m_buf,(byte)10,m_bpos,m_blen - m_bpos);
				int end = i < 0 ? m_blen : i;
				line.Write(m_buf,m_bpos,end - m_bpos);
				curPos += (i < 0 ? end : end + 1) - m_bpos;
				m_bpos = i < 0 ? end : end + 1;
				if (i >= 0)
				{
					break;
				}
			}
			byte[] b = line.ToArray();
			int len = b.Length;
			if (len > 0 && b[len - 1] == 13)
			{
				len--;
			}
			return m_enc.GetString(b,0,len);
		}
		public void Close()
		{
			if (m_own && m_st != null)
			{
				m_st.Close();
			}
			m_st = null;
		}
	}
}
