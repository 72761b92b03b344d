/*
 * Builds a fixed-size, always-on-top dialog in code from an icon picture and a text label, with
 * buttons chosen from a MessageBoxButtons value. The two shorter constructors chain down to the
 * full one, which defaults to OK buttons and a fixed icon name.
 */
using System.Drawing;
using System.Windows.Forms;

internal sealed partial class MessageDialog : Form
{
	public MessageDialog(string text, string caption)
		: this(text, caption, MessageBoxButtons.OK)
	{
	}

	public MessageDialog(string text, string caption, MessageBoxButtons buttons)
		: this(text, caption, "Cora Wave AC CDD", buttons)
	{
	}

	public MessageDialog(string text, string caption, string icon, MessageBoxButtons buttons)
	{
		Label label = new Label();
		PictureBox pictureBox = new PictureBox();
		SuspendLayout();
		pictureBox.Image = LoadIcon(icon);
		pictureBox.Location = new Point(8, 8);
		pictureBox.Size = new Size(48, 48);
		pictureBox.TabStop = false;
		label.Location = new Point(64, 24);
		label.Size = new Size(310, 114);
		label.Text = text;
		// Only OK and YesNo add buttons here; any other value adds none through this switch.
		switch (buttons)
		{
		case MessageBoxButtons.OK:
			AddOkButton();
			break;
		case MessageBoxButtons.YesNo:
			AddYesNoButtons();
			break;
		}
		base.AutoScaleBaseSize = new Size(5, 13);
		base.ClientSize = new Size(388, 197);
		base.Controls.AddRange(new Control[2] { label, pictureBox });
		base.FormBorderStyle = FormBorderStyle.FixedDialog;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		Text = caption;
		base.StartPosition = FormStartPosition.CenterScreen;
		base.TopMost = true;
		ResumeLayout(false);
	}
}
