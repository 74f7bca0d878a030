namespace EvsaVik
{
	/// <summary>
	/// How a DocBlock record holds its positions (its type byte).
	/// </summary>
	public enum BF_TYPE
	{
		AryBytes = 0,
		AryInt = 1,
		FlexInt = 2,
		ExtInt = 3
	}
}
