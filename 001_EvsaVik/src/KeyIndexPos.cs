namespace EvsaVik
{
	/// <summary>
	/// MPosArray's position record under the name KeyIndex uses: one position (b), or the
	/// inclusive range (b, e).
	/// </summary>
	public class KeyIndexPos : MPosArray.MPosArraayRec
	{
		public KeyIndexPos(int b)
		{
			m_bpos = b;
		}
		public KeyIndexPos(int b, int e)
		{
			m_bpos = b;
			m_epos = e;
		}
	}
}
