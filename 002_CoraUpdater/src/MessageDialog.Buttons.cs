using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed partial class MessageDialog
{
	/// <summary>
	/// The named image of CoraUpdater.Properties.Resources (stored as PNG bytes).
	/// </summary>
	private static object cz(string name)
	{
		byte[] data = (byte[])ResourceText.GetResourceManager().GetObject(name, ResourceText.GetResourceCulture());
		return Image.FromStream(new MemoryStream(data));
	}

	private void cz()
	{
		Button okButton = new Button
		{
			Text = "OK",
			DialogResult = DialogResult.OK,
			Location = new Point(299, 162),
			Size = new Size(75, 23)
		};
		Controls.Add(okButton);
		AcceptButton = okButton;
	}

	private void da()
	{
		Button yesButton = new Button
		{
			Text = "Yes",
			DialogResult = DialogResult.Yes,
			Location = new Point(218, 162),
			Size = new Size(75, 23)
		};
		Button noButton = new Button
		{
			Text = "No",
			DialogResult = DialogResult.No,
			Location = new Point(299, 162),
			Size = new Size(75, 23)
		};
		Controls.Add(yesButton);
		Controls.Add(noButton);
		AcceptButton = yesButton;
		CancelButton = noButton;
	}
}
