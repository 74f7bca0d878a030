/*
 * Pairs a key with a name and displays them as the key, a space, then the name.
 */
namespace zallaRen
{
	public class CheckBIJ
	{
		public string Key = "";
		public string Name = "";

		public CheckBIJ(string key,string name)
		{
			Key = key;
			Name = name;
		}

		public override string ToString()
		{
			return Key + " " + Name;
		}
	}
}
