#!/bin/sh
# Starts vsftpd on 127.0.0.1 for the FtpLib tests (tests/Simple.Tests/FtpLib): a local user with a password,
# chrooted to a scratch folder, passive and active mode, explicit FTPS with a self-signed
# certificate that Mono trusts (Mono matches no IP SAN, hence DNS:127.0.0.1).
# Run as root; safe to run again (the user, folder, certificate and a running server are kept).
set -e
PORT=${FTP_TEST_PORT:-2121}
USER=${FTP_TEST_USER:-ftptest}
PASS=${FTP_TEST_PASSWORD:-ftptest-pw}
DIR=${FTP_TEST_DIR:-/tmp/vsftpd-test}

mkdir -p "$DIR/root" /var/run/vsftpd/empty
id "$USER" >/dev/null 2>&1 || useradd -M -d "$DIR/root" -s /bin/sh "$USER"
echo "$USER:$PASS" | chpasswd
chown "$USER" "$DIR/root"

if [ ! -f "$DIR/cert.pem" ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
		-addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" -keyout "$DIR/key.pem" -out "$DIR/cert.pem" 2>/dev/null
fi
# trusted system-wide; Debian's ca-certificates-mono hook copies it into Mono's store
if ! cmp -s "$DIR/cert.pem" /usr/local/share/ca-certificates/vsftpd-test.crt; then
	cp "$DIR/cert.pem" /usr/local/share/ca-certificates/vsftpd-test.crt
	update-ca-certificates >/dev/null 2>&1
fi

cat > "$DIR/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=$PORT
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
local_root=$DIR/root
chroot_local_user=YES
allow_writeable_chroot=YES
pam_service_name=vsftpd
secure_chroot_dir=/var/run/vsftpd/empty
seccomp_sandbox=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=40000
pasv_max_port=40100
port_enable=YES
connect_from_port_20=NO
ssl_enable=YES
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
strict_ssl_read_eof=NO
ssl_ciphers=HIGH
rsa_cert_file=$DIR/cert.pem
rsa_private_key_file=$DIR/key.pem
CONF

ss -ltn "sport = :$PORT" | grep -q LISTEN || /usr/sbin/vsftpd "$DIR/vsftpd.conf"
for i in $(seq 50); do
	ss -ltn "sport = :$PORT" | grep -q LISTEN && exit 0
	sleep 0.2
done
echo "vsftpd did not start on 127.0.0.1:$PORT" >&2
exit 1
