/*
 * Writes and reads audit entries with Dapper: Registrar inserts one row per call, and Listar
 * returns the most recent rows with the acting user's name joined in.
 */
using System.Collections.Generic;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class AuditoriaRepository : RepositoryBase, IAuditoriaRepository
    {
        public AuditoriaRepository(IDbConnectionFactory factory) : base(factory) { }

        public void Registrar(Auditoria a)
        {
            // An unset Fecha (default DateTime) is replaced by the current local time, so callers
            // may leave it empty.
            using (var cn = Open())
                cn.Execute(
                    "INSERT INTO auditoria (usuario_id, accion, entidad, entidad_id, detalle, fecha) " +
                    "VALUES (@UsuarioId, @Accion, @Entidad, @EntidadId, @Detalle, @Fecha)",
                    new
                    {
                        a.UsuarioId, a.Accion, a.Entidad, a.EntidadId, a.Detalle,
                        Fecha = a.Fecha == default(System.DateTime) ? System.DateTime.Now : a.Fecha
                    });
        }

        public List<Auditoria> Listar(int limite)
        {
            // The LEFT JOIN keeps entries whose user row is missing, leaving UsuarioNombre null;
            // rows come newest id first, capped at limite.
            using (var cn = Open())
                return cn.Query<Auditoria>(
                    "SELECT a.id, a.usuario_id, a.accion, a.entidad, a.entidad_id, a.detalle, a.fecha, " +
                    "u.nombre AS UsuarioNombre FROM auditoria a LEFT JOIN usuarios u ON u.id = a.usuario_id " +
                    "ORDER BY a.id DESC LIMIT @limite", new { limite }).AsList();
        }
    }
}
