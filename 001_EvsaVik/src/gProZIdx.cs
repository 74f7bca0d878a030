

/*
 * Declares gProZIdx, an empty public class in EvsaVik.
 */
namespace EvsaVik
{
	public class gProZIdx
	{
			
	}

}
