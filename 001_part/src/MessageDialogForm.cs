using System.Drawing;
using Forms = System.Windows.Forms;

internal sealed partial class MessageDialogForm : Forms.Form
{
    /// <summary>
    /// Defaults to a single OK button.
    /// </summary>
    public MessageDialogForm(string message, string caption) : this(message, caption, Forms.MessageBoxButtons.OK)
    {
    }
    /// <summary>
    /// Supplies a fixed default icon name.
    /// </summary>
    public MessageDialogForm(string message, string caption, Forms.MessageBoxButtons buttons) : this(message, caption, CallerGuard.dw(-778271600), buttons)
    {
    }
    public MessageDialogForm(string message, string caption, string icon, Forms.MessageBoxButtons buttons)
    {
        Forms.Label messageLabel = new Forms.Label();
        Forms.PictureBox iconBox = new Forms.PictureBox();

        // Layout stays suspended while the controls are configured and resumes at the end without
        // forcing a pass.
        this.SuspendLayout();
        // iconBox
        iconBox.Image = LoadIcon(icon);
        iconBox.Location = new Point(8, 8);
        iconBox.Size = new Size(48, 48);
        iconBox.TabStop = false;
        // messageLabel
        messageLabel.Location = new Point(64, 24);
        messageLabel.Size = new Size(310, 114);
        messageLabel.Text = message;

        // Only OK and YesNo get extra setup, and any other value falls through with none.
        switch (buttons)
        {
            case Forms.MessageBoxButtons.OK:
                this.AddOkButton();
                break;
            case Forms.MessageBoxButtons.YesNo:
                this.AddYesNoButtons();
                break;
        }
        // GUI
        this.AutoScaleBaseSize = new Size(5, 13);
        // The label ends at x 374 (64 + 310), which is inside this 388-wide client area.
        this.ClientSize = new Size(388, 197);
        this.Controls.AddRange(new Forms.Control[] { messageLabel, iconBox });
        this.FormBorderStyle = Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Text = caption;
        this.StartPosition = Forms.FormStartPosition.CenterScreen;
        this.TopMost = true;
        this.ResumeLayout(false);
    }
}
