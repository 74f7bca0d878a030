namespace EvsaVik
{
	/// <summary>
	/// A colour for PdfFile: red, green and blue from 0 to 1.
	/// </summary>
	public class PdfRGB
	{
		public double r;
		public double g;
		public double b;

		public PdfRGB(double r,double g,double b)
		{
			this.r = r;
			this.g = g;
			this.b = b;
		}
	}
}
