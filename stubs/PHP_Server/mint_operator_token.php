<?php
// Stands in for the management server's operator-token issuing: run on the server as
// `php mint_operator_token.php <admin>`; prints a new token "id:secret" (16:64) for that admin,
// to paste into the Operator Token window.
if (PHP_SAPI !== 'cli') {
    exit;
}
require __DIR__ . '/api/db.php';
$q = $pdo->prepare('SELECT id FROM admins WHERE username = ?');
$q->execute([$argv[1] ?? '']);
$adminId = $q->fetchColumn();
if ($adminId === false) {
    fwrite(STDERR, "usage: php mint_operator_token.php <admin>  (an admin install.php created)\n");
    exit(1);
}
$id = bin2hex(random_bytes(8));
$secret = bin2hex(random_bytes(32));
$pdo->prepare('INSERT INTO operator_tokens (id, secret, admin_id) VALUES (?, ?, ?)')->execute([$id, $secret, $adminId]);
echo "$id:$secret\n";
