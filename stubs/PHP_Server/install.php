<?php
// Stands in for the management server's installer: creates the database, its tables and the first admin,
// when called with the token the deployer has just written to api/install_token.php (which it then deletes).
header('Content-Type: application/json');
$in = json_decode(file_get_contents('php://input'), true) ?? [];
$tokenFile = __DIR__ . '/api/install_token.php';
if (is_file($tokenFile)) {
    require $tokenFile;
}
// The Windows share deployer and the SSH deployer name the fields differently.
$token = $in['installToken'] ?? $in['install_token'] ?? '';
if (!defined('DA_INSTALL_TOKEN') || !hash_equals(DA_INSTALL_TOKEN, (string)$token)) {
    http_response_code(403);
    echo json_encode(['ok' => false, 'message' => 'No installation is expected with this token.']);
    exit;
}

$host = $in['host'] ?? $in['mysql_host'];
$port = (int)($in['port'] ?? $in['mysql_port']);
$user = $in['user'] ?? $in['mysql_user'];
$pass = $in['pass'] ?? $in['mysql_password'];
$db = $in['db'] ?? $in['database_name'];
$adminUser = $in['admin_user'] ?? $in['first_admin_user'];
$adminPass = $in['admin_pass'] ?? $in['first_admin_password'];

try {
    $pdo = new PDO("mysql:host=$host;port=$port;charset=utf8mb4", $user, $pass, [PDO::ATTR_ERRMODE => PDO::ERRMODE_EXCEPTION]);
    $name = '`' . str_replace('`', '``', $db) . '`';
    $pdo->exec("CREATE DATABASE IF NOT EXISTS $name CHARACTER SET utf8mb4");
    $pdo->exec("USE $name");
    foreach (explode(';', file_get_contents(__DIR__ . '/schema.sql')) as $statement) {
        if (trim($statement) !== '') {
            $pdo->exec($statement);
        }
    }
    $pdo->prepare('INSERT INTO admins (username, password_hash) VALUES (?, ?) ON DUPLICATE KEY UPDATE password_hash = VALUES(password_hash)')
        ->execute([$adminUser, password_hash($adminPass, PASSWORD_DEFAULT)]);
    unlink($tokenFile);
    echo json_encode(['ok' => true, 'message' => "Database $db and admin $adminUser are ready."]);
} catch (PDOException $e) {
    echo json_encode(['ok' => false, 'message' => $e->getMessage()]);
}
