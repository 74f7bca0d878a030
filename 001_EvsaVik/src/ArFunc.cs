using System.Collections;

namespace EvsaVik
{
	/// <summary>
	/// Collects positions from several records into m_ar.
	/// </summary>
	public class ArFunc
	{
		public ArrayList m_ar = new ArrayList();

		public ArFunc()
		{
		}

		/// <summary>
		/// The positions ascending, each once, as 4-byte ints.
		/// </summary>
		public byte[] GetIntBytes()
		{
			ArrayList ar = new ArrayList(m_ar);
			ar.Sort();
			ArrayList u = new ArrayList();
			foreach (int v in ar)
			{
				if (u.Count == 0 || (int)u[u.Count - 1] != v)
				{
					u.Add(v);
				}
			}
			byte[] ret = new byte[u.Count * 4];
			for (int i = 0; i < u.Count; i++)
			{
				ByteFunc.SetInt((int)u[i], ret, i * 4);
			}
			return ret;
		}
	}
}
