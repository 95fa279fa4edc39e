-- Esquema base de RenveRen. Se ejecuta completo en cada arranque, antes de las migraciones:
-- sólo IF NOT EXISTS / INSERT OR IGNORE; nunca fija user_version ni crea lo que agrega una migración.
-- Importes y cantidades se guardan como TEXT; booleanos como INTEGER 0/1; fechas como TEXT.

CREATE TABLE IF NOT EXISTS configuracion (clave TEXT PRIMARY KEY NOT NULL, valor TEXT);

CREATE TABLE IF NOT EXISTS usuarios (
    id INTEGER PRIMARY KEY AUTOINCREMENT, nombre TEXT NOT NULL, usuario TEXT NOT NULL UNIQUE,
    password_hash TEXT NOT NULL, salt TEXT NOT NULL, pin_hash TEXT,
    rol_id INTEGER NOT NULL REFERENCES roles(id), activo INTEGER NOT NULL DEFAULT 1, fecha_creacion TEXT NOT NULL,
    intentos_fallidos INTEGER NOT NULL DEFAULT 0, bloqueado_hasta TEXT);

CREATE TABLE IF NOT EXISTS productos (
    id INTEGER PRIMARY KEY AUTOINCREMENT, codigo_barras TEXT, clave TEXT, nombre TEXT NOT NULL,
    categoria_id INTEGER REFERENCES categorias(id),
    costo TEXT NOT NULL DEFAULT '0', precio_venta TEXT NOT NULL DEFAULT '0', precio_mayoreo TEXT,
    existencia TEXT NOT NULL DEFAULT '0', stock_minimo TEXT NOT NULL DEFAULT '0',
    unidad TEXT NOT NULL DEFAULT 'pieza', imagen_path TEXT, activo INTEGER NOT NULL DEFAULT 1,
    fecha_creacion TEXT NOT NULL, fecha_modificacion TEXT NOT NULL,
    clave_prod_serv TEXT, clave_unidad TEXT, nombre_unidad_sat TEXT, objeto_impuesto TEXT,
    iva_tasa TEXT, ieps_tasa TEXT, retencion_iva_tasa TEXT, retencion_isr_tasa TEXT,
    fiscal_validado INTEGER NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS ventas (
    id INTEGER PRIMARY KEY AUTOINCREMENT, folio TEXT NOT NULL UNIQUE, fecha TEXT NOT NULL,
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id), caja_sesion_id INTEGER NOT NULL REFERENCES caja_sesiones(id),
    subtotal TEXT NOT NULL DEFAULT '0', descuento TEXT NOT NULL DEFAULT '0',
    impuesto TEXT NOT NULL DEFAULT '0', total TEXT NOT NULL DEFAULT '0',
    estado TEXT NOT NULL DEFAULT 'completada', motivo_cancelacion TEXT, usuario_cancela_id INTEGER REFERENCES usuarios(id),
    cliente_id INTEGER REFERENCES clientes(id), receptor_rfc TEXT, receptor_nombre_fiscal TEXT,
    receptor_regimen_fiscal TEXT, receptor_codigo_postal TEXT, receptor_uso_cfdi TEXT, receptor_correo TEXT,
    forma_pago_sat TEXT, metodo_pago_sat TEXT, moneda_sat TEXT, exportacion_sat TEXT);

CREATE TABLE IF NOT EXISTS roles (id INTEGER PRIMARY KEY, nombre TEXT NOT NULL, descripcion TEXT);

CREATE TABLE IF NOT EXISTS permisos (
    id INTEGER PRIMARY KEY AUTOINCREMENT, clave TEXT NOT NULL UNIQUE, descripcion TEXT);

CREATE TABLE IF NOT EXISTS rol_permisos (
    rol_id INTEGER NOT NULL REFERENCES roles(id), permiso_id INTEGER NOT NULL REFERENCES permisos(id),
    PRIMARY KEY (rol_id, permiso_id));

CREATE TABLE IF NOT EXISTS usuario_permisos (
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id), permiso_id INTEGER NOT NULL REFERENCES permisos(id),
    permitido INTEGER NOT NULL, PRIMARY KEY (usuario_id, permiso_id));

CREATE TABLE IF NOT EXISTS categorias (
    id INTEGER PRIMARY KEY AUTOINCREMENT, nombre TEXT NOT NULL, activo INTEGER NOT NULL DEFAULT 1);

