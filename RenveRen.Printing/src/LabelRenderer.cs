using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using RenveRen.Core.Models;
using ZXing;
using ZXing.Common;

namespace RenveRen.Printing
{
    /// <summary>
    /// Acomoda las etiquetas de un lote en páginas según el papel: nombre, precio y código de
    /// barras. Dibuja páginas en Bitmap para la vista previa e imprime con PrintDocument.
    /// Coordinates are hundredths of an inch, the unit PrintDocument uses.
    /// </summary>
    public sealed class LabelRenderer
    {
        private readonly List<Producto> _etiquetas;
        private readonly Func<decimal, string> _formatoPrecio;
        private readonly int _ancho, _alto, _columnas, _filas;

        public LabelRenderer(LabelBatch lote, LabelPaperMode modo, Func<decimal, string> formatoPrecio)
        {
            if (lote == null) throw new ArgumentException("No hay etiquetas que imprimir.");
            Modo = modo;
            _formatoPrecio = formatoPrecio ?? (v => v.ToString("N2"));
            _etiquetas = lote.Lineas.SelectMany(l => Enumerable.Repeat(l.Producto, l.Cantidad)).ToList();
            // Individual and ticket rolls print one label per page; sheets carry a grid.
            switch (modo)
            {
                case LabelPaperMode.Individual: (_ancho, _alto, _columnas, _filas) = (197, 118, 1, 1); break;
                case LabelPaperMode.Ticket58: (_ancho, _alto, _columnas, _filas) = (228, 157, 1, 1); break;
                case LabelPaperMode.Ticket80: (_ancho, _alto, _columnas, _filas) = (315, 197, 1, 1); break;
                case LabelPaperMode.Letter: (_ancho, _alto, _columnas, _filas) = (850, 1100, 3, 10); break;
                case LabelPaperMode.A4: (_ancho, _alto, _columnas, _filas) = (827, 1169, 3, 8); break;
                default: throw new ArgumentException("Tipo de papel no válido.");
            }
        }

        public LabelPaperMode Modo { get; }
        public int EtiquetasPorPagina => _columnas * _filas;
        public int Paginas => (_etiquetas.Count + EtiquetasPorPagina - 1) / EtiquetasPorPagina;

        /// <summary>
        /// PrintDocument.Print throws without an installed printer, so callers check this first.
        /// </summary>
        public static bool HayImpresoras()
        {
            try { return PrinterSettings.InstalledPrinters.Count > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Renders one page (0-based) for the on-screen preview, with a light outline per label.
        /// </summary>
        public Bitmap RenderizarPagina(int pagina, float dpi = 150)
        {
            var bmp = new Bitmap(Math.Max(1, (int)(_ancho * dpi / 100)), Math.Max(1, (int)(_alto * dpi / 100)));
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.ScaleTransform(dpi / 100, dpi / 100);
                DibujarPagina(g, pagina, dpi / 100, true);
            }
            return bmp;
        }

        /// <summary>
        /// Prints every page on the given printer, or on the default one when null.
        /// </summary>
        public void Imprimir(string impresora = null)
        {
            if (!HayImpresoras()) throw new InvalidOperationException("No hay impresoras instaladas; solo está disponible la vista previa.");
            using (var doc = new PrintDocument { DocumentName = "Etiquetas RenveRen" })
            {
                if (!string.IsNullOrEmpty(impresora)) doc.PrinterSettings.PrinterName = impresora;
                // The printer's own size of the same dimensions (Letter, A4) is preferred to a custom one.
                doc.DefaultPageSettings.PaperSize = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(t => t.Width == _ancho && t.Height == _alto) ?? new PaperSize(Modo.ToString(), _ancho, _alto);
                doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                int pagina = 0;
                doc.PrintPage += (s, e) =>
                {
                    DibujarPagina(e.Graphics, pagina, e.Graphics.DpiX / 100, false);
                    e.HasMorePages = ++pagina < Paginas;
                };
                doc.Print();
            }
        }

        private void DibujarPagina(Graphics g, int pagina, float pixelesPorUnidad, bool contorno)
        {
            float w = (float)_ancho / _columnas, h = (float)_alto / _filas;
            for (int i = 0; i < EtiquetasPorPagina; i++)
            {
                int k = pagina * EtiquetasPorPagina + i;
                if (k < 0 || k >= _etiquetas.Count) break;
                var celda = new RectangleF(i % _columnas * w, i / _columnas * h, w, h);
                if (contorno) using (var pen = new Pen(Color.LightGray, 0)) g.DrawRectangle(pen, celda.X, celda.Y, celda.Width - 1, celda.Height - 1);
                DibujarEtiqueta(g, _etiquetas[k], celda, pixelesPorUnidad);
            }
        }

        private void DibujarEtiqueta(Graphics g, Producto p, RectangleF r, float pixelesPorUnidad)
        {
            // Font sizes are in World units, so they follow the hundredths-of-inch coordinates.
            float f = Math.Min(r.Width / 14, r.Height / 8), m = f / 2;
            var centro = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord };
            using (var fNombre = new Font(FontFamily.GenericSansSerif, f, FontStyle.Bold, GraphicsUnit.World))
            using (var fPrecio = new Font(FontFamily.GenericSansSerif, f * 1.3f, FontStyle.Bold, GraphicsUnit.World))
            {
                float y = r.Y + m;
                g.DrawString(p.Nombre ?? "", fNombre, Brushes.Black, new RectangleF(r.X + m, y, r.Width - 2 * m, f * 2.4f), centro);
                y += f * 2.4f;
                g.DrawString(_formatoPrecio(p.PrecioVenta), fPrecio, Brushes.Black, new RectangleF(r.X + m, y, r.Width - 2 * m, f * 1.7f), centro);
                y += f * 1.7f;
                var zona = new RectangleF(r.X + m, y, r.Width - 2 * m, r.Bottom - m - y);
                string codigo = string.IsNullOrEmpty(p.CodigoBarras) ? p.Clave : p.CodigoBarras;
                if (string.IsNullOrEmpty(codigo) || zona.Height < f) return;
                try
                {
                    var writer = new BarcodeWriter
                    {
                        Format = EsEan13(codigo) ? BarcodeFormat.EAN_13 : BarcodeFormat.CODE_128,
                        Options = new EncodingOptions { Width = (int)(zona.Width * pixelesPorUnidad), Height = (int)(zona.Height * pixelesPorUnidad) }
                    };
                    using (var barras = writer.Write(codigo))
                    {
                        var modo = g.InterpolationMode;
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        g.DrawImage(barras, zona);
                        g.InterpolationMode = modo;
                    }
                }
                catch (ArgumentException)
                {
                    // Characters Code 128 cannot encode: the code is printed as text instead.
                    g.DrawString(codigo, fNombre, Brushes.Black, zona, centro);
                }
            }
        }

        /// <summary>13 digits whose last one is the EAN-13 check digit.</summary>
        private static bool EsEan13(string codigo)
        {
            if (codigo.Length != 13 || !codigo.All(c => c >= '0' && c <= '9')) return false;
            int suma = 0;
            for (int i = 0; i < 12; i++) suma += (codigo[i] - '0') * (i % 2 == 0 ? 1 : 3);
            return (10 - suma % 10) % 10 == codigo[12] - '0';
        }
    }
}
