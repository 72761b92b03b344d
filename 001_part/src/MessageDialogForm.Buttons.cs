using System.Drawing;
using System.IO;
using Forms = System.Windows.Forms;

internal sealed partial class MessageDialogForm
{
    /// <summary>
    /// The icon embedded in this assembly under that name, or null when there is none.
    /// </summary>
    private static Image da(string icon)
    {
        Stream stream = typeof(MessageDialogForm).Assembly.GetManifestResourceStream(icon);
        return stream == null ? null : Image.FromStream(stream);
    }

    private void da()
    {
        Forms.Button okButton = new Forms.Button
        {
            Text = "OK",
            DialogResult = Forms.DialogResult.OK,
            Location = new Point(299, 162),
            Size = new Size(75, 23)
        };
        this.Controls.Add(okButton);
        this.AcceptButton = okButton;
    }

    private void db()
    {
        Forms.Button yesButton = new Forms.Button
        {
            Text = "Yes",
            DialogResult = Forms.DialogResult.Yes,
            Location = new Point(218, 162),
            Size = new Size(75, 23)
        };
        Forms.Button noButton = new Forms.Button
        {
            Text = "No",
            DialogResult = Forms.DialogResult.No,
            Location = new Point(299, 162),
            Size = new Size(75, 23)
        };
        this.Controls.Add(yesButton);
        this.Controls.Add(noButton);
        this.AcceptButton = yesButton;
        this.CancelButton = noButton;
    }
}
