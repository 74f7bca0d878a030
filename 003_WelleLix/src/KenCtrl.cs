using System.Collections;
using EvsaVik;

namespace WelleLix
{
	/// <summary>
	/// The steps of a search in order. Steps of kind 0 and 3 are numbered 1, 2, ... (currno is
	/// the last number given); GetTotalMap evaluates an expression over those numbers
	/// ("+" or, "*" and, brackets) on the steps' bitmaps.
	/// </summary>
	public class KenCtrl
	{
		public int currno = 0;
		private ArrayList m_items = new ArrayList();
		private ByteFunc m_bf = new ByteFunc();

		public void Add(int nao, string key, string keyname, string keytable, string txt, byte[] map)
		{
			KenItem ki = new KenItem();
			ki.m_nao = nao;
			ki.m_key = key;
			ki.m_keyname = keyname;
			ki.m_keytable = keytable;
			ki.m_txt = txt;
			ki.m_map = map;
			if (nao == 0 || nao == 3)
				ki.m_rno = ++currno;
			m_items.Add(ki);
		}
		/// <summary>
		/// A step posted back from the page: mdat is its map as ByteFunc.ToString62 of the
		/// compressed map, orglen the map's length.
		/// </summary>
		public void Add(int nao, string key, string keyname, string keytable, string txt, int count, string mdat, int orglen)
		{
			byte[] map = null;
			if (mdat != "" && orglen > 0)
				map = m_bf.DeCompress(ByteFunc.ToByte62(mdat), orglen);
			Add(nao, key, keyname, keytable, txt, map);
		}
		public void Add(int nao, string key, string keyname, string keytable, string txt, int count)
		{
			Add(nao, key, keyname, keytable, txt, (byte[])null);
		}
		public int GetKenItemCount()
		{
			return m_items.Count;
		}
		public KenItem GetKenItem(int no)
		{
			return (KenItem)m_items[no];
		}
		public string GetLastRNo()
		{
			if (currno == 0)
				return "";
			return currno.ToString();
		}
		/// <summary>
		/// The bitmap of the expression, null for an empty one. Each number in it gets a copy of
		/// its step's map in a slot of its own, as myCalcRonri's handlers change their first
		/// operand in place; a number with no step counts as an empty map.
		/// </summary>
		public byte[] GetTotalMap(string ronri)
		{
			int len = 0;
			foreach (KenItem ki in m_items)
			{
				if (ki.m_map != null && ki.m_map.Length > len)
					len = ki.m_map.Length;
			}
			myCalcRonri cr = new myCalcRonri();
			cr.CalcAnd += new myCalcRonri.myCalcRonriCalcAnd(CalcAnd);
			cr.CalcOr += new myCalcRonri.myCalcRonriCalcAnd(CalcOr);
			string ex = "";
			int slot = 0;
			for (int i = 0; i < ronri.Length; i++)
			{
				int j = i;
				while (j < ronri.Length && char.IsDigit(ronri[j]))
					j++;
				if (j == i)
				{
					ex += ronri[i];
					continue;
				}
				byte[] map = new byte[len];
				foreach (KenItem ki in m_items)
				{
					if (ki.m_rno.ToString() == ronri.Substring(i, j - i) && ki.m_map != null)
						m_bf.bm_or(map, ki.m_map, 0);
				}
				cr.SetObject(slot, map);
				ex += (++slot).ToString();
				i = j - 1;
			}
			cr.Ronri = ex;
			return (byte[])cr.GoCalc();
		}
		private void CalcAnd(object obj1, object obj2)
		{
			m_bf.bm_and((byte[])obj1, (byte[])obj2, 0);
		}
		private void CalcOr(object obj1, object obj2)
		{
			m_bf.bm_or((byte[])obj1, (byte[])obj2, 0);
		}
	}
}
