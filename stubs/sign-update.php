<?php
// Stands in for the maker's release signing: signs an update manifest with this project's release key
// (its public half and the signed text are in ElraVel.Core.UpdateVerifier), puts the installer where
// the manifest's URL points under PHP_Server (served by the gateway's web server), and writes
// PHP_Server/update/manifest.json, which agent_gateway.php's update_manifest action serves.
// Usage: php sign-update.php <version> <installer file> <notes> <url, e.g. http://host:port/update/ElraVelSetup.exe>
if ($argc !== 5) {
    fwrite(STDERR, "usage: php sign-update.php <version> <installer> <notes> <url>\n");
    exit(1);
}
[, $version, $installer, $notes, $url] = $argv;

$releaseKey = <<<'KEY'
-----BEGIN PRIVATE KEY-----
MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgz6JF1fFrUea3A0GO
JMEtfJK+r47If/SxhBQmtGFQmjShRANCAAQlczzGj5PQmsuBaUzHgpKTqYYOjoKP
yTETSp6XM54b1uU3thaqtRKiPZ0a3Hyi89VpC78HFfziPwWqqg8+7GOz
-----END PRIVATE KEY-----
KEY;

$target = __DIR__ . '/PHP_Server' . parse_url($url, PHP_URL_PATH);
@mkdir(dirname($target), 0755, true);
copy($installer, $target) or exit(1);
$sha256 = hash_file('sha256', $target);

openssl_sign(implode("\n", ['elravel-update-v1', $version, $url, $sha256, $notes]), $signature, $releaseKey, OPENSSL_ALGO_SHA256) or exit(1);

$manifest = __DIR__ . '/PHP_Server/update/manifest.json';
@mkdir(dirname($manifest), 0755, true);
file_put_contents($manifest, json_encode(['version' => $version, 'url' => $url, 'sha256' => $sha256,
    'notes' => $notes, 'signature' => base64_encode($signature)], JSON_PRETTY_PRINT | JSON_UNESCAPED_SLASHES) . "\n");
echo "$manifest\n";
