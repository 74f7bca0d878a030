using System.IO;

namespace EvsaVik
{
	/// <summary>
	/// Collects positions as bits in the bitmap ms.
	/// </summary>
	public class BmFunc
	{
		public MemoryStream ms = new MemoryStream();
		private ByteFunc m_bf = new ByteFunc();

		public BmFunc()
		{
		}

		public void Set(int no)
		{
			m_bf.bm_set(ms, no);
		}
	}
}
