using System;
using System.Collections.Generic;
using System.IO;
using EvsaVik;
using xdbrtlib;
using Xunit;

/// <summary>
/// Full-text indexes through the xdb server (XdbServerFixture of XdbTests.cs): the main table of
/// XdbServer.CreatePatDB keeps its field zindex (key l, "zindex|3|p") in a level index that
/// records saved between BeginTohCd and EndTohCd go into, as DbTohInfo copies a disc.
/// </summary>
// RtObject keeps the server in static fields: tests that open it in this process run one at a time.
[Collection("xdb in process")]
public class FullTextTests : IClassFixture<XdbServerFixture>
{
	XdbServerFixture m_fx;
	XdbServer m_xs = new XdbServer();

	public FullTextTests(XdbServerFixture fx)
	{
		m_fx = fx;
		Assert.True(m_xs.Open("127.0.0.1", fx.m_port));
	}

	static string Hits(byte[] map)
	{
		ByteFunc bf = new ByteFunc();
		List<int> r = new List<int>();
		for (int i = 0; i < map.Length * 8; i++)
		{
			if (bf.bm_qus(map, i) == 1)
			{
				r.Add(i);
			}
		}
		return string.Join(",", r);
	}

	static string Keys(string[][] rows)
	{
		return rows == null ? "" : string.Join(",", Array.ConvertAll(rows, r => r[15]));
	}

	// one batch of new records: their text in the sections' pairs, dockey (column 15) "D" + n
	static string[][] Batch(RtObject rt, string co, int cd, params string[] txts)
	{
		string[][] paths = rt.GetPathInfo(co, "main", null, 0);
		rt.BeginTohCd(co, "main", cd, txts.Length, "");
		for (int i = 0; i < txts.Length; i++)
		{
			string[] dat = new string[paths.Length];
			for (int j = 0; j < dat.Length; j++)
			{
				dat[j] = "";
			}
			dat[15] = "D" + i;
			rt.SaveData(co, "main", paths, dat, new string[][] { new string[] { "abst", txts[i] } });
		}
		rt.EndTohCd(co, "main");
		rt.Commit(co, "main");
		return paths;
	}

	[Fact]
	public void SavedRecordsAreFoundByTheirCharacters()
	{
		Assert.Equal(0, m_xs.CreatePatDB("ft", "全文", 0));
		RtObject rt = m_xs.GetMyObject("ft", "main");
		string[][] paths = Batch(rt, "ft", 0, "特許の明細書に記載された発明", "商品の売上を集計する方法", "明細書と図面を電子出願する");
		Assert.Equal("D0,D2", Keys(rt.GetDatas("ft", "main", paths, "zindex", "明細書")));
		Assert.Equal("", Keys(rt.GetDatas("ft", "main", paths, "zindex", "データベース")));
		Assert.Equal("1", Hits(rt.GetMap("ft", "main", "zindex", "売上")));
		// added again: a record without text, its text through AddFile
		rt.BeginTohCd("ft", "main", 1, 1, "");
		string[] dat = new string[paths.Length];
		for (int j = 0; j < dat.Length; j++)
		{
			dat[j] = j == 15 ? "D3" : "";
		}
		Assert.Equal(3, rt.SaveData("ft", "main", paths, dat, null));
		Assert.Equal(0, rt.GetAddFileNo("ft", "main"));
		Assert.Equal(0, rt.AddFile("ft", "main", "", "", "A", "F3", "明細書の補正", 3));
		rt.EndTohCd("ft", "main");
		rt.Commit("ft", "main");
		Assert.Equal("0,2,3", Hits(rt.GetMap("ft", "main", "zindex", "明細書")));
		// outside a batch, and for a table not there, nothing is added
		Assert.Equal(-1, rt.AddFile("ft", "main", "", "", "A", "F4", "明細書", 4));
		Assert.Equal(-1, rt.GetAddFileNo("ft", "nosuch"));
	}

	[Fact]
	public void TheShippedDatabaseIsSearchedThroughItsNetObject()
	{
		// the full-text key reaches the servers of data/ZMapInfo.xml
		string[][] rows = m_xs.GetNetObject("PatDB", "main").GetDatas("zindex", "画像");
		Assert.Equal("2005012345", string.Join(",", Array.ConvertAll(rows, r => r[4])));
	}

