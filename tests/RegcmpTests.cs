using EvsaVik;
using Xunit;

public class RegcmpTests
{
	[Fact]
	public void MatchNoneAndPassed()
	{
		Regcmp rc = new Regcmp();
		Assert.Equal(0, rc.miRegcmp("ab*", "abc"));
		Assert.Equal(0, rc.miRegcmp("a?c*x", "abcyyx"));
		Assert.Equal(0, rc.miRegcmp("*", ""));
		Assert.Equal(-1, rc.miRegcmp("ab*x", "abc"));
		Assert.Equal(-1, rc.miRegcmp("ab*", "aa"));
		Assert.Equal(-1, rc.miRegcmp("abc", "ab"));
		Assert.Equal(1, rc.miRegcmp("ab*", "ac"));
		// keys are stored in Shift_JIS byte order: 猫 (944C) comes after 特 (93C1), though not in Unicode
		Assert.Equal(1, rc.miRegcmp("特*", "猫"));
		Assert.Equal(-1, rc.miRegcmp("*b", "c"));
	}
}
