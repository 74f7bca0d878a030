using System;
using System.Collections;

namespace EvsaVik
{
	/// <summary>
	/// A PDF of abstract layouts (SyourokuInfo): Open, then per page StartPage, SetPdfLayout for
	/// each document (or SyourokuInfo of documents) on it, EndPage, and Close for the bytes. Pages
	/// are 2100 x 2970 on A4 as PdfFile draws them; the documents of a page take its slots in
	/// turn, each m_LayHeight high from the top, boxed at x 100, y 150, 1900 wide when m_drawbox.
	/// Callers that draw pages of their own (OutPdfForm) use pdf and font directly.
	/// </summary>
	public class MakePdf
	{
		public PdfFile pdf = null;
		public int font = -1;
		private int m_slot = 0;

		/// <summary>
		/// Starts the PDF in the font named (a 明朝 name or "": Ryumin-Light, else GothicBBB-Medium).
		/// </summary>
		public bool Open(string fontname)
		{
			pdf = new PdfFile("","");
			pdf.createPDF();
			font = pdf.CreatePdfFont(PdfFontName(fontname),0,"EUC-H");
			pdf.nodan = 1;
			return true;
		}
		internal static string PdfFontName(string fontname)
		{
			return fontname == "" || fontname.IndexOf("明朝") > -1 ? "Ryumin-Light" : "GothicBBB-Medium";
		}
		public void StartPage()
		{
			pdf.BeginPdfPage(2100,2970);
			m_slot = 0;
		}
		public void EndPage()
		{
			pdf.EndPdfPage();
		}
		/// <summary>
		/// Lays each document of si.m_mis (or, with none, the items of si itself) in the page's
		/// next slot: text items flowed in their box, one line in the box's height unless
		/// multline (then fs on lines fs + gkan apart), gaiji drawn from gaiji and gindex. The
		/// items carry no image data, so Image and Images items are not drawn.
		/// </summary>
		public void SetPdfLayout(SyourokuInfo si,byte[] gaiji,byte[] gindex)
		{
			StringUtil su = new StringUtil();
			ArrayList docs = new ArrayList();
			foreach (SyourokuInfo.SyourokuDoc sd in si.m_mis)
			{
				docs.Add(sd.m_items);
			}
			if (docs.Count == 0)
			{
				docs.Add(si.m_items);
			}
			foreach (ArrayList items in docs)
			{
				int top = m_slot * si.m_LayHeight;
				if (si.m_drawbox)
				{
					pdf.ShowPdfDrawBox(100,150 + top,1900,si.m_LayHeight,1);
				}
				foreach (SyourokuInfo.SyourokuItem it in items)
				{
					if (it.type != "Image" && it.type != "Images" && it.Text != "")
					{
						int fs = it.multline ? it.fs : it.h;
						int gkan = it.multline ? it.gkan : 0;
						pdf.DrawLayPdf(font,su.ConvJab(it.Text,su.CJ_SJIS_EUC),0,0,0,it.x,it.y + top,it.w,it.h,fs,fs + gkan,0,gkan,
							pdf.DLT_NOTCR,gaiji,gindex,-1);
					}
				}
				m_slot++;
			}
		}
		/// <summary>
		/// The PDF's bytes.
		/// </summary>
		public byte[] Close()
		{
			return pdf.makePDF();
		}
	}
}
