/*
 * Empties every business table and resets the folio counter back to 1, returning the store to its
 * starting state. Tables not named in the list, such as red_equipos, are left as they are, apart
 * from the folio setting in configuracion.
 */
using System;
using Dapper;
using RenveRen.Core.Interfaces;

namespace RenveRen.Data.Repositories
{
    public class MantenimientoRepository : RepositoryBase, IMantenimientoRepository
    {
        public MantenimientoRepository(IDbConnectionFactory factory) : base(factory) { }
        public void RestablecerAlPuntoInicial()
        {
            // Tables that refer to others come before the ones they point at, such as
            // detalle_ventas before ventas and productos before categorias.
            string[] tablasNegocio=new[]{"fiscal_archivos","fiscal_eventos","fiscal_operaciones","fiscal_relaciones","fiscal_comprobantes","red_ventas","red_cajas",
"red_pendientes","detalle_ventas","pagos_venta","ventas","inventario_movimientos","movimientos_caja",
"cortes_caja","caja_sesiones","detalle_compras","compras","pendientes_detalle","pendientes",
"promociones","productos","categorias","clientes","proveedores","auditoria"};
            using(var cn=Open())
            using(var tx=cn.BeginTransaction())
            {
                // Any non-revoked connected device blocks the reset. The throw happens before any
                // delete, and the transaction is disposed without a commit.
                if(cn.ExecuteScalar<int>("SELECT COUNT(*) FROM red_equipos WHERE revocado=0",transaction:tx)>0) throw new InvalidOperationException("Desautoriza las cajas conectadas antes de restablecer el negocio.");
                foreach(var t in tablasNegocio) cn.Execute("DELETE FROM "+t,transaction:tx);
                cn.Execute("UPDATE configuracion SET valor = '1' WHERE clave = 'folio.consecutivo'", transaction: tx);
                tx.Commit();
            }
            // VACUUM runs on a new connection after the commit because it cannot run inside a
            // transaction. It reclaims the space freed by the deletes.
            using(var cn=Open()) cn.Execute("VACUUM");
        }
    }
}
