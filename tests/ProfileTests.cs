/*
 * Profile stores section/key values under a folder. Values written in one instance and saved with
 * SaveProfile are read back by a fresh instance on the same folder. Typed reads parse the stored
 * text, and when a key is absent the reads give back the default, or null for lists.
 */
using System.IO;
using EvsaVik;
using Xunit;

public class ProfileTests
{
	[Fact]
	public void WrittenAndReadBack()
	{
		string dn = Path.Combine(Path.GetTempPath(), "pf" + Path.GetRandomFileName());
		Profile p = new Profile(dn, "myuPMain");
		Assert.Equal("d", p.GetProfileString("Sec", "Key", "d"));
		Assert.Null(p.GetProfileStrings("Sec", "List", "", '|'));
		p.WriteProfileString("Sec", "Key", "値");
		p.WriteProfileString("Sec", "List", "a|b");
		p.WriteProfileString("Mail", "Check", "9");
		p.WriteProfileString("Layout", "AllDisp", "false");
		p.WriteProfileString("Gone", "X", "1");
		// Writing null removes the key, so the later read falls back to its default.
		p.WriteProfileString("Gone", "X", null);
		p.SaveProfile();

		Profile q = new Profile(dn, "myuPMain");
		Assert.Equal("値", q.GetProfileString("Sec", "Key", "d"));
		Assert.Equal(new string[] { "a", "b" }, q.GetProfileStrings("Sec", "List", "", '|'));
		Assert.Equal(9, q.GetProfileInt("Mail", "Check", 5));
		Assert.False(q.GetProfileBool("Layout", "AllDisp", true));
		Assert.Equal("d", q.GetProfileString("Gone", "X", "d"));
		Directory.Delete(dn, true);
	}
}
