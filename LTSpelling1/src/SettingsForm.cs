/*
 * Edits the AI provider settings, the two checking options and the interface language. The
 * provider list's index is the AiProvider value. Changing the provider reloads the fields from
 * AiSettingsStore. A language change is applied through UiText.SetEnglish, and this form relabels
 * itself from UiText.Changed like the rest of the interface. CheckKeyAsync tests a key and model
 * without storing anything. btnSave_Click writes everything through AiSettingsStore and sets
 * SettingsChanged.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SpellChecker;
using SpellChecker.Ai;

namespace LT_Spelling_1
{
    /// <summary>
    /// AI and language settings. Nothing is stored until Save; the interface language switches at
    /// once, as the ribbon and the panes follow UiText.Changed, and goes back when the form closes
    /// without Save.
    /// </summary>
    public class SettingsForm : Form
    {
        internal ComboBox cmbProvider;
        internal TextBox txtApiKey;
        internal Label lblStoredKey;
        internal TextBox txtModel;
        internal TextBox txtBaseUrl;
        internal NumericUpDown numConcurrency;
        internal Button btnValidate;
        internal Label lblValidation;
        internal CheckBox chkSentenceRewrite;
        internal CheckBox chkAnyLanguage;
        internal ComboBox cmbLanguage;
        internal Button btnSave;
        internal Button btnCancel;
        private Label lblProvider;
        private Label lblApiKey;
        private Label lblModel;
        private Label lblBaseUrl;
        private Label lblConcurrency;
        private Label lblLanguage;

        /// <summary>Set by Save; Ribbon1 then drops its caches and re-checks the document.</summary>
        public bool SettingsChanged { get; private set; }

        public SettingsForm()
        {
            InitializeComponent();
            // Items follow the AiProvider values, so the index is the provider.
            foreach (AiProvider provider in Enum.GetValues(typeof(AiProvider)))
                cmbProvider.Items.Add(AiModelCatalog.DisplayName(provider));
            // Assumes the AiProvider values run from zero without gaps, because the loop above
            // adds one item per value in value order.
            cmbProvider.SelectedIndex = (int)AiSettingsStore.CurrentProvider;
            // The change handler is attached only after this call, so selecting the index above
            // does not load the provider twice.
            LoadProvider();
            cmbProvider.SelectedIndexChanged += (s, e) => LoadProvider();
            chkSentenceRewrite.Checked = AiSettingsStore.SentenceRewrite;
            chkAnyLanguage.Checked = AiSettingsStore.AnyLanguage;
            // Index 0 is Lietuvių and 1 is English, matching the item order in
            // InitializeComponent. The handler is attached afterwards, so this line does not call
            // SetEnglish.
            cmbLanguage.SelectedIndex = UiText.English ? 1 : 0;
            cmbLanguage.SelectedIndexChanged += (s, e) => UiText.SetEnglish(cmbLanguage.SelectedIndex == 1);
            // Captured before any change, so that a close with any result other than OK (Cancel,
            // Escape or the close box) restores it.
            bool englishAtOpen = UiText.English;
            this.FormClosed += (s, e) => { if (DialogResult != DialogResult.OK) UiText.SetEnglish(englishAtOpen); };
            // The labels are created without text in InitializeComponent, so this fills them for
            // the current language.
            ApplyLanguage();
            UiText.Changed += OnUiLanguageChanged;
            // UiText.Changed is reached through the type, so without this removal it would keep
            // calling into a disposed form.
            this.Disposed += (s, e) => UiText.Changed -= OnUiLanguageChanged;
        }

        /// <summary>
        /// Needs an item to be selected; the constructor selects one before any caller reads this.
        /// </summary>
        private AiProvider SelectedProvider => (AiProvider)cmbProvider.SelectedIndex;

        private void OnUiLanguageChanged()
        {
            if (this.IsDisposed) return;
            // The event may be raised off the UI thread, so the relabelling is posted to the
            // form's thread instead of touching controls there.
            if (this.InvokeRequired) this.BeginInvoke(new Action(ApplyLanguage));
            else ApplyLanguage();
        }

        private void ApplyLanguage()
        {
            this.Text = UiText.T("AI ir kalbos nustatymai", "AI and language settings");
            lblProvider.Text = UiText.T("AI teikėjas:", "AI provider:");
            lblApiKey.Text = UiText.T("Naujas API raktas:", "New API key:");
            lblModel.Text = UiText.T("Modelis:", "Model:");
            lblBaseUrl.Text = UiText.T("Serverio adresas:", "Server address:");
            lblConcurrency.Text = UiText.T("Lygiagrečios užklausos:", "Parallel requests:");
            btnValidate.Text = UiText.T("Patikrinti raktą ir modelį", "Check key and model");
            chkSentenceRewrite.Text = UiText.T("Siūlyti perrašyti sakinius", "Suggest sentence rewrites");
            chkAnyLanguage.Text = UiText.T("Tikrinti bet kurios kalbos tekstą (tik AI)", "Check text in any language (AI only)");
            lblLanguage.Text = UiText.T("Sąsajos kalba:", "Interface language:");
            btnSave.Text = UiText.T("Išsaugoti", "Save");
            btnCancel.Text = UiText.T("Atšaukti", "Cancel");
            // The stored-key line holds translated words, so it is rebuilt together with the other
            // texts.
            ShowStoredKey();
        }

        private void ShowStoredKey()
        {
            string masked = AiSettingsStore.GetMaskedKey(SelectedProvider);
            // An empty mask means no key is stored for this provider.
            lblStoredKey.Text = masked.Length == 0
                ? UiText.T("Raktas neįrašytas", "No key saved")
                : UiText.T("Įrašytas raktas: ", "Saved key: ") + masked;
        }

        /// <summary>Shows what the store holds for the chosen provider; a typed key is dropped.</summary>
        private void LoadProvider()
        {
            AiProvider provider = SelectedProvider;
            bool lmStudio = provider == AiProvider.LmStudio;
            // Cleared so that a key typed while one provider was chosen is not saved under
            // another.
            txtApiKey.Text = "";
            ShowStoredKey();
            txtModel.Text = AiSettingsStore.GetModel(provider);
            // The address and concurrency are always read for LM Studio, because only that
            // provider shows those fields (see the Visible line below).
            txtBaseUrl.Text = AiSettingsStore.GetBaseUrl(AiProvider.LmStudio) ?? "";
            numConcurrency.Value = AiSettingsStore.GetConcurrency(AiProvider.LmStudio);
            lblBaseUrl.Visible = txtBaseUrl.Visible = lblConcurrency.Visible = numConcurrency.Visible = lmStudio;
            lblValidation.Text = "";
        }

        private async void btnValidate_Click(object sender, EventArgs e)
        {
            await CheckKeyAsync();
        }

        /// <summary>Checks the typed key, or the stored one when none is typed, with the model in the box.</summary>
        internal async Task CheckKeyAsync()
        {
            AiProvider provider = SelectedProvider;
            // A blank box falls back to the stored key, so a saved key can be rechecked against a
            // different model without retyping it.
            string key = string.IsNullOrWhiteSpace(txtApiKey.Text) ? AiSettingsStore.GetApiKey(provider) : txtApiKey.Text.Trim();
            // Only LM Studio takes a server address; every other provider gets null.
            string baseUrl = provider == AiProvider.LmStudio ? txtBaseUrl.Text.Trim() : null;
            btnValidate.Enabled = false;
            lblValidation.ForeColor = SystemColors.ControlText;
            lblValidation.Text = UiText.T("Tikrinama...", "Checking...");
            try
            {
                AiValidationResult result = await AiGrammarClient.ValidateAsync(provider, key, txtModel.Text.Trim(), baseUrl, CancellationToken.None);
                // The form may have closed during the await, and its labels are then left alone.
                if (this.IsDisposed) return;
                lblValidation.ForeColor = result.Ok ? Color.DarkGreen : Color.Firebrick;
                lblValidation.Text = result.Message;
            }
            catch (Exception ex)
            {
                if (this.IsDisposed) return;
                lblValidation.ForeColor = Color.Firebrick;
                lblValidation.Text = ex.Message;
            }
            finally
            {
                btnValidate.Enabled = true;
            }
        }

        /// <summary>
        /// Writes the chosen provider's settings; a blank key keeps the stored one. The button's
        /// DialogResult closes the form unless the write fails.
        /// </summary>
        internal void btnSave_Click(object sender, EventArgs e)
        {
            AiProvider provider = SelectedProvider;
            bool lmStudio = provider == AiProvider.LmStudio;
            try
            {
                // The key box is passed untrimmed. For any provider other than LM Studio the
                // address is null and the concurrency 0, since their fields are hidden.
                AiSettingsStore.Save(provider, txtApiKey.Text, txtModel.Text,
                    lmStudio ? txtBaseUrl.Text : null, lmStudio ? (int)numConcurrency.Value : 0);
                AiSettingsStore.SetSentenceRewrite(chkSentenceRewrite.Checked);
                AiSettingsStore.SetAnyLanguage(chkAnyLanguage.Checked);
                // Set only once all three writes succeed; an exception from any of them leaves it
                // false.
                SettingsChanged = true;
            }
            catch (Exception ex)
            {
                // The Save button's OK result would close the form. Setting None keeps it open, so
                // the error below stays visible and the language is not restored.
                this.DialogResult = DialogResult.None;
                lblValidation.ForeColor = Color.Firebrick;
                lblValidation.Text = UiText.T("Nepavyko išsaugoti: ", "Could not save: ") + ex.Message;
            }
        }

        /// <summary>
        /// Builds the controls in code. Label and button texts are left empty here and set by
        /// ApplyLanguage.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblProvider = new Label { AutoSize = true, Location = new Point(12, 15) };
            this.cmbProvider = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(180, 12), Size = new Size(260, 24), Name = "cmbProvider" };
            this.lblApiKey = new Label { AutoSize = true, Location = new Point(12, 47) };
            this.txtApiKey = new TextBox { UseSystemPasswordChar = true, Location = new Point(180, 44), Size = new Size(260, 22), Name = "txtApiKey" };
            this.lblStoredKey = new Label { AutoSize = true, Location = new Point(180, 70), Name = "lblStoredKey" };
            this.lblModel = new Label { AutoSize = true, Location = new Point(12, 99) };
            this.txtModel = new TextBox { Location = new Point(180, 96), Size = new Size(260, 22), Name = "txtModel" };
            this.lblBaseUrl = new Label { AutoSize = true, Location = new Point(12, 131) };
            this.txtBaseUrl = new TextBox { Location = new Point(180, 128), Size = new Size(260, 22), Name = "txtBaseUrl" };
            this.lblConcurrency = new Label { AutoSize = true, Location = new Point(12, 163) };
            this.numConcurrency = new NumericUpDown { Minimum = 1, Maximum = AiSettingsStore.MaxLmStudioConcurrency, Location = new Point(180, 160), Size = new Size(60, 22), Name = "numConcurrency" };
            this.btnValidate = new Button { Location = new Point(180, 192), Size = new Size(260, 28), Name = "btnValidate", UseVisualStyleBackColor = true };
            this.lblValidation = new Label { AutoSize = false, Location = new Point(12, 226), Size = new Size(428, 40), Name = "lblValidation" };
            this.chkSentenceRewrite = new CheckBox { AutoSize = true, Location = new Point(15, 272), Name = "chkSentenceRewrite" };
            this.chkAnyLanguage = new CheckBox { AutoSize = true, Location = new Point(15, 298), Name = "chkAnyLanguage" };
            this.lblLanguage = new Label { AutoSize = true, Location = new Point(12, 333) };
            this.cmbLanguage = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(180, 330), Size = new Size(140, 24), Name = "cmbLanguage" };
            // Each language is named in its own words, so it reads the same in either interface.
            this.cmbLanguage.Items.AddRange(new object[] { "Lietuvių", "English" });
            this.btnSave = new Button { DialogResult = DialogResult.OK, Location = new Point(248, 372), Size = new Size(94, 28), Name = "btnSave", UseVisualStyleBackColor = true };
            this.btnCancel = new Button { DialogResult = DialogResult.Cancel, Location = new Point(346, 372), Size = new Size(94, 28), Name = "btnCancel", UseVisualStyleBackColor = true };
            this.btnValidate.Click += new EventHandler(this.btnValidate_Click);
            this.btnSave.Click += new EventHandler(this.btnSave_Click);

            this.Controls.AddRange(new Control[]
            {
                lblProvider, cmbProvider, lblApiKey, txtApiKey, lblStoredKey, lblModel, txtModel,
                lblBaseUrl, txtBaseUrl, lblConcurrency, numConcurrency, btnValidate, lblValidation,
                chkSentenceRewrite, chkAnyLanguage, lblLanguage, cmbLanguage, btnSave, btnCancel
            });
            this.AcceptButton = btnSave;
            this.CancelButton = btnCancel;
            this.ClientSize = new Size(452, 412);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Name = "SettingsForm";
        }
    }
}
