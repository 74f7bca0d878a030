/*
 * Checks ByteFunc's big-endian number packing, its int-list codecs, bitmap operations, compression
 * and base-62 text, and the MTable position list that is built on those codecs. Each test writes
 * values with one helper and reads them back with its counterpart.
 */
using System.Collections;
using System.IO;
using EvsaVik;
using Xunit;

public class ByteFuncTests
{
	[Fact]
	public void NumbersArePackedBigEndianAndReadBack()
	{
		// 14 bytes hold an int at 0, a short at 4 and a long at 6 (4 + 2 + 8).
		byte[] b = new byte[14];
		ByteFunc.SetInt(0x01020304, b, 0);
		// SubShort must give back 65534 here, not a negative short.
		ByteFunc.SetShort(0xFFFE, b, 4);
		ByteFunc.SetLong(-5L, b, 6);
		// The most significant byte comes first: 0x01020304 is stored as 1, 2, 3, 4.
		Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0xFE }, ByteFunc.SubByte(b, 0, 6));
		Assert.Equal(0x01020304, ByteFunc.SubInt(b, 0));
		Assert.Equal(0xFFFE, ByteFunc.SubShort(b, 4));
		Assert.Equal(-5L, ByteFunc.SubLong(b, 6));
		ByteFunc.SetInt(-2, b, 0);
		Assert.Equal(-2, ByteFunc.SubInt(b, 0));
	}

	[Fact]
	public void MTablePositionListReadsBackItsPositions()
	{
		// AddMTable packs positions with GetIntByte/AddIntByte, MTableRec unpacks with GetIntArray.
		MTable mt = new MTable();
		// 99 comes after 250 and 70000 needs more than 16 bits, so the list must keep insertion
		// order and handle wide values.
		int[] poss = { 100, 101, 250, 99, 70000 };
		foreach (int p in poss)
		{
			mt.AddMTable("key", p, 100);
		}
		// The record is read from the first block of m_ar at offset 0, with the same 100 that
		// AddMTable was given.
		MTable.MTableRec rec = new MTable.MTableRec((byte[])mt.m_ar[0], 0, 1, 1, 100);
		Assert.Equal(new ArrayList(poss), rec.objs);
	}

	[Fact]
	public void TypeTwoListCodecsAgree()
	{
		byte[] ints = new byte[8];
		ByteFunc.SetInt(5, ints, 0);
		ByteFunc.SetInt(7, ints, 4);
		// The 5 given here must also be given to every reader of this list.
		byte[] list = ByteFunc.MakeIntByte(ints, 9, 5);
		list = ByteFunc.AddIntByte(list, 300, 5);
		Assert.Equal(new ArrayList { 5, 7, 9, 300 }, ByteFunc.GetIntArray(list, 5));
		// GetIntArrayEx leaves out the value 7 that is passed to it.
		Assert.Equal(new ArrayList { 5, 9, 300 }, ByteFunc.GetIntArrayEx(list, 5, 7));
		Assert.Equal(new ArrayList { 5, 7 }, ByteFunc.GetIntArray(ByteFunc.GetIntByteByte(ints)));

		// The list becomes a 40-byte bitmap (320 bits): bit 9 is set because 9 is in the list, and
		// bit 8 is clear.
		MemoryStream ms = ByteFunc.GetIntByte(40, list, 5);
		ByteFunc bf = new ByteFunc();
		Assert.Equal(40, ms.Length);
		Assert.Equal(1, bf.bm_qus(ms, 9));
		Assert.Equal(0, bf.bm_qus(ms, 8));

		// In memory: type, key length, key, byte count, list; on disc minpos follows the key.
		byte[] rec = new byte[3 + 2 + 4 + list.Length];
		// Record layout: type 2 at byte 0, key length at 1, key "ab" at 3, list byte count at 5,
		// list from 9.
		rec[0] = 2;
		ByteFunc.SetShort(2, rec, 1);
		ByteFunc.SetString("ab", rec, 3, 2);
		ByteFunc.SetInt(list.Length, rec, 5);
		ByteFunc.SetByte(list, rec, 9, list.Length);
		// SetMinPos writes minpos 5 after the key, and BufInfo then splits the record into minpos,
		// key (dat) and list (mb).
		BufInfo bi = new BufInfo(ByteFunc.SetMinPos(rec, 5), 2);
		Assert.Equal(5, bi.minpos);
		Assert.Equal("ab", ByteFunc.SubString(bi.dat, 0, 2));
		Assert.Equal(new ArrayList { 5, 7, 9, 300 }, ByteFunc.GetIntArray(bi.mb, bi.minpos));
	}

	[Fact]
	public void BitmapsAndOrCount()
	{
		ByteFunc bf = new ByteFunc();
		// (20 - 1) / 8 + 1 = 3 bytes are enough for 20 bits.
		byte[] a = new byte[(20 - 1) / 8 + 1];
		byte[] b = new byte[a.Length];
		bf.bm_set(a, 0);
		bf.bm_set(a, 9);
		bf.bm_set(a, 19);
		bf.bm_set(b, 9);
		bf.bm_set(b, 12);
		// Bit 0 is the low bit of byte 0, and bit 9 is bit 1 of byte 1. Bit 19 is in byte 2, so
		// a[1] is 0x02.
		Assert.Equal(0x01, a[0]);
		Assert.Equal(0x02, a[1]);
		// The AND is done on a copy so that a is still whole for the OR.
		byte[] and = bf.bm_copy(a);
		bf.bm_and(and, b, 0);
		bf.bm_or(a, b, 0);
		// a AND b is {9}, and a OR b is {0, 9, 12, 19}, which is 4 bits.
		Assert.Equal(1, bf.bm_count(and, 0));
		Assert.Equal(9, bf.bm_first(and, 20));
		Assert.Equal(4, bf.bm_count(a, 0));
		bf.bm_unset(a, 0);
		Assert.Equal(0, bf.bm_qus(a, 0));
		// An index past the 24 bits reads as 0.
		Assert.Equal(0, bf.bm_qus(a, 100));

		// After bit 0 is cleared, a is {9, 12, 19}. The AND leaves disc 0 with {9, 12} and disc 1
		// with nothing, so the count over all discs is 2.
		byte[][] discs = { bf.bm_copy(a), bf.bm_copy(b) };
		byte[][] other = { b, new byte[b.Length] };
		bf.Cdrom_bm_and(discs, other, 0);
		Assert.Equal(2, bf.Cdrom_bm_count(discs, 0));
	}

	[Fact]
	public void CompressThenDeCompressGivesInput()
	{
		ByteFunc bf = new ByteFunc();
		// 5000 bytes make 40000 bits, so 39999 is the last bit.
		byte[] map = new byte[5000];
		bf.bm_set(map, 7);
		bf.bm_set(map, 39999);
		byte[] z = bf.Compress(map);
		Assert.True(z.Length < 100);
		Assert.Equal(map, bf.DeCompress(z, map.Length));
	}

	[Fact]
	public void Base62RoundTrip()
	{
		// Leading and trailing zero bytes and an odd length must survive the round trip.
		byte[] odd = { 0, 255, 7, 0, 0 };
		Assert.Equal("000", ByteFunc.ToString62(new byte[] { 0, 0 }));
		Assert.Equal("H31", ByteFunc.ToString62(new byte[] { 255, 255 }));
		Assert.Equal(odd, ByteFunc.ToByte62(ByteFunc.ToString62(odd)));
		// An empty array round-trips to an empty array.
		Assert.Equal(new byte[0], ByteFunc.ToByte62(ByteFunc.ToString62(new byte[0])));
	}
}
