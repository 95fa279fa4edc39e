using System.Threading;
using System.Threading.Tasks;
using RenveRen.Fiscal.Contratos;

namespace RenveRen.Fiscal
{
    /// <summary>
    /// A fiscal gateway that can also report the issuer profile registered with the provider.
    /// </summary>
    public interface IProveedorFiscal : IFiscalGateway
    {
        Task<PerfilFiscalProveedor> ObtenerPerfilFiscalAsync(CancellationToken cancellationToken);
    }
}
