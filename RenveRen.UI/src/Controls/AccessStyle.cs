using System.Drawing;
using System.Windows.Forms;

namespace RenveRen.UI.Controls
{
    /// <summary>Colores, fuentes y piezas comunes de las pantallas de cuenta, nube y acceso.</summary>
    public static class AccessStyle
    {
        public static readonly Color Ink = Color.FromArgb(29, 33, 49);
        public static readonly Color Muted = Color.FromArgb(79, 82, 105);
        public static readonly Color Soft = Color.FromArgb(239, 245, 253);
        public static readonly Color Accent = Color.FromArgb(54, 113, 187);

        public static Font Font(float size = 10f, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", size, style); }

        public static Button Action(string text)
        {
            var b = new Button { Text = text, AccessibleName = text, AutoSize = true, Padding = new Padding(12, 0, 12, 0) };
            UiTheme.EstiloBoton(b, Accent);
            b.Font = Font(10f, FontStyle.Bold);
            return b;
        }

        /// <summary>One column that grows with its rows; Add appends each control below the last.</summary>
        public static TableLayoutPanel Stack()
        {
            var p = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, BackColor = Color.White };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return p;
        }

        /// <summary>AutoSize with Left|Right anchoring makes the label wrap at the column width.</summary>
        public static Label Copy(string text, float size = 10f, bool bold = false)
        {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right, Font = Font(size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = bold ? Ink : Muted, Margin = new Padding(0, 0, 0, 8) };
        }

        /// <summary>Appends a row. A control with no Dock and the default anchor is stretched to the column width.</summary>
        public static void Add(this TableLayoutPanel panel, Control control)
        {
            if (control.Dock == DockStyle.None && control.Anchor == (AnchorStyles.Top | AnchorStyles.Left)) control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            panel.Controls.Add(control, 0, panel.RowCount++);
        }
    }
}
