using DebugUtil;


namespace EvsaVik
{
	public class gProZIdx
	{
			
	}

}
