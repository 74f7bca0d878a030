using System.Collections;

namespace EvsaVik
{
	/// <summary>
	/// A list whose records are linked through nRec, with a cursor: Get, GetFirst, GetNext,
	/// GetLast and GetTop move it to the record they return, GetLastAccess(No) reads it back, and
	/// InsertAfter(-2, ..) inserts after it.
	/// </summary>
	public class MyArray
	{
		public class MyRec
		{
			public object Val;
			public MyRec nRec = null;

			public MyRec(object val)
			{
				Val = val;
			}
		}

		private ArrayList m_ar = new ArrayList();
		private int m_cur = -1;

		public MyArray()
		{
		}

		public int Count
		{
			get { return m_ar.Count; }
		}

		private MyRec Rec(int no)
		{
			if (no < 0 || no >= m_ar.Count)
			{
				return null;
			}
			return (MyRec)m_ar[no];
		}

		private object Val(MyRec rec)
		{
			return rec == null ? null : rec.Val;
		}

		/// <summary>
		/// Returns the new count, so the record's index is one less.
		/// </summary>
		public int Add(object val)
		{
			Insert(m_ar.Count, val);
			return m_ar.Count;
		}

		/// <summary>
		/// Inserts before index no; the cursor stays on its record.
		/// </summary>
		public void Insert(int no, object val)
		{
			MyRec rec = new MyRec(val);
			rec.nRec = Rec(no);
			if (no > 0)
			{
				Rec(no - 1).nRec = rec;
			}
			m_ar.Insert(no, rec);
			if (m_cur >= no)
			{
				m_cur++;
			}
		}

		/// <summary>
		/// Inserts after index no, or after the cursor when no is -2.
		/// </summary>
		public void InsertAfter(int no, object val)
		{
			if (no == -2)
			{
				no = m_cur;
			}
			Insert(no + 1, val);
		}

		public void RemoveAt(int no)
		{
			if (no > 0)
			{
				Rec(no - 1).nRec = Rec(no + 1);
			}
			m_ar.RemoveAt(no);
			if (m_cur > no)
			{
				m_cur--;
			}
		}

		public object Get(int no)
		{
			m_cur = no;
			return Val(Rec(no));
		}

		public void Set(int no, object val)
		{
			Rec(no).Val = val;
		}

		public MyRec GetFirstRec()
		{
			m_cur = 0;
			return Rec(m_cur);
		}

		/// <summary>
		/// null past the last record; the cursor then stays on the last one.
		/// </summary>
		public MyRec GetNextRec()
		{
			if (m_cur + 1 >= m_ar.Count)
			{
				return null;
			}
			m_cur++;
			return Rec(m_cur);
		}

		public object GetFirst()
		{
			return Val(GetFirstRec());
		}

		public object GetNext()
		{
			return Val(GetNextRec());
		}

		public object GetTop()
		{
			return GetFirst();
		}

		public object GetLast()
		{
			return Get(m_ar.Count - 1);
		}

		public object GetLastAccess()
		{
			return Val(Rec(m_cur));
		}

		public int GetLastAccessNo()
		{
			return m_cur;
		}

		public void MoveTopCurrentRec()
		{
			m_cur = 0;
		}

		/// <summary>
		/// Keeps the first no records and returns the rest as a new MyArray.
		/// </summary>
		public MyArray DivArray(int no)
		{
			MyArray ret = new MyArray();
			for (int i = no; i < m_ar.Count; i++)
			{
				ret.m_ar.Add(m_ar[i]);
			}
			m_ar.RemoveRange(no, m_ar.Count - no);
			if (no > 0)
			{
				Rec(no - 1).nRec = null;
			}
			if (m_cur >= no)
			{
				m_cur = -1;
			}
			return ret;
		}

		public void Clear()
		{
			m_ar.Clear();
			m_cur = -1;
		}
	}
}
