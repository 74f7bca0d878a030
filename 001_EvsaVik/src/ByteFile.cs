using System.IO;

namespace EvsaVik
{
	public class ByteFile
	{
		/// <summary>
		/// The whole file as bytes, or null when it does not exist.
		/// </summary>
		public byte[] ReadFile(string fname)
		{
			if (!File.Exists(fname))
			{
				return null;
			}
			return File.ReadAllBytes(fname);
		}
	}
}
