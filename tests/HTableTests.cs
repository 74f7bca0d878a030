/*
 * Checks HTable's sorted key index, its numeric keys, and its position lists. Positions merge into
 * ranges, print as base-62 text, parse back, and can be searched by wildcard key.
 */
using System.Collections;
using EvsaVik;
using Xunit;

public class HTableTests
{
	[Fact]
	public void InsertKeepsOrderAndGetHsKeyNoAnswers()
	{
		HTable ht = new HTable();
		// ins starts at -5 so that the test can see it being set.
		int ins = -5;
		Assert.Equal(-1, ht.GetHsKeyNo("a", ref ins, 1));
		foreach (string k in new string[] { "d", "b", "a", "c", "b" })
		{
			ht.HTableAddObject(k, k + "1");
		}
		ArrayList keys = new ArrayList();
		foreach (HTable.HTableObj hto in ht.hsidx)
		{
			keys.Add(hto.key);
		}
		// Keys come out sorted, and the duplicate b stays as one key holding two objects.
		Assert.Equal(new ArrayList { "a", "b", "c", "d" }, keys);
		Assert.Equal(2, ht.GetHsKeyObject("b").Count);

		Assert.Equal(2, ht.GetHsKeyNo("c", ref ins, 1));
		Assert.Equal(2, ins);
		// bb is not found: the call returns -2 with ins 2, where bb would fall between b and c. e,
		// past the last key, gives -1.
		Assert.Equal(-2, ht.GetHsKeyNo("bb", ref ins, 1));
		Assert.Equal(2, ins);
		Assert.Equal(-1, ht.GetHsKeyNo("e", ref ins, 1));

		HTable num = new HTable();
		num.HTableAddNumObject(30, "x");
		num.HTableAddNumObject(2, "y");
		num.HTableAddNumObject(30, "z");
		Assert.Equal(2, ((HTable.HTableNum)num.hsidx[0]).key);
		Assert.Equal(new ArrayList { "x", "z" }, num.GetHsNumObject(30));
		Assert.Null(num.GetHsNumObject(3));
	}

	[Fact]
	public void PositionsBecomeRangesAndTheirText()
	{
		// KeyIndex queues int positions, then writes each key's ranges as base-62 text.
		HTable ht = new HTable();
		foreach (int p in new int[] { 6, 3, 5, 62 })
		{
			ht.HTableAddObject("key", p);
		}
		HTable.HTableObj hto = ht.ConvertMPosArrayObj((HTable.HTableObj)ht.hsidx[0]);
		// 3, 5, 6 and 62 become 3, the range 5-6, and 62, which is written as 10 in base 62.
		Assert.Equal("3,5-6,10", ht.m_mpa.GetMPosArrayString(hto.objs));

		HTable blk = new HTable();
		blk.hsidx.Add(hto);
		// Adding 4 fills the gap, so 3 and 5-6 merge into 3-6.
		blk.HTableAddArray("key", new ArrayList { 4 });
		Assert.Equal("3-6,10", blk.m_mpa.GetMPosArrayString(hto.objs));

		ArrayList back = new ArrayList();
		blk.m_mpa.SetMPosArray(back, "3-6,10");
		KeyIndexPos kp = (KeyIndexPos)back[1];
		// The single position 10 parses back to 62, with m_epos -1 because it is not a range.
		Assert.Equal(62, kp.m_bpos);
		Assert.Equal(-1, kp.m_epos);

		// ? and * match within the key.
		Assert.Single(blk.KensakuMPosArray("k?y*"));
		Assert.Empty(blk.KensakuMPosArray("kex*"));
		Assert.Equal(0, blk.RegCmp("*y", "key"));
	}
}
