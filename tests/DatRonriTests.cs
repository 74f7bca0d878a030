/*
 * Checks that DatRonri numbers each search term in rpar and writes and as * and or as +.
 */
using EvsaVik;
using Xunit;

public class DatRonriTests
{
	[Fact]
	public void PhraseBecomesNumberedExpression()
	{
		DatRonri dr = new DatRonri("a  and (b or c)");
		Assert.Equal("1*(2+3)", dr.ronri);
		Assert.Equal(new object[] { "a", "b", "c" }, dr.rpar.ToArray());
	}

	[Fact]
	public void SpacesMeanOrWithoutAndOr()
	{
		DatRonri dr = new DatRonri("x y");
		Assert.Equal("1+2", dr.ronri);
	}
}
