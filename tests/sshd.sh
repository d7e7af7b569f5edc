#!/usr/bin/env bash
# Starts the test servers on 127.0.0.1 (runs as root; harmless to run twice): Debian's openssh-server with the
# account smartty-test (password and key login, X11 forwarding) and two tinyproxy instances (without and with auth).
set -eu
dir=${SMARTTY_TEST_DIR:-/tmp/smartty-test-sshd}
port=${SMARTTY_TEST_SSH_PORT:-2222}
user=${SMARTTY_TEST_USER:-smartty-test}
password=${SMARTTY_TEST_PASSWORD:-smartty-test-pw}
proxy_port=${SMARTTY_TEST_PROXY_PORT:-8888}
proxy_auth_port=${SMARTTY_TEST_PROXY_AUTH_PORT:-8889}
mkdir -p "$dir" /run/sshd
chmod 755 "$dir"

for t in rsa ed25519; do
	[ -f "$dir/host_$t" ] || ssh-keygen -q -t $t -N '' -f "$dir/host_$t"
done
# Client keys in PEM format, which libssh2 1.10 reads with and without a passphrase.
[ -f "$dir/id_rsa" ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -C smartty-test -f "$dir/id_rsa"
[ -f "$dir/id_rsa_enc" ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N smartty-key-pw -C smartty-test-enc -f "$dir/id_rsa_enc"
chmod 600 "$dir"/id_rsa "$dir"/id_rsa_enc

if ! getent passwd "$user" >/dev/null; then
	useradd -m -s /bin/bash "$user"
fi
echo "$user:$password" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)
mkdir -p "$home/.ssh"
cat "$dir/id_rsa.pub" "$dir/id_rsa_enc.pub" >"$home/.ssh/authorized_keys"
chown -R "$user:" "$home/.ssh"
chmod 700 "$home/.ssh"
chmod 600 "$home/.ssh/authorized_keys"

cat >"$dir/sshd_config.new" <<EOF
Port $port
ListenAddress 127.0.0.1
HostKey $dir/host_rsa
HostKey $dir/host_ed25519
PidFile $dir/sshd.pid
PasswordAuthentication yes
PubkeyAuthentication yes
# libssh2 1.10 signs RSA user keys with ssh-rsa (SHA-1), which OpenSSH 9 no longer accepts by default.
PubkeyAcceptedAlgorithms +ssh-rsa
KbdInteractiveAuthentication no
UsePAM yes
X11Forwarding yes
X11UseLocalhost yes
PrintMotd no
AuthorizedKeysFile .ssh/authorized_keys
EOF
for p in "$proxy_port" "$proxy_auth_port"; do
	{
		echo "Port $p"
		echo "Listen 127.0.0.1"
		echo "Timeout 600"
		echo "PidFile \"$dir/tinyproxy-$p.pid\""
		echo "LogFile \"$dir/tinyproxy-$p.log\""
		echo "LogLevel Info"
		echo "MaxClients 100"
		echo "Allow 127.0.0.1"
		echo "ConnectPort $port"
		[ "$p" = "$proxy_auth_port" ] && echo "BasicAuth proxyuser proxypw"
	} >"$dir/tinyproxy-$p.conf.new"
done

# start NAME PORT CONF PIDFILE COMMAND...: keeps a server an earlier run started with the same config (other test runs
# may be using it); otherwise stops that one by its pid file and starts afresh. Fails if the port stays closed.
start() {
	local name=$1 p=$2 conf=$3 pidfile=$4 pid
	shift 4
	pid=$(cat "$pidfile" 2>/dev/null || true)
	if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null && cmp -s "$conf.new" "$conf"; then
		rm "$conf.new"
	else
		if [ -n "$pid" ] && kill "$pid" 2>/dev/null; then
			for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
		fi
		rm -f "$pidfile"
		mv "$conf.new" "$conf"
		"$@"
	fi
	for _ in $(seq 50); do
		pid=$(cat "$pidfile" 2>/dev/null || true)
		[ -n "$pid" ] && kill -0 "$pid" 2>/dev/null && (exec 3<>"/dev/tcp/127.0.0.1/$p") 2>/dev/null && return 0
		sleep 0.1
	done
	echo "sshd.sh: $name did not start on 127.0.0.1:$p (see $dir)" >&2
	exit 1
}

start sshd "$port" "$dir/sshd_config" "$dir/sshd.pid" /usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
for p in "$proxy_port" "$proxy_auth_port"; do
	touch "$dir/tinyproxy-$p.log"
	chown tinyproxy: "$dir/tinyproxy-$p.log"
	start tinyproxy "$p" "$dir/tinyproxy-$p.conf" "$dir/tinyproxy-$p.pid" tinyproxy -c "$dir/tinyproxy-$p.conf"
done
echo "sshd.sh: sshd on 127.0.0.1:$port, tinyproxy on $proxy_port and $proxy_auth_port (auth), state in $dir"
