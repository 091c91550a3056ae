<?php
// Stands in for the management server's agent gateway: answers every action ApiService sends, after
// checking the v2 HMAC signature (ApiSignature) against the shared secret, a host's agent key or an
// operator token. State is kept in MariaDB (schema.sql).
require __DIR__ . '/db.php';
require __DIR__ . '/agent_secret.php';

header('Content-Type: application/json');

function answer(array $envelope, int $status = 200): never
{
    http_response_code($status);
    echo json_encode($envelope);
    exit;
}

function refuse(int $status, string $message): never
{
    answer(['success' => false, 'message' => $message], $status);
}

$action = $_GET['action'] ?? '';
$body = file_get_contents('php://input');
$in = json_decode($body, true) ?? [];

// Who signed: an operator token, a host's agent key, or the shared secret.
$operatorId = $_SERVER['HTTP_X_API_OPERATOR'] ?? null;
$hostname = $_SERVER['HTTP_X_API_HOST'] ?? null;
$operator = null;
if ($operatorId !== null) {
    $q = $pdo->prepare('SELECT o.secret, a.username FROM operator_tokens o JOIN admins a ON a.id = o.admin_id WHERE o.id = ?');
    $q->execute([$operatorId]);
    $row = $q->fetch();
    $secret = $row['secret'] ?? null;
    $operator = $row['username'] ?? null;
} elseif ($hostname !== null) {
    $q = $pdo->prepare('SELECT agent_key FROM hosts WHERE hostname = ?');
    $q->execute([$hostname]);
    $secret = $q->fetchColumn() ?: null;
} else {
    $secret = AGENT_API_SECRET;
}
if ($secret === null) {
    refuse(401, 'Unknown credential.');
}

$timestamp = $_SERVER['HTTP_X_API_TIMESTAMP'] ?? '';
if (abs(time() - (int)$timestamp) > 300) {
    refuse(401, 'Timestamp outside the allowed clock skew.');
}

// Canonical query: parameters sorted by name then value, each RFC 3986 encoded.
$pairs = [];
foreach (explode('&', $_SERVER['QUERY_STRING'] ?? '') as $part) {
    if ($part !== '') {
        [$key, $value] = array_pad(explode('=', $part, 2), 2, '');
        $pairs[] = [rawurldecode($key), rawurldecode($value)];
    }
}
usort($pairs, fn($a, $b) => strcmp($a[0], $b[0]) ?: strcmp($a[1], $b[1]));
$canonical = implode('&', array_map(fn($p) => rawurlencode($p[0]) . '=' . rawurlencode($p[1]), $pairs));

$nonce = $_SERVER['HTTP_X_API_NONCE'] ?? '';
$expected = hash_hmac('sha256', implode("\n", [
    'v2', $_SERVER['REQUEST_METHOD'], $timestamp, $nonce, $canonical, hash('sha256', $body)
]), $secret);
if (!hash_equals($expected, $_SERVER['HTTP_X_API_SIGNATURE'] ?? '')) {
    refuse(401, 'Bad signature.');
}

$operatorAction = in_array($action, ['hosts', 'host_software', 'host_logs', 'connect', 'access_request'], true);
if ($operatorAction && $operatorId === null) {
    refuse(403, 'This action needs an operator token.');
}
if (!$operatorAction && $operatorId !== null) {
    refuse(403, 'An operator token does not make machine calls.');
}

try {
    $pdo->prepare('INSERT INTO nonces (nonce) VALUES (?)')->execute([$nonce]);
} catch (PDOException $e) {
    refuse(401, 'Nonce already used.');
}

