/*
 * Turns raw scale output into kilograms and decodes scale-label barcodes. Serial text goes through
 * a BasculaFrameBuffer, whose pending text persists between Agregar calls, so one instance per
 * input stream keeps records that straddle chunks intact. Each returned record can then go to
 * BasculaWeightParser.TryDeTrama, which rejects unstable, empty or negative readings and converts
 * g or lb to kg. Separately, BalanzaParser reads a 13-digit label under a BalanzaConfig and yields
 * the article digits and the value divided by Divisor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RenveRen.Core
{
    /// <summary>
    /// Joins serial chunks into complete scale records. Records end at CR, LF, STX or ETX; the
    /// unfinished tail waits for the next chunk and is dropped when it grows past 256 characters.
    /// </summary>
    public sealed class BasculaFrameBuffer
    {
        /// <summary>
        /// The limit is tested after each append, so pending text never exceeds 256 characters. A
        /// 300-character run with no terminator is cleared at character 257 and leaves the last 43
        /// pending.
        /// </summary>
        private const int MaximoPendiente = 256;
        private readonly StringBuilder _pendiente = new StringBuilder();

        public IEnumerable<string> Agregar(string fragmento)
        {
            // Null or empty input returns an empty list and leaves the pending text untouched.
            var registros = new List<string>();
            if (string.IsNullOrEmpty(fragmento)) return registros;
            foreach (char ch in fragmento)
            {
                if (ch == '\r' || ch == '\n' || ch == '\u0002' || ch == '\u0003')
                {
                    // Trimming and skipping blanks means "\r\n" yields one record, not an extra
                    // empty one. "12.5" followed by "0 kg\r\n" yields "12.50 kg" once.
                    string r = _pendiente.ToString().Trim();
                    if (r.Length > 0) registros.Add(r);
                    _pendiente.Clear();
                }
                else
                {
                    _pendiente.Append(ch);
                    if (_pendiente.Length > MaximoPendiente) _pendiente.Clear();
                }
            }
            return registros;
        }
    }

    /// <summary>
    /// Reads a weight in kilograms out of one scale record.
    /// </summary>
    public static class BasculaWeightParser
    {
        /// <summary>
        /// Groups are an optional sign, digits with at most one '.' or ',' fraction, and trailing
        /// letters as the unit. Only the first match in the record is used.
        /// </summary>
        private static readonly Regex Numero = new Regex(@"([-+]?)\s*(\d+(?:[.,]\d+)?)\s*([A-Za-z]*)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches "US" only as a standalone token: "US,GS,+1.250kg" is rejected, while "BUS" or
        /// "USD" are not, because letters touch it.
        /// </summary>
        private static readonly Regex Inestable = new Regex(@"(^|[^A-Za-z])US([^A-Za-z]|$)", RegexOptions.CultureInvariant);

        public static string NormalizarUnidad(string unidad)
        {
            // Unknown units give null, which lets TryDeTrama fall back to the configured unit.
            if (unidad == null) return null;
            switch (unidad.Trim().ToLowerInvariant())
            {
                case "kg": return "kg";
                case "g": return "g";
                case "lb": return "lb";
                default: return null;
            }
        }

        public static bool TryDeTrama(string registro, string unidad, out decimal kg, out string error)
        {
            kg = 0m; error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(registro)) { error = "La báscula envió una lectura vacía."; return false; }
                if (Inestable.IsMatch(registro)) { error = "Peso inestable. Espera a que la báscula se estabilice."; return false; }
                Match m = Numero.Match(registro);
                if (!m.Success) { error = "La lectura de la báscula no contiene un peso."; return false; }
                // A comma is read as the decimal mark, so "1,250" is 1.250, never a thousands
                // separator. The sign comes from group 1, and a digit string too large for decimal
                // throws and is caught below.
                decimal valor = decimal.Parse(m.Groups[2].Value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                if (m.Groups[1].Value == "-") valor = -valor;
                // A unit printed in the record wins over the configured one.
                string u = NormalizarUnidad(m.Groups[3].Value.ToLowerInvariant() == "lbs" ? "lb" : m.Groups[3].Value) ?? NormalizarUnidad(unidad);
                if (u == null) { error = "Unidad de báscula no válida."; return false; }
                // The unit check comes first, so a negative reading with no usable unit reports
                // the unit error instead.
                if (valor < 0) { error = "La báscula reporta un peso negativo."; return false; }
                if (u == "g") valor /= 1000m;
                else if (u == "lb") valor *= 0.45359237m;
                // 2.5 lb gives 1.133980925, rounded to 1.134; 750 g gives 0.75.
                kg = Math.Round(valor, 3, MidpointRounding.AwayFromZero);
                return true;
            }
            catch (Exception)
            {
                // Any exception ends with kg 0 and this generic message instead of propagating.
                kg = 0m; error = "No se pudo interpretar la lectura de la báscula.";
                return false;
            }
        }
    }

    /// <summary>
    /// Scale-label barcode settings read from the balanza.* keys.
    /// </summary>
    public class BalanzaConfig
    {
        public bool Activa { get; set; }
        /// <summary>"peso" or "precio".</summary>
        public string Tipo { get; set; }
        /// <summary>
        /// Zero or negative makes TryParse return false for every code.
        /// </summary>
        public decimal Divisor { get; set; }
        /// <summary>
        /// Starts empty, so no label matches until prefixes are added; a null list also matches
        /// nothing.
        /// </summary>
        public List<string> Prefijos { get; set; } = new List<string>();
    }

    /// <summary>
    /// Parses EAN-13 scale labels: prefix + article up to position 7, then a 5-digit value
    /// (weight or price) and the check digit.
    /// </summary>
    public static class BalanzaParser
    {
        public static bool TryParse(string codigo, BalanzaConfig cfg, out string articulo, out decimal valor)
        {
            articulo = null; valor = 0m;
            // Rejects an inactive or missing config, a bad Divisor, or a code that isn't 13
            // characters.
            if (cfg == null || !cfg.Activa || cfg.Divisor <= 0 || codigo == null || codigo.Length != 13) return false;
            foreach (char c in codigo) if (c < '0' || c > '9') return false;
            int suma = 0;
            // Even positions weigh 1 and odd positions 3. For 201234500500 the sum is 44, so the
            // check digit must be (10 - 4) % 10 = 6.
            for (int i = 0; i < 12; i++) suma += (codigo[i] - '0') * (i % 2 == 0 ? 1 : 3);
            if ((10 - suma % 10) % 10 != codigo[12] - '0') return false;
            if (cfg.Prefijos == null) return false;
            foreach (string p in cfg.Prefijos)
            {
                string prefijo = p == null ? "" : p.Trim();
                // A prefix must be 1 to 6 characters after trimming. The first match in list order
                // wins, so "2" listed before "20" shadows it.
                if (prefijo.Length == 0 || prefijo.Length >= 7 || !codigo.StartsWith(prefijo, StringComparison.Ordinal)) continue;
                // The article is the digits after the prefix through position 6: prefix "20" on
                // 2012345005006 gives "12345".
                articulo = codigo.Substring(prefijo.Length, 7 - prefijo.Length);
                // The value is the 5 digits at positions 7 to 11: "00500" with Divisor 1000 gives
                // 0.5.
                valor = decimal.Parse(codigo.Substring(7, 5), CultureInfo.InvariantCulture) / cfg.Divisor;
                return true;
            }
            return false;
        }
    }
}
