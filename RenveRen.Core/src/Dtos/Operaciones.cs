using RenveRen.Core.Enums;
using RenveRen.Core.Models;

namespace RenveRen.Core.Dtos
{
    /// <summary>
    /// One payment captured at checkout.
    /// </summary>
    public class PagoInput
    {
        public MetodoPago Metodo { get; set; }
        public decimal Monto { get; set; }

        public PagoInput() { }

        public PagoInput(MetodoPago metodo, decimal monto)
        {
            Metodo = metodo;
            Monto = monto;
        }
    }

    /// <summary>
    /// Purchase line as captured in the purchase form.
    /// </summary>
    public class CompraLinea
    {
        public int ProductoId { get; set; }
        public string Nombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        public decimal Subtotal => Cantidad * CostoUnitario;
    }

    /// <summary>
    /// One product row of ReporteCostos. Porcentaje is null when the cost is 0 ("N/D").
    /// </summary>
    public class CostoBeneficioFila
    {
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public string Categoria { get; set; }
        public string Unidad { get; set; }
        public decimal Costo { get; set; }
        public decimal Precio { get; set; }
        public decimal Existencia { get; set; }
        public decimal CantidadValorada { get; set; }
        public decimal UtilidadUnidad { get; set; }
        public decimal? Porcentaje { get; set; }
        public decimal TotalCosto { get; set; }
        public decimal TotalPrecio { get; set; }
        public decimal IvaCosto { get; set; }
        public decimal IvaPrecio { get; set; }
        public decimal CostoSinIva { get; set; }
        public decimal PrecioSinIva { get; set; }
        public decimal UtilidadSinIva { get; set; }
    }

    /// <summary>
    /// Result of a scan: the product and, for a scale label, the quantity it carries.
    /// </summary>
    public class EscaneoResultado
    {
        public Producto Producto { get; set; }
        public bool EsBalanza { get; set; }
        public decimal? Cantidad { get; set; }
    }
}
