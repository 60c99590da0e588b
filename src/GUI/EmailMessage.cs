using System.Windows.Forms;

namespace LorleVik.GUI
{
    /// <summary>
    /// Feedback form shown after a crash; Message is the text the user typed.
    /// </summary>
    class EmailMessage : Form
    {
        private TextBox m_text = new TextBox();

        /// <summary>
        /// Read after the dialog closes; empty when nothing was typed.
        /// </summary>
        public string Message
        {
            get { return m_text.Text; }
        }

        public EmailMessage()
        {
            Text = "What happened?";
            ClientSize = new System.Drawing.Size(400, 240);
            m_text.Multiline = true;
            m_text.ScrollBars = ScrollBars.Vertical;
            m_text.SetBounds(10, 10, 380, 180);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(230, 200, 75, 28);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(315, 200, 75, 28);
            // No AcceptButton is set, so Enter adds a new line in the multiline box; Escape
            // cancels.
            CancelButton = cancel;

            Controls.AddRange(new Control[] { m_text, ok, cancel });
        }
    }
}
