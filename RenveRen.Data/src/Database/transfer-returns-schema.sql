-- Devoluciones de traspasos (v13). Mismas reglas que transfers-schema.sql; DbInitializer agrega
-- el permiso traspasos.devolver después de este script.
-- document_id es el documento de la devolución; phase: draft|reserved|dispatched|cancelled.
CREATE TABLE IF NOT EXISTS transfer_return_links (
    document_id TEXT PRIMARY KEY NOT NULL,
    original_id TEXT NOT NULL,
    request_json TEXT NOT NULL,
    request_hash TEXT NOT NULL,
    phase TEXT NOT NULL DEFAULT 'draft'
);
