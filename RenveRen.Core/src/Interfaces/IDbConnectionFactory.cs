/*
 * Supplies IDbConnection instances. Because IDbConnection is IDisposable, the caller that receives
 * each connection disposes it.
 */
using System.Data;

namespace RenveRen.Core.Interfaces
{
    public interface IDbConnectionFactory
    {
        IDbConnection CreateOpenConnection();
    }
}
