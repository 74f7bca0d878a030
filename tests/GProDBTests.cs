/*
 * Drives gProDB directly. A batch is added between BeginTohCd and EndTohCd, and it is searched
 * either as a position index through Kensaku or as a level index through KensakuCd and m_lvl.
 * GetRankng is checked through the text of its PDF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EvsaVik;
using Xunit;

public class GProDBTests
{
	static readonly string[] Docs = { "特許の明細書に記載された発明", "商品の売上を集計する方法", "明細書と図面を電子出願する" };

	/// <summary>
	/// Only the first count bits are read, one per record.
	/// </summary>
	static List<int> Hits(byte[] map, int count)
	{
		ByteFunc bf = new ByteFunc();
		List<int> r = new List<int>();
		for (int i = 0; i < count; i++)
			if (bf.bm_qus(map, i) == 1) r.Add(i);
		return r;
	}

	// as PCdrom.MakeKaniIndex and RtObject add documents
	static void AddBatch(string dn, string idx, int id, int lvl, params string[] txts)
	{
		// BeginTohCd takes the batch id, the record count and the level. Each record's number from
		// GetAddFileNo also names its file.
		gProDB db = new gProDB(dn, idx);
		db.BeginTohCd(id, txts.Length, lvl, "");
		foreach (string t in txts)
		{
			int no = db.GetAddFileNo();
			db.AddFile(dn, "", "A", "F" + no, t, no);
		}
		db.EndTohCd();
	}

	[Fact]
	public void PositionIndexFindsPhrases()
	{
		string dn = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		try
		{
			// Batch 0 at level -1 builds a position index.
			AddBatch(dn, "zkey1", 0, -1, Docs);
			gProDB db = new gProDB(dn, "zkey1");
			Assert.Equal(new List<int> { 0, 2 }, Hits(db.Kensaku("明細書", null, 3, null, null, 0, 0), 3));
			Assert.Empty(Hits(db.Kensaku("データベース", null, 3, null, null, 0, 0), 3));
			// all three characters are in document 0, but not in this order
			Assert.Empty(Hits(db.Kensaku("書細明", null, 3, null, null, 0, 0), 3));
			// a record without text still takes its number
			AddBatch(dn, "zkey1", 1, -1, "", "明細書の補正");
			db = new gProDB(dn, "zkey1");
			// Record 3 is empty but takes its number, so the new match is 4.
			Assert.Equal(new List<int> { 0, 2, 4 }, Hits(db.Kensaku("明細書", null, 5, null, null, 0, 0), 5));
			// Limiting the search to batch 1 leaves only record 4.
			Assert.Equal(new List<int> { 4 }, Hits(db.Kensaku("明細書", new int[] { 1 }, 5, null, null, 0, 0), 5));
			Assert.Equal("明細書", ((gProDB.KensakuHistoryInfo)db.m_history[0]).m_moji);
		}
		finally
		{
			Directory.Delete(dn, true);
		}
	}

	[Fact]
	public void LevelIndexFindsDocumentsAndTakesMore()
	{
		string dn = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		try
		{
			// Batch id -1 at level 4 builds the level index.
			AddBatch(dn, "cd1", -1, 4, Docs);
			Assert.Equal(new List<int> { 0, 2 }, Hits(new gProDB(dn, "cd1").KensakuCd("明細書", "cd", null, 3), 3));
			Assert.Empty(Hits(new gProDB(dn, "cd1").KensakuCd("データベース", "cd", null, 3), 3));
			// one document at a time, so the new bits start inside a byte of the stored rows
			AddBatch(dn, "cd1", -1, 4, "明細書の補正");
			AddBatch(dn, "cd1", -1, 4, "売上の集計");
			AddBatch(dn, "cd1", -1, 4, "出願の明細書");
			// idcount.dat now counts the six records.
			Assert.Equal("0\t6\t\t\r\n", File.ReadAllText(Path.Combine(dn, "cd1", "idcount.dat")));
			// Records 3 and 5 come from the later single-record batches.
			Assert.Equal(new List<int> { 0, 2, 3, 5 }, Hits(new gProDB(dn, "cd1").KensakuCd("明細書", "cd", null, 6), 6));
			gProDB db = new gProDB(dn, "cd1");
			// Setting m_lvl to 4 makes Kensaku search the level index.
			db.m_lvl = 4;
			Assert.Equal(new List<int> { 1, 4 }, Hits(db.Kensaku("売上", null, 6, null, null, 0, 0), 6));
			// level 1: the code twice
			Assert.Empty(Hits(db.Kensaku("明細書明細書", null, 6, null, null, 0, 0), 6));
		}
		finally
		{
			Directory.Delete(dn, true);
		}
	}

	[Fact]
	public void RankingCountsLines()
	{
		string[] lines = { "A社,1", "B社,2", "A社,3", "C社,4", "B社,5", "A社,6" };
		string fn = Path.Combine(PdfFileTests.TempDir(), "rank.pdf");
		// Lines are grouped by their first column: A社 has three lines and B社 has two. Only two
		// rows come out, so C社, with one line, must be absent; the $ in the pattern checks this.
		File.WriteAllBytes(fn, new gProDB("", "").GetRankng(lines, 0, 2));
		string txt = PdfFileTests.Run("pdftotext", "-layout -enc UTF-8 \"" + fn + "\" -");
		Assert.Matches("1 +A社 +3\\s+2 +B社 +2\\s*$", txt);
	}
}
