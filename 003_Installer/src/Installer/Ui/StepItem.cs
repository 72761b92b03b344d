namespace Installer.Ui
{
	using GalaSoft.MvvmLight;

	/// <summary>
	/// One step row of the progress window; the row template follows each change.
	/// </summary>
	public sealed class StepItem : ObservableObject
	{
		private string label;
		private string extra;
		private bool isActive;
		private bool isDone;

		public string Label
		{
			get { return this.label; }
			set { this.Set(ref this.label, value); }
		}

		public string Extra
		{
			get { return this.extra; }
			set { this.Set(ref this.extra, value); }
		}

		public bool IsActive
		{
			get { return this.isActive; }
			set { this.Set(ref this.isActive, value); }
		}

		public bool IsDone
		{
			get { return this.isDone; }
			set { this.Set(ref this.isDone, value); }
		}
	}
}
