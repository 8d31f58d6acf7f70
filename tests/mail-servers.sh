#!/usr/bin/env bash
# Servidores de correo locales para las pruebas y el ejemplo: dovecot (IMAP y POP3) y aiosmtpd (SMTP), de
# Debian, en 127.0.0.1, sobre un mismo Maildir: lo que se envía por SMTP se lee por IMAP y por POP3.
#   bash tests/mail-servers.sh start | stop
#   bash tests/mail-servers.sh test [argumentos de dotnet test]   arranca, compila y prueba, y para.
# Puertos y cuenta: CALRIREL_SMTP_PORT (2525), CALRIREL_IMAP_PORT (1143), CALRIREL_POP3_PORT (1110),
# usuario "calrirel", contraseña "calrirel". Todo queda en CALRIREL_MAIL_DIR (/tmp/calrirel-mail).
set -euo pipefail
DIR=${CALRIREL_MAIL_DIR:-/tmp/calrirel-mail}
SMTP=${CALRIREL_SMTP_PORT:-2525} IMAP=${CALRIREL_IMAP_PORT:-1143} POP3=${CALRIREL_POP3_PORT:-1110}
USER_NAME=calrirel

stop() {
    [ -f "$DIR/run/master.pid" ] && dovecot -c "$DIR/dovecot.conf" stop 2>/dev/null || true
    pkill -f "aiosmtpd -n -l 127.0.0.1:$SMTP " 2>/dev/null || true
}

wait_port() {
    for _ in $(seq 50); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "El puerto $1 no responde." >&2
    return 1
}

start() {
    if ! command -v dovecot >/dev/null || [ ! -x /usr/lib/dovecot/imap ] || [ ! -x /usr/lib/dovecot/pop3 ] || ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd dovecot-pop3d python3-aiosmtpd >/dev/null
    fi
    id "$USER_NAME" >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin "$USER_NAME"
    stop
    rm -rf "$DIR"
    mkdir -p "$DIR/run" "$DIR/home" "$DIR"/Maildir/{cur,new,tmp}
    chown -R "$USER_NAME:$USER_NAME" "$DIR/home" "$DIR/Maildir"
    echo "$USER_NAME:{PLAIN}$USER_NAME" > "$DIR/users"
    cat > "$DIR/dovecot.conf" <<EOF
base_dir = $DIR/run
log_path = $DIR/dovecot.log
listen = 127.0.0.1
protocols = imap pop3
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login cram-md5
auth_failure_delay = 0
first_valid_uid = 1
passdb {
  driver = passwd-file
  args = scheme=PLAIN $DIR/users
}
userdb {
  driver = static
  args = uid=$USER_NAME gid=$USER_NAME home=$DIR/home
}
mail_location = maildir:$DIR/Maildir
pop3_uidl_format = %08Xu%08Xv
namespace inbox {
  inbox = yes
  mailbox Sent {
    special_use = \Sent
    auto = create
  }
  mailbox Trash {
    special_use = \Trash
    auto = create
  }
}
service imap-login {
  inet_listener imap {
    port = $IMAP
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = $POP3
  }
  inet_listener pop3s {
    port = 0
  }
}
EOF
    dovecot -c "$DIR/dovecot.conf"
    runuser -u "$USER_NAME" -- /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$SMTP" \
        -c aiosmtpd.handlers.Mailbox "$DIR/Maildir" >"$DIR/smtp.log" 2>&1 &
    wait_port "$IMAP" && wait_port "$POP3" && wait_port "$SMTP"
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    test)
        shift
        start
        cd "$(dirname "$0")/.."
        rc=0
        dotnet test CalriRel.slnx "$@" || rc=$?
        stop
        exit $rc ;;
    *) echo "uso: $0 start|stop|test [argumentos de dotnet test]" >&2; exit 2 ;;
esac
