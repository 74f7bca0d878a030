using System;
using System.Collections;
using System.IO;
using System.Text;

namespace EvsaVik
{
	/// <summary>
	/// Position lists kept ascending as single positions and inclusive ranges. Their text form is
	/// base-62 numbers (digits 0-9A-Za-z, most significant first), a range written "b-e",
	/// entries separated by commas, as KeyIndex writes and reads its block files.
	/// </summary>
	public class MPosArray
	{
		/// <summary>
		/// m_epos -1 means the single position m_bpos.
		/// </summary>
		public class MPosArraayRec
		{
			public int m_bpos = -1;
			public int m_epos = -1;
		}

		private static StringUtil m_su = new StringUtil();

		public MPosArray()
		{
		}

		private static int End(MPosArraayRec r)
		{
			return r.m_epos == -1 ? r.m_bpos : r.m_epos;
		}

		/// <summary>
		/// Merges the positions of src (records, or plain int positions) into poss, which stays
		/// ascending with touching ranges joined.
		/// </summary>
		public void AddMPosArray(ArrayList poss, ArrayList src)
		{
			ArrayList ar = new ArrayList();
			foreach (object o in poss)
			{
				MPosArraayRec r = (MPosArraayRec)o;
				ar.Add(new int[] { r.m_bpos, End(r) });
			}
			foreach (object o in src)
			{
				if (o is int)
				{
					ar.Add(new int[] { (int)o, (int)o });
				}
				else
				{
					MPosArraayRec r = (MPosArraayRec)o;
					ar.Add(new int[] { r.m_bpos, End(r) });
				}
			}
			ar.Sort(new RangeComparer());
			poss.Clear();
			int[] cur = null;
			foreach (int[] p in ar)
			{
				if (cur != null && p[0] <= cur[1] + 1)
				{
					cur[1] = Math.Max(cur[1], p[1]);
					continue;
				}
				if (cur != null)
				{
					poss.Add(MakeRec(cur));
				}
				cur = p;
			}
			if (cur != null)
			{
				poss.Add(MakeRec(cur));
			}
		}

		private class RangeComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				return ((int[])x)[0].CompareTo(((int[])y)[0]);
			}
		}

		private static KeyIndexPos MakeRec(int[] p)
		{
			return p[0] == p[1] ? new KeyIndexPos(p[0]) : new KeyIndexPos(p[0], p[1]);
		}

		public string GetMPosArrayString(ArrayList poss)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < poss.Count; i++)
			{
				MPosArraayRec r = (MPosArraayRec)poss[i];
				if (i > 0)
				{
					sb.Append(',');
				}
				sb.Append(m_su.ToNumString62(r.m_bpos));
				if (r.m_epos != -1)
				{
					sb.Append('-').Append(m_su.ToNumString62(r.m_epos));
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Appends the positions written in s to poss.
		/// </summary>
		public void SetMPosArray(ArrayList poss, string s)
		{
			if (s == "")
			{
				return;
			}
			foreach (string p in s.Split(','))
			{
				string[] be = p.Split('-');
				if (be.Length == 1)
				{
					poss.Add(new KeyIndexPos(m_su.ToNumInteger62(be[0])));
				}
				else
				{
					poss.Add(new KeyIndexPos(m_su.ToNumInteger62(be[0]), m_su.ToNumInteger62(be[1])));
				}
			}
		}

		public void SetMapByMPos(ByteFunc bf, MemoryStream map, ArrayList poss)
		{
			foreach (MPosArraayRec r in poss)
			{
				for (int pos = r.m_bpos; pos <= End(r); pos++)
				{
					bf.bm_set(map, pos);
				}
			}
		}
	}
}
