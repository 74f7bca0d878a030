/*
 * Tests XmlUtil's path-based getters and setters on small in-memory documents, SdiClass's summary
 * of one user's SDI file, and XmlUtil.TransForm with a stylesheet written to a temp file; each
 * test removes the files it creates.
 */
using System.IO;
using System.Xml;
using EvsaVik;
using Xunit;

public class XmlUtilTests
{
	[Fact]
	public void MissingChildGivesDefault()
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml("<r><No>7</No><Bad>x</Bad><On>True</On><a src=\"s\"/></r>");
		XmlNode r = doc.DocumentElement;
		Assert.Equal(7, XmlUtil.GetInnerInt(r, "No", -1));
		Assert.Equal(-1, XmlUtil.GetInnerInt(r, "Missing", -1));
		// "Bad" holds "x", which is no integer, so the default comes back just as for a missing
		// child.
		Assert.Equal(-1, XmlUtil.GetInnerInt(r, "Bad", -1));
		Assert.Equal("def", XmlUtil.GetInnerText(r, "x/y", "def"));
		// A path may end in an attribute step.
		Assert.Equal("s", XmlUtil.GetInnerText(r, "a/@src", ""));
		Assert.True(XmlUtil.GetInnerBool(r, "On", false));
		// Text that is no boolean also yields the default, here true.
		Assert.True(XmlUtil.GetInnerBool(r, "Bad", true));
	}

	[Fact]
	public void SetCreatesPathAndReadsBack()
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml("<r/>");
		XmlUtil.SetInnerInt(doc.DocumentElement, "BaseInfo/Count", 3);
		XmlUtil.SetInnerBool(doc.DocumentElement, "BaseInfo/Base", false);
		// Missing elements on the path are created in order, and the boolean is written lowercase.
		Assert.Equal("<r><BaseInfo><Count>3</Count><Base>false</Base></BaseInfo></r>", doc.OuterXml);
		Assert.False(XmlUtil.GetInnerBool(doc.DocumentElement, "BaseInfo/Base", true));
	}

	[Fact]
	public void SdiListXmlFromUserFiles()
	{
		string dn = Path.Combine(Path.GetTempPath(), "sdi" + Path.GetRandomFileName());
		Directory.CreateDirectory(Path.Combine(dn, "SDI"));
		File.WriteAllText(Path.Combine(dn, "SDI", "u1-1.xml"),
			"<top><SdiInfo><Date>20240101</Date><Title>特許</Title></SdiInfo><Dvds><Dvd><Files><File/><File/></Files></Dvd></Dvds></top>");
		SdiClass sdi = new SdiClass();
		sdi.m_sdn = dn;
		// Count is 2, matching the two File elements of the user's file.
		Assert.Equal("<SdiList><Date>20240101</Date><File></File><Title>特許</Title><Count>2</Count></SdiList>",
			sdi.GetSdiListXml("u1"));
		Directory.Delete(dn, true);
	}

	[Fact]
	public void TransFormOmitsDeclaration()
	{
		string xsl = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xsl");
		File.WriteAllText(xsl, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
			+ "<xsl:template match=\"/\"><b><xsl:value-of select=\"/top/a\"/></b></xsl:template></xsl:stylesheet>");
		Assert.Equal("<b>x</b>", XmlUtil.TransForm("<top><a>x</a></top>", xsl));
		// A missing stylesheet gives an empty string rather than an exception.
		Assert.Equal("", XmlUtil.TransForm("<top/>", xsl + ".missing"));
		File.Delete(xsl);
	}
}
