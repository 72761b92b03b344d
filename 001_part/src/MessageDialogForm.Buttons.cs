using System.Drawing;
using System.IO;
using Forms = System.Windows.Forms;

internal sealed partial class MessageDialogForm
{
    /// <summary>
    /// The icon embedded in this assembly under that name, or null when there is none.
    /// </summary>
    private static Image LoadIcon(string icon)
    {
        // A missing resource gives a null stream and so a null image.
        Stream stream = typeof(MessageDialogForm).Assembly.GetManifestResourceStream(icon);
        return stream == null ? null : Image.FromStream(stream);
    }

    private void AddOkButton()
    {
        // OK takes x=299, the spot No uses in the yes/no layout; Enter presses it.
        this.AcceptButton = this.AddButton("OK", Forms.DialogResult.OK, 299);
    }

    private void AddYesNoButtons()
    {
        // Yes at x=218 and No at x=299 leaves 6 px between the 75 px buttons.
        this.AcceptButton = this.AddButton("Yes", Forms.DialogResult.Yes, 218);
        // As the cancel button, No is what Esc presses.
        this.CancelButton = this.AddButton("No", Forms.DialogResult.No, 299);
    }

    private Forms.Button AddButton(string text, Forms.DialogResult result, int left)
    {
        Forms.Button button = new Forms.Button
        {
            Text = text,
            DialogResult = result,
            Location = new Point(left, 162),
            Size = new Size(75, 23)
        };
        this.Controls.Add(button);
        return button;
    }
}
