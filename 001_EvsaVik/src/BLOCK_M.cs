namespace EvsaVik
{
	/// <summary>
	/// BlockData key kinds: Hash keys are encoded strings, Array keys 4-byte ints.
	/// </summary>
	public enum BLOCK_M
	{
		Hash = 0,
		Array = 1
	}
}
