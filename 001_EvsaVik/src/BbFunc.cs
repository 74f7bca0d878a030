using System.IO;

namespace EvsaVik
{
	/// <summary>
	/// A byte buffer held in a stream.
	/// </summary>
	public class BbFunc
	{
		public MemoryStream ms = null;

		public BbFunc()
		{
		}
	}
}
