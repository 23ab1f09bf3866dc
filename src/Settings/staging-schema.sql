-- Staging database of the data importer: imports' configurations, filing categories and their
-- mapping, metadata and their mapping, documents with their metadata values, errors and comments.
CREATE TABLE IF NOT EXISTS configuration (
    id INT AUTO_INCREMENT PRIMARY KEY,
    import_id INT NOT NULL UNIQUE,
    config_type VARCHAR(100) NOT NULL,
    serialized_config LONGTEXT NOT NULL
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS filing_category (
    id INT AUTO_INCREMENT PRIMARY KEY,
    import_id INT NOT NULL,
    id_dms VARCHAR(1024) NOT NULL,
    KEY (import_id)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS mapping_filing_category (
    id INT AUTO_INCREMENT PRIMARY KEY,
    id_source INT NOT NULL,
    id_portal INT NOT NULL,
    KEY (id_source),
    KEY (id_portal)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS metadata (
    id INT AUTO_INCREMENT PRIMARY KEY,
    import_id INT NOT NULL,
    id_filing_category INT NOT NULL,
    id_dms VARCHAR(1024) NOT NULL,
    is_mandatory TINYINT(1) NULL,
    settings TEXT NULL,
    metadata_type INT NULL,
    KEY (import_id)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS mapping_metadata (
    id INT AUTO_INCREMENT PRIMARY KEY,
    id_metadata_portal INT NOT NULL,
    id_metadata_source INT NOT NULL
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS document (
    id INT AUTO_INCREMENT PRIMARY KEY,
    import_id INT NOT NULL,
    id_source VARCHAR(255) NOT NULL,
    name VARCHAR(1024) NULL,
    extension VARCHAR(64) NULL,
    path VARCHAR(2048) NULL,
    id_filing_category INT NULL,
    creation_date DATETIME(3) NULL,
    modification_date DATETIME(3) NULL,
    import_date DATETIME NULL,
    import_status INT NULL,
    parent_id INT NULL,
    version INT NULL,
    KEY (import_id, id_source),
    KEY (parent_id)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS document_metadata (
    id INT AUTO_INCREMENT PRIMARY KEY,
    id_document INT NOT NULL,
    id_metadata INT NOT NULL,
    value TEXT NULL,
    KEY (id_document)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS document_error (
    id INT AUTO_INCREMENT PRIMARY KEY,
    id_document INT NOT NULL,
    message TEXT NOT NULL,
    KEY (id_document)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS document_comment (
    id INT AUTO_INCREMENT PRIMARY KEY,
    id_document INT NOT NULL,
    comment TEXT NULL,
    KEY (id_document)
) CHARACTER SET utf8mb4;
