#!/usr/bin/env bash
# Stand-in for a remote SSH server (the target of the ssh_exec tests): Debian's real OpenSSH sshd on
# a free port of 127.0.0.1, password login for a test user, throwaway host keys in a temp dir.
#   sshd.sh start     prints export lines (BELTEVIO_TEST_SSH_PORT/USER/PASS/FP/DIR/CTL) for eval
#   sshd.sh key a|b   serves host key a or b from now on (SIGHUP, waits until the new key is served)
#   sshd.sh stop      ends the server and removes its dir
# start creates the user with useradd/chpasswd (needs root) with a random password, kept root-only in
# /var/lib/beltevio-ssh so that runs at the same time agree on it.
set -euo pipefail
user=beltevio-ssh

served() { ssh-keyscan -p "$(cat "$1/port")" -t ed25519 127.0.0.1 2>/dev/null | grep -qF "$(cut -d' ' -f2 "$1/host_key.pub")"; }
wait_served() { for _ in $(seq 50); do served "$1" && return 0; sleep 0.1; done; return 1; }

case "${1:-}" in
start)
    dir=$(mktemp -d)
    ssh-keygen -q -t ed25519 -N '' -C a -f "$dir/key_a"
    ssh-keygen -q -t ed25519 -N '' -C b -f "$dir/key_b"
    cp "$dir/key_a" "$dir/host_key"; cp "$dir/key_a.pub" "$dir/host_key.pub"
    id "$user" >/dev/null 2>&1 || useradd -m -s /bin/sh "$user"
    if [ ! -s /var/lib/beltevio-ssh/pass ]; then
        mkdir -p -m 700 /var/lib/beltevio-ssh
        head -c 12 /dev/urandom | base64 | tr -d '/+=' > /var/lib/beltevio-ssh/pass
    fi
    pass=$(cat /var/lib/beltevio-ssh/pass)
    echo "$user:$pass" | chpasswd
    mkdir -p /run/sshd
    for _ in 1 2 3 4 5; do
        port=$((20000 + RANDOM % 40000))
        echo "$port" > "$dir/port"
        cat > "$dir/sshd_config" <<EOF
Port $port
ListenAddress 127.0.0.1
HostKey $dir/host_key
PidFile $dir/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
UsePAM no
AllowUsers $user
EOF
        /usr/sbin/sshd -D -f "$dir/sshd_config" -E "$dir/sshd.log" </dev/null >/dev/null 2>&1 &
        echo $! > "$dir/pid"
        if wait_served "$dir"; then
            fp=$(ssh-keygen -lf "$dir/key_a.pub" | cut -d' ' -f2)
            echo "export BELTEVIO_TEST_SSH_PORT=$port BELTEVIO_TEST_SSH_USER=$user BELTEVIO_TEST_SSH_PASS=$pass BELTEVIO_TEST_SSH_FP=$fp BELTEVIO_TEST_SSH_DIR=$dir BELTEVIO_TEST_SSH_CTL=$(realpath "$0")"
            exit 0
        fi
        kill "$(cat "$dir/pid")" 2>/dev/null || true
    done
    echo "sshd did not start, see $dir/sshd.log" >&2; exit 1 ;;
key)
    dir=${BELTEVIO_TEST_SSH_DIR:?}
    cp "$dir/key_$2" "$dir/host_key"; cp "$dir/key_$2.pub" "$dir/host_key.pub"
    kill -HUP "$(cat "$dir/pid")"
    wait_served "$dir" ;;
stop)
    dir=${BELTEVIO_TEST_SSH_DIR:?}
    kill "$(cat "$dir/pid")" 2>/dev/null || true
    rm -rf "$dir" ;;
*) echo "usage: $0 start|key a|b|stop" >&2; exit 2 ;;
esac
