using System.IO;
using System.Xml;
using lorsaLin;
using Xunit;

public class GraphUtilTests
{
	// A graph XML as RequestInfo.MakeGraph writes it, with the demo Sn/Hk: a page of text and a
	// bar graph, a page with a pie.
	[Fact]
	public void GraphXmlMadeIntoPdf()
	{
		string env = "<top><Environment><FontName>{0}</FontName><AppName>GpOutPdf</AppName><AppCode>PD001</AppCode>"
			+ "<Sn>demo</Sn><Hk>demo</Hk></Environment><Pages>";
		string pages = "<Page><Items><Item><Type>Text</Type><Text>出願件数</Text><Position><X>100</X><Y>100</Y></Position></Item>"
			+ "<Item><Type>BarGraph</Type><Style>Vertical</Style><Position><X>400</X><Y>2200</Y></Position>"
			+ "<Size><Width>1200</Width><Height>1600</Height></Size><TitleFontSize>32</TitleFontSize><DataFontSize>32</DataFontSize>"
			+ "<ColorTables><ColorTable>#FF8000</ColorTable><ColorTable>#0000FF</ColorTable></ColorTables>"
			+ "<Datas><Data><Title>東京</Title><Value>1</Value></Data><Data><Title>大阪</Title><Value>4</Value></Data></Datas></Item>"
			+ "</Items></Page><Page><Items><Item><Type>ArcGraph</Type><Style>Vertical</Style>"
			+ "<Position><X>1000</X><Y>1200</Y><R>500</R></Position><ColorTables><ColorTable>#00FF00</ColorTable></ColorTables>"
			+ "<Datas><Data><Title>名古屋</Title><Value>3</Value></Data></Datas></Item></Items></Page></Pages></top>";
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(string.Format(env,"Ryumin-Light") + pages);
		byte[] pdf = new GraphUtil().CreatePdfFileData(doc);

		string dn = PdfFileTests.TempDir();
		string fn = Path.Combine(dn,"graph.pdf");
		File.WriteAllBytes(fn,pdf);
		Assert.Matches("Pages: +2\n",PdfFileTests.Run("pdfinfo","\"" + fn + "\""));
		string txt = PdfFileTests.Run("pdftotext","-enc UTF-8 \"" + fn + "\" -");
		foreach (string s in new string[] { "出願件数", "東京", "大阪", "名古屋", "3 (100%)" })
		{
			Assert.Contains(s,txt);
		}
		// The first bar in #FF8000, a quarter of the height over y 2200.
		byte[] px = PdfFileTests.Render(fn);
		PdfFileTests.Near(System.Drawing.Color.FromArgb(255,128,0),PdfFileTests.At(px,700,2000));
		PdfFileTests.Near(System.Drawing.Color.White,PdfFileTests.At(px,700,1700));
		Directory.Delete(dn,true);

		// Only the four Japanese fonts are taken.
		doc.LoadXml(string.Format(env,"ＭＳ 明朝") + pages);
		Assert.Null(new GraphUtil().CreatePdfFileData(doc));
	}
}
