#!/usr/bin/env bash
# Starts the outside servers the tests and the server start talk to: Debian's Dovecot, the real
# IMAP and POP3 server, on 127.0.0.1 (IMAP port $MAIL_IMAP_PORT, POP3 port $MAIL_POP3_PORT), with
# STARTTLS (a self-signed certificate for 127.0.0.1 that this machine is made to trust; plain logins
# stay allowed), users from $MAIL_DIR/passwd (user:{PLAIN}password lines; tests add their own) and
# Maildirs under $MAIL_DIR/mail. Installs Dovecot when missing. Stop it with stop.sh.
# It also maps the licence API's host name (api. + the backend domain) to 127.0.0.1 in /etc/hosts,
# where nothing answers: the API stays unreachable, and the diagnostics' name lookup resolves.
set -euo pipefail
grep -q ' api.cloudbackupnazwa.pl$' /etc/hosts || echo '127.0.0.1 api.cloudbackupnazwa.pl' >> /etc/hosts
dir=${MAIL_DIR:-/tmp/backend-dovecot}
imap_port=${MAIL_IMAP_PORT:-10143}
pop3_port=${MAIL_POP3_PORT:-10110}
if [ ! -x /usr/sbin/dovecot ] || [ ! -e /usr/lib/dovecot/imap ] || [ ! -e /usr/lib/dovecot/pop3 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd dovecot-pop3d >/dev/null
fi
mkdir -p "$dir/run" "$dir/mail"
chown dovecot:dovecot "$dir/mail"
[ -f "$dir/passwd" ] || echo 'backup:{PLAIN}secret::::::' > "$dir/passwd"
chmod 666 "$dir/passwd"
if [ ! -f "$dir/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
cp "$dir/cert.pem" /usr/local/share/ca-certificates/backend-dovecot.crt
update-ca-certificates >/dev/null 2>&1
cat > "$dir/dovecot.conf" <<CONF
base_dir = $dir/run
log_path = $dir/dovecot.log
protocols = imap pop3
listen = 127.0.0.1
ssl = yes
ssl_cert = <$dir/cert.pem
ssl_key = <$dir/key.pem
disable_plaintext_auth = no
auth_mechanisms = plain
auth_failure_delay = 0
first_valid_uid = 1
mail_location = maildir:~/Maildir:LAYOUT=fs
pop3_uidl_format = %08Xu%08Xv
namespace inbox {
  inbox = yes
  separator = /
}
service imap-login {
  inet_listener imap {
    port = $imap_port
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = $pop3_port
  }
  inet_listener pop3s {
    port = 0
  }
}
# No growing delay for the IP that failed to log in: the tests fail on purpose.
service anvil {
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}
passdb {
  driver = passwd-file
  args = scheme=PLAIN $dir/passwd
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$dir/mail/%u
}
CONF
/usr/sbin/dovecot -c "$dir/dovecot.conf" stop 2>/dev/null || true
sleep 1
rm -f "$dir/run/master.pid"
/usr/sbin/dovecot -c "$dir/dovecot.conf" </dev/null >/dev/null 2>&1
for _ in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/$imap_port) 2>/dev/null && break
  sleep 0.2
done
echo "Dovecot: IMAP 127.0.0.1:$imap_port, POP3 127.0.0.1:$pop3_port, users in $dir/passwd"
