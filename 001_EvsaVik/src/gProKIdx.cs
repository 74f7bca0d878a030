using DebugUtil;

namespace EvsaVik
{
	public class gProKIdx
	{
		
	}

}
