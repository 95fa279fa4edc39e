/*
 * Fills an empty database with demonstration data: business and ticket settings, six categories,
 * packaged and bulk products, a supplier, two customers and one promotion. Sembrar stops at once
 * if any product already exists, so it can be called on every start without duplicating rows. Each
 * product gets a 420 by 420 PNG drawn with System.Drawing in the images directory, coloured from a
 * fixed palette; if drawing or saving fails the product is still created, only without an image
 * path. The first packaged product's id is kept so the promotion can point to it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using RenveRen.Core.Models;
using RenveRen.Data;

namespace RenveRen.App
{
    /// <summary>Datos de demostración. Si ya hay
    /// productos no hace nada. Genera imágenes de producto para la pantalla de ventas.</summary>
    public static class DemoSeeder
    {
        /// <summary>
        /// Eight background colours. CrearPieza and CrearGranel pick one with color % Paleta.Length, so an
        /// index of 9 would give the second colour.
        /// </summary>
        private static readonly Color[] Paleta = { Color.FromArgb(45, 125, 210), Color.FromArgb(231, 76, 60),
            Color.FromArgb(39, 174, 96), Color.FromArgb(155, 89, 182), Color.FromArgb(243, 156, 18),
            Color.FromArgb(26, 188, 156), Color.FromArgb(52, 73, 94), Color.FromArgb(211, 84, 0) };

        /// <summary>
        /// Needs a fully built AppServices; categories are created before products because their
        /// returned ids become each product's CategoriaId.
        /// </summary>
        public static void Sembrar(AppServices s)
        {
            if (s.Productos.Listar(true).Count > 0) return;       // ya hay productos: no duplica

            // Datos del negocio para el ticket.
            s.Config.GuardarVarios(new Dictionary<string, string>
            {
                { "negocio.nombre", "MINISÚPER DEMO" },
                { "negocio.sucursal", "Matriz" },
                { "negocio.direccion", "Av. Reforma 123, Centro" },
                { "negocio.telefono", "555-123-4567" },
                { "ticket.mensaje", "¡Gracias por su compra! Vuelva pronto." },
                { "balanza.activa", "1" },
                { "balanza.tipo", "peso" },
                { "balanza.divisor", "1000" }
            });

            // Categorías
            int bebidas = s.Productos.CrearCategoria("Bebidas");
            int botanas = s.Productos.CrearCategoria("Botanas");
            int abarrotes = s.Productos.CrearCategoria("Abarrotes");
            int limpieza = s.Productos.CrearCategoria("Limpieza");
            int dulces = s.Productos.CrearCategoria("Dulces");
            int lacteos = s.Productos.CrearCategoria("Cremería");

            // Productos empacados (piezas).
            int coca = CrearPieza(s, "7501055300006", "C1", "Coca-Cola 600ml", bebidas, 12m, 18m, 16m, 48m, 12m, 0);
            CrearPieza(s, "7501055363001", "A1", "Agua Ciel 1L", bebidas, 8m, 13m, 11m, 36m, 10m, 0);
            CrearPieza(s, "7501000910007", "B1", "Sabritas 45g", botanas, 14m, 20m, 18m, 30m, 10m, 1);
            CrearPieza(s, "7501011158092", "B2", "Doritos 62g", botanas, 16m, 23m, 21m, 24m, 8m, 1);
            CrearPieza(s, "7501008023014", "S1", "Sopa Maruchan", abarrotes, 9m, 14m, 12m, 40m, 10m, 2);
            // A null wholesale price leaves PrecioMayoreo empty for this product.
            CrearPieza(s, "7501020514054", "D1", "Gansito Marinela", dulces, 11m, 16m, null, 25m, 8m, 4);
            CrearPieza(s, "7502211000016", "D2", "Paleta Payaso", dulces, 7m, 12m, null, 30m, 10m, 4);
            CrearPieza(s, "7501035911167", "L1", "Jabón Zote 200g", limpieza, 16m, 24m, null, 20m, 5m, 3);
            CrearPieza(s, "7501025401047", "L2", "Cloralex 950ml", limpieza, 18m, 27m, 25m, 16m, 5m, 3);
            CrearPieza(s, "7501030459408", "LE1", "Leche Lala 1L", lacteos, 18m, 26m, 24m, 18m, 6m, 5);
            CrearPieza(s, "7506306200012", "PAN", "Pan Bimbo Grande", abarrotes, 32m, 45m, null, 12m, 4m, 2);

            // Productos a granel. Sin código de barras.
            CrearGranel(s, "10001", "Huevo (kg)", lacteos, 30m, 42m, 30m, 5m, 5);
            CrearGranel(s, "10002", "Jamón de pavo (kg)", lacteos, 70m, 95m, 8m, 2m, 6);

            // Proveedor de muestra
            s.Proveedores.Crear(new Proveedor
            {
                Nombre = "Distribuidora Central S.A.",
                Contacto = "Lic. Pérez",
                Telefono = "555-987-6543",
                Direccion = "Bodega 7, Central de Abastos"
            });

            // Clientes de muestra
            s.Clientes.Crear(new Cliente { Nombre = "Cliente Mostrador", Telefono = "" });
            s.Clientes.Crear(new Cliente { Nombre = "María González", Telefono = "555-222-1133" });

            // Promoción de ejemplo: Coca-Cola en precio de oferta.
            s.Promociones.Crear(new Promocion
            {
                Nombre = "Coca-Cola en oferta",
                ProductoId = coca,
                PrecioPromo = 15m,
                Activa = true
            });
        }

        // codigo se usa como CÓDIGO DE BARRAS (código de proveedor del empaque); la clave del negocio es interna.
        private static int CrearPieza(AppServices s, string codigo, string clave, string nombre, int categoria,
            decimal costo, decimal precio, decimal? mayoreo, decimal existencia, decimal minimo, int color)
        {
            // Returns the id produced by ProductoService.Crear, which Sembrar keeps only for the
            // first product.
            return s.Productos.Crear(new Producto
            {
                CodigoBarras = codigo,
                Clave = clave,
                Nombre = nombre,
                CategoriaId = categoria,
                Costo = costo,
                PrecioVenta = precio,
                PrecioMayoreo = mayoreo,
                Existencia = existencia,
                StockMinimo = minimo,
                Unidad = "pieza",
                ImagenPath = GenerarImagen(nombre, precio, Paleta[color % Paleta.Length])
            });
        }

        /// <summary>
        /// Works like CrearPieza but discards the new id.
        /// </summary>
        private static void CrearGranel(AppServices s, string clave, string nombre, int categoria,
            decimal costo, decimal precio, decimal existencia, decimal minimo, int color)
        {
            s.Productos.Crear(new Producto
            {
                Clave = clave,
                Nombre = nombre,
                CategoriaId = categoria,
                Costo = costo,
                PrecioVenta = precio,
                Existencia = existencia,
                StockMinimo = minimo,
                Unidad = "granel",
                ImagenPath = GenerarImagen(nombre, precio, Paleta[color % Paleta.Length])
            });
        }

        /// <summary>
        /// Draws a gradient background, a translucent disc, a cart glyph, the name and the price,
        /// then saves the PNG; any exception, such as a missing directory or font, makes it return
        /// null.
        /// </summary>
        private static string GenerarImagen(string nombre, decimal precio, Color color)
        {
            try
            {
                // Names that differ only in spaces or punctuation map to the same file, so a later
                // product overwrites the earlier image; for example Huevo (kg) becomes
                // Huevo__kg_.png.
                string ruta = Path.Combine(AppPaths.ImagenesDirectory, Limpia(nombre) + ".png");
                using (Bitmap bmp = new Bitmap(420, 420))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    // The gradient runs at 60 degrees from a 20% lighter to a 15% darker shade of
                    // the palette colour.
                    using (LinearGradientBrush fondo = new LinearGradientBrush(
                        new Rectangle(0, 0, 420, 420), System.Windows.Forms.ControlPaint.Light(color, 0.2f),
                        System.Windows.Forms.ControlPaint.Dark(color, 0.15f), 60f))
                    {
                        g.FillRectangle(fondo, 0, 0, 420, 420);
                    }
                    // disco decorativo
                    g.FillEllipse(new SolidBrush(Color.FromArgb(40, 255, 255, 255)), 110, 60, 200, 200);
                    using (Font emoji = new Font("Segoe UI Emoji", 80f))
                    {
                        g.DrawString("🛒", emoji, Brushes.White, new RectangleF(130, 70, 180, 180), Center());
                    }
                    using (Font txt = new Font("Segoe UI", 26f, FontStyle.Bold))
                    {
                        g.DrawString(nombre, txt, Brushes.White, new RectangleF(20, 270, 380, 100), Center());
                    }
                    using (Font precioF = new Font("Segoe UI", 30f, FontStyle.Bold))
                    {
                        // N2 formats with two decimals using the current culture, so 18m prints as
                        // $18.00 under a culture with a point decimal separator.
                        g.DrawString("$" + precio.ToString("N2"), precioF, Brushes.White,
                            new RectangleF(20, 360, 380, 50), Center());
                    }
                    // Saving happens inside the using blocks, before the bitmap and graphics are
                    // disposed.
                    bmp.Save(ruta, ImageFormat.Png);
                }
                return ruta;
            }
            catch
            {
                // The caller stores this null as the product's ImagenPath.
                return null; // sin imagen
            }
        }

        /// <summary>
        /// Returns a new format that centres text both horizontally and vertically inside each
        /// drawing rectangle.
        /// </summary>
        private static StringFormat Center()
        {
            return new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        }

        /// <summary>
        /// Keeps letters and digits, accented ones such as é included, and replaces every other
        /// character with one underscore, so the length is unchanged.
        /// </summary>
        private static string Limpia(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }
    }
}
