-- Stands in for the management server's database: the tables agent_gateway.php keeps its state in.
CREATE TABLE IF NOT EXISTS admins (
    id INT AUTO_INCREMENT PRIMARY KEY,
    username VARCHAR(64) NOT NULL UNIQUE,
    password_hash VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS operator_tokens (
    id CHAR(16) PRIMARY KEY,
    secret CHAR(64) NOT NULL,
    admin_id INT NOT NULL
);

CREATE TABLE IF NOT EXISTS hosts (
    hostname VARCHAR(255) PRIMARY KEY,
    agent_key CHAR(64) NULL,
    info MEDIUMTEXT NULL,
    support_id VARCHAR(32) NULL,
    support_password VARCHAR(255) NOT NULL DEFAULT '',
    last_seen DATETIME NULL,
    requesting_help TINYINT NOT NULL DEFAULT 0,
    software MEDIUMTEXT NULL,
    access_status VARCHAR(16) NOT NULL DEFAULT 'none',
    access_requester VARCHAR(255) NOT NULL DEFAULT '',
    access_reason VARCHAR(1000) NOT NULL DEFAULT '',
    access_token_hash CHAR(64) NULL
);

CREATE TABLE IF NOT EXISTS sessions (
    id INT AUTO_INCREMENT PRIMARY KEY,
    hostname VARCHAR(255) NOT NULL,
    requester VARCHAR(255) NOT NULL,
    token_hash CHAR(64) NOT NULL,
    ended_at DATETIME NULL
);

CREATE TABLE IF NOT EXISTS session_audits (
    id INT AUTO_INCREMENT PRIMARY KEY,
    host_id VARCHAR(255) NOT NULL,
    audit MEDIUMTEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS snapshots (
    id INT AUTO_INCREMENT PRIMARY KEY,
    session_id INT NOT NULL,
    host_id VARCHAR(255) NOT NULL,
    jpeg MEDIUMBLOB NOT NULL
);

CREATE TABLE IF NOT EXISTS logs (
    id INT AUTO_INCREMENT PRIMARY KEY,
    hostname VARCHAR(255) NOT NULL,
    level VARCHAR(16) NOT NULL,
    message TEXT NOT NULL,
    exception TEXT NULL,
    logged_at VARCHAR(40) NOT NULL
);

CREATE TABLE IF NOT EXISTS nonces (
    nonce VARCHAR(64) PRIMARY KEY
);
