#!/bin/bash
# Company-server test servers on 127.0.0.1, user sbtest / Sb-Test-Pass1 (home /home/sbtest):
#   vsftpd FTP on 2121, vsftpd explicit FTPS on 2990 (self-signed cert trusted by the system and Mono),
#   sshd SFTP on 2222. Safe to run again: it restarts the servers it started before.
set -euo pipefail
U=sbtest P=Sb-Test-Pass1 CONF=/etc/securebackup-ftp RUN=/run/securebackup-ftp

need=()
for p in vsftpd openssh-server openssl ca-certificates ca-certificates-mono; do
  dpkg -s "$p" &>/dev/null || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

id "$U" &>/dev/null || useradd -m -s /bin/bash "$U"
echo "$U:$P" | chpasswd
mkdir -p "$CONF" "$RUN" /run/sshd /var/run/vsftpd/empty

# certificate for 127.0.0.1 / localhost, trusted where the client runs (system store and Mono's)
if [ ! -f "$CONF/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,DNS:127.0.0.1,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$CONF/key.pem" -out "$CONF/cert.pem" 2>/dev/null
  chmod 600 "$CONF/key.pem"
fi
if ! cmp -s "$CONF/cert.pem" /usr/local/share/ca-certificates/securebackup-test.crt; then
  cp "$CONF/cert.pem" /usr/local/share/ca-certificates/securebackup-test.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi

vsftpd_conf() { # port, first passive port, extra lines
  cat <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$1
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
connect_from_port_20=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=$2
pasv_max_port=$(($2 + 29))
pam_service_name=vsftpd
secure_chroot_dir=/var/run/vsftpd/empty
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
$3
CONF
}
vsftpd_conf 2121 40100 "" > "$CONF/vsftpd-ftp.conf"
vsftpd_conf 2990 40130 "ssl_enable=YES
rsa_cert_file=$CONF/cert.pem
rsa_private_key_file=$CONF/key.pem
require_ssl_reuse=NO
strict_ssl_read_eof=NO
ssl_ciphers=HIGH" > "$CONF/vsftpd-ftps.conf"

cat > "$CONF/sshd_config" <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey /etc/ssh/ssh_host_ed25519_key
HostKey /etc/ssh/ssh_host_rsa_key
PidFile $RUN/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $U
Subsystem sftp internal-sftp
CONF
ssh-keygen -A >/dev/null

# stop what an earlier run started, by its pid, and wait until it has gone
for name in ftp ftps sshd; do
  f="$RUN/$name.pid"
  [ -f "$f" ] || continue
  pid=$(cat "$f")
  kill "$pid" 2>/dev/null || true
  for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  rm -f "$f"
done

for name in ftp ftps; do
  setsid /usr/sbin/vsftpd "$CONF/vsftpd-$name.conf" </dev/null &>/dev/null &
  echo $! > "$RUN/$name.pid"
done
/usr/sbin/sshd -f "$CONF/sshd_config"

for port in 2121 2990 2222; do
  for _ in $(seq 100); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && continue 2
    sleep 0.1
  done
  echo "server on 127.0.0.1:$port did not start" >&2; exit 1
done
echo "FTP 127.0.0.1:2121, FTPS 127.0.0.1:2990, SFTP 127.0.0.1:2222 (user $U) are listening"
