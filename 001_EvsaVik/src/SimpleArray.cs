using System.Collections;
using System.Text;

namespace EvsaVik
{
	/// <summary>
	/// A list of strings. With SetInc(0), IncAdd keeps them ascending in Shift-JIS byte order
	/// and each once, the order KeyDoc.UpdateKeyData needs for its search hint.
	/// </summary>
	public class SimpleArray
	{
		private ArrayList m_ar = new ArrayList();
		private int m_inc = -1;
		private Encoding m_enc = Encoding.GetEncoding("SHIFT-JIS");

		public SimpleArray()
		{
		}

		public void SetInc(int inc)
		{
			m_inc = inc;
		}

		public void IncAdd(string s)
		{
			if (m_inc != 0)
			{
				m_ar.Add(s);
				return;
			}
			byte[] b = m_enc.GetBytes(s);
			int lo = 0;
			int hi = m_ar.Count;
			while (lo < hi)
			{
				int c = (lo + hi) / 2;
				int r = ByteFunc.Compare(b, m_enc.GetBytes((string)m_ar[c]));
				if (r == 0)
				{
					return;
				}
				if (r < 0)
				{
					hi = c;
				}
				else
				{
					lo = c + 1;
				}
			}
			m_ar.Insert(lo, s);
		}

		public object Get(int no)
		{
			return m_ar[no];
		}

		public int GetCount()
		{
			return m_ar.Count;
		}
	}
}
