/*
 * Builds a sale ticket from a TicketData in two forms: ESC/POS bytes for a 58mm or 80mm thermal
 * printer, and a plain-text preview of the same layout. Both outputs share the header fields and
 * take their body from CuerpoLineas, so folio, items, totals and payments read the same in each.
 * The width rule (32 or 48 columns) drives all wrapping and column alignment. BuildBytes alone
 * adds printer commands, an optional raster logo, the cut and the cash drawer pulse. BuildPreview
 * imitates centering with leading spaces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using RenveRen.Core.Dtos;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace RenveRen.Printing
{
    /// <summary>
    /// Constructor de tickets en texto plano o bytes ESC/POS (CP858, con respaldo CP850).
    /// 32 columnas en papel 58mm, 48 columnas en papel 80mm.
    /// </summary>
    public static class TicketBuilder
    {
        /// <summary>
        /// Only an AnchoMm of exactly 58 gives 32 columns; any other value, including 0, gives 48.
        /// </summary>
        private static int Ancho(TicketData d) => d.AnchoMm == 58 ? 32 : 48;

        /// <summary>
        /// If code page 858 cannot be resolved it falls back to 850; should that also throw, the
        /// exception reaches the caller.
        /// </summary>
        private static Encoding ObtenerEncoding()
        {
            // CP858 cubre acentos latinos y el símbolo del euro; CP850 como respaldo si la máquina no lo soporta.
            try { return Encoding.GetEncoding(858); }
            catch { return Encoding.GetEncoding(850); }
        }

        /// <summary>
        /// A null symbol becomes "$". "N2" follows the current culture, so 1234.5 may render as
        /// "$1,234.50" or with other separators.
        /// </summary>
        private static string Dinero(TicketData d, decimal valor)
            => (d.MonedaSimbolo ?? "$") + valor.ToString("N2");

        /// <summary>
        /// Whole quantities print with no decimals, and others with up to three: 2 gives "2", 1.5
        /// gives "1.5", 0.3333 gives "0.333".
        /// </summary>
        private static string Cantidad(decimal c) => c == Math.Truncate(c)
            ? ((long)c).ToString() : c.ToString("0.###");

        /// <summary>Alinea un par izquierda/derecha al ancho indicado.</summary>
        private static string DosColumnas(string izq, string der, int ancho)
        {
            izq = izq ?? ""; der = der ?? "";
            // Example at width 32: a 30-char left part and "$1,234.00" (9 chars) need 39 > 31, so
            // the left part is cut to 22 chars, leaving a gap of exactly 1.
            if (izq.Length + der.Length > ancho - 1)
            {
                // no cabe -> recorta la izquierda pero garantiza un espacio de separación
                int espacio = ancho - der.Length;
                // When the right part alone takes ancho-1 chars or more, nothing is cut and the
                // forced gap of 1 makes the line longer than ancho.
                if (espacio - 1 > 0) izq = izq.Substring(0, espacio - 1);
            }
            int gap = ancho - izq.Length - der.Length;
            if (gap < 1) gap = 1;
            return izq + new string(' ', gap) + der;
        }

        /// <summary>
        /// Pads on the left only; "ABC" at width 32 gets 14 leading spaces, and text as long as the
        /// width or longer is truncated to it.
        /// </summary>
        private static string Centrar(string texto, int ancho)
        {
            texto = texto ?? "";
            if (texto.Length >= ancho) return texto.Substring(0, ancho);
            int izq = (ancho - texto.Length) / 2;
            return new string(' ', izq) + texto;
        }

        /// <summary>
        /// Splits on newlines and then breaks each trimmed line at the last space at or before
        /// index ancho, or cuts hard at ancho when there is none. A blank line still yields "", so
        /// paragraph gaps survive.
        /// </summary>
        private static IEnumerable<string> Envolver(string texto, int ancho)
        {
            if (ancho < 1) yield break;
            foreach (var linea in (texto ?? "").Replace("\r", "").Split('\n'))
            {
                var restante = linea.Trim();
                if (restante.Length == 0) { yield return ""; continue; }
                while (restante.Length > ancho)
                {
                    // The loop condition keeps ancho below the string length, so this index is
                    // always valid. With width 10, "hola mundo cruel" breaks at index 10, giving
                    // "hola mundo" and then "cruel".
                    int corte = restante.LastIndexOf(' ', ancho);
                    if (corte <= 0) corte = ancho;
                    yield return restante.Substring(0, corte).TrimEnd();
                    restante = restante.Substring(corte).TrimStart();
                }
                yield return restante;
            }
        }

        private static void AgregarEnvuelto(List<string> lineas, string texto, int ancho)
        {
            foreach (var sublinea in Envolver(texto, ancho))
                lineas.Add(sublinea);
        }

        /// <summary>Líneas del cuerpo (folio, productos, totales) comunes a texto y ESC/POS.</summary>
        private static List<string> CuerpoLineas(TicketData d)
        {
            int ancho = Ancho(d);
            var lineas = new List<string>();
            lineas.Add(new string('-', ancho));
            AgregarEnvuelto(lineas, $"Folio: {d.Folio}", ancho);
            lineas.Add("Fecha: " + d.Fecha.ToString("dd/MM/yyyy HH:mm"));
            if (!string.IsNullOrWhiteSpace(d.Cajero))
                AgregarEnvuelto(lineas, $"Cajero: {d.Cajero}", ancho);
            lineas.Add(new string('-', ancho));

            // Each item takes its wrapped name first, then an indented "quantity x unit price"
            // line with the line amount right-aligned.
            foreach (var linea in d.Lineas)
            {
                AgregarEnvuelto(lineas, linea.Nombre, ancho);
                var izq = $"  {Cantidad(linea.Cantidad)} x {Dinero(d, linea.PrecioUnitario)}";
                lineas.Add(DosColumnas(izq, Dinero(d, linea.Importe), ancho));
            }
            lineas.Add(new string('-', ancho));
            lineas.Add(DosColumnas("Subtotal:", Dinero(d, d.Subtotal), ancho));
            if (d.Descuento > 0)
                lineas.Add(DosColumnas("Descuento:", "-" + Dinero(d, d.Descuento), ancho));
            if (d.Impuesto > 0)
                lineas.Add(DosColumnas("Impuesto:", Dinero(d, d.Impuesto), ancho));
            lineas.Add(DosColumnas("TOTAL:", Dinero(d, d.Total), ancho));
            // The discount appears twice, once as a negative before the total and again as savings
            // after it.
            if (d.Descuento > 0)
                lineas.Add(DosColumnas("USTED AHORRÓ:", Dinero(d, d.Descuento), ancho));
            lineas.Add(new string('-', ancho));
            foreach (var pago in d.Pagos)
                lineas.Add(DosColumnas($"{Capitalizar(pago.Metodo)}:", Dinero(d, pago.Monto), ancho));
            if (d.Recibido > 0)
                lineas.Add(DosColumnas("Recibido:", Dinero(d, d.Recibido), ancho));
            if (d.Cambio > 0)
                lineas.Add(DosColumnas("Cambio:", Dinero(d, d.Cambio), ancho));
            return lineas;
        }

        private static string Capitalizar(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        /// <summary>Genera el ticket completo en bytes ESC/POS para impresora térmica 58/80mm.</summary>
        public static byte[] BuildBytes(TicketData d)
        {
            int ancho = Ancho(d);
            var enc = ObtenerEncoding();
            var buf = new List<byte>();

            void Cmd(byte[] bytes) => buf.AddRange(bytes);
            // Each text line is encoded with the same code page that is selected on the printer,
            // then terminated with a line feed.
            void Texto(string linea)
            {
                buf.AddRange(enc.GetBytes(linea));
                buf.Add(0x0A);
            }

            Cmd(EscPos.Init());
            Cmd(EscPos.FontA());
            Cmd(EscPos.CodePage858());
            Cmd(EscPos.Align(1)); // centrado

            // Logo raster (GS v 0) precalculado a 1-bit si trae uno. Cualquier otro
            // formato (no-base64, más allá del ancho imprimible) se ignora en silencio.
            if (!string.IsNullOrEmpty(d.LogoRaster) && d.LogoRaster.Length <= 24000)
            {
                try
                {
                    var raw = System.Convert.FromBase64String(d.LogoRaster);
                    // The decoded data must already be a complete GS v 0 command. Bytes 4-5 give
                    // the width in bytes and 6-7 the height in dots, both little-endian. The total
                    // length has to match exactly, for example 8 + 48*100 = 4808 bytes.
                    if (raw.Length >= 8 && raw[0] == 0x1D && raw[1] == 0x76 && raw[2] == 0x30 && raw[3] == 0x00)
                    {
                        int anchoBytes = raw[4] + (raw[5] << 8);
                        int hPx = raw[6] + (raw[7] << 8);
                        // 48 bytes equals 384 dots at 58mm, and 72 bytes equals 576 dots at 80mm.
                        int maxAnchoBytes = d.AnchoMm == 58 ? 48 : 72;
                        if (anchoBytes > 0 && anchoBytes <= maxAnchoBytes && hPx > 0 && hPx <= 240 &&
                            raw.Length == 8 + anchoBytes * hPx)
                        {
                            Cmd(raw);
                            Texto(""); // separación tras la imagen
                        }
                    }
                }
                catch (System.FormatException) { /* base64 inválido -> ticket sin logo */ }
            }

            Cmd(EscPos.Bold(true));
            Cmd(EscPos.Size(17)); // doble alto + doble ancho
            // At double width each character takes two columns, so the name wraps at half the
            // width. Max keeps that at least 1.
            foreach (var linea in Envolver(d.NegocioNombre, Math.Max(1, ancho / 2)))
                Texto(linea);
            Cmd(EscPos.Size(0));
            Cmd(EscPos.Bold(false));
            if (!string.IsNullOrWhiteSpace(d.Sucursal))
                foreach (var linea in Envolver($"Sucursal: {d.Sucursal}", ancho))
                    Texto(linea);
            if (!string.IsNullOrWhiteSpace(d.Direccion))
                foreach (var linea in Envolver(d.Direccion, ancho))
                    Texto(linea);
            if (!string.IsNullOrWhiteSpace(d.Telefono))
                foreach (var linea in Envolver($"Tel: {d.Telefono}", ancho))
                    Texto(linea);
            if (!string.IsNullOrWhiteSpace(d.Rfc))
                foreach (var linea in Envolver($"RFC: {d.Rfc}", ancho))
                    Texto(linea);

            // Body lines are padded by DosColumnas itself, so they need left alignment to keep
            // their columns.
            Cmd(EscPos.Align(0)); // izquierda para el cuerpo

            foreach (var linea in CuerpoLineas(d))
                Texto(linea);

            if (!string.IsNullOrWhiteSpace(d.Mensaje))
            {
                Cmd(EscPos.Align(1));
                Texto("");
                foreach (var linea in Envolver(d.Mensaje, ancho))
                    Texto(linea);
            }

            Cmd(EscPos.Feed(3));
            Cmd(EscPos.Cut());
            if (d.AbrirCajon)
                Cmd(EscPos.AbrirCajon());

            return buf.ToArray();
        }

        /// <summary>Vista previa en texto plano respetando el ancho configurado.</summary>
        public static string BuildPreview(TicketData d)
        {
            // No printer commands are available here, so header lines are centered with spaces,
            // and the name wraps at the full width rather than the halved one.
            int ancho = Ancho(d);
            var sb = new StringBuilder();
            foreach (var linea in Envolver(d.NegocioNombre, ancho))
                sb.AppendLine(Centrar(linea, ancho));
            if (!string.IsNullOrWhiteSpace(d.Sucursal))
                foreach (var linea in Envolver($"Sucursal: {d.Sucursal}", ancho))
                    sb.AppendLine(Centrar(linea, ancho));
            if (!string.IsNullOrWhiteSpace(d.Direccion))
                foreach (var linea in Envolver(d.Direccion, ancho))
                    sb.AppendLine(Centrar(linea, ancho));
            if (!string.IsNullOrWhiteSpace(d.Telefono))
                foreach (var linea in Envolver($"Tel: {d.Telefono}", ancho))
                    sb.AppendLine(Centrar(linea, ancho));
            if (!string.IsNullOrWhiteSpace(d.Rfc))
                foreach (var linea in Envolver($"RFC: {d.Rfc}", ancho))
                    sb.AppendLine(Centrar(linea, ancho));

            foreach (var linea in CuerpoLineas(d))
                sb.AppendLine(linea);

            if (!string.IsNullOrWhiteSpace(d.Mensaje))
            {
                sb.AppendLine();
                foreach (var linea in Envolver(d.Mensaje, ancho))
                    sb.AppendLine(Centrar(linea, ancho));
            }
            return sb.ToString();
        }
    }
}