switch ($action) {
    case 'ping':
        answer(['success' => true, 'message' => 'pong']);

    case 'enroll':
        $q = $pdo->prepare('SELECT agent_key FROM hosts WHERE hostname = ?');
        $q->execute([$in['hostname']]);
        if ($q->fetchColumn()) {
            answer(['success' => false, 'pendingApproval' => true, 'message' => 'This host already has a key.']);
        }
        $key = bin2hex(random_bytes(32));
        $pdo->prepare('INSERT INTO hosts (hostname, agent_key) VALUES (?, ?) ON DUPLICATE KEY UPDATE agent_key = VALUES(agent_key)')
            ->execute([$in['hostname'], $key]);
        answer(['success' => true, 'agentKey' => $key]);

    case 'sync':
        $pdo->prepare('INSERT INTO hosts (hostname, info, support_id, support_password, last_seen) VALUES (?, ?, ?, ?, UTC_TIMESTAMP())
            ON DUPLICATE KEY UPDATE info = VALUES(info), support_id = VALUES(support_id),
            support_password = VALUES(support_password), last_seen = VALUES(last_seen)')
            ->execute([$in['hostname'], $body, $in['supportID'] ?? '', $in['supportPassword'] ?? '']);
        answer(['success' => true]);

    case 'software':
        $pdo->prepare('INSERT INTO hosts (hostname, software) VALUES (?, ?) ON DUPLICATE KEY UPDATE software = VALUES(software)')
            ->execute([$in['hostname'], json_encode($in['software'])]);
        answer(['success' => true]);

    case 'logs':
        $q = $pdo->prepare('INSERT INTO logs (hostname, level, message, exception, logged_at) VALUES (?, ?, ?, ?, ?)');
        foreach ($in as $entry) {
            $q->execute([$entry['hostname'], $entry['level'], $entry['message'], $entry['exception'] ?? null, $entry['timestamp']]);
        }
        answer(['success' => true]);

    case 'help':
        $pdo->prepare('INSERT INTO hosts (hostname, requesting_help) VALUES (?, ?) ON DUPLICATE KEY UPDATE requesting_help = VALUES(requesting_help)')
            ->execute([$in['hostname'], (int)$in['isRequesting']]);
        answer(['success' => true]);

    case 'hosts':
        // What the host published in sync, less its password, plus what the server knows about it.
        $published = array_flip(['hostname', 'ipAddress', 'model', 'agentVersion', 'unattendedEnabled', 'supportID',
            'certThumbprint', 'cpuCores', 'cpuName', 'ramTotalGB', 'ramFreeGB', 'osName', 'osVersion',
            'osArchitecture', 'macAddress', 'diskSystemTotalGB', 'diskSystemFreeGB']);
        $rows = $pdo->query('SELECT info, requesting_help, last_seen, last_seen > UTC_TIMESTAMP() - INTERVAL 2 MINUTE AS online
            FROM hosts WHERE info IS NOT NULL ORDER BY hostname')->fetchAll();
        answer(['success' => true, 'data' => array_map(function ($row) use ($published) {
            $info = json_decode($row['info'], true);
            return array_intersect_key($info, $published) + [
                'name' => ($info['friendlyName'] ?? '') ?: $info['hostname'],
                'loggedInUser' => $info['currentUser'] ?? '',
                'status' => $row['online'] ? 'online' : 'offline',
                'isRequestingHelp' => (bool)$row['requesting_help'],
                'lastSeen' => str_replace(' ', 'T', $row['last_seen']) . 'Z',
            ];
        }, $rows)]);

    case 'host_software':
        $q = $pdo->prepare('SELECT software FROM hosts WHERE hostname = ?');
        $q->execute([$_GET['hostname'] ?? '']);
        answer(['success' => true, 'data' => json_decode($q->fetchColumn() ?: '[]')]);

    case 'host_logs':
        $filtered = isset($_GET['hostname']);
        $q = $pdo->prepare('SELECT id, hostname, level, message, exception, logged_at AS timestamp FROM logs'
            . ($filtered ? ' WHERE hostname = ?' : '') . ' ORDER BY id DESC LIMIT ?');
        if ($filtered) {
            $q->bindValue(1, $_GET['hostname']);
        }
        $q->bindValue($filtered ? 2 : 1, (int)($_GET['limit'] ?? 100), PDO::PARAM_INT);
        $q->execute();
        answer(['success' => true, 'data' => $q->fetchAll()]);

    case 'connect':
        $q = $pdo->prepare('SELECT hostname, info, support_password FROM hosts WHERE support_id = ?');
        $q->execute([$in['supportId'] ?? '']);
        $host = $q->fetch();
        if (!$host || $host['support_password'] === '' || !hash_equals($host['support_password'], (string)($in['password'] ?? ''))) {
            answer(['success' => false, 'message' => 'Wrong ID or password.']);
        }
        $token = bin2hex(random_bytes(32));
        $pdo->prepare('INSERT INTO sessions (hostname, requester, token_hash) VALUES (?, ?, ?)')
            ->execute([$host['hostname'], $operator, hash('sha256', $token)]);
        $info = json_decode($host['info'], true);
        answer([
            'success' => true,
            'message' => 'Connecting to ' . $host['hostname'] . '.',
            'targetIp' => $info['ipAddress'] ?? '',
            'sessionId' => (int)$pdo->lastInsertId(),
            'sessionToken' => $token,
            'certThumbprint' => $info['certThumbprint'] ?? '',
        ]);

    case 'session_end':
        $pdo->prepare('UPDATE sessions SET ended_at = UTC_TIMESTAMP() WHERE id = ?')->execute([$in['sessionId']]);
        answer(['success' => true]);

    case 'session_audit':
        $pdo->prepare('INSERT INTO session_audits (host_id, audit) VALUES (?, ?)')->execute([$in['hostId'], $body]);
        answer(['success' => true]);

    case 'session_verify':
        // A token issued for this host: by connect (session still open) or by an approved access request.
        $hash = hash('sha256', $in['token'] ?? '');
        $q = $pdo->prepare("SELECT requester FROM sessions WHERE hostname = ? AND token_hash = ? AND ended_at IS NULL
            UNION SELECT access_requester FROM hosts WHERE hostname = ? AND access_token_hash = ? AND access_status = 'approved'");
        $q->execute([$in['hostname'], $hash, $in['hostname'], $hash]);
        $requester = $q->fetchColumn();
        answer($requester === false
            ? ['success' => false, 'message' => 'This token was not issued for this host.']
            : ['success' => true, 'requester' => $requester]);

    case 'snapshot':
        $q = $pdo->prepare('INSERT INTO snapshots (session_id, host_id, jpeg) VALUES (?, ?, ?)');
        $q->bindValue(1, (int)$_GET['sessionId'], PDO::PARAM_INT);
        $q->bindValue(2, $_GET['hostId']);
        $q->bindValue(3, $body, PDO::PARAM_LOB);
        $q->execute();
        answer(['success' => true]);

    case 'access_request':
        $pdo->prepare("UPDATE hosts SET access_status = 'pending', access_requester = ?, access_reason = ?, access_token_hash = ? WHERE hostname = ?")
            ->execute([$in['requester'], $in['reason'], $in['tokenHash'], $in['hostname']]);
        answer(['success' => true]);

    case 'access_status':
        $q = $pdo->prepare('SELECT access_status, access_requester, access_reason, info FROM hosts WHERE hostname = ?');
        $q->execute([$_GET['hostname'] ?? '']);
        $row = $q->fetch() ?: ['access_status' => 'none', 'access_requester' => '', 'access_reason' => '', 'info' => null];
        answer(['success' => true, 'data' => [
            'status' => $row['access_status'],
            'requester' => $row['access_requester'],
            'reason' => $row['access_reason'],
            'certThumbprint' => json_decode($row['info'] ?? '{}', true)['certThumbprint'] ?? '',
        ]]);

    case 'access_respond':
        $pdo->prepare('UPDATE hosts SET access_status = ? WHERE hostname = ?')->execute([$in['status'], $in['hostname']]);
        answer(['success' => true]);

    case 'access_clear':
        $pdo->prepare("UPDATE hosts SET access_status = 'none', access_requester = '', access_reason = '', access_token_hash = NULL WHERE hostname = ?")
            ->execute([$in['hostname']]);
        answer(['success' => true]);

    case 'update_manifest':
        $manifest = __DIR__ . '/../update/manifest.json';
        answer(is_file($manifest)
            ? ['success' => true, 'data' => json_decode(file_get_contents($manifest))]
            : ['success' => true]);

    case 'relay_grant':
        // RelayProtocol.RelayGrant text "role.supportId.expiresAt.signature", signed as RelayProtocol.SignGrant.
        $role = ['agent' => 1, 'viewer' => 2][$in['role'] ?? ''] ?? null;
        if ($role === null || ($in['supportId'] ?? '') === '') {
            answer(['success' => false, 'message' => 'A grant needs the role agent or viewer and a support id.']);
        }
        $expiresAt = time() + 300;
        $signature = hash_hmac('sha256', "relay-grant-v1\n$role\n{$in['supportId']}\n$expiresAt", AGENT_API_SECRET);
        answer(['success' => true, 'grant' => "$role.{$in['supportId']}.$expiresAt.$signature"]);

    default:
        refuse(400, 'Unknown action.');
}
