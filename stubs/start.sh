#!/usr/bin/env bash
# Starts the stand-ins for the author's servers on this machine (see README.md): Debian's MariaDB
# with the program's three databases, the mail server stubs/smtp_stub.py, an FTP server
# (Debian's pyftpdlib) and the update server (Python's http.server on stubs/update). Each starts
# only when it is not already running: safe to run twice.
# Addresses, accounts and passwords here are the ones in the App.config files.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
state=/tmp/unpackmonitor-stubs
mkdir -p "$state/mail" "$state/ftp"
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
wait_for() { for _ in $(seq 60); do listening "$1" && return 0; sleep 0.5; done; echo "start.sh: nothing listens on port $1" >&2; return 1; }

# Database server: MariaDB on 127.0.0.1:3306, one database and one user for each connection string.
if ! listening 3306; then
  service mariadb start >/dev/null
  wait_for 3306
fi
sql="DROP USER IF EXISTS ''@'localhost'; DROP USER IF EXISTS ''@'$(hostname)';"
for pair in unpacker-db:unpacker-user:unpacker-stub forum-db:forum-user:forum-stub help-database:help-user:help-stub; do
  IFS=: read -r name user password <<<"$pair"
  sql+="CREATE DATABASE IF NOT EXISTS \`$name\`;"
  for h in "%" localhost; do
    sql+="CREATE USER IF NOT EXISTS '$user'@'$h' IDENTIFIED BY '$password'; GRANT ALL ON \`$name\`.* TO '$user'@'$h';"
  done
done
mariadb -u root -e "$sql FLUSH PRIVILEGES;"
for name in unpacker-db forum-db help-database; do
  mariadb -u root "$name" <"$here/../UnpackMonitor/db/schema.sql"
done
# The bug forum has its opening topic, as a forum that exists does; a new bug's thread follows it.
mariadb -u root forum-db -e "INSERT INTO phpbb_topics (forum_id, topic_title, topic_poster, topic_time, topic_first_post_id, topic_first_poster_name)
  SELECT 5, 'Welcome to the bug forum', 57, 0, 0, 'Jordan Sample' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM phpbb_topics);"

# Mail server: SMTP with STARTTLS and a login on localhost:2525, whose certificate this machine
# trusts, as a real mail server's is: Debian's store, then Mono's (cert-sync).
if ! listening 2525; then
  [ -f "$state/smtp.key" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$state/smtp.key" -out "$state/smtp.pem" 2>/dev/null
  trusted=/usr/local/share/ca-certificates/unpackmonitor-smtp-stub.crt
  if ! cmp -s "$state/smtp.pem" "$trusted"; then
    $sudo cp "$state/smtp.pem" "$trusted"
    $sudo update-ca-certificates >/dev/null 2>&1
    $sudo cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
  fi
  nohup /usr/bin/python3 "$here/smtp_stub.py" 127.0.0.1 2525 application@localhost mail-stub \
    "$state/smtp.pem" "$state/smtp.key" "$state/mail" >"$state/smtp.log" 2>&1 &
  wait_for 2525
fi

# FTP server: pyftpdlib on 127.0.0.1:2121, one user whose login folder is $state/ftp.
if ! listening 2121; then
  nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -w -u unpackmonitor -P ftp-stub -d "$state/ftp" \
    >"$state/ftp.log" 2>&1 &
  wait_for 2121
fi

# Update server: stubs/update (version.txt) over HTTP on 127.0.0.1:8087, the program's update-location.
if ! listening 8087; then
  nohup /usr/bin/python3 -m http.server 8087 --bind 127.0.0.1 --directory "$here/update" >"$state/update.log" 2>&1 &
  wait_for 8087
fi
