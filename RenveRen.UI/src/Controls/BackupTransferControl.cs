using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RenveRen.Services;

namespace RenveRen.UI.Controls
{
    /// <summary>Estado y avance del respaldo en la nube. ShowStatus se llama desde el hilo de la interfaz.</summary>
    public class BackupTransferControl : Control
    {
        private readonly Label stage = new Label { Dock = DockStyle.Top, Height = 30, Font = AccessStyle.Font(12f, FontStyle.Bold), ForeColor = AccessStyle.Ink, AutoEllipsis = true };
        private readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top, Height = 16, Minimum = 0, Maximum = 100 };
        private readonly Label detail = new Label { Dock = DockStyle.Fill, Font = AccessStyle.Font(9.5f), ForeColor = AccessStyle.Muted, Padding = new Padding(0, 6, 0, 0) };

        public BackupTransferControl()
        {
            AccessibleName = "Avance del respaldo en la nube";
            AccessibleRole = AccessibleRole.Grouping;
            bar.AccessibleName = "Avance del respaldo";
            Controls.Add(detail); Controls.Add(bar); Controls.Add(stage);
            ShowStatus(null);
        }

        public void ShowStatus(CloudBackupStatus s)
        {
            if (s == null) { stage.Text = "Sin información del respaldo"; stage.ForeColor = AccessStyle.Ink; bar.Style = ProgressBarStyle.Blocks; bar.Value = 0; detail.Text = ""; return; }
            stage.Text = s.Stage ?? "";
            stage.ForeColor = !string.IsNullOrEmpty(s.Error) ? Color.FromArgb(170, 34, 34) : s.UpToDate ? Color.FromArgb(22, 101, 52) : AccessStyle.Ink;
            // A busy run without a known percentage shows a moving bar instead of 0 %.
            bar.Style = s.Busy && s.Percent <= 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            bar.Value = Math.Max(0, Math.Min(100, s.Percent));
            detail.Text = string.Join("\n", new[] { (s.Busy && s.Percent > 0 ? s.Percent + " %  ·  " : "") + s.Detail,
                "Última copia local: " + Date(s.LastLocalUtc) + "  ·  Confirmada en nube: " + Date(s.LastCloudUtc), s.Error }.Where(x => !string.IsNullOrEmpty(x)));
        }

        private static string Date(string utc)
        {
            DateTimeOffset at;
            return DateTimeOffset.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out at) ? at.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "sin confirmar";
        }
    }
}
