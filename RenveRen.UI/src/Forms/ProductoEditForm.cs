/*
 * Builds a fixed-layout dialog that creates or edits one Producto. It fills the controls from the
 * product, and on save parses them back, writes them into the product and stores it through the
 * app services with an audit entry. The constructor builds the controls before filling them,
 * because Cargar writes into controls that ConstruirUi creates. The cost, price and margin boxes
 * feed one another through CalcularUtilidad. The _calculando flag stops the TextChanged events
 * that its own writes raise, and _porPorcentaje remembers which box the user typed in last. The
 * picture and category controls work on the same Producto instance that Guardar later saves.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;
using RenveRen.Data;

namespace RenveRen.UI.Forms
{
    /// <summary>Alta/edición de producto con captura de datos y foto.</summary>
    public class ProductoEditForm : Form
    {
        /// <summary>
        /// Services bundle used for product and category storage, the current session user and the
        /// audit log.
        /// </summary>
        private readonly AppServices _s;
        /// <summary>
        /// The product being edited, or a fresh instance for a new one. Every control writes back
        /// into this same object, so image changes already sit on it before Guardar runs.
        /// </summary>
        private readonly Producto _producto;
        /// <summary>
        /// True when the constructor received null. It decides the title, whether the existencia
        /// box is editable, and whether Guardar calls Crear or Actualizar.
        /// </summary>
        private readonly bool _esNuevo;

        // Campos
        private TextBox _txtCodigo = null!, _txtClave = null!, _txtNombre = null!, _txtCosto = null!,
                        _txtPrecio = null!, _txtMayoreo = null!, _txtExistencia = null!, _txtMinimo = null!;
        private ComboBox _cboCategoria = null!, _cboUnidad = null!;
        private Label _lblUnidadAyuda = null!;
        private PictureBox _foto = null!;
        private TextBox _txtUtilidad = null!;
        private Label _lblUtilidad = null!, _lblFiscal = null!;
        /// <summary>
        /// _calculando is a reentrancy guard: while it is set, the TextChanged handlers and
        /// CalcularUtilidad return at once. _porPorcentaje records whether the margin box (true) or
        /// the price box (false) was edited last, so a cost change recalculates in that same
        /// direction.
        /// </summary>
        private bool _calculando, _porPorcentaje;

        public ProductoEditForm(AppServices s, Producto? producto)
        {
            _s = s;
            _esNuevo = producto == null;
            // A new product starts active and sold by piece, which Cargar turns into the first
            // Unidad entry.
            _producto = producto ?? new Producto { Activo = true, Unidad = "pieza" };
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo producto" : "Editar producto";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(680, 596);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // Running top coordinate, advanced by Campo and by the blocks below. Traced: Nombre
            // 16, Código 74, Clave 132, Categoría label 190, Unidad label 248, help label 302, and
            // then the two-column money grid starts at 340.
            int y = 16;
            _txtNombre = Campo("Nombre *", ref y);
            _txtCodigo = Campo("Código de barras", ref y);
            _txtClave = Campo("Clave / SKU", ref y);
            // Si se captura con un lector de pistola, este envía también Enter/Retorno.
            // No debe confirmar todavía ni hacer click en un botón no deseado.
            _txtCodigo.KeyPress += IgnorarTerminadorLector;
            _txtClave.KeyPress += IgnorarTerminadorLector;

            // Categoría con opción de crear una nueva al vuelo
            var lblCat = new Label { Text = "Categoría", Left = 24, Top = y, Width = 412 };
            y += 22;
            // DropDownList allows only listed entries, so SelectedItem is one of the ItemCombo
            // objects that CargarCategorias added.
            _cboCategoria = new ComboBox { Left = 24, Top = y, Width = 320, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            var btnCat = new Button { Text = "+", Left = 352, Top = y, Width = 84, Height = 28 };
            UiTheme.EstiloBoton(btnCat, UiTheme.Acento); btnCat.Height = 28;
            btnCat.Click += (s, e) => NuevaCategoria();
            Controls.Add(lblCat); Controls.Add(_cboCategoria); Controls.Add(btnCat);
            y += 36;

            // Cómo se vende → config Unidad ("pieza" | "granel")
            var lblUnidad = new Label { Text = "¿Cómo se vende este producto?", Left = 24, Top = y, Width = 412 };
            y += 22;
            _cboUnidad = new ComboBox { Left = 24, Top = y, Width = 412, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 maps to the stored unit "pieza" and index 1 to "granel"; Cargar and Guardar
            // both rely on this order.
            _cboUnidad.Items.AddRange(new object[] { "Por pieza", "Por kilo (báscula)" });
            _cboUnidad.SelectedIndexChanged += (s, e) => ActualizarAyudaUnidad();
            Controls.Add(lblUnidad); Controls.Add(_cboUnidad);
            y += 32;
            _lblUnidadAyuda = new Label { Left = 24, Top = y, Width = 412, Height = 34, ForeColor = UiTheme.TextoSuave };
            Controls.Add(_lblUnidadAyuda);
            y += 38;

            // Half-width fields pair up left then right, and only the right one (nonzero columnaX)
            // advances y, by 58. The value 210 acts only as a flag, since Campo puts any nonzero
            // column at x 236. Rows: Costo/Precio at 340, Mayoreo/Existencia at 398, and Stock
            // mínimo alone at 456.
            _txtCosto = Campo("Costo", ref y, medio: true, columnaX: 0);
            _txtPrecio = Campo("Precio de venta *", ref y, medio: true, columnaX: 210);
            _txtMayoreo = Campo("Precio mayoreo", ref y, medio: true, columnaX: 0);
            _txtExistencia = Campo("Existencia", ref y, medio: true, columnaX: 210);
            _txtMinimo = Campo("Stock mínimo", ref y, medio: true, columnaX: 0);

            // Utilidad calculada en tiempo real. Escribir/pegar la utilidad calcula el
            // precio; escribir el precio actualiza su porcentaje. Ambos usan el costo
            // capturado y nunca cambian los datos fiscales del producto.
            Controls.Add(new Label { Text = "Utilidad sobre costo (%)", Left = 470, Top = 374, Width = 190 });
            _txtUtilidad = new TextBox { Left = 470, Top = 398, Width = 190 };
            _lblUtilidad = new Label { Left = 470, Top = 430, Width = 190, Height = 86, ForeColor = UiTheme.TextoSuave };
            Controls.Add(_txtUtilidad);
            Controls.Add(_lblUtilidad);
            // A cost change reuses the last edited direction: after a typed percentage it
            // recomputes the price, otherwise it recomputes the percentage.
            _txtCosto.TextChanged += (s, e) => CalcularUtilidad(_porPorcentaje);
            _txtPrecio.TextChanged += (s, e) =>
            {
                // Ignores changes that CalcularUtilidad itself makes to this box, so only user
                // edits switch the direction.
                if (_calculando) return;
                _porPorcentaje = false;
                CalcularUtilidad(false);
            };
            _txtUtilidad.TextChanged += (s, e) =>
            {
                if (_calculando) return;
                // Typing a margin switches to percentage mode, and the price stays derived until
                // the user types a price again.
                _porPorcentaje = true;
                CalcularUtilidad(true);
            };

            // En edición la existencia se ajusta por inventario/compra para no romper kardex
            if (!_esNuevo) { _txtExistencia.Enabled = false; _txtExistencia.BackColor = UiTheme.Fondo; }

            // Foto
            var lblFoto = new Label { Text = "Imagen del producto", Left = 470, Top = 16, Width = 190 };
            _foto = new PictureBox
            {
                Left = 470, Top = 40, Width = 190, Height = 190,
                BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiTheme.Fondo
            };
            var btnFoto = new Button { Left = 470, Top = 238, Width = 190, Height = 36, Text = "Elegir imagen..." };
            UiTheme.EstiloBoton(btnFoto, UiTheme.Acento); btnFoto.Height = 36;
            btnFoto.Click += (s, e) => ElegirImagen();
            var btnQuitarFoto = new Button { Left = 470, Top = 280, Width = 190, Height = 32, Text = "Quitar imagen" };
            UiTheme.EstiloBoton(btnQuitarFoto, UiTheme.TextoSuave); btnQuitarFoto.Height = 32;
            // Only the path on the product and the preview are cleared; the change is stored when
            // Guardar saves.
            btnQuitarFoto.Click += (s, e) => { _producto.ImagenPath = null; MostrarFoto(null); };
            Controls.Add(lblFoto); Controls.Add(_foto); Controls.Add(btnFoto); Controls.Add(btnQuitarFoto);

            var btnFiscal = new Button { Left = 470, Top = 320, Width = 190, Height = 34, Text = "Datos fiscales SAT..." };
            UiTheme.EstiloBoton(btnFiscal, UiTheme.Primario); btnFiscal.Height = 34;
            btnFiscal.Click += (s, e) =>
            {
                // The fiscal dialog receives the same Producto instance, and the summary label is
                // refreshed only when that dialog closes with OK.
                using var dialog = new ProductoFiscalForm(_producto);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    ActualizarResumenFiscal();
            };
            _lblFiscal = new Label { Left = 470, Top = 356, Width = 190, Height = 18, ForeColor = UiTheme.TextoSuave };
            Controls.Add(btnFiscal); Controls.Add(_lblFiscal);

            // Botones
            var btnOk = new Button { Text = "Guardar", Left = 24, Top = 536, Width = 200, Height = 44 };
            // A button with DialogResult Cancel closes the dialog without any handler, and Escape
            // triggers it through CancelButton.
            var btnCancel = new Button { Text = "Cancelar", Left = 236, Top = 536, Width = 200, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnOk); UiTheme.EstiloBoton(btnCancel, UiTheme.TextoSuave);
            btnOk.Click += (s, e) => Guardar();
            Controls.Add(btnOk); Controls.Add(btnCancel);
            // Enter would press Guardar through AcceptButton, except in the code and key boxes,
            // where ProcessDialogKey swallows it.
            AcceptButton = btnOk; CancelButton = btnCancel;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Masking with KeyCode ignores modifiers, so Shift+Enter or Ctrl+Enter in those boxes
            // is consumed too. Returning true marks the key as handled before AcceptButton sees
            // it.
            if ((keyData & Keys.KeyCode) == Keys.Return &&
                ((_txtCodigo != null && _txtCodigo.ContainsFocus) ||
                 (_txtClave != null && _txtClave.ContainsFocus)))
            {
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        // Un lector puede enviar Enter como último carácter. Se consume para
        // permitir que toda la cadena completa llegue al campo antes de guardar.
        private static void IgnorarTerminadorLector(object? sender, KeyPressEventArgs e)
        {
            // KeyPress sees the terminator as a character. Marking it handled keeps it out of the
            // text box, while ProcessDialogKey stops the same key at dialog level.
            if (e.KeyChar == '\r' || e.KeyChar == '\n')
                e.Handled = true;
        }

        /// <summary>Crea un campo (columna completa, o media si medio=true) y devuelve el TextBox.</summary>
        private TextBox Campo(string etiqueta, ref int y, bool medio = false, int columnaX = 0)
        {
            // Full width: the label goes at y and the box at y+22, then y moves 58 in total so the
            // next field starts below.
            if (!medio)
            {
                Controls.Add(new Label { Text = etiqueta, Left = 24, Top = y, Width = 412 });
                y += 22;
                var tb = new TextBox { Left = 24, Top = y, Width = 412, Height = 28 };
                Controls.Add(tb);
                y += 36;
                return tb;
            }
            // Any nonzero columnaX puts the field in the right column at x 236.
            int x = columnaX == 0 ? 24 : 236;
            Controls.Add(new Label { Text = etiqueta, Left = x, Top = y, Width = 200 });
            var box = new TextBox { Left = x, Top = y + 22, Width = 190, Height = 28 };
            Controls.Add(box);
            // y stays put after the left column so its right partner shares the row.
            if (columnaX != 0) y += 58;
            return box;
        }

        private void ActualizarAyudaUnidad()
        {
            // Index 1 is the scale option; any other index, including -1, shows the per-piece
            // text.
            bool granel = _cboUnidad.SelectedIndex == 1;
            _lblUnidadAyuda.Text = granel
                ? "El «Precio de venta» se cobra POR KILO. En caja, la báscula pesa y multiplica en vivo."
                : "Se vende por pieza (cantidad entera).";
        }

        private void Cargar()
        {
            // Setting the guard first keeps the TextChanged handlers from recalculating while some
            // fields are still empty.
            _calculando = true;
            CargarCategorias();
            // Any stored unit other than "granel" shows as per piece.
            _cboUnidad.SelectedIndex = _producto.Unidad == "granel" ? 1 : 0;
            ActualizarAyudaUnidad();
            _txtNombre.Text = _producto.Nombre;
            _txtCodigo.Text = _producto.CodigoBarras;
            _txtClave.Text = _producto.Clave;
            _txtCosto.Text = _producto.Costo.ToString("0.00");
            _txtPrecio.Text = _producto.PrecioVenta.ToString("0.00");
            _txtMayoreo.Text = _producto.PrecioMayoreo?.ToString("0.00") ?? "";
            // Quantities use 0.###, so whole stock shows without decimals: 12 stays 12, and 1.250
            // shows as 1.25.
            _txtExistencia.Text = _producto.Existencia.ToString("0.###");
            _txtMinimo.Text = _producto.StockMinimo.ToString("0.###");
            MostrarFoto(_producto.ImagenPath);
            ActualizarResumenFiscal();
            _calculando = false;
            // With the guard cleared, this derives the percentage from the loaded cost and price;
            // _porPorcentaje stays false until the user types a margin.
            CalcularUtilidad();
        }

        private void ActualizarResumenFiscal()
        {
            // When FiscalUiSupport.Faltantes returns no entries, the label reports complete data,
            // and FiscalValidado chooses between ready and awaiting review.
            if (FiscalUiSupport.Faltantes(_producto).Length == 0)
            {
                _lblFiscal.Text = _producto.FiscalValidado ? "Fiscal: preparado" : "Fiscal: completo, por revisar";
                _lblFiscal.ForeColor = _producto.FiscalValidado ? UiTheme.ExitoOscuro : UiTheme.Advertencia;
            }
            else
            {
                _lblFiscal.Text = "Fiscal: pendiente";
                _lblFiscal.ForeColor = UiTheme.TextoSuave;
            }
        }
        /// <summary>
        /// Keeps price and margin consistent. From a percentage it writes the price; otherwise it
        /// writes the percentage from the price. In both cases it refreshes the per-unit profit
        /// label. Returning early when _calculando is set, and setting it around the writes, stops
        /// the TextChanged handlers from re-entering. The finally block clears the flag even on an
        /// early return.
        /// </summary>
        private void CalcularUtilidad(bool desdePorcentaje = false)
        {
            if (_calculando) return;
            _calculando = true;
            try
            {
                // An unparsable or negative cost stops everything; in percentage mode the price is
                // also blanked, since it can no longer be derived.
                if (!decimal.TryParse(_txtCosto.Text, out decimal costo) || costo < 0)
                {
                    if (desdePorcentaje) _txtPrecio.Text = "";
                    _lblUtilidad.Text = "Indica un costo válido.";
                    return;
                }

                if (desdePorcentaje)
                {
                    // Percentage mode needs a cost above zero and a margin that parses and is not
                    // below -100; otherwise the price is cleared and the rule is shown.
                    if (costo <= 0 || !decimal.TryParse(_txtUtilidad.Text, out decimal porcentaje) || porcentaje < -100)
                    {
                        _txtPrecio.Text = "";
                        _lblUtilidad.Text = "Para calcular por porcentaje indica costo > 0 y utilidad >= -100 %.";
                        return;
                    }
                    _txtPrecio.Text = UtilidadProducto.Precio(costo, porcentaje).ToString("0.00");
                }

                // The price is re-read from the box here, so in percentage mode it is the value
                // just written.
                if (!decimal.TryParse(_txtPrecio.Text, out decimal precio) || precio < 0)
                {
                    if (!desdePorcentaje) _txtUtilidad.Text = "";
                    _lblUtilidad.Text = "Indica un precio válido.";
                    return;
                }

                // Porcentaje may return null, and the margin box is then left empty.
                if (!desdePorcentaje)
                    _txtUtilidad.Text = UtilidadProducto.Porcentaje(costo, precio)?.ToString("0.####") ?? "";

                // Example: a cost of 10 and a price of 15 give a per-unit profit of 5, formatted
                // by UiTheme.Money. With cost 0 the text says no percentage can be computed.
                _lblUtilidad.Text = "Utilidad/unidad: " + UiTheme.Money(precio - costo)
                    + (costo == 0 ? "\nSin costo: % no calculable." : "\nEdita el precio o el porcentaje.")
                    + "\nSobre importes capturados; desglose de IVA en Reportes.";
            }
            catch (OverflowException)
            {
                // A decimal overflow in the subtraction or in the helper calls lands here; the
                // price is cleared and a message is shown instead of an exception.
                _txtPrecio.Text = "";
                _lblUtilidad.Text = "El importe es demasiado grande.";
            }
            finally { _calculando = false; }
        }

        private void ElegirImagen()
        {
            using var dlg = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                string ext = Path.GetExtension(dlg.FileName);
                // The copy gets a new name, "prod_" plus the first 10 hex digits of a GUID,
                // keeping the source extension, so files with equal names don't collide in the
                // images folder.
                string destino = Path.Combine(AppPaths.ImagenesDirectory, "prod_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ext);
                // Overwrite is allowed, and ImagenPath then points at the copy, not at the chosen
                // file.
                File.Copy(dlg.FileName, destino, true);
                _producto.ImagenPath = destino;
                MostrarFoto(destino);
            }
            catch (Exception ex)
            {
                // Any copy failure leaves ImagenPath and the preview unchanged.
                MessageBox.Show("No se pudo cargar la imagen:\n" + ex.Message, "RenveRen");
            }
        }

        private void MostrarFoto(string? path)
        {
            // The new image is set before the old one is disposed, so the PictureBox never holds a
            // disposed image.
            var anterior = _foto.Image;
            _foto.Image = CargarImagenSegura(path);
            anterior?.Dispose();
        }

        /// <summary>Carga la imagen en memoria para no bloquear el archivo.</summary>
        private static Image? CargarImagenSegura(string? path)
        {
            // Missing paths, unreadable files and non-image files all give null, which shows an
            // empty box.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // Reading all bytes first releases the file, so it can be replaced or deleted
                // while the image is shown.
                byte[] bytes = File.ReadAllBytes(path);
                // La imagen necesita su flujo abierto mientras exista (p. ej. GIF animado).
                var ms = new MemoryStream(bytes);
                return Image.FromStream(ms);
            }
            catch { return null; }
        }

        private void CargarCategorias()
        {
            // The list is rebuilt from scratch each time, so NuevaCategoria can call this after
            // inserting.
            _cboCategoria.Items.Clear();
            // The first entry has a null Id, and a product with no category matches it because two
            // null int? values compare equal.
            _cboCategoria.Items.Add(new ItemCombo(null, "(Sin categoría)"));
            foreach (var c in _s.Productos.ListarCategorias(true))
                _cboCategoria.Items.Add(new ItemCombo(c.Id, c.Nombre));
            _cboCategoria.DisplayMember = "Texto";
            // If the product's CategoriaId is not among the listed categories, the search finds
            // nothing and index 0 (no category) is selected; saving would then store null.
            int idx = 0;
            for (int i = 0; i < _cboCategoria.Items.Count; i++)
                if (((ItemCombo)_cboCategoria.Items[i]).Id == _producto.CategoriaId) { idx = i; break; }
            _cboCategoria.SelectedIndex = idx;
        }

        private void NuevaCategoria()
        {
            string? nombre = PromptForm.Texto(this, "Nueva categoría", "Nombre de la categoría:");
            // A cancelled or blank prompt creates nothing.
            if (string.IsNullOrWhiteSpace(nombre)) return;
            try
            {
                int id = _s.Productos.CrearCategoria(nombre);
                // Reloading reselects the product's stored category, so the loop then moves the
                // selection to the new id.
                CargarCategorias();
                for (int i = 0; i < _cboCategoria.Items.Count; i++)
                    if (((ItemCombo)_cboCategoria.Items[i]).Id == id) { _cboCategoria.SelectedIndex = i; break; }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Guardar()
        {
            try
            {
                // All inputs are parsed before the product is touched, so a bad number leaves
                // _producto unchanged and the dialog stays open with a warning.
                decimal costo = ParseDec(_txtCosto.Text, "costo");
                if (_porPorcentaje)
                    UtilidadProducto.Precio(costo, ParseDec(_txtUtilidad.Text, "porcentaje", true));
                // An empty cost or stock minimum counts as 0, while an empty price raises the
                // obligatorio message.
                decimal precio = ParseDec(_txtPrecio.Text, "precio de venta", true);
                // A blank wholesale price is stored as null, not 0.
                decimal? mayoreo = string.IsNullOrWhiteSpace(_txtMayoreo.Text) ? (decimal?)null : ParseDec(_txtMayoreo.Text, "precio de mayoreo");
                decimal minimo = ParseDec(_txtMinimo.Text, "stock mínimo");
                // When editing, stock keeps its stored value and the disabled box is ignored.
                decimal existencia = _esNuevo ? ParseDec(_txtExistencia.Text, "existencia") : _producto.Existencia;

                _producto.Nombre = _txtNombre.Text;
                _producto.CodigoBarras = _txtCodigo.Text;
                _producto.Clave = _txtClave.Text;
                // CargarCategorias always sets a selection, so the cast gets an ItemCombo, whose
                // Id may be null.
                _producto.CategoriaId = ((ItemCombo)_cboCategoria.SelectedItem).Id;
                // Config Unidad: "pieza" | "granel" (pesado en báscula)
                _producto.Unidad = _cboUnidad.SelectedIndex == 1 ? "granel" : "pieza";
                _producto.Costo = costo;
                _producto.PrecioVenta = precio;
                _producto.PrecioMayoreo = mayoreo;
                _producto.StockMinimo = minimo;

                if (_esNuevo)
                {
                    _producto.Existencia = existencia;
                    // Crear returns the new id, which becomes the audit record key; the ! assumes
                    // a logged-in user.
                    int id = _s.Productos.Crear(_producto, _s.Session.UsuarioActual!.Id);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.crear", "productos", id.ToString(), _producto.Nombre);
                }
                else
                {
                    _s.Productos.Actualizar(_producto);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual!.Id, "producto.editar", "productos", _producto.Id.ToString(), _producto.Nombre);
                }
                // OK tells the opener that the data was saved. Any exception from storage or
                // auditing skips this and keeps the dialog open.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static decimal ParseDec(string s, string campo, bool obligatorio = false)
        {
            // Null becomes empty, and surrounding spaces are dropped before the checks.
            s = (s ?? "").Trim();
            if (s.Length == 0)
            {
                // Example: an empty price with obligatorio true throws "El precio de venta es
                // obligatorio.", which Guardar shows, while an empty cost returns 0.
                if (obligatorio) throw new ArgumentException($"El {campo} es obligatorio.");
                return 0m;
            }
            // NumberStyles.Number with the current culture accepts a sign, group separators and
            // the local decimal mark, but not currency symbols or exponents.
            if (!decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out decimal v))
                throw new ArgumentException($"El {campo} no es un número válido.");
            return v;
        }

        /// <summary>
        /// Category combo entry pairing an optional id with its display text. ToString matches
        /// DisplayMember, so either path shows the name.
        /// </summary>
        private class ItemCombo
        {
            public int? Id { get; }
            public string Texto { get; }
            public ItemCombo(int? id, string texto) { Id = id; Texto = texto; }
            public override string ToString() => Texto;
        }
    }
}
