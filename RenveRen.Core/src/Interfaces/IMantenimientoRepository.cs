/*
 * Contract with one parameterless operation, RestablecerAlPuntoInicial, which returns nothing.
 */
namespace RenveRen.Core.Interfaces
{
    public interface IMantenimientoRepository
    {
        void RestablecerAlPuntoInicial();
    }
}
