/*
 * Holds the connection factory for derived repositories; Open hands back an opened connection that
 * the caller must dispose.
 */
using System.Data;
using RenveRen.Core.Interfaces;

namespace RenveRen.Data.Repositories
{
    public abstract class RepositoryBase
    {
        protected readonly IDbConnectionFactory Factory;
        protected RepositoryBase(IDbConnectionFactory factory) { Factory = factory; }
        protected IDbConnection Open() { return Factory.CreateOpenConnection(); }
    }
}
