using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Dtos;
using RenveRen.Reports;

namespace RenveRen.UI.Forms
{
    /// <summary>Costo, venta potencial y utilidad del inventario activo, con IVA incluido parametrizable.</summary>
    public class CostosBeneficiosPanel : UserControl
    {
        private readonly AppServices _s;
        private readonly TextBox _txtIvaCosto, _txtIvaPrecio, _txtFiltro;
        private readonly DataGridView _grid;
        private readonly Label _lblResumen;
        private ReporteCostos _reporte;

        public CostosBeneficiosPanel(AppServices s)
        {
            _s = s;
            Dock = DockStyle.Fill; BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            string iva = (_s.Config.ImpuestoActivo ? _s.Config.ImpuestoTasa * 100m : 0m).ToString("0.##");

            var bar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fondo };
            bar.Controls.Add(new Label { Text = "IVA costo %:", Left = 10, Top = 16, Width = 84 });
            _txtIvaCosto = new TextBox { Left = 96, Top = 12, Width = 50, Text = iva };
            bar.Controls.Add(new Label { Text = "IVA precio %:", Left = 156, Top = 16, Width = 88 });
            _txtIvaPrecio = new TextBox { Left = 246, Top = 12, Width = 50, Text = iva };
            bar.Controls.Add(new Label { Text = "Filtro:", Left = 306, Top = 16, Width = 44 });
            _txtFiltro = new TextBox { Left = 352, Top = 12, Width = 170 };
            bar.Controls.AddRange(new Control[] { _txtIvaCosto, _txtIvaPrecio, _txtFiltro,
                Boton("Calcular", 532, UiTheme.Acento, Calcular), Boton("Excel", 642, UiTheme.Primario, () => Exportar(false)), Boton("PDF", 752, UiTheme.Primario, () => Exportar(true)) });

            var alcance = new Label { Dock = DockStyle.Top, Height = 24, Text = "  " + ReporteCostos.Alcance, ForeColor = UiTheme.TextoSuave };
            _lblResumen = new Label { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8, 4, 8, 4), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            foreach (var c in new[] { "Código", "Producto", "Categoría", "Costo", "Precio", "Existencia", "Util. unidad", "% s/costo", "Costo total", "Venta total", "Util. sin IVA" })
                _grid.Columns.Add(c, c);
            _grid.Columns["Producto"].FillWeight = 220;
            Controls.Add(_grid); Controls.Add(_lblResumen); Controls.Add(alcance); Controls.Add(bar);
            _txtFiltro.KeyDown += (a, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Calcular(); } };
            Load += (a, e) => Calcular();
        }

        private static Button Boton(string texto, int left, Color color, Action accion)
        {
            var b = new Button { Text = texto, Left = left, Top = 10 };
            UiTheme.EstiloBoton(b, color); b.Width = 100; b.Height = 30;
            b.Click += (a, e) => accion();
            return b;
        }

        private ReporteCostos Construir()
        {
            if (!decimal.TryParse(_txtIvaCosto.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var tc)
                || !decimal.TryParse(_txtIvaPrecio.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var tp))
                throw new ArgumentException("Capture las tasas de IVA en porcentaje (por ejemplo 16).");
            ReporteCostos.ValidarTasas(tc, tp);
            string filtro = _txtFiltro.Text.Trim();
            var r = new ReporteCostos { TasaCosto = tc, TasaPrecio = tp, Filtro = filtro.Length == 0 ? "Todos los productos activos" : "Contiene: " + filtro };
            foreach (var p in _s.Productos.Listar())
            {
                string codigo = string.IsNullOrWhiteSpace(p.CodigoBarras) ? p.Clave : p.CodigoBarras;
                if (filtro.Length > 0 && !Contiene(p.Nombre, filtro) && !Contiene(codigo, filtro) && !Contiene(p.CategoriaNombre, filtro)) continue;
                // Negative stock is valued at zero.
                decimal cant = p.Existencia > 0 ? p.Existencia : 0m;
                decimal totCosto = p.Costo * cant, totPrecio = p.PrecioVenta * cant;
                decimal costoSin = Math.Round(totCosto / (1 + tc / 100m), 2), precioSin = Math.Round(totPrecio / (1 + tp / 100m), 2);
                r.Filas.Add(new CostoBeneficioFila
                {
                    Codigo = codigo, Nombre = p.Nombre, Categoria = p.CategoriaNombre, Unidad = p.Unidad,
                    Costo = p.Costo, Precio = p.PrecioVenta, Existencia = p.Existencia, CantidadValorada = cant,
                    UtilidadUnidad = p.PrecioVenta - p.Costo, TotalCosto = totCosto, TotalPrecio = totPrecio,
                    CostoSinIva = costoSin, PrecioSinIva = precioSin, IvaCosto = totCosto - costoSin, IvaPrecio = totPrecio - precioSin,
                    UtilidadSinIva = precioSin - costoSin,
                    Porcentaje = p.Costo > 0 ? Math.Round((p.PrecioVenta - p.Costo) / p.Costo * 100m, 2) : (decimal?)null
                });
            }
            return r;
        }

        private static bool Contiene(string texto, string filtro)
            => texto != null && texto.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) >= 0;

        private void Calcular()
        {
            try { _reporte = Construir(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            _grid.Rows.Clear();
            foreach (var f in _reporte.Filas)
                _grid.Rows.Add(f.Codigo, f.Nombre, f.Categoria, UiTheme.Money(f.Costo), UiTheme.Money(f.Precio), f.Existencia.ToString("0.###"),
                    UiTheme.Money(f.UtilidadUnidad), f.Porcentaje.HasValue ? f.Porcentaje.Value.ToString("N2") : "N/D",
                    UiTheme.Money(f.TotalCosto), UiTheme.Money(f.TotalPrecio), UiTheme.Money(f.UtilidadSinIva));
            _lblResumen.Text = _reporte.Filas.Count + " producto(s) · Costo total: " + UiTheme.Money(_reporte.TotalCosto)
                + " · Venta potencial: " + UiTheme.Money(_reporte.TotalPrecio) + " · Utilidad sin IVA: " + UiTheme.Money(_reporte.UtilidadSinIva)
                + "\nSin costo con existencia: " + _reporte.SinCosto + " · Existencias negativas: " + _reporte.StockNegativo;
        }

        private void Exportar(bool pdf)
        {
            ReporteCostos r;
            try { r = Construir(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = pdf ? "PDF|*.pdf" : "Excel|*.xlsx";
                sfd.FileName = "costos_beneficios_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + (pdf ? ".pdf" : ".xlsx");
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    if (pdf) PdfReporter.GenerarCostos(r, _s.Config.NegocioNombre, sfd.FileName);
                    else CostosExporter.Excel(r, _s.Config.NegocioNombre, sfd.FileName);
                    MessageBox.Show(this, "Reporte guardado en:\n" + sfd.FileName, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show(this, "No se pudo exportar:\n" + ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }
    }
}
