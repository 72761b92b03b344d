namespace SilverUtil
{
	/// <summary>
	/// Fixed names of the suite's programs.
	/// </summary>
	public static class StaticNameManager
	{
		/// <summary>
		/// Process name of the main program (the shell), as Process.ProcessName gives it: no ".exe".
		/// </summary>
		public static string GetCRSystemProcessName()
		{
			return "BrareRia";
		}
	}
}
