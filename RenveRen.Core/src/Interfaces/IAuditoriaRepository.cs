/*
 * Contract for recording audit entries and listing them back up to a given limit.
 */
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface IAuditoriaRepository
    {
        void Registrar(Auditoria auditoria);
        List<Auditoria> Listar(int limite);
    }
}
