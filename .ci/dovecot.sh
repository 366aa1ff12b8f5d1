#!/usr/bin/env bash
# Starts dovecot IMAP on 127.0.0.1 (port $IMAPPORT, default 1143) without systemd, plain-text
# login allowed (loopback only, no TLS), with the test user "simple" (password "simple") from a
# passwd-file and its mailbox (Maildir) under $IMAPDIR (default /var/tmp/simple-imap).
# Idempotent: a server already running from this configuration is left as it is. Run as root.
set -e
IMAPPORT=${IMAPPORT:-1143}
IMAPDIR=${IMAPDIR:-/var/tmp/simple-imap}

mkdir -p "$IMAPDIR/run" "$IMAPDIR/mail"
chown mail:mail "$IMAPDIR/mail"
echo "simple:{PLAIN}simple::::::" > "$IMAPDIR/users"
chmod 644 "$IMAPDIR/users"

cat > "$IMAPDIR/dovecot.conf" <<CONF
protocols = imap
listen = 127.0.0.1
base_dir = $IMAPDIR/run
log_path = $IMAPDIR/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
first_valid_uid = 8
mail_location = maildir:$IMAPDIR/mail/%u
passdb {
  driver = passwd-file
  args = scheme=PLAIN $IMAPDIR/users
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$IMAPDIR/mail/%u
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAPPORT
  }
  inet_listener imaps {
    port = 0
  }
}
CONF

pid=$(cat "$IMAPDIR/run/master.pid" 2>/dev/null || true)
if [ -z "$pid" ] || ! kill -0 "$pid" 2>/dev/null; then
    dovecot -c "$IMAPDIR/dovecot.conf"
fi

i=0
until (exec 3<>/dev/tcp/127.0.0.1/"$IMAPPORT") 2>/dev/null; do
    i=$((i + 1))
    [ "$i" -le 30 ] || { echo "dovecot did not start" >&2; exit 1; }
    sleep 1
done
echo "dovecot IMAP ready on 127.0.0.1:$IMAPPORT (user simple, password simple, mail in $IMAPDIR/mail)"
