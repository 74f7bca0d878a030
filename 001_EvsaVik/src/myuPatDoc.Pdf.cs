using System;
using System.Collections;

namespace EvsaVik
{
	/// <summary>
	/// The document as PDF: its pages laid out as the .pos records set them (2100 x 2970), text in
	/// 32 on lines 50 apart with the disc's gaiji, images from the image file, a running header
	/// from page 2 and, unless m_Sample is set (true when licensed: PCdrom.GetPdfData is passed
	/// the licence's IsAppInfo), the "Sample" mark, as OutPdfForm.AddPage draws a page. The
	/// records are read as GetDocPageInfo reads them, but the text straight from m_txt: decoded
	/// to a string it would lose its gaiji codes.
	/// </summary>
	public partial class myuPatDoc
	{
		/// <summary>
		/// A PDF with no pages yet, for documents of disc version pver.
		/// </summary>
		public PdfFile CreatePdf(int pver)
		{
			PdfFile pdf = new PdfFile("","");
			pdf.createPDF();
			pdf.pver = pver;
			return pdf;
		}
		/// <summary>
		/// A PDF with its font 0 (pfont as MakePdf.Open takes it), in which AddPdf draws.
		/// </summary>
		public PdfFile CreatePdfFile(string pfont,int pver)
		{
			PdfFile pdf = CreatePdf(pver);
			pdf.CreatePdfFont(MakePdf.PdfFontName(pfont),0,"EUC-H");
			return pdf;
		}
		/// <summary>
		/// The open document's pages holding the sections sdo (all when null) as PDF: pages of them
		/// (-1: all) from page spage (below 1: the first). ks and kstype are not read: the document's
		/// path gives its kind (m_ks). warn gets the requested sections the document lacks.
		/// </summary>
		public byte[] GetPdf(string[] sdo,string ks,int kstype,int spage,int pages,string pfont,int pver,ref string warn)
		{
			PdfFile pdf = CreatePdfFile(pfont,pver);
			AddPdf(pdf,sdo,pages,spage,ref warn);
			return pdf.makePDF();
		}
		/// <summary>
		/// Adds the open document's pages to pdf (made by CreatePdfFile), as GetPdf; spage is the
		/// first page (below 1: the first).
		/// </summary>
		public void AddPdf(PdfFile pdf,string[] sdo,int pages,int spage,ref string warn)
		{
			GetSdoText(sdo,-1,-1,ref warn);
			ArrayList pnos = GetPageNos(sdo);
			int from = Math.Max(spage,1) - 1;
			for (int i = from; i < pnos.Count && (pages < 0 || i < from + pages); i++)
			{
				pdf.BeginPdfPage(2100,2970);
				bool first = true;
				foreach (PosRec pr in m_posar)
				{
					if (pr.page != (int)pnos[i] || pr.type <= 0x2 || (sdo != null && !StringUtil.IsAttrs(sdo,pr.scmd)))
					{
						continue;
					}
					if (first)
					{
						pdf.fsdo = pr.scmd;
						PrintHeader(pdf,i + 1);
						first = false;
					}
					if (pr.type == 0x3)
					{
						pdf.nodan = StringUtil.IsAttrs("DRJ,ABJ,OFJ",pdf.fsdo.ToUpper()) || pdf.pver == 2 ? 1 : 0;
						pdf.DrawLayPdf(0,m_txt,pr.rd,pr.rd1,0,pr.rd2,pr.rd3,pr.rd4,pr.rd5,32,50,0,18,pdf.DLT_NOTCR,m_gaiji,m_gindex,-1);
					}
					else
					{
						TiffItem ti = GetTiffItem(pr.rd);
						byte[] img = GetTiffData(ti);
						int[] jp = new int[6];
						if (img != null && ti.GetValue(TiffItem.Compression) != 6)
						{
							pdf.ShowPdfImageBox(img,ti.GetValue(TiffItem.Pw),ti.GetValue(TiffItem.Ph),img.Length,pr.rd2,pr.rd3,pr.rd4,pr.rd5,0);
						}
						else if (img != null && pdf.GetJPEGSize(img,jp) == 0)
						{
							pdf.ShowPdfJpegBox(img,jp[1],jp[0],img.Length,pr.rd2,pr.rd3,pr.rd4,pr.rd5,jp[2] == 0 ? 1 : 0);
						}
					}
				}
				if (!m_Sample)
				{
					pdf.ShowPdfDrawText("Sample",500,200,2,0,300,60);
				}
				pdf.EndPdfPage();
			}
		}
		/// <summary>
		/// As OutPdfForm.PrintHeader: from page 2 the page number, the document number and, on
		/// version 0 discs but for kind T and drawings, the numbers of the printed spread; two
		/// columns start at y 300 (1700 on page 1).
		/// </summary>
		private void PrintHeader(PdfFile pdf,int page)
		{
			pdf.startdany = 1700;
			if (page > 1)
			{
				if (pdf.pver == 0 && m_ks != "t" && pdf.fsdo != "DRJ" && pdf.fsdo != "OFJ")
				{
					pdf.ShowPdfTextBox((page * 2 - 3).ToString(),600,200,0,0,"left","",0,32);
					pdf.ShowPdfTextBox((page * 2 - 2).ToString(),1500,200,0,0,"left","",0,32);
				}
				pdf.ShowPdfTextBox("(" + page + ")",1050,150,0,0,"left","",0,32);
				pdf.ShowPdfTextBox(m_pndocnumber,1700,100,0,0,"left","",0,32);
				pdf.startdany = 300;
			}
		}
	}
}
