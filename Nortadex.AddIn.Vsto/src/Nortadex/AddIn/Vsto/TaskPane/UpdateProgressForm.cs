using System;
using System.Threading;
using System.Windows.Forms;

namespace Nortadex.AddIn.Vsto.TaskPane
{
    /// <summary>
    /// Shows the download of an update. The download runs on another thread, so every call that
    /// touches the form from it goes through the form's own thread; Cancel cancels Cts.
    /// </summary>
    public class UpdateProgressForm : Form
    {
        private readonly ProgressBar _bar;
        private readonly Label _label;
        private volatile bool _closeRequested;

        public CancellationTokenSource Cts { get; } = new CancellationTokenSource();

        public UpdateProgressForm(string version)
        {
            Text = "Nortadex — Mise à jour";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(380, 120);

            _label = new Label { Text = $"Téléchargement de Nortadex {version}...", Left = 12, Top = 12, Width = 356 };
            _bar = new ProgressBar { Left = 12, Top = 40, Width = 356, Height = 22, Minimum = 0, Maximum = 100 };
            var cancel = new Button { Text = "Annuler", Left = 288, Top = 78, Width = 80 };
            cancel.Click += (_, __) => { Cts.Cancel(); Close(); };
            Controls.AddRange(new Control[] { _label, _bar, cancel });
        }

        /// <summary>Percentage 0..100; safe from any thread.</summary>
        public void SetProgress(int percent) => OnFormThread(() =>
        {
            _bar.Value = Math.Max(_bar.Minimum, Math.Min(_bar.Maximum, percent));
            _label.Text = $"Téléchargement... {_bar.Value} %";
        });

        /// <summary>Shows the download as complete, then closes; safe from any thread.</summary>
        public void SetCompleteAndClose()
        {
            _closeRequested = true;
            OnFormThread(() =>
            {
                _bar.Value = _bar.Maximum;
                _label.Text = "Téléchargement terminé.";
                Close();
            });
        }

        /// <summary>Closes the form; safe from any thread.</summary>
        public void CloseFromAnyThread()
        {
            _closeRequested = true;
            OnFormThread(Close);
        }

        /// <summary>A close asked for before the form was on screen happens as soon as it is.</summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_closeRequested) Close();
        }

        private void OnFormThread(Action action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke((Action)(() => { if (!IsDisposed) action(); })); }
            catch (InvalidOperationException) { /* closed meanwhile */ }
        }
    }
}
