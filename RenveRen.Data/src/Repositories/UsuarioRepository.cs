/*
 * Stores and reads user accounts, PIN change history and per-user permission overrides in SQLite
 * through Dapper, opening a new connection for each call. The reads join each user to its role
 * name. Actualizar, CambiarActivo and EstablecerOverride can change who holds
 * "usuarios.administrar", so each counts active accounts with that permission before and after its
 * write in one transaction, and throws before commit if the count falls from positive to zero.
 * Crear and CambiarPin write a PIN event in the same transaction as the PIN itself.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using System.Globalization;

namespace RenveRen.Data.Repositories
{
    /// <summary>
    /// CRUD de usuarios, roles y permisos.
    /// </summary>
    public class UsuarioRepository : RepositoryBase, IUsuarioRepository
    {
        /// <summary>
        /// The aliases map usuario to NombreUsuario and the role name to RolNombre. There is no
        /// trailing comma, so Listar can append an extra column before FromUsers.
        /// </summary>
        private const string SelectBase = "SELECT u.id, u.nombre, u.usuario AS NombreUsuario, u.password_hash, u.salt, u.pin_hash, u.rol_id, u.activo, u.fecha_creacion, u.intentos_fallidos, u.bloqueado_hasta, r.nombre AS RolNombre ";
        /// <summary>
        /// This is an inner join, so a user whose rol_id matches no role is never returned by these
        /// reads.
        /// </summary>
        private const string FromUsers  = "FROM usuarios u JOIN roles r ON r.id = u.rol_id ";
        public UsuarioRepository(IDbConnectionFactory factory) : base(factory) { }

        public Usuario ObtenerPorId(int id)
        {
            using (IDbConnection c = Open())
                return c.QueryFirstOrDefault<Usuario>(SelectBase + FromUsers + "WHERE u.id = @id", new { id });
        }

        public Usuario ObtenerPorNombreUsuario(string nombreUsuario)
        {
            using (IDbConnection c = Open()) {
                // The match ignores case, and the row that matches exactly sorts first. LIMIT 2 is
                // enough to spot ambiguity. Example: with "Ana" and "ana" stored, the input "ana"
                // returns "ana", while the input "ANA" returns two rows with no exact match and
                // throws.
                var candidatos = c.Query<Usuario>(
                    SelectBase + FromUsers + "WHERE u.usuario = @nombreUsuario COLLATE NOCASE " +
                    "ORDER BY CASE WHEN u.usuario = @nombreUsuario COLLATE BINARY THEN 0 ELSE 1 END LIMIT 2",
                    new { nombreUsuario }).AsList();
                if (candidatos.Count == 0) return null;
                // A single case-insensitive match is accepted even if its case differs from the
                // input.
                if (candidatos.Count == 1 || string.Equals(candidatos[0].NombreUsuario, nombreUsuario, StringComparison.Ordinal)) return candidatos[0];
                throw new ArgumentException("Existen usuarios con el mismo nombre y distintas mayúsculas. Escribe tu usuario exactamente como fue registrado y pide al administrador que les asigne nombres diferentes.");
            }
        }

        public List<Usuario> Listar(bool incluirInactivos)
        {
            // With inactive users included, no filter is appended at all.
            string where = incluirInactivos ? "" : "WHERE u.activo = 1 ";
            // FechaUltimoPin is the date of the user's event with the highest id, or null when the
            // user has none.
            using (IDbConnection c = Open())
                return c.Query<Usuario>(SelectBase + ", (SELECT fecha FROM usuario_pin_eventos e WHERE e.usuario_id=u.id ORDER BY e.id DESC LIMIT 1) AS FechaUltimoPin " + FromUsers + where + "ORDER BY u.nombre").AsList();
        }

        public int Crear(Usuario u, int? actorUsuarioId = null)
        {
            const string sql = "INSERT INTO usuarios (nombre, usuario, password_hash, salt, pin_hash, rol_id, activo, fecha_creacion) " +
                               "VALUES (@Nombre, @NombreUsuario, @PasswordHash, @Salt, @PinHash, @RolId, @Activo, @FechaCreacion); SELECT last_insert_rowid();";
            using (IDbConnection c = Open())
            using (var tx = c.BeginTransaction()) {
                // Activo is stored as 1/0. An unset FechaCreacion (DateTime.MinValue) becomes the
                // current local time. last_insert_rowid() is read on the same connection, so it
                // yields this row's id.
                var id = c.ExecuteScalar<int>(sql, new { u.Nombre, u.NombreUsuario, u.PasswordHash, u.Salt, u.PinHash, u.RolId, Activo = u.Activo ? 1 : 0, FechaCreacion = u.FechaCreacion == default ? DateTime.Now : u.FechaCreacion }, tx);
                // An event is logged only when a PIN hash was supplied. Because it runs inside the
                // transaction, a failure here leaves no user row behind.
                if (!string.IsNullOrEmpty(u.PinHash)) RegistrarCambioPin(c, tx, id, actorUsuarioId, "asignado");
                tx.Commit();
                return id;
            }
        }

        public void Actualizar(Usuario u)
        {
            using (IDbConnection c = Open())
            using (var tx = c.BeginTransaction()) {
                // The count is taken before the update and compared with the count after it.
                int administradoresAntes = ContarAdministradores(c, tx);
                // Password, salt and PIN are left untouched. Zero rows are updated when the id is
                // missing or another account already uses the name in any letter case.
                int filas = c.Execute("UPDATE usuarios SET nombre = @Nombre, usuario = @NombreUsuario, rol_id = @RolId, activo = @Activo " +
                    "WHERE id = @Id AND NOT EXISTS (SELECT 1 FROM usuarios otro WHERE otro.id <> @Id AND otro.usuario = @NombreUsuario COLLATE NOCASE)",
                    new { u.Nombre, u.NombreUsuario, u.RolId, Activo = u.Activo ? 1 : 0, u.Id }, tx);
                if (filas != 1) throw new ArgumentException("No se pudo guardar el usuario: el nombre está ocupado o la cuenta ya no existe.");
                // If this edit removed the last administrator, the throw skips Commit, and
                // disposing the transaction rolls the update back.
                AsegurarAdministradorRestante(c, tx, administradoresAntes);
                tx.Commit();
            }
        }

        public void CambiarPassword(int usuarioId, string passwordHash, string salt)
        {
            // Setting a password also clears failed attempts and any lockout. It is a single
            // statement, so it needs no transaction.
            using (IDbConnection c = Open())
                c.Execute("UPDATE usuarios SET password_hash = @passwordHash, salt = @salt, intentos_fallidos = 0, bloqueado_hasta = NULL WHERE id = @usuarioId",
                    new { usuarioId, passwordHash, salt });
        }

        public void CambiarPin(int usuarioId, string pinHash, int? actorUsuarioId = null)
        {
            using (IDbConnection c = Open())
            using (var tx = c.BeginTransaction()) {
                // The previous hash decides which action is logged. It is null both when no PIN is
                // set and when the user does not exist.
                string anterior = c.QueryFirstOrDefault<string>("SELECT pin_hash FROM usuarios WHERE id = @usuarioId", new { usuarioId }, tx);
                // Clearing a PIN that is already empty changes nothing and logs nothing. The
                // transaction is disposed without Commit.
                if (string.IsNullOrEmpty(anterior) && string.IsNullOrEmpty(pinHash)) return;
                if (c.Execute("UPDATE usuarios SET pin_hash = @pinHash WHERE id = @usuarioId", new { usuarioId, pinHash }, tx) != 1) throw new ArgumentException("La cuenta ya no existe.", "usuarioId");
                // Example: an empty new hash gives "quitado", an empty old hash with a new one
                // gives "asignado", and replacing one hash with another gives "restablecido".
                string accion = string.IsNullOrEmpty(pinHash) ? "quitado" : string.IsNullOrEmpty(anterior) ? "asignado" : "restablecido";
                RegistrarCambioPin(c, tx, usuarioId, actorUsuarioId, accion);
                tx.Commit();
            }
        }

        private static void RegistrarCambioPin(IDbConnection c, IDbTransaction tx, int usuarioId, int? actorUsuarioId, string accion)
        {
            // The actor's user name is copied at write time, and it is null when actorUsuarioId is
            // null. The date is stored as invariant local-time text so it sorts as a string.
            c.Execute("INSERT INTO usuario_pin_eventos (usuario_id, actor_usuario_id, actor_usuario, accion, fecha) VALUES (@usuarioId, @actorUsuarioId, (SELECT usuario FROM usuarios WHERE id=@actorUsuarioId), @accion, @fecha)",
                new { usuarioId, actorUsuarioId, accion, fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) }, tx);
        }

        public List<PinCambio> ListarCambiosPin(int usuarioId)
        {
            // This merges PIN events with auditoria rows for the same user. auditoria stores
            // entidad_id as text, hence the invariant string parameter. Audit rows get a fixed
            // accion and RegistroAnterior = 1. The newest rows come first, and id breaks ties
            // between rows with the same date.
            using (IDbConnection c = Open()) return c.Query<PinCambio>(
                "SELECT id, usuario_id AS UsuarioId, actor_usuario_id AS ActorUsuarioId, actor_usuario AS ActorUsuario, accion, fecha, 0 AS RegistroAnterior FROM usuario_pin_eventos WHERE usuario_id=@usuarioId UNION ALL " +
                "SELECT a.id, @usuarioId AS UsuarioId, a.usuario_id AS ActorUsuarioId, u.usuario AS ActorUsuario, 'registro anterior' AS accion, a.fecha, 1 AS RegistroAnterior FROM auditoria a LEFT JOIN usuarios u ON u.id=a.usuario_id WHERE a.accion='usuario.pin' AND a.entidad='usuarios' AND a.entidad_id=@entidadId " +
                "ORDER BY fecha DESC, id DESC", new { usuarioId, entidadId = usuarioId.ToString(CultureInfo.InvariantCulture) }).AsList();
        }

        public void CambiarActivo(int usuarioId, bool activo)
        {
            using (IDbConnection c = Open()) {
                using (var tx = c.BeginTransaction()) {
                    // Deactivating or reactivating any account can change the administrator count,
                    // so it is checked the same way as in Actualizar.
                    int administradoresAntes = ContarAdministradores(c, tx);
                    // An unknown id updates no rows and raises no error.
                    c.Execute("UPDATE usuarios SET activo = @activo WHERE id = @usuarioId", new { usuarioId, activo = activo ? 1 : 0 }, tx);
                    AsegurarAdministradorRestante(c, tx, administradoresAntes);
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// The caller computes the attempt count and lockout end. This method only stores them.
        /// </summary>
        public void RegistrarIntentoLogin(int usuarioId, int intentosFallidos, DateTime? bloqueadoHasta)
        {
            using (IDbConnection c = Open())
                c.Execute("UPDATE usuarios SET intentos_fallidos = @intentosFallidos, bloqueado_hasta = @bloqueadoHasta WHERE id = @usuarioId",
                    new { usuarioId, intentosFallidos, bloqueadoHasta });
        }

        public void LimpiarIntentosLogin(int usuarioId)
        {
            using (IDbConnection c = Open())
                c.Execute("UPDATE usuarios SET intentos_fallidos = 0, bloqueado_hasta = NULL WHERE id = @usuarioId", new { usuarioId });
        }

        /// <summary>
        /// Permisos efectivos: los del rol, salvo los denegados al usuario, más los que se le conceden
        /// expresamente.
        /// </summary>
        public HashSet<string> ObtenerPermisos(int usuarioId)
        {
            // UNION removes duplicates, and the set compares keys ignoring case. A denial
            // overrides the role, and a grant adds a permission regardless of the role.
            using (IDbConnection c = Open()) {
                const string sql =
                    // Permisos del rol del usuario, salvo los denegados expresamente al usuario
                    "SELECT p.clave FROM permisos p " +
                    "JOIN rol_permisos rp ON rp.permiso_id = p.id " +
                    "JOIN usuarios u ON u.rol_id = rp.rol_id " +
                    "WHERE u.id = @usuarioId " +
                    "  AND NOT EXISTS (SELECT 1 FROM usuario_permisos up " +
                    "                  WHERE up.usuario_id = u.id AND up.permiso_id = p.id AND up.permitido = 0) " +
                    "UNION " +
                    // Excepciones que AGREGAN un permiso al usuario
                    "SELECT p.clave FROM permisos p " +
                    "JOIN usuario_permisos up ON up.permiso_id = p.id " +
                    "WHERE up.usuario_id = @usuarioId AND up.permitido = 1";
                return new HashSet<string>(c.Query<string>(sql, new { usuarioId }), StringComparer.OrdinalIgnoreCase);
            }
        }


        public List<Rol> ListarRoles()
        {
            using (IDbConnection c = Open())
                return c.Query<Rol>("SELECT id, nombre, descripcion FROM roles ORDER BY id").AsList();
        }

        public List<Permiso> ListarPermisos()
        {
            using (IDbConnection c = Open())
                return c.Query<Permiso>("SELECT id, clave, descripcion FROM permisos ORDER BY id").AsList();
        }

        public HashSet<string> ObtenerPermisosDeRol(int rolId)
        {
            using (IDbConnection c = Open())
                return new HashSet<string>(
                    c.Query<string>("SELECT p.clave FROM permisos p JOIN rol_permisos rp ON rp.permiso_id = p.id WHERE rp.rol_id = @rolId", new { rolId }),
                    StringComparer.OrdinalIgnoreCase);
        }

        public Dictionary<int, bool> ObtenerOverrides(int usuarioId)
        {
            // The key is permiso_id. The value is true for an explicit grant and false for an
            // explicit denial, and a missing key means the role's setting applies. Convert handles
            // the integer type the dynamic row returns.
            var d = new Dictionary<int, bool>();
            using (IDbConnection c = Open())
                foreach (var row in c.Query("SELECT permiso_id, permitido FROM usuario_permisos WHERE usuario_id = @usuarioId", new { usuarioId }))
                    d[Convert.ToInt32(row.permiso_id)] = Convert.ToInt32(row.permitido) == 1;
            return d;
        }

        public void EstablecerOverride(int usuarioId, int permisoId, bool? permitido)
        {
            using (IDbConnection c = Open())
            using (var tx = c.BeginTransaction()) {
                int administradoresAntes = ContarAdministradores(c, tx);
                // Passing null removes the override. The upsert relies on a unique constraint over
                // (usuario_id, permiso_id) for ON CONFLICT to apply.
                if (permitido == null)
                    c.Execute("DELETE FROM usuario_permisos WHERE usuario_id = @usuarioId AND permiso_id = @permisoId",
                        new { usuarioId, permisoId }, tx);
                else
                    c.Execute("INSERT INTO usuario_permisos (usuario_id, permiso_id, permitido) VALUES (@usuarioId, @permisoId, @valor) " +
                              "ON CONFLICT(usuario_id, permiso_id) DO UPDATE SET permitido = excluded.permitido",
                        new { usuarioId, permisoId, valor = permitido.Value ? 1 : 0 }, tx);
                AsegurarAdministradorRestante(c, tx, administradoresAntes);
                tx.Commit();
            }
        }

        private static int ContarAdministradores(IDbConnection c, IDbTransaction tx)
        {
            // This counts active users whose effective permissions include the key, using the same
            // grant/denial rule as ObtenerPermisos. If the key is missing from permisos, the join
            // is empty and the count is 0.
            const string sql = @"SELECT COUNT(*) FROM usuarios u JOIN permisos p ON p.clave = @permiso WHERE u.activo = 1 AND (EXISTS (SELECT 1 FROM usuario_permisos up WHERE up.usuario_id=u.id AND up.permiso_id=p.id AND up.permitido=1) OR (EXISTS (SELECT 1 FROM rol_permisos rp WHERE rp.rol_id=u.rol_id AND rp.permiso_id=p.id) AND NOT EXISTS (SELECT 1 FROM usuario_permisos up WHERE up.usuario_id=u.id AND up.permiso_id=p.id AND up.permitido=0)))";
            return c.ExecuteScalar<int>(sql, new { permiso = "usuarios.administrar" }, tx);
        }

        private static void AsegurarAdministradorRestante(IDbConnection c, IDbTransaction tx, int administradoresAntes)
        {
            // The check applies only when at least one administrator existed beforehand. A change
            // from 1 to 0 throws, while 0 to 0 passes.
            if (administradoresAntes > 0 && ContarAdministradores(c, tx) == 0)
                throw new InvalidOperationException("Debe quedar al menos una cuenta activa con permiso para administrar usuarios.");
        }
    }
}
