using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace SilverUtil.ProcessUtil
{
	/// <summary>
	/// Finds the running CorelDRAW processes, and tells once when none is left.
	/// </summary>
	public class CdrProcessManager
	{
		private Timer timer;

		/// <summary>
		/// Raised on a pool thread, once per StartListenCdrProcess, when no CorelDRAW process runs any more.
		/// </summary>
		public event EventHandler OnAllCdrProcessedExit;

		public static List<Process> GetAllCdrProcessed()
		{
			return Process.GetProcessesByName("CorelDRW").ToList();
		}

		/// <summary>
		/// Checks every second until no CorelDRAW process runs.
		/// </summary>
		public void StartListenCdrProcess()
		{
			this.timer?.Dispose();
			this.timer = new Timer(this.Check, null, 0, 1000);
		}

		private void Check(object state)
		{
			if (GetAllCdrProcessed().Count > 0)
			{
				return;
			}
			Timer stopped = Interlocked.Exchange(ref this.timer, null);
			if (stopped == null)
			{
				return;
			}
			stopped.Dispose();
			this.OnAllCdrProcessedExit?.Invoke(this, EventArgs.Empty);
		}
	}
}
