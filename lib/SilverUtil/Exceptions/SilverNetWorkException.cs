using System;

namespace SilverUtil.Exceptions
{
	/// <summary>
	/// A server could not be reached or gave nothing usable.
	/// </summary>
	public class SilverNetWorkException : Exception
	{
		public SilverNetWorkException(string message)
			: base(message)
		{
		}
	}
}
