#!/usr/bin/env bash
# Starts the tests' own sshd on 127.0.0.1:22 unless it runs already: key login only, with a host key,
# a client key and the host key's fingerprint in WinSCP's form made here, in the folder that the
# upload tests read. Needs Debian's openssh-server (.ci/run installs it); run as root.
set -euo pipefail
dir="${TMPDIR:-/tmp}/ExportDoorDash-sshd"

if [ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null; then
    exit 0
fi
rm -rf "$dir"
mkdir -p "$dir" /run/sshd
ssh-keygen -q -t ed25519 -N '' -f "$dir/host_key"
ssh-keygen -q -t ed25519 -N '' -f "$dir/client_key"
cp "$dir/client_key.pub" "$dir/authorized_keys"
ssh-keygen -lf "$dir/host_key.pub" | awk '{ print "ssh-ed25519 255 " substr($2, 8) }' > "$dir/fingerprint"
cat > "$dir/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port 22
HostKey $dir/host_key
AuthorizedKeysFile $dir/authorized_keys
PubkeyAuthentication yes
PasswordAuthentication no
KbdInteractiveAuthentication no
PermitRootLogin prohibit-password
UsePAM no
StrictModes no
PidFile $dir/sshd.pid
Subsystem sftp internal-sftp
CONFIG
/usr/sbin/sshd -f "$dir/sshd_config"
