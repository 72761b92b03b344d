using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed partial class MessageDialog
{
	/// <summary>
	/// The named image of CoraUpdater.Properties.Resources (stored as PNG bytes).
	/// </summary>
	private static Image LoadIcon(string name)
	{
		// A missing name gives null from GetObject, and the MemoryStream constructor then throws.
		byte[] data = (byte[])ResourceText.GetResourceManager().GetObject(name, ResourceText.GetResourceCulture());
		return Image.FromStream(new MemoryStream(data));
	}

	private void AddOkButton()
	{
		AcceptButton = AddButton("OK", DialogResult.OK, 299);
	}

	private void AddYesNoButtons()
	{
		// Yes at x=218 and No at x=299 leaves 6 px between the 75 px buttons; Enter means Yes, Esc
		// means No.
		AcceptButton = AddButton("Yes", DialogResult.Yes, 218);
		CancelButton = AddButton("No", DialogResult.No, 299);
	}

	private Button AddButton(string text, DialogResult result, int left)
	{
		Button button = new Button
		{
			Text = text,
			DialogResult = result,
			Location = new Point(left, 162),
			Size = new Size(75, 23)
		};
		Controls.Add(button);
		return button;
	}
}
