/*
 * Looks up a scanned or typed code and shows the product's name, price, wholesale price and stock.
 * Pressing Enter in the text box runs Consultar, which resolves the code through the product
 * service and falls back to the search dialog when nothing matches. It keeps the shown price in
 * _precio. When the scan carries a scale-label weight, that weight is priced once. Otherwise, for
 * a product whose unit is granel, a half-second timer calls MostrarPeso, which prices the live
 * scale reading with the same _precio. Each new lookup stops the timer, and closing the form
 * disposes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    /// <summary>Consulta de precio por escaneo o búsqueda, con peso en vivo para granel. No toca el ticket.</summary>
    public class VerificadorPreciosForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Returns the current scale weight in kg. It may be null, and MostrarPeso shows 0 kg both
        /// for null and for a call that throws.
        /// </summary>
        private readonly Func<decimal> _pesoVivo;
        private readonly TextBox _txt;
        private readonly Label _lblNombre, _lblPrecio, _lblDetalle, _lblPeso;
        private readonly Timer _timer = new Timer { Interval = 500 };
        /// <summary>
        /// Price per kg or per unit of the product last shown, read again on every timer tick. A
        /// current promotion price replaces the normal one here.
        /// </summary>
        private decimal _precio;

        public VerificadorPreciosForm(AppServices s, Func<decimal> pesoVivo)
        {
            _s = s; _pesoVivo = pesoVivo;
            Text = "Verificador de precios"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(560, 400); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Escanea o escribe el código del producto y presiona Enter:", Left = 20, Top = 16, Width = 520 });
            _txt = new TextBox { Left = 20, Top = 40, Width = 520, Font = UiTheme.FuenteGrande };
            // SuppressKeyPress keeps Enter from reaching the text box, so each Enter runs exactly
            // one lookup.
            _txt.KeyDown += (a, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Consultar(); } };
            _lblNombre = new Label { Left = 20, Top = 90, Width = 520, Height = 56, Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Texto };
            _lblPrecio = new Label { Left = 20, Top = 150, Width = 520, Height = 60, Font = UiTheme.FuenteTotal, ForeColor = UiTheme.Exito };
            _lblDetalle = new Label { Left = 20, Top = 214, Width = 520, Height = 60, ForeColor = UiTheme.TextoSuave };
            _lblPeso = new Label { Left = 20, Top = 278, Width = 520, Height = 32, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario };
            var cerrar = new Button { Text = "Cerrar", Left = 390, Top = 336, Width = 150, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            Controls.AddRange(new Control[] { _txt, _lblNombre, _lblPrecio, _lblDetalle, _lblPeso, cerrar });
            CancelButton = cerrar;
            _timer.Tick += (a, e) => MostrarPeso();
            FormClosed += (a, e) => { _timer.Stop(); _timer.Dispose(); };
            Shown += (a, e) => _txt.Focus();
        }

        private void Consultar()
        {
            string codigo = _txt.Text.Trim();
            if (codigo.Length == 0) return;
            // Clearing before the lookup leaves the box empty for the next code, whether or not a
            // product is found.
            _txt.Clear();
            var r = _s.Productos.InterpretarEscaneo(codigo);
            Producto p = r.Producto;
            if (p == null)
                using (var f = new BuscarProductoForm(_s, codigo))
                    if (f.ShowDialog(this) == DialogResult.OK) p = f.Seleccionado;
            // The previous product's live weight stops here, before any branch. A failed lookup
            // therefore never keeps ticking with an old price.
            _timer.Stop(); _lblPeso.Text = "";
            if (p == null) { _lblNombre.Text = "Producto no encontrado"; _lblPrecio.Text = ""; _lblDetalle.Text = ""; _txt.Focus(); return; }

            decimal? promo = _s.Promociones.PrecioVigente(p.Id);
            _precio = promo ?? p.PrecioVenta;
            bool granel = string.Equals(p.Unidad, "granel", StringComparison.OrdinalIgnoreCase);
            _lblNombre.Text = p.Nombre;
            _lblPrecio.Text = UiTheme.Money(_precio) + (granel ? " / kg" : "");
            _lblDetalle.Text = (promo != null ? "Precio de promoción (normal " + UiTheme.Money(p.PrecioVenta) + ")\n" : "")
                + (p.PrecioMayoreo.HasValue ? "Precio de mayoreo: " + UiTheme.Money(p.PrecioMayoreo.Value) + "\n" : "")
                + "Existencia: " + p.Existencia.ToString("0.###");
            // Example: a 0.750 kg label at 89.90 per kg gives 67.425, which rounds away from zero
            // to 67.43. When a label weight is shown, the live timer is not started.
            if (r.EsBalanza && r.Cantidad != null)
                _lblPeso.Text = "Etiqueta: " + r.Cantidad.Value.ToString("0.000") + " kg = " + UiTheme.Money(Math.Round(r.Cantidad.Value * _precio, 2, MidpointRounding.AwayFromZero));
            else if (granel) { MostrarPeso(); _timer.Start(); }
            _txt.Focus();
        }

        private void MostrarPeso()
        {
            decimal kg;
            // Any exception from the scale read shows 0.000 kg instead of escaping from the
            // timer's Tick handler.
            try { kg = _pesoVivo != null ? _pesoVivo() : 0m; } catch { kg = 0m; }
            _lblPeso.Text = "⚖  " + kg.ToString("0.000") + " kg = " + UiTheme.Money(Math.Round(kg * _precio, 2, MidpointRounding.AwayFromZero));
        }
    }
}
