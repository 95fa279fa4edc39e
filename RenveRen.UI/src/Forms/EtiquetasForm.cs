/*
 * Previews and prints labels, either for one product with a chosen number of copies or for a
 * prepared batch. Each change of paper or copies goes through Preparar, which builds a new
 * LabelRenderer from _lote and the selected paper mode and then shows page 0. Mostrar swaps the
 * preview bitmap, and Imprimir sends the same renderer to the chosen printer. The form owns the
 * preview image and disposes it whenever it is replaced and when the form closes.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using RenveRen.Core.Models;
using RenveRen.Printing;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Vista previa e impresión de etiquetas de un producto (con copias) o de un lote. Los
    /// constructores lanzan ArgumentException si el producto o el lote no son válidos.
    /// </summary>
    public class EtiquetasForm : Form
    {
        /// <summary>
        /// Null when the form is opened with a batch; in single-product mode the copies control
        /// rebuilds the batch from it.
        /// </summary>
        private readonly Producto _producto;
        /// <summary>
        /// Not readonly because changing the number of copies replaces the batch.
        /// </summary>
        private LabelBatch _lote;
        private LabelRenderer _renderer;
        /// <summary>
        /// Zero-based index of the page currently shown.
        /// </summary>
        private int _pagina;
        private readonly ComboBox _cboPapel, _cboImpresora;
        private readonly NumericUpDown _nudCopias;
        private readonly PictureBox _pic;
        private readonly Label _lblPagina, _lblResumen;

        /// <summary>
        /// The order must match the paper combo items, because Preparar looks up the mode by the
        /// combo's selected index.
        /// </summary>
        private static readonly (LabelPaperMode Modo, string Nombre)[] Papeles =
        {
            (LabelPaperMode.Individual, "Etiqueta individual (50 × 30 mm)"), (LabelPaperMode.Ticket58, "Rollo de ticket 58 mm"),
            (LabelPaperMode.Ticket80, "Rollo de ticket 80 mm"), (LabelPaperMode.Letter, "Hoja carta (30 por hoja)"), (LabelPaperMode.A4, "Hoja A4 (24 por hoja)")
        };

        /// <summary>
        /// A single product starts as a batch of one line with one copy.
        /// </summary>
        public EtiquetasForm(Producto producto) : this(producto, new LabelBatch(new[] { new LabelBatchLine(producto, 1) })) { }

        /// <summary>
        /// A null batch is rejected here, before the shared constructor runs.
        /// </summary>
        public EtiquetasForm(LabelBatch lote) : this(null, lote ?? throw new ArgumentException("No hay etiquetas que imprimir.")) { }

        private EtiquetasForm(Producto producto, LabelBatch lote)
        {
            _producto = producto; _lote = lote;
            Text = producto != null ? "Etiquetas · " + producto.Nombre : "Etiquetas por lote";
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(820, 640);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var bar = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = UiTheme.Fondo };
            bar.Controls.Add(new Label { Text = "Papel:", Left = 12, Top = 14, Width = 50 });
            _cboPapel = new ComboBox { Left = 64, Top = 10, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var p in Papeles) _cboPapel.Items.Add(p.Nombre);
            bar.Controls.Add(new Label { Text = "Copias:", Left = 340, Top = 14, Width = 56 });
            // Copies can be edited only for a single product; a batch keeps its own quantities.
            _nudCopias = new NumericUpDown { Left = 398, Top = 10, Width = 80, Minimum = 1, Maximum = LabelBatch.Maximo, Value = 1, Enabled = producto != null };
            bar.Controls.Add(new Label { Text = "Impresora:", Left = 12, Top = 56, Width = 74 });
            _cboImpresora = new ComboBox { Left = 88, Top = 52, Width = 390, DropDownStyle = ComboBoxStyle.DropDownList };
            if (LabelRenderer.HayImpresoras())
            {
                foreach (string nombre in PrinterSettings.InstalledPrinters) _cboImpresora.Items.Add(nombre);
                // Preselects the system default printer. If its name is not in the list,
                // SelectedIndex stays at -1 and the next line falls back to the first printer.
                _cboImpresora.SelectedItem = new PrinterSettings().PrinterName;
                if (_cboImpresora.SelectedIndex < 0) _cboImpresora.SelectedIndex = 0;
            }
            else { _cboImpresora.Items.Add("(no hay impresoras instaladas)"); _cboImpresora.SelectedIndex = 0; _cboImpresora.Enabled = false; }
            var btnImprimir = new Button { Text = "🖨 Imprimir", Left = 500, Top = 10, Width = 150 };
            var btnCerrar = new Button { Text = "Cerrar", Left = 660, Top = 10, Width = 140, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnImprimir); UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            btnImprimir.Click += (s, e) => Imprimir();
            var btnAnt = new Button { Text = "◀", Left = 500, Top = 58, Width = 40, Height = 28 };
            var btnSig = new Button { Text = "▶", Left = 610, Top = 58, Width = 40, Height = 28 };
            _lblPagina = new Label { Left = 542, Top = 62, Width = 66, TextAlign = ContentAlignment.TopCenter };
            // Mostrar ignores out-of-range pages, so the arrows do nothing at the first or last
            // page.
            btnAnt.Click += (s, e) => Mostrar(_pagina - 1);
            btnSig.Click += (s, e) => Mostrar(_pagina + 1);
            _lblResumen = new Label { Left = 660, Top = 62, Width = 150, ForeColor = UiTheme.TextoSuave };
            bar.Controls.AddRange(new Control[] { _cboPapel, _nudCopias, _cboImpresora, btnImprimir, btnCerrar, btnAnt, btnSig, _lblPagina, _lblResumen });

            var vista = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Gray, Padding = new Padding(12) };
            _pic = new PictureBox { Left = 12, Top = 12, SizeMode = PictureBoxSizeMode.AutoSize, BackColor = Color.White };
            vista.Controls.Add(_pic);
            Controls.Add(vista); Controls.Add(bar);
            CancelButton = btnCerrar;

            _cboPapel.SelectedIndexChanged += (s, e) => Preparar();
            // Each change of copies builds a new one-line batch: 5 copies give one line with
            // quantity 5.
            _nudCopias.ValueChanged += (s, e) => { _lote = new LabelBatch(new[] { new LabelBatchLine(_producto, (int)_nudCopias.Value) }); Preparar(); };
            // Set after the handlers and the preview box exist, so this assignment raises
            // SelectedIndexChanged and renders the first page.
            _cboPapel.SelectedIndex = 0;
            // Disposes the last preview bitmap, which no later Mostrar call will replace.
            FormClosed += (s, e) => _pic.Image?.Dispose();
        }

        private void Preparar()
        {
            // Math.Max turns a -1 index into 0, falling back to the first paper mode.
            _renderer = new LabelRenderer(_lote, Papeles[Math.Max(0, _cboPapel.SelectedIndex)].Modo, UiTheme.Money);
            _lblResumen.Text = _lote.Total + " etiqueta(s)";
            Mostrar(0);
        }

        private void Mostrar(int pagina)
        {
            // Out-of-range requests leave the current page and image untouched.
            if (_renderer == null || pagina < 0 || pagina >= _renderer.Paginas) return;
            _pagina = pagina;
            var anterior = _pic.Image;
            _pic.Image = _renderer.RenderizarPagina(pagina, 100);
            // The old bitmap is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image.
            anterior?.Dispose();
            _lblPagina.Text = (pagina + 1) + " / " + _renderer.Paginas;
        }

        private void Imprimir()
        {
            // Checked again at print time instead of relying on what was seen when the form
            // opened.
            if (!LabelRenderer.HayImpresoras())
            {
                MessageBox.Show(this, "No hay impresoras instaladas en este equipo. La vista previa sigue disponible.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // SelectedItem is the printer name, or null if nothing is selected.
                _renderer.Imprimir(_cboImpresora.SelectedItem as string);
                MessageBox.Show(this, _lote.Total + " etiqueta(s) enviada(s) a la impresora.", "RenveRen");
            }
            catch (Exception ex) { MessageBox.Show(this, "No se pudo imprimir:\n" + ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
