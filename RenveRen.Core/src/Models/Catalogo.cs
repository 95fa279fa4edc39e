/*
 * Plain catalog records for products, categories, clients, suppliers and promotions, plus
 * UtilidadProducto, which converts between cost, margin percentage over cost and sale price. The
 * records only hold data, apart from Producto's low-stock test and copy helper. Precio rounds to
 * cents while Porcentaje does not round, so the two are only near inverses.
 */
using System;

namespace RenveRen.Core.Models
{
    /// <summary>
    /// Catalog product. CodigoBarras is null for bulk items; the tax rates are fractions (0.16).
    /// </summary>
    public class Producto
    {
        public int Id { get; set; }
        public string CodigoBarras { get; set; }
        public string Clave { get; set; }
        public string Nombre { get; set; }
        public int? CategoriaId { get; set; }
        public string CategoriaNombre { get; set; }
        public decimal Costo { get; set; }
        public decimal PrecioVenta { get; set; }
        public decimal? PrecioMayoreo { get; set; }
        public decimal Existencia { get; set; }
        public decimal StockMinimo { get; set; }
        /// <summary>"pieza" or "granel".</summary>
        public string Unidad { get; set; }
        public string ImagenPath { get; set; }
        public bool Activo { get; set; }
        public string ClaveProdServ { get; set; }
        public string ClaveUnidad { get; set; }
        public string NombreUnidadSat { get; set; }
        public string ObjetoImpuesto { get; set; }
        /// <summary>
        /// The tax rates are nullable, so null stays distinct from 0m, which is a zero rate.
        /// </summary>
        public decimal? IvaTasa { get; set; }
        public decimal? IepsTasa { get; set; }
        public decimal? RetencionIvaTasa { get; set; }
        public decimal? RetencionIsrTasa { get; set; }
        public bool FiscalValidado { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaModificacion { get; set; }

        /// <summary>Stock equal to the minimum counts as low, as in ListarBajoStock.</summary>
        public bool BajoStock => Existencia <= StockMinimo;

        /// <summary>
        /// MemberwiseClone is shallow, but every field is a value type or an immutable string, so
        /// changing the copy never touches the original.
        /// </summary>
        public Producto Copiar() => (Producto)MemberwiseClone();
    }

    /// <summary>
    /// Margin over cost: the percentage is (precio - costo) / costo × 100.
    /// </summary>
    public static class UtilidadProducto
    {
        /// <summary>Price for a margin; needs costo &gt; 0 and porcentaje &gt;= -100.</summary>
        public static decimal Precio(decimal costo, decimal porcentaje)
        {
            // A cost of 0 leaves no base for a percentage, and a margin below -100 would give a
            // negative price.
            if (costo <= 0 || porcentaje < -100)
                throw new ArgumentException("Para calcular por porcentaje indica costo > 0 y utilidad >= -100 %.");
            // Cost 80 with 25 gives 100.00, and cost 10 with 33.333 gives 13.3333, rounded to
            // 13.33. Precio(3, 33.33) is 4.00, yet Porcentaje(3, 4) is 33.333..., so round trips
            // are not exact.
            return Math.Round(costo * (1 + porcentaje / 100m), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Null when there is no cost to compare against.</summary>
        public static decimal? Porcentaje(decimal costo, decimal precio)
            => costo > 0 ? (precio - costo) / costo * 100m : (decimal?)null;
    }

    public class Categoria
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public bool Activo { get; set; }
    }

    public class Cliente
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Telefono { get; set; }
        public string Correo { get; set; }
        public string Notas { get; set; }
        public string Rfc { get; set; }
        public string NombreFiscal { get; set; }
        public string RegimenFiscal { get; set; }
        public string CodigoPostalFiscal { get; set; }
        public string UsoCfdiPredeterminado { get; set; }
        public string CorreoFacturacion { get; set; }
        public bool Activo { get; set; }
    }

    public class Proveedor
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Contacto { get; set; }
        public string Telefono { get; set; }
        public string Direccion { get; set; }
        public string Notas { get; set; }
        public bool Activo { get; set; }
    }

    public class Promocion
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public int ProductoId { get; set; }
        public decimal PrecioPromo { get; set; }
        /// <summary>"precio" or "dos_por_uno".</summary>
        public string Tipo { get; set; } = "precio";
        public bool Activa { get; set; }
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public string ProductoNombre { get; set; }
        public string ProductoCodigoBarras { get; set; }
    }
}
