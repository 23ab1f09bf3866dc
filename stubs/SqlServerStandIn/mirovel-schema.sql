-- Data schema of the SQL Server stand-in (stubs/SqlServerStandIn): the Mirovel DMS tables it serves,
-- kept in the MariaDB database DOCUMENT. Current documents have doc_version = ''; an older version
-- has doc_version '1', '2', ... and doc_verparentid = the current document's doc_docid.

CREATE TABLE IF NOT EXISTS doc_documents (
    doc_docid VARCHAR(64) NOT NULL PRIMARY KEY,
    doc_root VARCHAR(512),
    doc_path VARCHAR(1024),
    doc_name VARCHAR(512),
    doc_ext VARCHAR(32),
    doc_creationdate DATETIME(3),
    doc_updatedate DATETIME(3) NULL,
    doc_version VARCHAR(32) NOT NULL DEFAULT '',
    doc_verparentid VARCHAR(64) NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS doc_variable (
    var_docid VARCHAR(64),
    var_name VARCHAR(255),
    var_value TEXT NULL,
    var_num DECIMAL(18,4) NULL,
    var_date DATETIME(3) NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS doc_comment (
    com_docid VARCHAR(64),
    com_info LONGTEXT
) DEFAULT CHARSET=utf8mb4;
