using System;
using System.Collections;

namespace EvsaVik
{
	/// <summary>
	/// The values datar of one key of a document; uniq is 1 for a key whose values may name many
	/// documents.
	/// </summary>
	public class MainKeyInfo
	{
		public string key;
		public ArrayList datar = new ArrayList();
		public int uniq = 0;

		public MainKeyInfo(string lkey)
		{
			key = lkey;
		}
	}
}
