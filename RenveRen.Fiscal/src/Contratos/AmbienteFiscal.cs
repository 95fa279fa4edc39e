/*
 * Enumerates the two fiscal environments, Pruebas stored as 0 and Produccion stored as 1.
 */
namespace RenveRen.Fiscal.Contratos
{
    public enum AmbienteFiscal
    {
        Pruebas = 0,
        Produccion = 1
    }
}
