/*
 * A fixed-size dialog with a label and progress bar for the whole upload, another pair for the
 * current step, and a Cancel button. Cancel only records a flag; the form neither closes nor stops
 * any work, so the code running the upload has to poll IsCancelClicked between steps.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CommonClasses
{
    /// <summary>
    /// Shows the upload's total and current progress, with a Cancel button.
    /// </summary>
    public class frmProgress : Form
    {
        private Label lblTotal = new Label() { Location = new Point(12, 12), Size = new Size(360, 20) };
        private ProgressBar pbTotal = new ProgressBar() { Location = new Point(12, 34), Size = new Size(360, 20) };
        private Label lblCurrent = new Label() { Location = new Point(12, 62), Size = new Size(360, 20) };
        private ProgressBar pbCurrent = new ProgressBar() { Location = new Point(12, 84), Size = new Size(360, 20) };
        private Button btnCancel = new Button() { Name = "btnCancel", Text = "Cancel", Location = new Point(297, 114) };
        private bool cancelClicked = false;

        public frmProgress()
        {
            Text = "Uploading to jalvotia";
            ClientSize = new Size(384, 148);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Controls.AddRange(new Control[] { lblTotal, pbTotal, lblCurrent, pbCurrent, btnCancel });
            // The flag is never cleared, so once Cancel is clicked IsCancelClicked stays true for
            // this form.
            btnCancel.Click += (sender, e) => cancelClicked = true;
        }

        public bool IsCancelClicked()
        {
            return cancelClicked;
        }

        public void SetTotalProgress(string text, int progress, int maxProgress)
        {
            lblTotal.Text = text;
            // Maximum is set before Value so a value above the old maximum is accepted; a value
            // outside 0 to maxProgress still throws ArgumentOutOfRangeException.
            pbTotal.Maximum = maxProgress;
            pbTotal.Value = progress;
        }

        public void SetCurrentProgress(string text, int progress, int maxProgress)
        {
            lblCurrent.Text = text;
            pbCurrent.Maximum = maxProgress;
            pbCurrent.Value = progress;
        }
    }
}
