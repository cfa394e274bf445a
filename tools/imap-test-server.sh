#!/usr/bin/env bash
# Starts Dovecot as the IMAP test server on 127.0.0.1: IMAPS on port 10993, user backup,
# password secret, an empty maildir. Run again, it stops the one it started and starts afresh.
set -euo pipefail
dir="${TMPDIR:-/tmp}/storetoimap-imap"

if ! command -v dovecot >/dev/null || ! command -v openssl >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd openssl >/dev/null
fi

if [ -f "$dir/dovecot.conf" ]; then
    dovecot -c "$dir/dovecot.conf" stop 2>/dev/null || true
    while [ -f "$dir/run/master.pid" ] && kill -0 "$(cat "$dir/run/master.pid")" 2>/dev/null; do
        sleep 0.2
    done
fi
rm -rf "$dir"
mkdir -p "$dir/run" "$dir/mail"
chmod 755 "$dir"
chown mail:mail "$dir/mail"

# A certificate for localhost that the machine trusts, so the program's check passes unchanged.
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
cp "$dir/cert.pem" /usr/local/share/ca-certificates/storetoimap-test.crt
update-ca-certificates >/dev/null

echo "backup:{PLAIN}secret" > "$dir/passwd"
cat > "$dir/dovecot.conf" <<CONF
base_dir = $dir/run
state_dir = $dir/run
log_path = $dir/dovecot.log
listen = 127.0.0.1
protocols = imap
ssl = required
ssl_cert = <$dir/cert.pem
ssl_key = <$dir/key.pem
first_valid_uid = $(id -u mail)
mail_location = maildir:$dir/mail/%u
passdb {
  driver = passwd-file
  args = $dir/passwd
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$dir/mail/%u
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = 10993
  }
}
CONF
dovecot -c "$dir/dovecot.conf"
