using System;
using System.Text;

namespace EvsaVik
{
	/// <summary>
	/// The graphs of a PdfFile, drawn on the page grid. A bar, line or stacked bar graph standing
	/// (vh 0) has its origin (x, y) at the bottom left, its categories w along and its values h
	/// up; lying (vh 1), (x, y) is its top left, the categories go h down and the values w
	/// across. Item i takes colour colortable[i] (repeated when the table is short). Titles are
	/// in tfs, values and the scale in dfs; the legend of the series (stitle) stands right of
	/// the graph.
	/// </summary>
	public partial class PdfFile
	{
		/// <summary>
		/// A pie about (x, y) of radius r, its sectors clockwise from the top, each labelled
		/// outside with its title, value and share.
		/// </summary>
		public void ShowPdfCircleGraph(int x,int y,int r,int[] gdat,string[] gtitle,PdfRGB textcolor,PdfRGB linecolor,int lw,
			int font,int tfs,int dfs,PdfRGB[] colortable)
		{
			double total = 0;
			foreach (int v in gdat)
			{
				total += v;
			}
			if (total <= 0)
			{
				ShowPdfDrawArc(x,y,r,linecolor,lw);
				return;
			}
			double a = -90;
			for (int i = 0; i < gdat.Length; i++)
			{
				if (gdat[i] <= 0)
				{
					continue;
				}
				double s = 360 * gdat[i] / total;
				Shape(lw,linecolor,Pick(colortable,i),x + " " + y + " m " + ArcPath(x,y,r,a,a + s,false) + " h","B");
				double m = (a + s / 2) * Math.PI / 180;
				double lx = x + r * 1.1 * Math.Cos(m);
				double ly = y + r * 1.1 * Math.Sin(m);
				if (Math.Sin(m) < 0)
				{
					ly -= tfs + dfs;
				}
				int align = Math.Cos(m) > 0.2 ? 0 : (Math.Cos(m) < -0.2 ? 2 : 1);
				Label(gtitle[i],lx,ly,font,tfs,textcolor,align);
				Label(gdat[i] + " (" + Math.Round(100 * gdat[i] / total) + "%)",lx,ly + tfs,font,dfs,textcolor,align);
				a += s;
			}
		}

		/// <summary>
		/// One bar a category, its value at its end.
		/// </summary>
		public void ShowPdfBarGraph(int x,int y,int w,int h,int[] gdat,string[] gtitle,PdfRGB textcolor,PdfRGB linecolor,int lw,
			int vh,int font,int tfs,int dfs,PdfRGB[] colortable)
		{
			int max = 0;
			foreach (int v in gdat)
			{
				max = Math.Max(max,v);
			}
			double top = Axis(x,y,w,h,vh,max,lw,linecolor,font,dfs,textcolor);
			CatTitles(x,y,w,h,vh,gtitle,font,tfs,textcolor);
			for (int i = 0; i < gdat.Length; i++)
			{
				BarBox(x,y,w,h,vh,i,gdat.Length,0,gdat[i],top,lw,linecolor,Pick(colortable,i));
				double[] p = At(x,y,w,h,vh,i,gdat.Length,gdat[i],top);
				if (vh == 0)
				{
					Label(gdat[i].ToString(),p[0],p[1] - dfs - 5,font,dfs,textcolor,1);
				}
				else
				{
					Label(gdat[i].ToString(),p[0] + 10,p[1] - dfs / 2,font,dfs,textcolor,0);
				}
			}
		}

		/// <summary>
		/// One line a series (the j-th value of each row gdats[i]) across the categories.
		/// </summary>
		public void ShowPdfLineGraph(int x,int y,int w,int h,int[][] gdats,string[] gtitle,string[] stitle,int lw,int vh,
			int font,int tfs,int dfs,PdfRGB[] colortable)
		{
			int m;
			int max = Extent(gdats,out m);
			double top = Axis(x,y,w,h,vh,max,lw,null,font,dfs,null);
			CatTitles(x,y,w,h,vh,gtitle,font,tfs,null);
			for (int j = 0; j < m; j++)
			{
				StringBuilder path = new StringBuilder();
				for (int i = 0; i < gdats.Length; i++)
				{
					if (j < gdats[i].Length)
					{
						double[] p = At(x,y,w,h,vh,i,gdats.Length,gdats[i][j],top);
						path.Append(F(p[0]) + " " + F(p[1]) + (path.Length == 0 ? " m " : " l "));
						Shape(lw,Pick(colortable,j),Pick(colortable,j),F(p[0] - 8) + " " + F(p[1] - 8) + " 16 16 re","B");
					}
				}
				Shape(lw,Pick(colortable,j),null,path.ToString(),"S");
			}
			Legend(x + w + 40,vh == 0 ? y - h : y,stitle,colortable,font,tfs);
		}

