/*
 * Walks MyArray's cursor through adds, inserts and a split, and checks that SimpleArray keeps its
 * words in Shift-JIS order with duplicates dropped.
 */
using System.Collections;
using EvsaVik;
using Xunit;

public class MyArrayTests
{
	[Fact]
	public void CursorWalk()
	{
		MyArray ma = new MyArray();
		Assert.Equal(1, ma.Add("a"));
		Assert.Equal(2, ma.Add("c"));
		// Insert at index 1 puts b between a and c.
		ma.Insert(1, "b");
		Assert.Equal("a", ma.GetFirst());
		Assert.Equal("b", ma.GetNext());
		// With -2, b2 goes straight after b, the record last reached, and the cursor stays on b.
		ma.InsertAfter(-2, "b2");
		Assert.Equal("b", ma.GetLastAccess());
		Assert.Equal("b2", ma.GetNext());
		Assert.Equal(2, ma.GetLastAccessNo());
		Assert.Equal("c", ma.GetNext());
		Assert.Null(ma.GetNext());
		Assert.Equal("c", ma.GetLastAccess());

		ArrayList walk = new ArrayList();
		for (MyArray.MyRec r = ma.GetFirstRec(); r != null; r = r.nRec)
		{
			walk.Add(r.Val);
		}
		Assert.Equal(new ArrayList { "a", "b", "b2", "c" }, walk);

		// DivArray(2) leaves the first two records here and returns the rest, whose cursor stands
		// at record 1.
		MyArray tail = ma.DivArray(2);
		Assert.Equal(2, ma.Count);
		Assert.Null(ma.GetFirstRec().nRec.nRec);
		Assert.Equal("b2", tail.GetTop());
		Assert.Equal("c", tail.GetLast());
		Assert.Equal(1, tail.GetLastAccessNo());
	}

	[Fact]
	public void SimpleArrayKeepsShiftJisOrderOnce()
	{
		SimpleArray sa = new SimpleArray();
		sa.SetInc(0);
		foreach (string w in new string[] { "漢", "か", "Ａ", "か", "A" })
		{
			sa.IncAdd(w);
		}
		Assert.Equal(4, sa.GetCount());
		// Full-width Ａ is 0x8260 in Shift-JIS, so it comes before 漢 (0x8ABF).
		Assert.Equal(new object[] { "A", "Ａ", "か", "漢" },
			new object[] { sa.Get(0), sa.Get(1), sa.Get(2), sa.Get(3) });
	}
}
