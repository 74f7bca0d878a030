using System.Collections;

namespace EvsaVik
{
	/// <summary>
	/// One key of a key index block and its positions (KeyIndexPos, ascending).
	/// </summary>
	public class KeyIndexRec
	{
		public byte[] m_dat;
		public ArrayList m_poss = new ArrayList();

		public KeyIndexRec()
		{
		}
	}
}
