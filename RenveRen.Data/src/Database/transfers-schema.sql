-- Traspasos entre sucursales (v12). Se ejecuta dentro de la transacción de la migración:
-- sólo IF NOT EXISTS / INSERT OR IGNORE. Sin FK a productos: el restablecimiento los borra.
CREATE TABLE IF NOT EXISTS transfer_state (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    account_id TEXT NOT NULL, business_id TEXT NOT NULL, branch_id TEXT NOT NULL,
    database_id TEXT NOT NULL, device_id TEXT NOT NULL,
    generation INTEGER NOT NULL DEFAULT 0,
    epoch TEXT NOT NULL,
    enabled INTEGER NOT NULL DEFAULT 0,
    local_stock_sequence INTEGER NOT NULL DEFAULT 0,
    server_ack_sequence INTEGER NOT NULL DEFAULT 0,
    sync_cursor INTEGER NOT NULL DEFAULT 0,
    blocked_reason TEXT
);

CREATE TABLE IF NOT EXISTS transfer_products (
    local_product_id INTEGER PRIMARY KEY,
    product_guid TEXT NOT NULL UNIQUE
);

-- direction: outgoing|incoming; payload es el documento en JSON.
CREATE TABLE IF NOT EXISTS transfer_documents (
    id TEXT PRIMARY KEY NOT NULL,
    source_branch_id TEXT NOT NULL, destination_branch_id TEXT NOT NULL,
    direction TEXT NOT NULL, state TEXT NOT NULL,
    payload TEXT NOT NULL, payload_hash TEXT NOT NULL, local_request_hash TEXT,
    created_utc TEXT NOT NULL, updated_utc TEXT NOT NULL,
    user_id INTEGER
);

CREATE TABLE IF NOT EXISTS transfer_lines (
    document_id TEXT NOT NULL REFERENCES transfer_documents(id),
    line_id INTEGER NOT NULL,
    source_product_guid TEXT NOT NULL,
    local_product_id INTEGER,
    product_name TEXT NOT NULL, barcode TEXT, unit TEXT NOT NULL,
    quantity TEXT NOT NULL,
    source_unit_cost TEXT NOT NULL DEFAULT '0',
    received_quantity TEXT NOT NULL DEFAULT '0',
    PRIMARY KEY (document_id, line_id)
);

CREATE TABLE IF NOT EXISTS transfer_mappings (
    source_branch_id TEXT NOT NULL, source_product_guid TEXT NOT NULL,
    local_product_id INTEGER NOT NULL,
    confirmed_user_id INTEGER, confirmed_utc TEXT,
    PRIMARY KEY (source_branch_id, source_product_guid)
);

-- operation_type: dispatch|receipt (receipt_id es NULL en un despacho).
CREATE TABLE IF NOT EXISTS transfer_outbox (
    operation_id TEXT PRIMARY KEY NOT NULL,
    operation_type TEXT NOT NULL, document_id TEXT NOT NULL, receipt_id TEXT,
    payload TEXT NOT NULL, payload_hash TEXT NOT NULL, request_hash TEXT,
    local_sequence INTEGER NOT NULL,
    created_utc TEXT NOT NULL,
    acknowledged INTEGER NOT NULL DEFAULT 0
);

-- phase: prepared|reserved|applied|acked|rejected; local_sequence se asigna al aplicarla.
CREATE TABLE IF NOT EXISTS transfer_receipts (
    id TEXT PRIMARY KEY NOT NULL,
    document_id TEXT NOT NULL,
    payload TEXT NOT NULL, payload_hash TEXT NOT NULL,
    phase TEXT NOT NULL,
    local_sequence INTEGER,
    user_id INTEGER NOT NULL,
    created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS transfer_receipt_lines (
    receipt_id TEXT NOT NULL REFERENCES transfer_receipts(id),
    line_id INTEGER NOT NULL,
    local_product_id INTEGER NOT NULL,
    quantity TEXT NOT NULL,
    PRIMARY KEY (receipt_id, line_id)
);

INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES
    ('traspasos.ver', 'Ver traspasos entre sucursales'),
    ('traspasos.enviar', 'Enviar mercancía a otra sucursal'),
    ('traspasos.recibir', 'Recibir mercancía de otra sucursal'),
    ('traspasos.configurar', 'Configurar los traspasos entre sucursales');
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT 1, id FROM permisos WHERE clave IN ('traspasos.ver', 'traspasos.enviar', 'traspasos.recibir', 'traspasos.configurar');
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT 2, id FROM permisos WHERE clave IN ('traspasos.ver', 'traspasos.enviar', 'traspasos.recibir');
