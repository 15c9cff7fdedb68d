#!/usr/bin/env bash
# Servers and tools for the Remote, DataRecovery and PcHealth tests, on 127.0.0.1 only:
# - sshd on port 2222 (its own config) for SFTP, and vsftpd on port 2121 (FTP and explicit FTPS
#   with a self-signed certificate, passive ports 30100-30120), both for the password user
#   "zenmetix-uzak" (password "Uzak-Test-2026"); vsftpd announces UTF8 (file names keep Turkish letters);
# - dosfstools, mtools, exfatprogs and ntfs-3g to build the disk images of the recovery tests.
# Idempotent: installs only what is missing and starts only what is not running.
set -euo pipefail

need=()
[ -x /usr/sbin/sshd ] || need+=(openssh-server)
[ -x /usr/sbin/vsftpd ] || need+=(vsftpd)
command -v openssl >/dev/null 2>&1 || need+=(openssl)
command -v mkfs.vfat >/dev/null 2>&1 || [ -x /usr/sbin/mkfs.vfat ] || need+=(dosfstools)
command -v mcopy >/dev/null 2>&1 || need+=(mtools)
command -v mkfs.exfat >/dev/null 2>&1 || [ -x /usr/sbin/mkfs.exfat ] || need+=(exfatprogs)
command -v mkntfs >/dev/null 2>&1 || [ -x /usr/sbin/mkntfs ] || need+=(ntfs-3g)
if [ ${#need[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq "${need[@]}" >/dev/null
fi

user=zenmetix-uzak
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:Uzak-Test-2026" | chpasswd

dir=/var/lib/zenmetix-uzak
mkdir -p "$dir" /run/sshd /var/run/vsftpd/empty
ssh-keygen -A >/dev/null

cat > "$dir/sshd_config" <<CONF
Port 2222
ListenAddress 127.0.0.1
PidFile $dir/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM yes
AllowUsers $user
Subsystem sftp internal-sftp
CONF
if ! (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null; then /usr/sbin/sshd -f "$dir/sshd_config"; fi

[ -f "$dir/ftps.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -keyout "$dir/ftps.pem" -out "$dir/ftps.pem" >/dev/null 2>&1
cat > "$dir/vsftpd.conf" <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=2121
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
chmod_enable=YES
userlist_enable=YES
userlist_deny=NO
userlist_file=$dir/vsftpd.users
pasv_enable=YES
pasv_min_port=30100
pasv_max_port=30120
pasv_address=127.0.0.1
seccomp_sandbox=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
ssl_enable=YES
rsa_cert_file=$dir/ftps.pem
rsa_private_key_file=$dir/ftps.pem
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
ssl_ciphers=HIGH
utf8_filesystem=YES
CONF
echo "$user" > "$dir/vsftpd.users"
if ! (exec 3<>/dev/tcp/127.0.0.1/2121) 2>/dev/null; then /usr/sbin/vsftpd "$dir/vsftpd.conf"; fi

for port in 2222 2121; do
    for _ in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.5; done
done
