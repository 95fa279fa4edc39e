using System;
using System.Data;
using System.IO;
using System.Reflection;
using Dapper;

namespace RenveRen.Data.Database
{
    public static class DbInitializer
    {
        // Versión del esquema, guardada en PRAGMA user_version.
        public const int VersionEsquemaActual = 13;

        /// <summary>
        /// Set once ConfigurarDapper has applied the global Dapper option, so repeated calls skip
        /// it.
        /// </summary>
        private static bool _dapperConfigured;

        /// <summary>
        /// The backup uses its own connection before this one opens. ValidarProducto runs before
        /// schema.sql, so a database from another product is refused before any script touches it.
        /// </summary>
        public static void Inicializar(RenveRen.Core.Interfaces.IDbConnectionFactory factory)
        {
            ConfigurarDapper();
            // If the backup fails it throws, so the schema is not touched at all.
            RespaldarSiHayActualizacion(factory);
            using (var conn = factory.CreateOpenConnection())
            {
                // WAL mode is stored in the database file, so later connections from the factory
                // also use it; the synchronous setting applies to this connection.
                Ejecutar(conn, "PRAGMA journal_mode = WAL;");
                Ejecutar(conn, "PRAGMA synchronous = NORMAL;");
                ValidarProducto(conn);
                var schema = LeerSchema();
                // The whole schema script is sent as one command. The migrations then run from
                // whatever user_version the file reports after it.
                Ejecutar(conn, schema);
                AplicarMigraciones(conn);
                AsegurarIndicesUnicos(conn);
            }
        }