		/// <summary>
		/// Bars of rows (gdats[i], titled gtitle[i]) across the width w and of series (stitle[j])
		/// going back into the depth h, each up to tall t, seen from the front right.
		/// </summary>
		public void ShowPdf3DBarGraph(int x,int y,int w,int t,int h,int[][] gdats,string[] gtitle,string[] stitle,int lw,
			int font,int tfs,int dfs,PdfRGB[] colortable)
		{
			int m;
			int max = Extent(gdats,out m);
			m = Math.Max(1,m);
			double top = Axis(x,y,w,t,0,max,lw,null,font,dfs,null);
			double dd = h * 0.5 / m;
			double sw = (double)w / Math.Max(1,gdats.Length);
			ShowPdfDrawPolyLine(new int[][] { new int[] { x + w, y }, new int[] { x + w + (int)(dd * m), y - (int)(dd * m) } },lw,null);
			for (int j = m - 1; j >= 0; j--)
			{
				for (int i = 0; i < gdats.Length; i++)
				{
					if (j >= gdats[i].Length)
					{
						continue;
					}
					double bx = x + sw * (i + 0.2) + j * dd;
					double by = y - j * dd;
					double bw = sw * 0.6;
					double bh = t * gdats[i][j] / top;
					double d = dd * 0.6;
					PdfRGB c = Pick(colortable,j);
					Shape(lw,null,c,R(bx,by - bh,bw,bh),"B");
					Shape(lw,null,Mix(c,1,0.4),Poly(bx,by - bh,bx + d,by - bh - d,bx + bw + d,by - bh - d,bx + bw,by - bh) + "h","B");
					Shape(lw,null,Mix(c,0,0.3),Poly(bx + bw,by,bx + bw,by - bh,bx + bw + d,by - bh - d,bx + bw + d,by - d) + "h","B");
				}
				if (stitle != null && j < stitle.Length)
				{
					Label(stitle[j],x + w + j * dd + 20,y - j * dd - tfs,font,tfs,null,0);
				}
			}
			CatTitles(x,y,w,t,0,gtitle,font,tfs,null);
		}

		/// <summary>
		/// One bar a row (gdats[i]), its series (stitle[j]) stacked in turn; labels in 32.
		/// </summary>
		public void ShowPdfStackedBarGraph(int x,int y,int w,int h,int[][] gdats,string[] gtitle,string[] stitle,int lw,int vh,
			int font,PdfRGB[] colortable)
		{
			int max = 0;
			foreach (int[] row in gdats)
			{
				int sum = 0;
				foreach (int v in row)
				{
					sum += v;
				}
				max = Math.Max(max,sum);
			}
			double top = Axis(x,y,w,h,vh,max,lw,null,font,32,null);
			CatTitles(x,y,w,h,vh,gtitle,font,32,null);
			for (int i = 0; i < gdats.Length; i++)
			{
				int from = 0;
				for (int j = 0; j < gdats[i].Length; j++)
				{
					BarBox(x,y,w,h,vh,i,gdats.Length,from,from + gdats[i][j],top,lw,null,Pick(colortable,j));
					from += gdats[i][j];
				}
			}
			Legend(x + w + 40,vh == 0 ? y - h : y,stitle,colortable,font,32);
		}

		/// <summary>
		/// The largest value of the rows; m, the length of the longest row.
		/// </summary>
		private static int Extent(int[][] gdats,out int m)
		{
			m = 0;
			int max = 0;
			foreach (int[] row in gdats)
			{
				m = Math.Max(m,row.Length);
				foreach (int v in row)
				{
					max = Math.Max(max,v);
				}
			}
			return max;
		}

