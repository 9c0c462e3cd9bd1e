/*
 * Shows a modal WinForms dialog that collects an email and a beta access code and checks only that
 * neither is blank. On success it saves the email to a file and closes with DialogResult.OK. The
 * caller then reads Email and AccessCode, and can call ShowValidating to show a progress message
 * and disable the button. Each new dialog reads the saved email back into its box, so the user
 * does not have to retype it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Nortadex.AddIn.Vsto.Beta
{
    public class BetaLoginDialog : Form
    {
        private readonly TextBox _emailBox;
        private readonly TextBox _codeBox;
        private readonly Button _validateButton;
        private readonly Label _statusLabel;

        static readonly Color ColorPrimary = Color.FromArgb(44, 95, 158);
        static readonly Color ColorBg = Color.FromArgb(245, 247, 250);
        static readonly Color ColorText = Color.FromArgb(30, 30, 30);

         /// <summary>
         /// Per-user file under the local application-data folder that holds the last accepted
         /// email as plain text.
         /// </summary>
         static readonly string SavedEmailPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Nortadex", "saved_email.txt");
        /// <summary>
        /// Both values are trimmed, so leading or trailing spaces the user types never reach the
        /// caller.
        /// </summary>
        public string Email => _emailBox.Text.Trim();
        public string AccessCode => _codeBox.Text.Trim();

        public BetaLoginDialog()
        {
            Text = "Nortadex — Accès bêta";
        Size = new System.Drawing.Size(400, 320);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ColorBg;
        Font = new Font("Segoe UI", 9F);

        // Bandeau
        var banner = new Panel
        {
            BackColor = ColorPrimary,
            Dock = DockStyle.Top,
            Height = 56
        };
        // Placed inside the banner panel at its origin, 380 pixels wide, so the heading text is
        // centred in the blue strip.
        var title = new Label
        {
            Text = "Nortadex — Accès bêta",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            AutoSize = false,
            Size = new System.Drawing.Size(380, 56),
            Location = new System.Drawing.Point(0, 0),
            TextAlign = ContentAlignment.MiddleCenter
        };
        banner.Controls.Add(title);

        // Sous-titre
        var subtitle = new Label
        {
            Text = "Entrez vos identifiants bêta pour continuer.",
            Location = new System.Drawing.Point(24, 72),
            Size = new System.Drawing.Size(350, 20),
            ForeColor = Color.FromArgb(90, 90, 90)
        };

        // Champ email
        var emailLbl = new Label
        {
            Text = "Email",
            Location = new System.Drawing.Point(24, 104),
            AutoSize = true,
            ForeColor = ColorText
        };
        _emailBox = new TextBox
        {
            Location = new System.Drawing.Point(24, 122),
            Size = new System.Drawing.Size(340, 24),
            BorderStyle = BorderStyle.FixedSingle
        };

        // Champ code
        var codeLbl = new Label
        {
            Text = "Code bêta",
            Location = new System.Drawing.Point(24, 160),
            AutoSize = true,
            ForeColor = ColorText
        };
        _codeBox = new TextBox
        {
            Location = new System.Drawing.Point(24, 178),
            Size = new System.Drawing.Size(340, 24),
            BorderStyle = BorderStyle.FixedSingle
        };

        // Starts empty and fixed in size. ShowError and ShowValidating write into it, and its text
        // is red unless ShowValidating changes it.
        _statusLabel = new Label
        {
            Location = new System.Drawing.Point(24, 214),
            Size = new System.Drawing.Size(340, 20),
            ForeColor = Color.FromArgb(180, 30, 30),
            Text = "",
            AutoSize = false
        };

        // Bouton Valider
        _validateButton = new Button
        {
            Text = "Valider",
            Location = new System.Drawing.Point(246, 244),
            Size = new System.Drawing.Size(118, 34),
            BackColor = ColorPrimary,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _validateButton.FlatAppearance.BorderSize = 0;
        // Only the validate button runs checks; the cancel button closes the dialog through its
        // DialogResult alone.
        _validateButton.Click += OnValidateClick;

        var cancelButton = new Button
        {
            Text = "Annuler",
            Location = new System.Drawing.Point(120, 244),
            Size = new System.Drawing.Size(118, 34),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            DialogResult = DialogResult.Cancel
        };
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);

        // Enter triggers validation, and Escape triggers the cancel button, which returns
        // DialogResult.Cancel without saving anything.
        AcceptButton = _validateButton;
        CancelButton = cancelButton;

                    // Charger email sauvegardé
            if (File.Exists(SavedEmailPath))
            {
                // Trimmed so that a trailing newline in the file does not end up in the box.
                _emailBox.Text = File.ReadAllText(SavedEmailPath).Trim();
            }

            Controls.AddRange(new Control[]
            {
                banner, subtitle,
                emailLbl, _emailBox,
                codeLbl, _codeBox,
                _statusLabel,
                _validateButton, cancelButton
            });
        }

        /// <summary>
        /// Blank or whitespace-only input stops here with a message in the status label, and the
        /// dialog stays open. This class never compares the code against anything.
        /// </summary>
        private void OnValidateClick(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_emailBox.Text))
            {
                ShowError("Veuillez entrer votre email.");
                return;
            }
            if (string.IsNullOrWhiteSpace(_codeBox.Text))
            {
                ShowError("Veuillez entrer votre code bêta.");
                return;
            }

            // The directory is created first because WriteAllText does not create missing folders.
            // Any error here is swallowed, so the dialog still returns OK when the email cannot be
            // saved.
            try {
            var dir = Path.GetDirectoryName(SavedEmailPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(SavedEmailPath, _emailBox.Text.Trim());
            } catch { }

            // Setting DialogResult on a modal form already ends ShowDialog; Close also ends a form
            // that was shown non-modally.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ShowError(string message)
        {
            _statusLabel.Text = message;
        }

        /// <summary>
        /// Turns the status line blue and disables the validate button. It then pumps pending
        /// messages so the new text is painted before control returns to the caller.
        /// </summary>
        public void ShowValidating()
        {
            _statusLabel.ForeColor = Color.FromArgb(44, 95, 158);
            _statusLabel.Text = "Vérification en cours...";
            _validateButton.Enabled = false;
            Application.DoEvents();
        }
    }
}
