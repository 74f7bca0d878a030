/*
 * Pairs a title with a color string; ToString returns the title alone.
 */
namespace EvsaVik
{
	public class FindColor
	{
		public string Title = "";
		public string Color = "";

		public FindColor(string title, string color)
		{
			Title = title;
			Color = color;
		}

		public override string ToString()
		{
			return Title;
		}
	}
}
