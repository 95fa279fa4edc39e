/*
 * Holds the fixed code catalogs used to fill fiscal combo boxes, plus readiness checks for
 * customers, products and sale lines. Each Faltantes overload builds a comma-separated list of
 * missing or malformed fiscal fields. An empty string means the record is ready. ProductoPreparado
 * combines that check with the product's own validated flag. Indice maps a stored key back to a
 * position in a catalog.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Pairs a catalog key with its description. ToString gives "key · text", which is what a
    /// ComboBox displays for each item.
    /// </summary>
    internal sealed class FiscalOption
    {
        public string Clave { get; private set; }
        public string Texto { get; private set; }
        public FiscalOption(string clave, string texto) { Clave = clave; Texto = texto; }
        public override string ToString() { return Clave + " · " + Texto; }
    }

    internal static class FiscalUiSupport
    {
        /// <summary>
        /// Regime keys are all three digits, matching the format that Faltantes(Cliente) accepts.
        /// </summary>
        public static readonly FiscalOption[] Regimenes = new[] {
            new FiscalOption("601","General de Ley Personas Morales"), new FiscalOption("603","Personas Morales con Fines no Lucrativos"), new FiscalOption("605","Sueldos y Salarios"), new FiscalOption("606","Arrendamiento"), new FiscalOption("607","Enajenación o Adquisición de Bienes"), new FiscalOption("608","Demás ingresos"), new FiscalOption("610","Residentes en el Extranjero"), new FiscalOption("611","Ingresos por Dividendos"), new FiscalOption("612","Personas Físicas con Actividades Empresariales"), new FiscalOption("614","Ingresos por intereses"), new FiscalOption("615","Ingresos por obtención de premios"), new FiscalOption("616","Sin obligaciones fiscales"), new FiscalOption("620","Sociedades Cooperativas de Producción"), new FiscalOption("621","Incorporación Fiscal"), new FiscalOption("622","Actividades Agrícolas, Ganaderas, Silvícolas y Pesqueras"), new FiscalOption("623","Opcional para Grupos de Sociedades"), new FiscalOption("624","Coordinados"), new FiscalOption("625","Actividades Empresariales con ingresos por Plataformas Tecnológicas"), new FiscalOption("626","Régimen Simplificado de Confianza") };
        public static readonly FiscalOption[] UsosCfdi = new[] {
            new FiscalOption("G01","Adquisición de mercancías"),new FiscalOption("G02","Devoluciones, descuentos o bonificaciones"),new FiscalOption("G03","Gastos en general"),new FiscalOption("I01","Construcciones"),new FiscalOption("I02","Mobiliario y equipo de oficina"),new FiscalOption("I03","Equipo de transporte"),new FiscalOption("I04","Equipo de cómputo y accesorios"),new FiscalOption("I05","Dados, troqueles, moldes, matrices y herramental"),new FiscalOption("I06","Comunicaciones telefónicas"),new FiscalOption("I07","Comunicaciones satelitales"),new FiscalOption("I08","Otra maquinaria y equipo"),new FiscalOption("D01","Honorarios médicos, dentales y gastos hospitalarios"),new FiscalOption("D02","Gastos médicos por incapacidad o discapacidad"),new FiscalOption("D03","Gastos funerales"),new FiscalOption("D04","Donativos"),new FiscalOption("D05","Intereses reales por créditos hipotecarios"),new FiscalOption("D06","Aportaciones voluntarias al SAR"),new FiscalOption("D07","Primas por seguros de gastos médicos"),new FiscalOption("D08","Gastos de transportación escolar obligatoria"),new FiscalOption("D09","Depósitos en cuentas para el ahorro"),new FiscalOption("D10","Pagos por servicios educativos"),new FiscalOption("S01","Sin efectos fiscales") };
        public static readonly FiscalOption[] ObjetosImpuesto = new[] { new FiscalOption("01","No objeto de impuesto"), new FiscalOption("02","Sí objeto de impuesto"), new FiscalOption("03","Sí objeto, sin desglose"), new FiscalOption("04","Sí objeto y no causa impuesto") };
        /// <summary>
        /// Finds a key without regard to case, so Indice(UsosCfdi, "g03") returns 2. An unknown or
        /// null key returns porDefecto, which defaults to the first entry.
        /// </summary>
        public static int Indice(FiscalOption[] opciones, string clave, int porDefecto = 0) { int i = System.Array.FindIndex(opciones, x => string.Equals(x.Clave, clave, System.StringComparison.OrdinalIgnoreCase)); return i < 0 ? porDefecto : i; }
        /// <summary>
        /// Null becomes an empty string, and surrounding spaces and lowercase are removed before
        /// any RFC comparison.
        /// </summary>
        public static string NormalizarRfc(string rfc) { return (rfc ?? "").Trim().ToUpperInvariant(); }
        /// <summary>
        /// The pattern requires 3 or 4 letters (Ñ and &amp; allowed), then 6 digits, then 3 letters
        /// or digits, so a valid RFC is 12 or 13 characters long after normalizing.
        /// </summary>
        public static bool RfcValido(string rfc) { return Regex.IsMatch(NormalizarRfc(rfc), @"^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$"); }
        /// <summary>
        /// Each field is reported either as missing or as malformed, never both, in a fixed order.
        /// With a valid RFC and regime "60", the result is "régimen válido". The customer must not
        /// be null.
        /// </summary>
        public static string Faltantes(Cliente c)
        {
            var f = new List<string>();
            if (string.IsNullOrWhiteSpace(c.Rfc)) f.Add("RFC"); else if (!RfcValido(c.Rfc)) f.Add("RFC válido");
            if (string.IsNullOrWhiteSpace(c.NombreFiscal)) f.Add("nombre fiscal");
            if (string.IsNullOrWhiteSpace(c.RegimenFiscal)) f.Add("régimen"); else if (!Regex.IsMatch(c.RegimenFiscal.Trim(), "^[0-9]{3}$")) f.Add("régimen válido");
            if (string.IsNullOrWhiteSpace(c.CodigoPostalFiscal)) f.Add("código postal"); else if (!Regex.IsMatch(c.CodigoPostalFiscal.Trim(), "^[0-9]{5}$")) f.Add("código postal válido");
            // The CFDI use is checked only for shape (3–4 letters or digits, any case), not
            // against the UsosCfdi catalog.
            if (string.IsNullOrWhiteSpace(c.UsoCfdiPredeterminado)) f.Add("uso CFDI"); else if (!Regex.IsMatch(c.UsoCfdiPredeterminado.Trim(), "^[A-Z0-9]{3,4}$", RegexOptions.IgnoreCase)) f.Add("uso CFDI válido");
            return string.Join(", ", f);
        }
        public static string Faltantes(Producto p)
        {
            var f = new List<string>();
            // The product service key must be exactly eight digits, and the unit key two or three
            // letters or digits.
            if (string.IsNullOrWhiteSpace(p.ClaveProdServ)) f.Add("clave SAT"); else if (!Regex.IsMatch(p.ClaveProdServ.Trim(), "^[0-9]{8}$")) f.Add("clave SAT válida");
            if (string.IsNullOrWhiteSpace(p.ClaveUnidad)) f.Add("unidad SAT"); else if (!Regex.IsMatch(p.ClaveUnidad.Trim(), "^[A-Z0-9]{2,3}$", RegexOptions.IgnoreCase)) f.Add("unidad SAT válida");
            if (string.IsNullOrWhiteSpace(p.NombreUnidadSat)) f.Add("nombre de unidad SAT");
            if (string.IsNullOrWhiteSpace(p.ObjetoImpuesto)) f.Add("objeto de impuesto"); else if (!Regex.IsMatch(p.ObjetoImpuesto.Trim(), "^(01|02|03|04)$")) f.Add("objeto de impuesto válido");
            // With tax object "02", an IVA rate is required as a fraction from 0 to 1 inclusive.
            // So 0.16 passes and 16 is reported.
            if (string.Equals((p.ObjetoImpuesto ?? string.Empty).Trim(), "02", System.StringComparison.Ordinal)) { if (!p.IvaTasa.HasValue || p.IvaTasa.Value < 0m || p.IvaTasa.Value > 1m) f.Add("tasa de IVA"); }
            // Any other tax object, blank included, must carry no IVA. A null rate counts as zero
            // here.
            if (!string.Equals((p.ObjetoImpuesto ?? string.Empty).Trim(), "02", System.StringComparison.Ordinal) && p.IvaTasa.GetValueOrDefault() != 0m) f.Add("IVA incompatible con objeto de impuesto");
            // Any nonzero IEPS or withholding rate blocks the product, whatever its tax object.
            if (p.IepsTasa.GetValueOrDefault() != 0m || p.RetencionIvaTasa.GetValueOrDefault() != 0m || p.RetencionIsrTasa.GetValueOrDefault() != 0m) f.Add("IEPS/retenciones aún no compatibles");
            return string.Join(", ", f);
        }
        /// <summary>
        /// A null product is never ready. Passing the checks is not enough on its own;
        /// FiscalValidado must also be set.
        /// </summary>
        public static bool ProductoPreparado(Producto p) { return p != null && p.FiscalValidado && Faltantes(p).Length == 0; }
        /// <summary>
        /// Checks the fiscal values stored on a sale line. The line's own stored fields are read
        /// rather than its product's.
        /// </summary>
        public static string Faltantes(DetalleVenta detalle)
        {
            if (detalle == null) return "concepto vacío";
            var f = new List<string>();
            if (string.IsNullOrWhiteSpace(detalle.ClaveProdServ)) f.Add("clave SAT"); else if (!Regex.IsMatch(detalle.ClaveProdServ.Trim(), "^[0-9]{8}$")) f.Add("clave SAT válida");
            if (string.IsNullOrWhiteSpace(detalle.ClaveUnidad)) f.Add("unidad SAT"); else if (!Regex.IsMatch(detalle.ClaveUnidad.Trim(), "^[A-Z0-9]{2,3}$", RegexOptions.IgnoreCase)) f.Add("unidad SAT válida");
            if (string.IsNullOrWhiteSpace(detalle.ObjetoImpuesto)) f.Add("objeto de impuesto"); else if (!Regex.IsMatch(detalle.ObjetoImpuesto.Trim(), "^(01|02|03|04)$")) f.Add("objeto de impuesto válido");
            // For lines, only the presence of an IVA rate is required; its range is not checked.
            if (string.Equals(detalle.ObjetoImpuesto, "02", System.StringComparison.Ordinal) && !detalle.IvaTasa.HasValue) f.Add("tasa de IVA");
            // The stored fiscal base and IVA amount are both required for every line, whatever its
            // tax object.
            if (!detalle.BaseFiscal.HasValue) f.Add("base fiscal histórica");
            if (!detalle.IvaImporte.HasValue) f.Add("IVA histórico");
            // The same IEPS and withholding block applies as for products.
            if (detalle.IepsTasa.GetValueOrDefault() != 0m || detalle.RetencionIvaTasa.GetValueOrDefault() != 0m || detalle.RetencionIsrTasa.GetValueOrDefault() != 0m) f.Add("IEPS/retenciones aún no compatibles");
            return string.Join(", ", f);
        }
    }
}
