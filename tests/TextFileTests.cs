/*
 * Checks EvsaVik's text helpers: StringUtil writing and reading files in Shift_JIS and EUC-JP,
 * byte lengths, scrambling, base-62 numbers, a CalcUtil expression, and LineFile reading lines
 * while tracking their byte offsets.
 */
using System.IO;
using System.Text;
using EvsaVik;
using Xunit;

public class TextFileTests
{
	/// <summary>
	/// Mixes kanji, half-width katakana and full-width symbols, whose bytes differ between the two
	/// encodings.
	/// </summary>
	const string Jp = "特許ｱ～（１）";

	[Fact]
	public void ShiftJisAndEucJpRoundTrip()
	{
		StringUtil su = new StringUtil();
		string f = Path.GetTempFileName();
		su.WriteFileString(f, Jp, su.mEncEUC);
		Assert.Equal(Encoding.GetEncoding(51932).GetBytes(Jp), File.ReadAllBytes(f));
		Assert.Equal(Jp, su.mEncEUC.GetString(su.ReadFileByte(f)));
		// With no encoding given, Shift_JIS (code page 932) is used, as the next check shows.
		su.WriteFileString(f, Jp);
		su.AddFileString(f, "\r\n2");
		Assert.Equal(Encoding.GetEncoding(932).GetBytes(Jp + "\r\n2"), File.ReadAllBytes(f));
		Assert.Equal(Jp + "\r\n2", su.ReadFileString(f));
		Assert.Equal(Encoding.GetEncoding(51932).GetBytes(Jp), su.ConvJab(Jp, su.CJ_SJIS_EUC));
		// half-width katakana is 1 byte in Shift_JIS, 2 in EUC-JP
		Assert.Equal(2, su.GetStringLength("ｱ"));
		Assert.Equal(1, su.GetStringLength("ｱ", "shift_jis"));
		File.Delete(f);
		// Reads of a missing file give null rather than throwing.
		Assert.Null(su.ReadFileString(f));
		Assert.Null(su.ReadFileByte(f));
	}

	[Fact]
	public void LineFileKeepsByteOffsets()
	{
		Encoding enc = Encoding.GetEncoding(932);
		byte[] b = enc.GetBytes("特許\r\nab\n\r\nlast");
		LineFile lf = new LineFile();
		// A buffer of 3 bytes makes lines span several reads.
		lf.bufsize = 3;
		Assert.True(lf.Open(b, enc));
		Assert.Equal("特許", lf.ReadLine());
		// The offset past the line and its terminator: 特許 is 4 bytes in Shift_JIS, plus CRLF 2,
		// gives 6.
		Assert.Equal(6, lf.curPos);
		Assert.Equal("ab", lf.ReadLine());
		// "ab" and a bare LF add 3, giving 9; a lone LF also ends a line.
		Assert.Equal(9, lf.curPos);
		Assert.Equal("", lf.ReadLine());
		Assert.Equal("last", lf.ReadLine());
		Assert.Null(lf.ReadLine());
		lf.Seek(6, SeekOrigin.Begin);
		Assert.Equal("ab", lf.ReadLine());
		lf.Close();
		Assert.False(new LineFile().Open(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), enc));
	}

	[Fact]
	public void ScrambleIsReversible()
	{
		StringUtil su = new StringUtil();
		string s = su.Scramble("pass特");
		Assert.DoesNotContain("pass", s);
		Assert.Equal("pass特", su.DeScramble(s));
		Assert.Equal("pass", su.HDeScramble(su.HScramble("pass")));
		Assert.Equal("", su.DeScramble(""));
	}

	[Fact]
	public void Base62AndNestedBrackets()
	{
		StringUtil su = new StringUtil();
		Assert.Equal("0", su.ToNumString62(0));
		// 62 carries into a second digit, and 61 is the top digit, "z".
		Assert.Equal("10", su.ToNumString62(62));
		Assert.Equal("z", su.ToNumString62(61));
		Assert.Equal(123456789, su.ToNumInteger62(su.ToNumString62(123456789)));
		Assert.Equal("12", new CalcUtil().mCalc("2*(3+(4-1))"));
		Assert.Equal(-1, StringUtil.GetTojiKakko("(a(b)", 1));
	}
}