        /// <summary>
        /// Guarda un respaldo interno ANTES de tocar una base existente sin
        /// versionar o de versión anterior.
        /// </summary>
        private static void RespaldarSiHayActualizacion(RenveRen.Core.Interfaces.IDbConnectionFactory factory)
        {
            // Every exception, including the deliberate ones below, is wrapped in one
            // InvalidOperationException whose message says the schema was left unchanged.
            try
            {
                using (var conn = factory.CreateOpenConnection())
                {
                    int version;
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA user_version;";
                        version = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    // A database at or above the current version needs no copy. A newer one is
                    // refused later by AplicarMigraciones.
                    if (version >= VersionEsquemaActual) return;

                    // BackupDatabase and DataSource exist only on the concrete
                    // Microsoft.Data.Sqlite type, so any other kind of connection ends the
                    // startup.
                    var sqlite = conn as Microsoft.Data.Sqlite.SqliteConnection;
                    if (sqlite == null)
                        throw new InvalidOperationException("El respaldo requiere una conexión SQLite local.");

                    int existeUsuarios;
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='usuarios'";
                        existeUsuarios = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    if (existeUsuarios == 0) return; // Base nueva: no hay que proteger.

                    // The backup folder sits next to the database file. DataSource is made
                    // absolute first, so a relative path still yields a directory.
                    string carpeta = Path.Combine(
                        Path.GetDirectoryName(Path.GetFullPath(sqlite.DataSource)),
                        "respaldos-actualizacion");
                    Directory.CreateDirectory(carpeta);
                    // Name pattern: a version 3 file copied at 14:05:09 becomes
                    // antes-de-actualizar-v3-<yyyyMMdd>-140509-<32 hex chars>.db. The GUID keeps
                    // two copies made in the same second apart.
                    string archivo = Path.Combine(carpeta,
                        "antes-de-actualizar-v" + version + "-" +
                        DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" +
                        Guid.NewGuid().ToString("N") + ".db");

                    var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = archivo };
                    using (var destino = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString()))
                    {
                        destino.Open();
                        // Online copy of the open source database into the new file, made before
                        // any schema statement runs.
                        sqlite.BackupDatabase(destino);
                        using (var cmd = destino.CreateCommand())
                        {
                            cmd.CommandText = "PRAGMA integrity_check";
                            // integrity_check returns the single value 'ok' when the copy is
                            // sound. Anything else, such as a list of problems, counts as a failed
                            // backup.
                            if (Convert.ToString(cmd.ExecuteScalar()) != "ok")
                                throw new IOException("El respaldo no superó la comprobación de integridad.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("No se pudo respaldar la base antes de actualizar. No se modificó el esquema.", ex);
            }
        }

        /// <summary>
        /// Each block upgrades one step and writes the new user_version at its end, keyed on the
        /// version read here. A database at 3 runs the blocks for 4 through 13 in order, and one at
        /// 13 runs none. From v5 on, each block runs in a transaction that includes its version
        /// write, so a failure rolls both back and the block repeats on the next start.
        /// </summary>
        private static void AplicarMigraciones(IDbConnection conn)
        {
            int version;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA user_version;";
                version = Convert.ToInt32(cmd.ExecuteScalar());
            }
            // Refusing a newer file keeps this code from working on a schema it does not know.
            if (version > VersionEsquemaActual)
            {
                throw new InvalidOperationException(
                    "La base de datos pertenece a una versión más nueva de RenveRen.");
            }
            // v0 base legada -> v1 control de versión.
            if (version < 1) { Ejecutar(conn, "PRAGMA user_version = 1;"); version = 1; }
            // v1 -> v2: bloqueo de login por intentos fallidos.
            if (version < 2)
            {
                // AgregarColumnaSiFalta checks before altering, so running a block again after a
                // partial failure does not fail on columns already added.
                AgregarColumnaSiFalta(conn, "usuarios", "intentos_fallidos", "INTEGER NOT NULL DEFAULT 0");
                AgregarColumnaSiFalta(conn, "usuarios", "bloqueado_hasta", "TEXT");
                Ejecutar(conn, "PRAGMA user_version = 2;");
                version = 2;
            }
            // v2 -> v3: integridad comercial y auditoría de productos en suspendidas.
            if (version < 3)
            {
                AgregarColumnaSiFalta(conn, "pendientes", "descuento_general", "TEXT NOT NULL DEFAULT '0'");
                AgregarColumnaSiFalta(conn, "pendientes_detalle", "producto_fecha_modificacion", "TEXT");
                AgregarColumnaSiFalta(conn, "detalle_ventas", "costo_unitario", "TEXT NOT NULL DEFAULT '0'");
                // Backfills the new cost column from the product's current cost for rows still
                // holding the default '0'. COALESCE keeps '0' when the product row no longer
                // exists.
                Ejecutar(conn, "UPDATE detalle_ventas SET costo_unitario = COALESCE(" +
                    "(SELECT costo FROM productos WHERE productos.id = detalle_ventas.producto_id), '0')" +
                    " WHERE costo_unitario = '0'");
                Ejecutar(conn, "PRAGMA user_version = 3;");
                version = 3;
            }
            // v3 -> v4: conservar la marca de descuento promocional en ventas suspendidas.
            if (version < 4)
            {
                AgregarColumnaSiFalta(conn, "pendientes_detalle", "es_promocion", "INTEGER NOT NULL DEFAULT 0");
                Ejecutar(conn, "PRAGMA user_version = 4;");
            }
            if (version < 5)
            {
                // IF NOT EXISTS protege la carrera entre el equipo cliente y la
                // instancia servidor cuando ambas actualizan la misma BD compartida.
                using (var tx = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    // Microsoft.Data.Sqlite rejects a command on a connection with an open
                    // transaction unless the command is enlisted in it, so every command in these
                    // blocks gets tx.
                    cmd.Transaction = tx;
                    // The statements in this one command text run in order. Because the
                    // user_version write is inside the transaction, the new tables and the version
                    // commit together.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS red_ventas (
                        equipo TEXT NOT NULL, operacion TEXT NOT NULL, contenido TEXT NOT NULL,
                        venta_id INTEGER NOT NULL REFERENCES ventas(id), PRIMARY KEY(equipo, operacion));
                        CREATE TABLE IF NOT EXISTS red_cajas (
                        caja_id INTEGER PRIMARY KEY REFERENCES caja_sesiones(id), equipo TEXT NOT NULL);
                        CREATE TABLE IF NOT EXISTS red_equipos (
                        equipo TEXT PRIMARY KEY, nombre TEXT NOT NULL, token_hash TEXT NOT NULL,
                        licencia TEXT NOT NULL, revocado INTEGER NOT NULL DEFAULT 0);
                        PRAGMA user_version = 5;";
                    cmd.ExecuteNonQuery();
                    tx.Commit();
                }
            }
            if (version < 6)
            {
                using (var tx = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS red_pendientes(equipo TEXT NOT NULL, operacion TEXT NOT NULL, contenido TEXT NOT NULL, pendiente_id INTEGER NOT NULL, PRIMARY KEY(equipo,operacion)); PRAGMA user_version=6;";
                    cmd.ExecuteNonQuery(); tx.Commit();
                }
            }
            if (version < 7)
            {
                using (var tx = conn.BeginTransaction())
                {
                    // All column additions and the version write commit together, and a failure
                    // rolls all of them back.
                    AgregarColumnaSiFalta(conn, tx, "clientes", "rfc", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "clientes", "nombre_fiscal", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "clientes", "regimen_fiscal", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "clientes", "codigo_postal_fiscal", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "clientes", "uso_cfdi_predeterminado", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "clientes", "correo_facturacion", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "productos", "clave_prod_serv", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "productos", "clave_unidad", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "productos", "nombre_unidad_sat", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "productos", "objeto_impuesto", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "productos", "iva_tasa", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "productos", "ieps_tasa", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "productos", "retencion_iva_tasa", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "productos", "retencion_isr_tasa", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "productos", "fiscal_validado", "INTEGER NOT NULL DEFAULT 0");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "cliente_id", "INTEGER REFERENCES clientes(id)");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "receptor_rfc", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "receptor_nombre_fiscal", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "receptor_regimen_fiscal", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "receptor_codigo_postal", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "receptor_uso_cfdi", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "receptor_correo", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "forma_pago_sat", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "metodo_pago_sat", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "moneda_sat", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "ventas", "exportacion_sat", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "clave_prod_serv", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "clave_unidad", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "nombre_unidad_sat", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "objeto_impuesto", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "iva_tasa", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "ieps_tasa", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "retencion_iva_tasa", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "retencion_isr_tasa", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "base_fiscal", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "iva_importe", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "ieps_importe", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "retencion_iva_importe", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "retencion_isr_importe", "TEXT");
                    Ejecutar(conn, tx, "PRAGMA user_version = 7;");
                    tx.Commit();
                }
            }
            if (version < 8)
            {
                using (var tx = conn.BeginTransaction())
                {
                    AgregarColumnaSiFalta(conn, tx, "fiscal_comprobantes", "es_global", "INTEGER NOT NULL DEFAULT 0");
                    AgregarColumnaSiFalta(conn, tx, "fiscal_comprobantes", "periodicidad", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "fiscal_comprobantes", "meses", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "fiscal_comprobantes", "anio", "INTEGER");
                    // Reparación preventiva de datos históricos: una venta cuyo
                    // comprobante está cancelado no puede seguir marcada como relación vigente.
                    Ejecutar(conn, tx,
                        "UPDATE fiscal_relaciones SET activa=0 " +
                        "WHERE activa=1 AND comprobante_id IN " +
                        "(SELECT id FROM fiscal_comprobantes WHERE estado IN ('cancelado','error'));");
                    // Dropping each trigger before creating it lets the block rerun cleanly. A
                    // comprobante counts as live unless its estado is 'cancelado' or 'error'. The
                    // first trigger stops a sale from becoming 'cancelada' while it has a live
                    // comprobante of its own or an active relation to one. The next two refuse a
                    // live comprobante for a sale already in an active relation to another live
                    // comprobante. The last two allow an active relation only for a 'completada'
                    // sale with no live comprobante of its own and no active relation to a
                    // different live comprobante; the update form ignores its own row.
                    Ejecutar(conn, tx, @"
DROP TRIGGER IF EXISTS trg_ventas_bloquear_cancelacion_fiscal;
DROP TRIGGER IF EXISTS trg_fiscal_bloquear_venta_en_global_insert;
DROP TRIGGER IF EXISTS trg_fiscal_bloquear_venta_en_global_update;
DROP TRIGGER IF EXISTS trg_fiscal_relacion_venta_disponible_insert;
DROP TRIGGER IF EXISTS trg_fiscal_relacion_venta_disponible_update;

CREATE TRIGGER trg_ventas_bloquear_cancelacion_fiscal
BEFORE UPDATE OF estado ON ventas
WHEN NEW.estado = 'cancelada' AND (
    EXISTS (
        SELECT 1 FROM fiscal_comprobantes fc
        WHERE fc.venta_id = OLD.id AND fc.estado NOT IN ('cancelado', 'error')
    ) OR EXISTS (
        SELECT 1 FROM fiscal_relaciones fr
        JOIN fiscal_comprobantes fc ON fc.id = fr.comprobante_id
        WHERE fr.venta_id = OLD.id AND fr.activa = 1
          AND fc.estado NOT IN ('cancelado', 'error')
    )
)
BEGIN
    SELECT RAISE(ABORT, 'Cancela primero el CFDI vigente de esta venta.');
END;

CREATE TRIGGER trg_fiscal_bloquear_venta_en_global_insert
BEFORE INSERT ON fiscal_comprobantes
WHEN NEW.venta_id IS NOT NULL AND NEW.estado NOT IN ('cancelado', 'error') AND EXISTS (
    SELECT 1 FROM fiscal_relaciones fr
    JOIN fiscal_comprobantes fc ON fc.id = fr.comprobante_id
    WHERE fr.venta_id = NEW.venta_id AND fr.activa = 1
      AND fc.estado NOT IN ('cancelado', 'error')
)
BEGIN
    SELECT RAISE(ABORT, 'La venta ya pertenece a una factura global vigente.');
END;

CREATE TRIGGER trg_fiscal_bloquear_venta_en_global_update
BEFORE UPDATE OF venta_id, estado ON fiscal_comprobantes
WHEN NEW.venta_id IS NOT NULL AND NEW.estado NOT IN ('cancelado', 'error') AND EXISTS (
    SELECT 1 FROM fiscal_relaciones fr
    JOIN fiscal_comprobantes fc ON fc.id = fr.comprobante_id
    WHERE fr.venta_id = NEW.venta_id AND fr.activa = 1
      AND fc.estado NOT IN ('cancelado', 'error')
)
BEGIN
    SELECT RAISE(ABORT, 'La venta ya pertenece a una factura global vigente.');
END;

CREATE TRIGGER trg_fiscal_relacion_venta_disponible_insert
BEFORE INSERT ON fiscal_relaciones
WHEN NEW.venta_id IS NOT NULL AND NEW.activa = 1 AND (
    NOT EXISTS (
        SELECT 1 FROM ventas v
        WHERE v.id = NEW.venta_id AND v.estado = 'completada'
    ) OR EXISTS (
        SELECT 1 FROM fiscal_comprobantes fc
        WHERE fc.venta_id = NEW.venta_id
          AND fc.estado NOT IN ('cancelado', 'error')
    ) OR EXISTS (
        SELECT 1 FROM fiscal_relaciones fr
        JOIN fiscal_comprobantes fc ON fc.id = fr.comprobante_id
        WHERE fr.venta_id = NEW.venta_id AND fr.activa = 1
          AND fr.comprobante_id <> NEW.comprobante_id
          AND fc.estado NOT IN ('cancelado', 'error')
    )
)
BEGIN
    SELECT RAISE(ABORT, 'La venta no está disponible para una factura global.');
END;

CREATE TRIGGER trg_fiscal_relacion_venta_disponible_update
BEFORE UPDATE OF venta_id, activa ON fiscal_relaciones
WHEN NEW.venta_id IS NOT NULL AND NEW.activa = 1 AND (
    NOT EXISTS (
        SELECT 1 FROM ventas v
        WHERE v.id = NEW.venta_id AND v.estado = 'completada'
    ) OR EXISTS (
        SELECT 1 FROM fiscal_comprobantes fc
        WHERE fc.venta_id = NEW.venta_id
          AND fc.estado NOT IN ('cancelado', 'error')
    ) OR EXISTS (
        SELECT 1 FROM fiscal_relaciones fr
        JOIN fiscal_comprobantes fc ON fc.id = fr.comprobante_id
        WHERE fr.venta_id = NEW.venta_id AND fr.activa = 1
          AND fr.id <> OLD.id
          AND fr.comprobante_id <> NEW.comprobante_id
          AND fc.estado NOT IN ('cancelado', 'error')
    )
)
BEGIN
    SELECT RAISE(ABORT, 'La venta no está disponible para una factura global.');
END;

PRAGMA user_version = 8;");
                    tx.Commit();
                }
            }
            if (version < 9)
            {
                using (var tx = conn.BeginTransaction())
                {
                    // The index on usuario_id with id descending serves reading one user's events
                    // newest first.
                    Ejecutar(conn, tx, @"CREATE TABLE IF NOT EXISTS usuario_pin_eventos (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
                        actor_usuario_id INTEGER REFERENCES usuarios(id),
                        actor_usuario TEXT,
                        accion TEXT NOT NULL,
                        fecha TEXT NOT NULL);
                        CREATE INDEX IF NOT EXISTS idx_usuario_pin_eventos_usuario
                        ON usuario_pin_eventos(usuario_id, id DESC);
                        PRAGMA user_version = 9;");
                    tx.Commit();
                }
            }
            if (version < 10)
            {
                using (var tx = conn.BeginTransaction())
                {
                    AgregarColumnaSiFalta(conn, tx, "promociones", "tipo", "TEXT NOT NULL DEFAULT 'precio'");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "promocion_id", "INTEGER");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "promocion_nombre", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "promocion_tipo", "TEXT");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "promocion_veces", "INTEGER NOT NULL DEFAULT 0");
                    AgregarColumnaSiFalta(conn, tx, "detalle_ventas", "promocion_descuento", "TEXT NOT NULL DEFAULT '0'");
                    AgregarColumnaSiFalta(conn, tx, "pendientes_detalle", "promocion_descuento", "TEXT NOT NULL DEFAULT '0'");
                    Ejecutar(conn, tx, "PRAGMA user_version = 10;");
                    tx.Commit();
                }
            }
            if (version < 11)
            {
                using (var tx = conn.BeginTransaction())
                {
                    // CHECK(id=1) limits informes_config to a single row. OR IGNORE leaves any
                    // existing sistema.producto value alone, and this marker is what
                    // ValidarProducto compares on later starts.
                    Ejecutar(conn, tx, @"CREATE TABLE IF NOT EXISTS informes_config (id INTEGER PRIMARY KEY CHECK(id=1), json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS informes_envios (id TEXT PRIMARY KEY, cliente TEXT NOT NULL, tipo TEXT NOT NULL, periodo TEXT NOT NULL,
 contenido TEXT NOT NULL, estado TEXT NOT NULL DEFAULT 'pendiente', intentos INTEGER NOT NULL DEFAULT 0,
 proximo INTEGER NOT NULL DEFAULT 0, error TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS informes_pendientes ON informes_envios(cliente,estado,proximo);
INSERT OR IGNORE INTO configuracion(clave,valor) VALUES('sistema.producto','renveren-pos');
PRAGMA user_version=11;");
                    tx.Commit();
                }
            }
            if (version < 12)
            {
                using (var tx = conn.BeginTransaction())
                {
                    // The transfer tables come from an embedded script read by LeerRecurso. Its
                    // statements and the version write commit together.
                    Ejecutar(conn, tx, LeerRecurso("transfers-schema.sql"));
                    Ejecutar(conn, tx, "PRAGMA user_version=12;");
                    tx.Commit();
                }
            }
            if (version < VersionEsquemaActual)
            {
                using (var tx = conn.BeginTransaction())
                {
                    Ejecutar(conn, tx, LeerRecurso("transfer-returns-schema.sql"));
                    // Adds the new permission and grants it to role ids 1 and 2. OR IGNORE skips
                    // any row that would break a constraint instead of failing the block.
                    Ejecutar(conn, tx, @"INSERT OR IGNORE INTO permisos(clave,descripcion) VALUES('traspasos.devolver','Devolver mercancía recibida entre sucursales');
INSERT OR IGNORE INTO rol_permisos(rol_id,permiso_id) SELECT 1,id FROM permisos WHERE clave='traspasos.devolver';
INSERT OR IGNORE INTO rol_permisos(rol_id,permiso_id) SELECT 2,id FROM permisos WHERE clave='traspasos.devolver';
PRAGMA user_version=13;");
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Rules for the file: if it has any user table, all four of usuarios, productos, ventas
        /// and configuracion must exist. No table from the listed names, and none with the
        /// refaccionaria_ prefix, may exist. If configuracion exists, its marker must be empty,
        /// missing or renveren-pos. An empty file skips the first check and goes on to the others.
        /// </summary>
        private static void ValidarProducto(IDbConnection conn)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Tables named sqlite_% are SQLite's own and are not counted.
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                var tablas = Convert.ToInt32(cmd.ExecuteScalar());
                if (tablas > 0)
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table'" +
                        " AND name IN ('usuarios','productos','ventas','configuracion')";
                    if (Convert.ToInt32(cmd.ExecuteScalar()) != 4)
                        throw new InvalidOperationException("La base existente no pertenece a RenveRen local.");
                }
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table'" +
                    " AND (name IN ('lotes','recetas','pan_recetas','ordenes_lavado','mascotas','precios_metal','apartados','envases_movimientos','despieces')" +
                    " OR name LIKE 'refaccionaria_%')";
                if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    throw new InvalidOperationException("Esta base pertenece a otro punto de venta. Elige los datos de RenveRen local; no se pueden combinar productos.");
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='configuracion'";
                // Without configuracion the marker query would fail, so the check stops here.
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0) return;
                cmd.CommandText = "SELECT valor FROM configuracion WHERE clave='sistema.producto'";
                var producto = Convert.ToString(cmd.ExecuteScalar());
                // A missing marker or NULL value is accepted. Only a value other than
                // renveren-pos is refused.
                if (producto.Length > 0 && producto != "renveren-pos")
                    throw new InvalidOperationException("La base pertenece a otro producto.");
            }
        }

        /// <summary>
        /// Overload for steps that run outside a transaction.
        /// </summary>
        private static void AgregarColumnaSiFalta(IDbConnection conn, string tabla, string columna, string definicion)
        {
            AgregarColumnaSiFalta(conn, null, tabla, columna, definicion);
        }

        private static void AgregarColumnaSiFalta(IDbConnection conn, IDbTransaction tx, string tabla, string columna, string definicion)
        {
            bool existe = false;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "PRAGMA table_info(" + tabla + ");";
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        if (string.Equals(Convert.ToString(rd[1]), columna, StringComparison.OrdinalIgnoreCase))
                        {
                            existe = true;
                            break;
                        }
                    }
                }
            }
            if (!existe)
                Ejecutar(conn, tx, "ALTER TABLE " + tabla + " ADD COLUMN " + columna + " " + definicion + ";");
        }

        /// <summary>
        /// CREATE UNIQUE INDEX fails when existing rows already repeat the key. Each index is
        /// therefore created only when a grouping query finds no repeated key; otherwise it is
        /// skipped and tried again on the next start.
        /// </summary>
        private static void AsegurarIndicesUnicos(IDbConnection conn)
        {
            // Índice único parcial: a lo sumo una caja abierta por usuario.
            if (EscalarInt(conn, "SELECT COUNT(1) FROM (" +
                    "SELECT usuario_id FROM caja_sesiones WHERE estado='abierta'" +
                    " GROUP BY usuario_id HAVING COUNT(1) > 1)") == 0)
            {
                // Partial index: only rows with estado 'abierta' take part, so a user may still
                // have any number of closed sessions.
                Ejecutar(conn, "CREATE UNIQUE INDEX IF NOT EXISTS ux_caja_abierta_usuario " +
                               "ON caja_sesiones(usuario_id) WHERE estado='abierta';");
            }
            // Example: two cortes_caja rows for the same session give a count of 1, so
            // ux_corte_por_caja is not created.
            if (EscalarInt(conn, "SELECT COUNT(1) FROM (" +
                    "SELECT caja_sesion_id FROM cortes_caja" +
                    " GROUP BY caja_sesion_id HAVING COUNT(1) > 1)") == 0)
            {
                Ejecutar(conn, "CREATE UNIQUE INDEX IF NOT EXISTS ux_corte_por_caja ON cortes_caja(caja_sesion_id);");
            }
        }

        /// <summary>
        /// Runs a query that returns one value and converts it to int.
        /// </summary>
        private static int EscalarInt(IDbConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// DefaultTypeMap.MatchNamesWithUnderscores is a process-wide Dapper setting. It lets a
        /// column such as costo_unitario fill a property named CostoUnitario. Being public, this
        /// method can also be called without initializing a database.
        /// </summary>
        public static void ConfigurarDapper()
        {
            if (_dapperConfigured) return;
            DefaultTypeMap.MatchNamesWithUnderscores = true;
            _dapperConfigured = true;
        }

        private static void Ejecutar(IDbConnection conn, string sql) => Ejecutar(conn, null, sql);

        /// <summary>
        /// Runs SQL that returns no rows. A null tx runs it outside any transaction, and a text
        /// with several statements runs all of them.
        /// </summary>
        private static void Ejecutar(IDbConnection conn, IDbTransaction tx, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private static string LeerSchema() => LeerRecurso("schema.sql");

        private static string LeerRecurso(string archivo)
        {
            var asm = typeof(DbInitializer).Assembly;
            var recurso = asm.GetName().Name + ".Database." + archivo;

            var stream = asm.GetManifestResourceStream(recurso);
            if (stream == null)
                throw new InvalidOperationException("No se encontró el recurso de esquema: " + recurso);

            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