CREATE TABLE IF NOT EXISTS proveedores (
    id INTEGER PRIMARY KEY AUTOINCREMENT, nombre TEXT NOT NULL, contacto TEXT, telefono TEXT,
    direccion TEXT, notas TEXT, activo INTEGER NOT NULL DEFAULT 1);

CREATE TABLE IF NOT EXISTS clientes (
    id INTEGER PRIMARY KEY AUTOINCREMENT, nombre TEXT NOT NULL, telefono TEXT, correo TEXT, notas TEXT,
    activo INTEGER NOT NULL DEFAULT 1, rfc TEXT, nombre_fiscal TEXT, regimen_fiscal TEXT,
    codigo_postal_fiscal TEXT, uso_cfdi_predeterminado TEXT, correo_facturacion TEXT);

CREATE TABLE IF NOT EXISTS caja_sesiones (
    id INTEGER PRIMARY KEY AUTOINCREMENT, usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    fecha_apertura TEXT NOT NULL, monto_inicial TEXT NOT NULL DEFAULT '0', fecha_cierre TEXT,
    estado TEXT NOT NULL DEFAULT 'abierta');

CREATE TABLE IF NOT EXISTS detalle_ventas (
    id INTEGER PRIMARY KEY AUTOINCREMENT, venta_id INTEGER NOT NULL REFERENCES ventas(id),
    producto_id INTEGER REFERENCES productos(id), descripcion TEXT,
    cantidad TEXT NOT NULL DEFAULT '0', precio_unitario TEXT NOT NULL DEFAULT '0',
    descuento TEXT NOT NULL DEFAULT '0', subtotal TEXT NOT NULL DEFAULT '0', costo_unitario TEXT NOT NULL DEFAULT '0',
    clave_prod_serv TEXT, clave_unidad TEXT, nombre_unidad_sat TEXT, objeto_impuesto TEXT,
    iva_tasa TEXT, ieps_tasa TEXT, retencion_iva_tasa TEXT, retencion_isr_tasa TEXT, base_fiscal TEXT,
    iva_importe TEXT, ieps_importe TEXT, retencion_iva_importe TEXT, retencion_isr_importe TEXT,
    promocion_id INTEGER, promocion_nombre TEXT, promocion_tipo TEXT,
    promocion_veces INTEGER NOT NULL DEFAULT 0, promocion_descuento TEXT NOT NULL DEFAULT '0');

CREATE TABLE IF NOT EXISTS pagos_venta (
    id INTEGER PRIMARY KEY AUTOINCREMENT, venta_id INTEGER NOT NULL REFERENCES ventas(id),
    metodo TEXT NOT NULL, monto TEXT NOT NULL DEFAULT '0');

CREATE TABLE IF NOT EXISTS movimientos_caja (
    id INTEGER PRIMARY KEY AUTOINCREMENT, caja_sesion_id INTEGER NOT NULL REFERENCES caja_sesiones(id),
    tipo TEXT NOT NULL, monto TEXT NOT NULL DEFAULT '0', motivo TEXT,
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id), fecha TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS cortes_caja (
    id INTEGER PRIMARY KEY AUTOINCREMENT, caja_sesion_id INTEGER NOT NULL REFERENCES caja_sesiones(id),
    fecha TEXT NOT NULL, total_ventas TEXT NOT NULL DEFAULT '0', total_efectivo TEXT NOT NULL DEFAULT '0',
    total_tarjeta TEXT NOT NULL DEFAULT '0', total_transferencia TEXT NOT NULL DEFAULT '0',
    efectivo_esperado TEXT NOT NULL DEFAULT '0', efectivo_real TEXT NOT NULL DEFAULT '0',
    diferencia TEXT NOT NULL DEFAULT '0', usuario_id INTEGER NOT NULL REFERENCES usuarios(id));