		/// <summary>
		/// The two axes and the value scale in whole steps of 1, 2, 5, 10, 20, ...; returns the
		/// value at the scale's end.
		/// </summary>
		private double Axis(int x,int y,int w,int h,int vh,int max,int lw,PdfRGB line,int font,int fs,PdfRGB color)
		{
			int step = 1;
			for (int k = 0; step * 5 < max; k++)
			{
				step = (k % 3 == 0 ? 2 : (k % 3 == 1 ? 5 : 10)) * (int)Math.Pow(10,k / 3);
			}
			int top = Math.Max(1,(max + step - 1) / step) * step;
			for (int v = 0; v <= top; v += step)
			{
				double[] p = At(x,y,w,h,vh,0,1,v,top);
				if (vh == 0)
				{
					Shape(lw,line,null,x - 10 + " " + F(p[1]) + " m " + x + " " + F(p[1]) + " l","S");
					Label(v.ToString(),x - 15,p[1] - fs / 2,font,fs,color,2);
				}
				else
				{
					Shape(lw,line,null,F(p[0]) + " " + (y + h) + " m " + F(p[0]) + " " + (y + h + 10) + " l","S");
					Label(v.ToString(),p[0],y + h + 15,font,fs,color,1);
				}
			}
			Shape(lw,line,null,vh == 0 ? Poly(x,y - h,x,y,x + w,y) : Poly(x,y,x,y + h,x + w,y + h),"S");
			return top;
		}

		/// <summary>
		/// The point at value v in the middle of category i of n, on a scale up to top.
		/// </summary>
		private double[] At(int x,int y,int w,int h,int vh,int i,int n,double v,double top)
		{
			return vh == 0 ? new double[] { x + w * (i + 0.5) / n, y - h * v / top } : new double[] { x + w * v / top, y + h * (i + 0.5) / n };
		}

		private void BarBox(int x,int y,int w,int h,int vh,int i,int n,double from,double to,double top,int lw,PdfRGB line,PdfRGB fill)
		{
			double sw = (vh == 0 ? w : h) / (double)n;
			Shape(lw,line,fill,vh == 0 ? R(x + sw * (i + 0.2),y - h * to / top,sw * 0.6,h * (to - from) / top)
				: R(x + w * from / top,y + sw * (i + 0.2),w * (to - from) / top,sw * 0.6),"B");
		}

		private void CatTitles(int x,int y,int w,int h,int vh,string[] titles,int font,int fs,PdfRGB color)
		{
			for (int i = 0; titles != null && i < titles.Length; i++)
			{
				double[] p = At(x,y,w,h,vh,i,titles.Length,0,1);
				if (vh == 0)
				{
					Label(titles[i],p[0],y + 10,font,fs,color,1);
				}
				else
				{
					Label(titles[i],x - 15,p[1] - fs / 2,font,fs,color,2);
				}
			}
		}

		private void Legend(int x,int y,string[] titles,PdfRGB[] colortable,int font,int fs)
		{
			for (int j = 0; titles != null && j < titles.Length; j++)
			{
				Shape(1,null,Pick(colortable,j),R(x,y + j * fs * 1.5,fs,fs),"B");
				Label(titles[j],x + fs * 1.5,y + j * fs * 1.5,font,fs,null,0);
			}
		}

		/// <summary>
		/// Filled text with its top at y, starting (align 0), centred (1) or ending (2) at x.
		/// </summary>
		private void Label(string s,double x,double y,int font,int fs,PdfRGB color,int align)
		{
			byte[] b = m_euc.GetBytes(s);
			PutText(b,font,fs,x - TextWidth(b,fs) * align / 2,y,0,0,0,color);
		}

		private static PdfRGB Pick(PdfRGB[] colortable,int i)
		{
			return colortable == null || colortable.Length == 0 ? null : colortable[i % colortable.Length];
		}

		/// <summary>
		/// The colour moved the share k towards t (1 white, 0 black).
		/// </summary>
		private static PdfRGB Mix(PdfRGB c,double t,double k)
		{
			c = c ?? new PdfRGB(0,0,0);
			return new PdfRGB(c.r + (t - c.r) * k,c.g + (t - c.g) * k,c.b + (t - c.b) * k);
		}

		private static string R(double x,double y,double w,double h)
		{
			return F(x) + " " + F(y) + " " + F(w) + " " + F(h) + " re";
		}

		private static string Poly(params double[] p)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i + 1 < p.Length; i += 2)
			{
				sb.Append(F(p[i]) + " " + F(p[i + 1]) + (i == 0 ? " m " : " l "));
			}
			return sb.ToString();
		}
	}
}
