#!/usr/bin/env bash
# Runs a command (the tests) beside OpenSSH's server, for the SFTP steps: installs openssh-server
# when it is absent, creates the test user with a password and a home, makes a host key and a
# client key in a temporary folder, listens on 127.0.0.1:$SFTP_PORT (2222 by default), and tells
# the command the server through SFTP_HOST, SFTP_PORT, SFTP_USER, SFTP_PASSWORD, SFTP_KEY_FILE,
# SFTP_HOST_KEY (its key as ServerPublicKey takes it) and SFTP_HOME. Stops the server afterwards.
# Usage: bash tests/sshd.sh <command...>
set -euo pipefail
if [ ! -x /usr/sbin/sshd ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server >/dev/null
fi
export SFTP_HOST=127.0.0.1 SFTP_PORT="${SFTP_PORT:-2222}" SFTP_USER=sftptest SFTP_PASSWORD=sftp-test-password
id -u "$SFTP_USER" >/dev/null 2>&1 || useradd --create-home --shell /bin/sh "$SFTP_USER"
echo "$SFTP_USER:$SFTP_PASSWORD" | chpasswd
export SFTP_HOME; SFTP_HOME="$(getent passwd "$SFTP_USER" | cut -d: -f6)"
keys="$(mktemp -d)"
ssh-keygen -q -t ed25519 -N '' -f "$keys/host_key"
ssh-keygen -q -t ed25519 -N '' -f "$keys/client_key"
export SFTP_KEY_FILE="$keys/client_key" SFTP_HOST_KEY; SFTP_HOST_KEY="$(ssh-keygen -lf "$keys/host_key.pub" | cut -d' ' -f2)"
chmod 755 "$keys" && chmod 644 "$keys/client_key.pub"
mkdir -p /run/sshd
/usr/sbin/sshd -D -e -f /dev/null -h "$keys/host_key" -o ListenAddress=127.0.0.1 -p "$SFTP_PORT" \
  -o AuthorizedKeysFile="$keys/client_key.pub" -o StrictModes=no -o PasswordAuthentication=yes \
  -o "Subsystem=sftp internal-sftp" -o PidFile=none 2>"$keys/sshd.log" &
sshd_pid=$!
trap 'kill "$sshd_pid" 2>/dev/null; rm -rf "$keys"' EXIT
for _ in $(seq 50); do (echo >"/dev/tcp/127.0.0.1/$SFTP_PORT") 2>/dev/null && break; sleep 0.1; done
"$@"