-- tipo: entrada|salida|ajuste|venta|compra|traspaso_salida|traspaso_entrada; cantidad con signo.
CREATE TABLE IF NOT EXISTS inventario_movimientos (
    id INTEGER PRIMARY KEY AUTOINCREMENT, producto_id INTEGER NOT NULL REFERENCES productos(id),
    tipo TEXT NOT NULL, cantidad TEXT NOT NULL, existencia_resultante TEXT NOT NULL, motivo TEXT, referencia TEXT,
    usuario_id INTEGER REFERENCES usuarios(id), fecha TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS compras (
    id INTEGER PRIMARY KEY AUTOINCREMENT, proveedor_id INTEGER REFERENCES proveedores(id), fecha TEXT NOT NULL,
    total TEXT NOT NULL DEFAULT '0', usuario_id INTEGER NOT NULL REFERENCES usuarios(id), nota TEXT);

CREATE TABLE IF NOT EXISTS detalle_compras (
    id INTEGER PRIMARY KEY AUTOINCREMENT, compra_id INTEGER NOT NULL REFERENCES compras(id),
    producto_id INTEGER NOT NULL REFERENCES productos(id), cantidad TEXT NOT NULL DEFAULT '0',
    costo_unitario TEXT NOT NULL DEFAULT '0', subtotal TEXT NOT NULL DEFAULT '0');

CREATE TABLE IF NOT EXISTS pendientes (
    id INTEGER PRIMARY KEY AUTOINCREMENT, numero INTEGER NOT NULL DEFAULT 0,
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id), fecha TEXT NOT NULL, etiqueta TEXT,
    descuento_general TEXT NOT NULL DEFAULT '0');

CREATE TABLE IF NOT EXISTS pendientes_detalle (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    pendiente_id INTEGER NOT NULL REFERENCES pendientes(id) ON DELETE CASCADE,
    producto_id INTEGER REFERENCES productos(id), codigo_barras TEXT, descripcion TEXT,
    cantidad TEXT NOT NULL DEFAULT '0', precio_unitario TEXT NOT NULL DEFAULT '0',
    precio_normal TEXT NOT NULL DEFAULT '0', precio_mayoreo TEXT, mayoreo INTEGER NOT NULL DEFAULT 0,
    descuento TEXT NOT NULL DEFAULT '0', unidad TEXT, imagen_path TEXT, producto_fecha_modificacion TEXT,
    es_promocion INTEGER NOT NULL DEFAULT 0, promocion_descuento TEXT NOT NULL DEFAULT '0');

CREATE TABLE IF NOT EXISTS promociones (
    id INTEGER PRIMARY KEY AUTOINCREMENT, nombre TEXT NOT NULL,
    producto_id INTEGER NOT NULL REFERENCES productos(id), precio_promo TEXT NOT NULL DEFAULT '0',
    activa INTEGER NOT NULL DEFAULT 1, desde TEXT, hasta TEXT, tipo TEXT NOT NULL DEFAULT 'precio');

