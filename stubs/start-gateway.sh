#!/bin/sh
# Stands in for the management server's host: starts MariaDB if it is not running, installs the
# database through PHP_Server/install.php the first time (admin "admin"), and serves PHP_Server with
# PHP's built-in server on 127.0.0.1:<port> in the background. Prints the URL and how to stop it.
set -e
port=${1:?usage: start-gateway.sh <port>}
dir=$(cd "$(dirname "$0")/PHP_Server" && pwd)
url=http://127.0.0.1:$port

service mariadb status >/dev/null 2>&1 || service mariadb start >/dev/null
log=${TMPDIR:-/tmp}/elravel-gateway-$port.log
php -S 127.0.0.1:"$port" -t "$dir" >"$log" 2>&1 &
pid=$!
until curl -s -o /dev/null "$url/"; do
    kill -0 $pid 2>/dev/null || { cat "$log" >&2; exit 1; }
    sleep 0.1
done

# The installer's body, from api/db.php, unless the tables are already there.
token=$(php -r 'echo bin2hex(random_bytes(32));')
body=$(php -r '
    try { require $argv[1]; $pdo->query("SELECT 1 FROM hosts LIMIT 0"); exit; } catch (PDOException $e) {}
    echo json_encode(["install_token" => $argv[2], "mysql_host" => $host, "mysql_port" => $port,
        "mysql_user" => $user, "mysql_password" => $pass, "database_name" => $db,
        "first_admin_user" => "admin", "first_admin_password" => bin2hex(random_bytes(16))]);' "$dir/api/db.php" "$token")
if [ -n "$body" ]; then
    printf "<?php\n// Written by the deployer immediately before calling install.php, and deleted by it.\n// Its presence is what says an installation is expected right now.\nconst DA_INSTALL_TOKEN = '%s';\n" "$token" >"$dir/api/install_token.php"
    reply=$(curl -sS -d "$body" "$url/install.php")
    case $reply in *'"ok":true'*) ;; *) kill $pid; echo "install.php: $reply" >&2; exit 1 ;; esac
fi

echo "$url"
echo "Stop it with: kill $pid"
