namespace SilverInvokeCppLib.SilverLog
{
	/// <summary>
	/// Severity of a system log line, in rising order. "warn" is lower case as its callers write it.
	/// </summary>
	public enum SilverLogLevel
	{
		Debug,
		Info,
		warn,
		Error
	}
}
