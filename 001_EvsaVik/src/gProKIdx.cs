
/*
 * Declares gProKIdx, an empty public class in EvsaVik.
 */
namespace EvsaVik
{
	public class gProKIdx
	{
		
	}

}
