using System.Text;

namespace EvsaVik
{
	public class Regcmp
	{
		private static Encoding m_enc = Encoding.GetEncoding("shift_jis");

		/// <summary>
		/// Compares s with the pattern, where '*' stands for any run of characters and '?' for
		/// one. 0: s matches. 1: s has passed the range the pattern can match, because its head
		/// is greater (in Shift_JIS byte order, the order keys are stored in) than the pattern's
		/// literal text before the first wildcard; a scan of sorted keys stops there. -1: no
		/// match, and later keys may still match.
		/// </summary>
		public int miRegcmp(string pattern,string s)
		{
			if (Match(pattern,s))
			{
				return 0;
			}
			int w = pattern.IndexOfAny(new char[] {'*','?'});
			byte[] p = m_enc.GetBytes(w < 0 ? pattern : pattern.Substring(0,w));
			byte[] b = m_enc.GetBytes(s);
			for (int i = 0; i < p.Length && i < b.Length; i++)
			{
				if (b[i] != p[i])
				{
					return b[i] > p[i] ? 1 : -1;
				}
			}
			return -1;
		}
		private static bool Match(string p,string s)
		{
			int pi = 0, si = 0, star = -1, mark = 0;
			while (si < s.Length)
			{
				if (pi < p.Length && (p[pi] == '?' || (p[pi] != '*' && p[pi] == s[si])))
				{
					pi++;
					si++;
				}
				else if (pi < p.Length && p[pi] == '*')
				{
					star = pi++;
					mark = si;
				}
				else if (star >= 0)
				{
					pi = star + 1;
					si = ++mark;
				}
				else
				{
					return false;
				}
			}
			while (pi < p.Length && p[pi] == '*')
			{
				pi++;
			}
			return pi == p.Length;
		}
	}
}
