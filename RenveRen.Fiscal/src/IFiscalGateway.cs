/*
 * Declares the asynchronous operations a fiscal provider must offer (issuing, looking up,
 * downloading, cancelling and emailing documents), plus a separate lookup of issued documents by
 * order number; each accepts a CancellationToken.
 */
using System.Threading;
using System.Threading.Tasks;
using RenveRen.Fiscal.Contratos;

namespace RenveRen.Fiscal
{
    public interface IFiscalGateway
    {
        Task<ResultadoEmisionFiscal> EmitirAsync(SolicitudEmisionFiscal solicitud, CancellationToken cancellationToken);

        Task<ConsultaDocumentoFiscal> ConsultarAsync(string identificadorProveedor, CancellationToken cancellationToken);

        Task<DocumentoFiscalDescargado> DescargarAsync(string identificadorProveedor, FormatoDocumentoFiscal formato, CancellationToken cancellationToken);

        Task<ResultadoCancelacionFiscal> CancelarAsync(SolicitudCancelacionFiscal solicitud, CancellationToken cancellationToken);

        Task EnviarCorreoAsync(string identificadorProveedor, string correo, CancellationToken cancellationToken);
    }

    public interface IFiscalReconciliationGateway
    {
        /// <summary>
        /// Returns a read-only list, so one order number can map to several documents or to none.
        /// </summary>
        Task<System.Collections.Generic.IReadOnlyList<ConsultaDocumentoFiscal>> BuscarEmitidosPorOrdenAsync(string numeroOrden, CancellationToken cancellationToken);
    }
}