CREATE TABLE IF NOT EXISTS auditoria (
    id INTEGER PRIMARY KEY AUTOINCREMENT, usuario_id INTEGER REFERENCES usuarios(id), accion TEXT NOT NULL,
    entidad TEXT, entidad_id TEXT, detalle TEXT, fecha TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS fiscal_comprobantes (
    id INTEGER PRIMARY KEY AUTOINCREMENT, venta_id INTEGER REFERENCES ventas(id),
    folio_local TEXT, serie TEXT, folio TEXT, tipo_comprobante TEXT NOT NULL, ambiente TEXT NOT NULL,
    proveedor TEXT NOT NULL, proveedor_documento_id TEXT, uuid TEXT, estado TEXT NOT NULL,
    idempotencia_clave TEXT NOT NULL, solicitud_hash TEXT NOT NULL, payload_hash TEXT NOT NULL,
    version_cfdi TEXT NOT NULL, fecha_creacion TEXT NOT NULL, fecha_actualizacion TEXT NOT NULL,
    fecha_emision TEXT, fecha_timbrado TEXT, fecha_cancelacion_solicitud TEXT, fecha_cancelacion TEXT,
    creado_por_usuario_id INTEGER REFERENCES usuarios(id),
    emisor_rfc TEXT, emisor_nombre TEXT, emisor_regimen_fiscal TEXT, lugar_expedicion TEXT,
    receptor_rfc TEXT, receptor_nombre TEXT, receptor_regimen_fiscal TEXT, receptor_codigo_postal TEXT,
    receptor_uso_cfdi TEXT, receptor_correo TEXT, forma_pago TEXT, metodo_pago TEXT,
    moneda TEXT NOT NULL, tipo_cambio TEXT, exportacion TEXT NOT NULL,
    subtotal TEXT NOT NULL DEFAULT '0', descuento TEXT NOT NULL DEFAULT '0',
    total_impuestos_trasladados TEXT NOT NULL DEFAULT '0', total_impuestos_retenidos TEXT NOT NULL DEFAULT '0',
    total TEXT NOT NULL DEFAULT '0', conceptos_json TEXT NOT NULL,
    codigo_error TEXT, mensaje_error TEXT, motivo_cancelacion TEXT, uuid_sustituto TEXT,
    es_global INTEGER NOT NULL DEFAULT 0, periodicidad TEXT, meses TEXT, anio INTEGER,
    UNIQUE (ambiente, idempotencia_clave));

CREATE TABLE IF NOT EXISTS fiscal_operaciones (
    id INTEGER PRIMARY KEY AUTOINCREMENT, comprobante_id INTEGER NOT NULL REFERENCES fiscal_comprobantes(id),
    tipo TEXT NOT NULL, estado TEXT NOT NULL DEFAULT 'pendiente', idempotencia_clave TEXT NOT NULL UNIQUE,
    solicitud_json TEXT NOT NULL DEFAULT '{}', respuesta_json TEXT, proveedor_operacion_id TEXT,
    intentos INTEGER NOT NULL DEFAULT 0, disponible_desde TEXT NOT NULL, bloqueada_por TEXT, bloqueada_hasta TEXT,
    codigo_error TEXT, mensaje_error TEXT, fecha_creacion TEXT NOT NULL, fecha_actualizacion TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS fiscal_eventos (
    id INTEGER PRIMARY KEY AUTOINCREMENT, comprobante_id INTEGER NOT NULL REFERENCES fiscal_comprobantes(id),
    operacion_id INTEGER REFERENCES fiscal_operaciones(id), usuario_id INTEGER REFERENCES usuarios(id),
    tipo TEXT NOT NULL, detalle TEXT, datos_json TEXT, fecha TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS fiscal_relaciones (
    id INTEGER PRIMARY KEY AUTOINCREMENT, comprobante_id INTEGER NOT NULL REFERENCES fiscal_comprobantes(id),
    tipo TEXT NOT NULL, venta_id INTEGER REFERENCES ventas(id),
    comprobante_relacionado_id INTEGER REFERENCES fiscal_comprobantes(id), uuid_relacionado TEXT,
    tipo_relacion_cfdi TEXT, activa INTEGER NOT NULL DEFAULT 1, fecha_creacion TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS fiscal_archivos (
    id INTEGER PRIMARY KEY AUTOINCREMENT, comprobante_id INTEGER NOT NULL REFERENCES fiscal_comprobantes(id),
    tipo TEXT NOT NULL, nombre TEXT, mime_type TEXT, contenido BLOB, comprimido INTEGER NOT NULL DEFAULT 0,
    ruta_cache TEXT, sha256 TEXT NOT NULL, fecha_creacion TEXT NOT NULL, UNIQUE (comprobante_id, tipo));

CREATE TABLE IF NOT EXISTS acceso_perfiles (
    usuario_id INTEGER PRIMARY KEY REFERENCES usuarios(id), cuenta_id TEXT NOT NULL,
    certificado TEXT, recordar_despues TEXT);

-- tipo: email|reset|shared-email; contexto en JSON; vence en segundos Unix.
CREATE TABLE IF NOT EXISTS acceso_solicitudes (
    id TEXT PRIMARY KEY NOT NULL, usuario_id INTEGER NOT NULL REFERENCES usuarios(id), tipo TEXT NOT NULL,
    contexto TEXT NOT NULL, correo TEXT, credencial TEXT NOT NULL, certificado TEXT,
    vence INTEGER NOT NULL, maquina TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS acceso_codigos (
    id INTEGER PRIMARY KEY AUTOINCREMENT, usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    hash TEXT NOT NULL, usado INTEGER NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS acceso_avisos (id TEXT PRIMARY KEY NOT NULL, autorizacion TEXT NOT NULL);

-- Índices sólo sobre columnas que existen desde la primera versión de cada tabla.
CREATE INDEX IF NOT EXISTS ix_productos_codigo_barras ON productos(codigo_barras);
CREATE INDEX IF NOT EXISTS ix_ventas_fecha ON ventas(fecha);
CREATE INDEX IF NOT EXISTS ix_ventas_caja_sesion ON ventas(caja_sesion_id);
CREATE INDEX IF NOT EXISTS ix_detalle_ventas_venta ON detalle_ventas(venta_id);
CREATE INDEX IF NOT EXISTS ix_pagos_venta_venta ON pagos_venta(venta_id);
CREATE INDEX IF NOT EXISTS ix_movimientos_caja_sesion ON movimientos_caja(caja_sesion_id);
CREATE INDEX IF NOT EXISTS ix_inventario_movimientos_producto ON inventario_movimientos(producto_id);
CREATE INDEX IF NOT EXISTS ix_detalle_compras_compra ON detalle_compras(compra_id);
CREATE INDEX IF NOT EXISTS ix_pendientes_detalle_pendiente ON pendientes_detalle(pendiente_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_comprobantes_venta ON fiscal_comprobantes(venta_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_operaciones_cola ON fiscal_operaciones(estado, disponible_desde);
CREATE INDEX IF NOT EXISTS ix_fiscal_eventos_comprobante ON fiscal_eventos(comprobante_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_relaciones_comprobante ON fiscal_relaciones(comprobante_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_relaciones_venta ON fiscal_relaciones(venta_id);

INSERT OR IGNORE INTO configuracion (clave, valor) VALUES
    ('folio.prefijo', 'V'), ('folio.consecutivo', '1'), ('sistema.producto', 'renveren-pos');

INSERT OR IGNORE INTO roles (id, nombre, descripcion) VALUES
    (1, 'Administrador', 'Acceso completo al sistema'),
    (2, 'Supervisor', 'Ventas, caja, inventario, compras, reportes, facturación y traspasos'),
    (3, 'Cajero', 'Ventas y caja');

INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES
    ('venta.cancelar', 'Cancelar ventas'),
    ('venta.descuento', 'Aplicar descuentos en la venta'),
    ('productos.administrar', 'Crear y modificar productos y categorías'),
    ('producto.eliminar', 'Dar de baja productos'),
    ('inventario.ajustar', 'Ajustar existencias de inventario'),
    ('caja.salida', 'Registrar entradas y salidas de efectivo'),
    ('caja.corte', 'Realizar el corte de caja'),
    ('usuarios.administrar', 'Administrar usuarios y permisos'),
    ('configuracion.editar', 'Modificar la configuración del negocio'),
    ('reportes.ver', 'Ver reportes'),
    ('respaldo.administrar', 'Crear y restaurar respaldos'),
    ('compras.administrar', 'Registrar compras'),
    ('proveedores.administrar', 'Administrar proveedores'),
    ('facturacion.ver', 'Ver comprobantes fiscales'),
    ('facturacion.emitir', 'Emitir facturas electrónicas'),
    ('facturacion.cancelar', 'Cancelar facturas electrónicas'),
    ('facturacion.configurar', 'Configurar la facturación electrónica'),
    ('traspasos.ver', 'Ver traspasos entre sucursales'),
    ('traspasos.devolver', 'Devolver mercancía recibida entre sucursales'),
    ('traspasos.enviar', 'Enviar mercancía a otra sucursal'),
    ('traspasos.recibir', 'Recibir mercancía de otra sucursal'),
    ('traspasos.configurar', 'Configurar los traspasos entre sucursales');

-- El administrador recibe todos los permisos en cada arranque.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id) SELECT 1, id FROM permisos;

-- Permisos iniciales de Supervisor y Cajero, sólo mientras ningún otro rol tenga permisos.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
SELECT b.column1, p.id
FROM (VALUES
    (2, 'venta.cancelar'), (2, 'venta.descuento'), (2, 'productos.administrar'), (2, 'inventario.ajustar'),
    (2, 'caja.salida'), (2, 'caja.corte'), (2, 'reportes.ver'), (2, 'compras.administrar'),
    (2, 'proveedores.administrar'), (2, 'facturacion.ver'), (2, 'facturacion.emitir'),
    (2, 'traspasos.ver'), (2, 'traspasos.enviar'), (2, 'traspasos.recibir'), (2, 'traspasos.devolver'),
    (3, 'caja.salida'), (3, 'caja.corte'), (3, 'facturacion.ver')) AS b
JOIN permisos p ON p.clave = b.column2
WHERE NOT EXISTS (SELECT 1 FROM rol_permisos WHERE rol_id <> 1);