	[Fact]
	public void MergedIndexesMergeAgain()
	{
		Assert.Equal(0, m_xs.CreatePatDB("ftm", "全文", 0));
		RtObject rt = m_xs.GetMyObject("ftm", "main");
		Batch(rt, "ftm", 0, "特許の明細書", "売上の集計", "明細書の図面");
		// the first merge writes the compressed form (.pdx with .ppc), the second reads it
		Assert.Equal(new string[] { "0\t3\t\t" }, rt.CdMapUnited("ftm", "main", "zindex", new int[] { 0 }));
		Assert.Equal(new string[] { "0\t3\t\t" }, rt.CdMapUnited("ftm", "main", "zindex", new int[] { 0 }));
		Assert.Equal("0,2", Hits(rt.GetMap("ftm", "main", "zindex", "明細書")));
	}

	[Fact]
	public void KeyDocTablesKeepTheirIndexesWhenOpenedAgain()
	{
		string dn = Path.Combine(Path.GetTempPath(), "ftkd" + Guid.NewGuid().ToString("N"));
		XdbServerFixture.CopyDir(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../data/xdb"), dn);
		XdbServer xs = new XdbServer();
		Assert.True(xs.LocalOpen(dn, dn, "sample"));
		xs.AddCo("kd", "キー文書", 0);
		File.WriteAllText(Path.Combine(dn, "kd/tables.xml"), "<top><new>1</new><tables/></top>");
		RtObject rt = xs.GetMyObject("sample", "doc");
		rt.WriteTableXml("kd", "main", "<table><fname>main</fname><tag>main</tag><mkey>o,l</mkey></table>",
			"<top><main id=\"\"><zindex>l:String:z:zindex|3|p</zindex><dockey>o:String:k:uniq</dockey></main></top>");
		rt = xs.GetMyObject("kd", "main");
		rt.BeginTohCd("kd", "main", 0, 2, "");
		string[][] paths = rt.GetPathInfo("kd", "main", null, 0);
		rt.SaveData("kd", "main", paths, new string[] { "", "", "", "", "K0" }, new string[][] { new string[] { "", "画像の索引" } });
		rt.SaveData("kd", "main", paths, new string[] { "", "", "", "", "K1" }, new string[][] { new string[] { "", "紙の送り" } });
		rt.EndTohCd("kd", "main");
		rt.Commit("kd", "main");
		xs.Close();
		xs = new XdbServer();
		Assert.True(xs.LocalOpen(dn, dn, "kd"));
		rt = xs.GetMyObject("kd", "main");
		Assert.Equal("1", Hits(rt.GetMap("kd", "main", "zindex", "送り")));
		Assert.Equal("K0", rt.GetDatas("kd", "main", paths, "dockey", "K0")[0][4]);
		xs.Close();
		Directory.Delete(dn, true);
	}

	[Fact]
	public void DiscIndexIsMadeAndSearched()
	{
		string dn = Path.Combine(Path.GetTempPath(), "kani" + Guid.NewGuid().ToString("N"));
		PCdrom pc = new PCdrom(DiscTests.Data("common/PatDocReki.xml"));
		Assert.Equal(0, pc.Open(DiscTests.Data("disc")));
		pc.ReadContents();
		pc.m_zidxpath = dn;
		Assert.True(pc.MakeKaniIndex());
		string[][] paths = pc.GetPathInfo("main", new string[] { "file" }, 0);
		string[][] rows = pc.GetDatasByMap(paths, pc.KaniKensaku(dn, "東京精機"));
		Assert.Equal("2005012345,2005012347", string.Join(",", Array.ConvertAll(rows, r => r[0])));
		// the documents of each kind, as the graphs ask
		rows = pc.GetDatasByMap(paths, pc.Kensaku("全文", "東京精機", null));
		Assert.Equal("2005012345,2005012347", string.Join(",", Array.ConvertAll(rows, r => r[0])));
		Assert.Empty(pc.GetDatasByMap(paths, pc.Kensaku("全文", "該当なし")));
		pc.Close();
		Directory.Delete(dn, true);
	}
}
