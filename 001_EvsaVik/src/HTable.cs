using System.Collections;

namespace EvsaVik
{
	/// <summary>
	/// A table of entries in hsidx kept sorted by key: string keys in string.CompareTo order (the
	/// order of the key files built from it), number keys ascending. A key appears once; adding
	/// under an existing key adds to its entry.
	/// </summary>
	public class HTable
	{
		public class HTableObj
		{
			public string key;
			public ArrayList objs = new ArrayList();
		}
		public class HTableDat
		{
			public string key;
			public string dat;
		}
		public class HTableNum
		{
			public int key;
			public ArrayList objs = new ArrayList();
		}
		public class HTableByte
		{
			public string key;
			public byte[] map;
		}

		public ArrayList hsidx = new ArrayList();
		public MPosArray m_mpa = new MPosArray();

		public HTable()
		{
		}

		private static string KeyOf(object o)
		{
			if (o is HTableObj)
			{
				return ((HTableObj)o).key;
			}
			if (o is HTableDat)
			{
				return ((HTableDat)o).key;
			}
			return ((HTableByte)o).key;
		}

		/// <summary>
		/// Returns the index of key k. Otherwise returns -2 with ins at the first larger key (the
		/// place to insert), or -1 when every key is smaller or the table is empty (append).
		/// flg 1 sets ins on a match as well.
		/// </summary>
		public int GetHsKeyNo(string k, ref int ins, int flg)
		{
			int lo = 0;
			int hi = hsidx.Count;
			while (lo < hi)
			{
				int c = (lo + hi) / 2;
				int r = KeyOf(hsidx[c]).CompareTo(k);
				if (r == 0)
				{
					if (flg == 1)
					{
						ins = c;
					}
					return c;
				}
				if (r < 0)
				{
					lo = c + 1;
				}
				else
				{
					hi = c;
				}
			}
			if (lo == hsidx.Count)
			{
				return -1;
			}
			ins = lo;
			return -2;
		}

		/// <summary>
		/// The entry for key, or null; insert (when not null) makes one at its sorted place.
		/// </summary>
		private object GetEntry(string key, object insert)
		{
			int ins = -1;
			int n = GetHsKeyNo(key, ref ins, 1);
			if (n > -1)
			{
				return hsidx[n];
			}
			if (insert != null)
			{
				hsidx.Insert(n == -1 ? hsidx.Count : ins, insert);
			}
			return insert;
		}

		private HTableObj GetObj(string key)
		{
			HTableObj hto = new HTableObj();
			hto.key = key;
			return (HTableObj)GetEntry(key, hto);
		}

		/// <summary>
		/// Keeps the first dat given for a key.
		/// </summary>
		public void HTableAdd(string key, string dat)
		{
			HTableDat hd = new HTableDat();
			hd.key = key;
			hd.dat = dat;
			GetEntry(key, hd);
		}

		public void HTableAddObject(string key, object obj)
		{
			GetObj(key).objs.Add(obj);
		}

		public void HTableAddObjects(string key, ArrayList objs)
		{
			GetObj(key).objs.AddRange(objs);
		}

		/// <summary>
		/// Merges positions (ints or position records) into the key's position list.
		/// </summary>
		public void HTableAddArray(string key, ArrayList poss)
		{
			m_mpa.AddMPosArray(GetObj(key).objs, poss);
		}

		public void HTableAddByte(string key, byte[] map)
		{
			HTableByte hb = new HTableByte();
			hb.key = key;
			((HTableByte)GetEntry(key, hb)).map = map;
		}

		public void HTableAddNumObject(int key, object obj)
		{
			int lo = 0;
			int hi = hsidx.Count;
			while (lo < hi)
			{
				int c = (lo + hi) / 2;
				HTableNum hn = (HTableNum)hsidx[c];
				if (hn.key == key)
				{
					hn.objs.Add(obj);
					return;
				}
				if (hn.key < key)
				{
					lo = c + 1;
				}
				else
				{
					hi = c;
				}
			}
			HTableNum nn = new HTableNum();
			nn.key = key;
			nn.objs.Add(obj);
			hsidx.Insert(lo, nn);
		}

		public ArrayList GetHsNumObject(int key)
		{
			foreach (HTableNum hn in hsidx)
			{
				if (hn.key == key)
				{
					return hn.objs;
				}
			}
			return null;
		}

		public object GetHsKeyData(string key)
		{
			HTableDat hd = (HTableDat)GetEntry(key, null);
			return hd == null ? null : hd.dat;
		}

		public ArrayList GetHsKeyObject(string key)
		{
			HTableObj hto = (HTableObj)GetEntry(key, null);
			return hto == null ? null : hto.objs;
		}

		public byte[] GetHsKeyByte(string key)
		{
			HTableByte hb = (HTableByte)GetEntry(key, null);
			return hb == null ? null : hb.map;
		}

		/// <summary>
		/// The HTableObj entries whose key is dat, or matches it when dat holds * or ?.
		/// </summary>
		private ArrayList Kensaku(string dat)
		{
			ArrayList ret = new ArrayList();
			if (dat.IndexOfAny("*?".ToCharArray()) == -1)
			{
				object o = GetEntry(dat, null);
				if (o != null)
				{
					ret.Add(o);
				}
				return ret;
			}
			foreach (HTableObj hto in hsidx)
			{
				if (RegCmp(dat, hto.key) == 0)
				{
					ret.Add(hto);
				}
			}
			return ret;
		}

		/// <summary>
		/// {key, null} for each matching key.
		/// </summary>
		public ArrayList KensakuKeyData(string dat)
		{
			ArrayList ret = new ArrayList();
			foreach (HTableObj hto in Kensaku(dat))
			{
				ret.Add(new string[] { hto.key, null });
			}
			return ret;
		}

		/// <summary>
		/// The position list of each matching key.
		/// </summary>
		public ArrayList KensakuMPosArray(string dat)
		{
			ArrayList ret = new ArrayList();
			foreach (HTableObj hto in Kensaku(dat))
			{
				ret.Add(hto.objs);
			}
			return ret;
		}

		/// <summary>
		/// The objects of every matching key in one list.
		/// </summary>
		public ArrayList KensakuObject(string dat)
		{
			ArrayList ret = new ArrayList();
			foreach (HTableObj hto in Kensaku(dat))
			{
				ret.AddRange(hto.objs);
			}
			return ret;
		}

		/// <summary>
		/// A copy of hto whose int positions are turned into a position list.
		/// </summary>
		public HTableObj ConvertMPosArrayObj(HTableObj hto)
		{
			HTableObj ret = new HTableObj();
			ret.key = hto.key;
			m_mpa.AddMPosArray(ret.objs, hto.objs);
			return ret;
		}

		/// <summary>
		/// 0 when s matches the pattern pat (* any run of characters, ? any one), otherwise -1.
		/// </summary>
		public int RegCmp(string pat, string s)
		{
			return Match(pat, 0, s, 0) ? 0 : -1;
		}

		private static bool Match(string p, int pi, string s, int si)
		{
			while (pi < p.Length)
			{
				if (p[pi] == '*')
				{
					for (int k = si; k <= s.Length; k++)
					{
						if (Match(p, pi + 1, s, k))
						{
							return true;
						}
					}
					return false;
				}
				if (si >= s.Length || (p[pi] != '?' && p[pi] != s[si]))
				{
					return false;
				}
				pi++;
				si++;
			}
			return si == s.Length;
		}

		public void Close()
		{
			hsidx.Clear();
		}
	}
}
