/*
 * Holds the totals of one cash session for a cash count, as returned by
 * ICajaRepository.CalcularResumen.
 */
namespace RenveRen.Core.Dtos
{
    public class ResumenCorte
    {
        public int CajaSesionId { get; set; }
        public string CajeroNombre { get; set; }
        public System.DateTime FechaApertura { get; set; }
        public decimal MontoInicial { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVentas { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal TotalEntradas { get; set; }
        /// <summary>
        /// Example: MontoInicial 500, TotalEfectivo 1200, TotalEntradas 100 and TotalSalidas 300
        /// give an EfectivoEsperado of 1500. Card and transfer totals never affect it.
        /// </summary>
        public decimal TotalSalidas { get; set; }

        /// <summary>Monto inicial + ventas en efectivo + entradas - salidas.</summary>
        public decimal EfectivoEsperado => MontoInicial + TotalEfectivo + TotalEntradas - TotalSalidas;
    }
}
