namespace SilverInvokeCppLib.SilverLog
{
	/// <summary>
	/// Areas whose name a caller puts in front of its log text.
	/// </summary>
	public enum LogType
	{
		AI_Gallery
	}
}
