/*
 * Provides two WinForms helpers. CancelEventArgs2 is an event-args type that holds a cancel flag.
 * MessageForm is a fixed-size, top-most, screen-centred dialog that shows an embedded icon, a text
 * label and either an OK button or Yes and No buttons. Each button sets a DialogResult, so
 * ShowDialog returns the choice the user made.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// Carries one cancelled flag through GetCancelled and SetCancelled. The flag starts as false until
/// someone sets it.
/// </summary>
internal sealed class CancelEventArgs2 : System.EventArgs
{
    private bool cancelled;

    public CancelEventArgs2()
    {
    }

    public bool GetCancelled()
    {
        return cancelled;
    }

    public void SetCancelled(bool value)
    {
        cancelled = value;
    }

}


internal sealed class MessageForm : Form
{
    public MessageForm(string text, string caption)
        : this(text, caption, MessageBoxButtons.OK)
    {
    }

    public MessageForm(string text, string caption, MessageBoxButtons buttons)
        : this(text, caption, "Information", buttons)
    {
    }

    /// <summary>
    /// The icon comes from the embedded resource LordaFen.Resource.Image.&lt;iconName&gt;.ico. The
    /// shorter overloads default to Information and an OK button.
    /// </summary>
    public MessageForm(string text, string caption, string iconName, MessageBoxButtons buttons)
    {
        Label label = new Label();
        PictureBox pictureBox = new PictureBox();

        SuspendLayout();

        // When LoadIcon returns null, the picture box is simply left empty.
        pictureBox.Image = LoadIcon(iconName);
        pictureBox.Location = new Point(8, 8);
        pictureBox.Size = new Size(48, 48);
        pictureBox.TabStop = false;
        label.Location = new Point(64, 24);
        label.Size = new Size(310, 114);
        label.Text = text;

        // Only OK and YesNo add buttons. With any other MessageBoxButtons value the dialog has no
        // buttons and can only be closed from its title bar.
        if (buttons == MessageBoxButtons.OK)
        {
            AddOkBtn();
        }
        else if (buttons == MessageBoxButtons.YesNo)
        {
            AddYesNo();
        }

        AutoScaleBaseSize = new Size(5, 13);
        ClientSize = new Size(388, 197);
        Controls.AddRange(new Control[] { label, pictureBox });
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Text = caption;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;

        ResumeLayout(false);
    }

    private void AddYesNo()
    {
        // Enter triggers Yes and Esc triggers No. No has TabIndex 0, so tab order starts on it.
        Button button = new Button
        {
            FlatStyle = FlatStyle.System,
            Location = new Point(124, 162),
            TabIndex = 1,
            Text = "Yes",
            DialogResult = DialogResult.Yes
        };

        Button button2 = new Button
        {
            FlatStyle = FlatStyle.System,
            Location = new Point(214, 162),
            TabIndex = 0,
            Text = "No",
            DialogResult = DialogResult.No
        };

        Controls.AddRange(new Control[] { button, button2 });
        AcceptButton = button;
        CancelButton = button2;
    }

    private void AddOkBtn()
    {
        System.Windows.Forms.Button button1 = new System.Windows.Forms.Button();
        button1.FlatStyle = System.Windows.Forms.FlatStyle.System;
        button1.Location = new System.Drawing.Point(169, 162);
        button1.TabIndex = 0;
        button1.Text = "OK";
        button1.DialogResult = System.Windows.Forms.DialogResult.OK;
        System.Windows.Forms.Button okBtn = button1;

        // The explicit Close is needed because a DialogResult on a button closes the form only
        // when it is shown modally. This handler also closes the form when it is shown with Show.
        okBtn.Click += new EventHandler(OK_Btn);

        this.Controls.Add(okBtn);
        this.AcceptButton = okBtn;
        // OK is both the accept button and the cancel button, so Enter and Esc both close the
        // dialog with the OK result.
        this.CancelButton = okBtn;
    }

    private void OK_Btn(object sender, System.EventArgs e)
    {
        this.Close();
    }

    private static Bitmap LoadIcon(string iconName)
    {
        // GetManifestResourceStream returns null for a name that is not found. The stream is left
        // open because a Bitmap built from a stream needs that stream for as long as the bitmap
        // exists.
        System.IO.Stream manifestResourceStream = typeof(MessageForm).Assembly.GetManifestResourceStream("LordaFen.Resource.Image." + iconName + ".ico");
        if (manifestResourceStream != null)
        {
            return new Bitmap(manifestResourceStream);
        }
        return null;
    }
}
