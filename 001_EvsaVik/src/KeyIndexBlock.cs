namespace EvsaVik
{
	/// <summary>
	/// One block of a key index: file number m_bno, highest key m_dat, and its KeyIndexRec
	/// records while loaded (null otherwise).
	/// </summary>
	public class KeyIndexBlock
	{
		public int m_bno = -1;
		public byte[] m_dat;
		public MyArray m_rec = null;

		public KeyIndexBlock()
		{
		}
	}
}
