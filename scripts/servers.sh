#!/usr/bin/env bash
# Starts (or stops) the servers the tests and the README's examples use, on 127.0.0.1 only:
#   S3    moto_server                         port 4566
#   FTPS  ProFTPD, explicit TLS 2121, implicit TLS 2990, virtual user rentarel / rentarel-secret,
#         with SITE CPFR/CPTO (mod_copy) and, on 2121 only, XCRC/XMD5/XSHA1 (mod_digest)
#   SFTP  OpenSSH sshd                        port 2222, user rentarel / rentarel-secret or key id_ed25519
# Everything they keep (certificate, keys, configs, the FTP root, the SFTP user's home) lives in
# $RENTAREL_SERVERS (/tmp/rentarel-servers). Needs root: it adds the system user rentarel for sshd.
# Usage: scripts/servers.sh [start|stop]
set -euo pipefail
S=${RENTAREL_SERVERS:-/tmp/rentarel-servers}

stop() {
    for pid in "$S"/*.pid; do
        [ -f "$pid" ] || continue
        p=$(cat "$pid")
        kill "$p" 2>/dev/null || true
        # Wait until it has let go of its port, or the next start cannot take it.
        for _ in $(seq 50); do kill -0 "$p" 2>/dev/null || break; sleep 0.1; done
        rm -f "$pid"
    done
}

wait_port() {
    for _ in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "$2 did not start on port $1; see $S/$2.log" >&2
    exit 1
}

start() {
    stop
    mkdir -p "$S/ftp" "$S/home"
    id rentarel >/dev/null 2>&1 || useradd -M -d "$S/home" -s /bin/sh rentarel
    usermod -d "$S/home" rentarel >/dev/null 2>&1 || true
    echo 'rentarel:rentarel-secret' | chpasswd
    # The file the README's examples copy and download.
    echo "Hello from the RentaRel test servers" | tee "$S/ftp/hello.txt" > "$S/home/hello.txt"
    chown rentarel:rentarel "$S/ftp" "$S/home" "$S/ftp/hello.txt" "$S/home/hello.txt"
    uid=$(id -u rentarel) gid=$(id -g rentarel)

    # FTPS: a self-signed certificate for 127.0.0.1 and a virtual user mapped onto rentarel.
    [ -f "$S/ftps.crt" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=127.0.0.1 \
        -addext subjectAltName=IP:127.0.0.1 -keyout "$S/ftps.key" -out "$S/ftps.crt" 2>/dev/null
    chmod 600 "$S/ftps.key"
    echo "rentarel:$(openssl passwd -1 rentarel-secret):$uid:$gid::$S/ftp:/bin/false" > "$S/ftpd.passwd"
    chmod 600 "$S/ftpd.passwd"
    tls="TLSEngine on
  TLSProtocol TLSv1.2 TLSv1.3
  TLSRSACertificateFile $S/ftps.crt
  TLSRSACertificateKeyFile $S/ftps.key
  TLSVerifyClient off
  TLSRequired off
  TLSLog $S/tls.log
  AuthUserFile $S/ftpd.passwd
  AuthOrder mod_auth_file.c
  RequireValidShell off
  DefaultRoot ~
  AllowOverwrite on
  PassivePorts 50000 50100
  Umask 022"
    cat > "$S/proftpd.conf" <<EOF
ModulePath /usr/lib/proftpd
LoadModule mod_tls.c
LoadModule mod_digest.c
LoadModule mod_copy.c
ServerName "RentaRel test FTPS"
ServerType standalone
DefaultAddress 127.0.0.1
SocketBindTight on
Port 2121
User nobody
Group nogroup
PidFile $S/proftpd.pid
ScoreboardFile $S/proftpd.scoreboard
DelayTable none
WtmpLog off
UseReverseDNS off
SystemLog $S/proftpd.log
$tls
<VirtualHost 127.0.0.1>
  Port 2990
  # The implicit-TLS server offers no checksums, as some servers don't.
  DigestEngine off
  TLSOptions UseImplicitSSL NoSessionReuseRequired
  $tls
</VirtualHost>
TLSOptions NoSessionReuseRequired
EOF
    proftpd -c "$S/proftpd.conf" >> "$S/proftpd.log" 2>&1

    # SFTP: sshd with its own host key, config and port; the user logs in by password or key.
    [ -f "$S/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$S/ssh_host_ed25519_key"
    [ -f "$S/id_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$S/id_ed25519"
    cp "$S/id_ed25519.pub" "$S/authorized_keys"
    chmod 644 "$S/authorized_keys"
    cat > "$S/sshd_config" <<EOF
ListenAddress 127.0.0.1
Port 2222
HostKey $S/ssh_host_ed25519_key
PidFile $S/sshd.pid
AuthorizedKeysFile $S/authorized_keys
PasswordAuthentication yes
PubkeyAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
StrictModes no
AllowUsers rentarel
Subsystem sftp internal-sftp
EOF
    mkdir -p /run/sshd
    "$(command -v sshd || echo /usr/sbin/sshd)" -f "$S/sshd_config" -E "$S/sshd.log"

    # S3: moto imports flask_cors, which only Debian's python3 packages hold. Their folder goes at the
    # end of the path so that its older Flask does not shadow moto's.
    nohup python3 -c "import sys; sys.path.append('/usr/lib/python3/dist-packages'); from moto.server import main; main(['-H', '127.0.0.1', '-p', '4566'])" \
        > "$S/moto.log" 2>&1 &
    echo $! > "$S/moto.pid"

    wait_port 2121 proftpd
    wait_port 2990 proftpd
    wait_port 2222 sshd
    wait_port 4566 moto
    # The bucket the README's S3 example uploads to.
    curl -sf -X PUT http://127.0.0.1:4566/rentarel > /dev/null
}

case "${1:-start}" in
    start) start ;;
    stop) stop ;;
    *) echo "Usage: $0 [start|stop]" >&2; exit 2 ;;
esac
