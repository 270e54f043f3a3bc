/*
 * Shows the licence or trial state and activates a licence key. The constructor sets the texts and
 * builds the status through ShowStatus, which reads TrialStore. ActivateAsync checks the key
 * locally, then asks the activation server, then stores the key through TrialStore, and finally
 * rebuilds the status. The status shows licence details when any are known, then the first trial
 * condition that applies.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SpellChecker;
using SpellChecker.Licensing;

namespace LT_Spelling_1
{
    /// <summary>
    /// Shows the trial's or the licence's state and activates a licence key on this computer.
    /// </summary>
    public class LicenseForm : Form
    {
        internal Label lblStatus;
        internal TextBox txtKey;
        internal Button btnActivate;
        internal Label lblError;
        private Label lblKey;
        private Button btnClose;

        public LicenseForm()
        {
            InitializeComponent();
            this.Text = UiText.T("Licencija", "Licence");
            lblKey.Text = UiText.T("Licencijos raktas:", "Licence key:");
            btnActivate.Text = UiText.T("Aktyvuoti", "Activate");
            btnClose.Text = UiText.T("Uždaryti", "Close");
            // The status is built here once. It is rebuilt only after an activation attempt.
            ShowStatus();
        }

        private void ShowStatus()
        {
            LicenseInfo info;
            bool licensed = TrialStore.TryGetLicenseInfo(out info);
            // An expired licence still gives its info, so its licensee and date are shown too.
            if (info != null)
            {
                lblStatus.Text = UiText.T("Licencijos turėtojas: ", "Licensee: ") + info.Licensee + Environment.NewLine
                    + (!info.ExpiryUtc.HasValue ? UiText.T("Neterminuota licencija", "Licence without expiry")
                        : (licensed ? UiText.T("Galioja iki ", "Valid until ") : UiText.T("Nebegalioja nuo ", "Expired on "))
                            + info.ExpiryUtc.Value.ToString("yyyy-MM-dd"));
                // A valid licence ends the status here, so the trial lines below are shown only
                // when no valid licence is held.
                if (licensed) return;
                // Separates the licence lines from the trial line appended below.
                lblStatus.Text += Environment.NewLine;
            }
            else
            {
                // Resets the text so that the += below starts fresh when ShowStatus runs again
                // after an activation.
                lblStatus.Text = "";
            }

            // Checked in order (unreadable trial data, clock set back, expired, then days left),
            // and only the first match is shown.
            if (TrialStore.IsIntegrityBlocked)
                lblStatus.Text += UiText.T("Bandomojo laikotarpio duomenų nepavyko perskaityti. Įveskite licencijos raktą.", "The trial data could not be read. Enter a licence key.");
            else if (TrialStore.ClockRollbackDetected)
                lblStatus.Text += UiText.T("Kompiuterio laikrodis atsuktas atgal. Bandomasis laikotarpis sustabdytas.", "The computer clock was set back. The trial is stopped.");
            else if (TrialStore.IsTrialExpired)
                lblStatus.Text += UiText.T("Bandomasis laikotarpis baigėsi.", "The trial period has ended.");
            else
                lblStatus.Text += UiText.T("Bandomasis laikotarpis. Liko dienų: ", "Trial period. Days left: ") + TrialStore.TrialDaysRemaining;
        }

        /// <summary>
        /// ActivateAsync is internal and returns a Task, so it can also be awaited without a click.
        /// </summary>
        private async void btnActivate_Click(object sender, EventArgs e)
        {
            await ActivateAsync();
        }

        /// <summary>
        /// The key's signature is checked before the server is asked, so a bad key never leaves
        /// the computer; the key is stored only once the server allows it.
        /// </summary>
        internal async Task ActivateAsync()
        {
            // Trimmed so that spaces or a line break pasted into the multiline box are not part of
            // the checked key.
            string key = txtKey.Text.Trim();
            LicenseInfo info;
            string error;
            if (!LicenseVerifier.TryVerify(key, out info, out error))
            {
                lblError.Text = error;
                return;
            }
            // Disabled while the server is asked, so a second click cannot start a parallel
            // activation. The finally re-enables it.
            btnActivate.Enabled = false;
            lblError.Text = "";
            try
            {
                LicenseActivationClient.ActivationResult result = await LicenseActivationClient.TryActivateAsync(key, CancellationToken.None);
                // The form may have closed during the await, and its controls are then left alone.
                if (this.IsDisposed) return;
                if (!result.Allowed)
                    lblError.Text = result.Error;
                else if (!TrialStore.TrySetLicenseKey(key, out info, out error))
                    lblError.Text = error;
                // Runs after both a refusal and a stored key, so a successful activation shows as
                // licensed at once.
                ShowStatus();
            }
            finally
            {
                btnActivate.Enabled = true;
            }
        }

        private void InitializeComponent()
        {
            this.lblStatus = new Label { AutoSize = false, Location = new Point(12, 12), Size = new Size(428, 64), Name = "lblStatus" };
            this.lblKey = new Label { AutoSize = true, Location = new Point(12, 84) };
            this.txtKey = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(12, 104), Size = new Size(428, 80), Name = "txtKey" };
            this.btnActivate = new Button { Location = new Point(12, 192), Size = new Size(120, 28), Name = "btnActivate", UseVisualStyleBackColor = true };
            this.lblError = new Label { AutoSize = false, ForeColor = Color.Firebrick, Location = new Point(12, 226), Size = new Size(428, 48), Name = "lblError" };
            this.btnClose = new Button { DialogResult = DialogResult.Cancel, Location = new Point(346, 280), Size = new Size(94, 28), Name = "btnClose", UseVisualStyleBackColor = true };
            this.btnActivate.Click += new EventHandler(this.btnActivate_Click);

            this.Controls.AddRange(new Control[] { lblStatus, lblKey, txtKey, btnActivate, lblError, btnClose });
            this.CancelButton = btnClose;
            this.ClientSize = new Size(452, 320);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Name = "LicenseForm";
        }
    }
}
