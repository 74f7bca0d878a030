/*
 * Holds ZBase, the shared static row count for per-level arrays.
 */
namespace EvsaVik
{
  public class SysParam
  {
    public static int ZBase=22900;
    public SysParam()
    {

    }
  }
}
