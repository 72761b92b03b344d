using System;

namespace SilverUtil.Exceptions
{
	/// <summary>
	/// The local environment (files, rights, processes) does not allow the operation.
	/// </summary>
	public class SilverEnvException : Exception
	{
		public SilverEnvException(string message)
			: base(message)
		{
		}
	}
}
