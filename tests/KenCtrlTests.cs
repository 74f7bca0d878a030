/*
 * Feeds numbered search steps, each with a hit map, into KenCtrl and checks that expressions over
 * the step numbers combine those maps, with * as intersection and + as union.
 */
using EvsaVik;
using WelleLix;
using Xunit;

public class KenCtrlTests
{
	/// <summary>
	/// Two bytes hold 16 document numbers; Map(0, 2, 9) sets bits 0, 2 and 9 of that map.
	/// </summary>
	static byte[] Map(params int[] nos)
	{
		ByteFunc bf = new ByteFunc();
		byte[] m = new byte[2];
		foreach (int n in nos)
			bf.bm_set(m, n);
		return m;
	}
	static string Docs(byte[] m)
	{
		ByteFunc bf = new ByteFunc();
		string s = "";
		for (int i = 0; i < m.Length * 8; i++)
			if (bf.bm_qus(m, i) == 1)
				s += i + " ";
		return s.Trim();
	}

	[Fact]
	public void TheExpressionIsEvaluatedOverTheNumberedSteps()
	{
		KenCtrl kc = new KenCtrl();
		kc.Add(0, "IC", "IC", "PatDB^keys", "G06F*", Map(0, 1));
		// a line of another kind takes no number; a posted step comes compressed
		kc.Add(1, "PA", "PA", "PatDB^keys", "x", 0);
		ByteFunc bf = new ByteFunc();
		kc.Add(0, "PA", "PA", "PatDB^keys", "東京*", 2, ByteFunc.ToString62(bf.Compress(Map(0, 2, 9))), 2);
		Assert.Equal("2", kc.GetLastRNo());
		Assert.Equal(-1, kc.GetKenItem(1).m_rno);
		// Step 1 hits {0,1} and step 2 hits {0,2,9}, so their intersection leaves only 0.
		Assert.Equal("0", Docs(kc.GetTotalMap("1*2")));
		Assert.Equal("0 1 2 9", Docs(kc.GetTotalMap("1+2")));
		// brackets, and a step used twice
		Assert.Equal("0 1", Docs(kc.GetTotalMap("1*(1+2)")));
		kc.Add(3, "ronri", "論理式", "ronri", "1*2", kc.GetTotalMap("1*2"));
		Assert.Equal("0 2 9", Docs(kc.GetTotalMap("3+2")));
		Assert.Null(kc.GetTotalMap(""));
	}
}
