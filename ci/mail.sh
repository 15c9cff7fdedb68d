#!/usr/bin/env bash
# Mail tests' servers on 127.0.0.1 (idempotent):
#   IMAP  10143  Dovecot (Debian dovecot-imapd), own instance; XOAUTH2 tokens are checked at the
#                OAuth stand-in's introspection endpoint, plain logins against a passwd file.
#   SMTP  10025  aiosmtpd (Debian python3-aiosmtpd), delivers every message into the test
#                user's Maildir, so a sent message can be read back over IMAP.
#   OAuth 18791  stubs/OAuthProvider (stand-in for the Microsoft and Google sign-in services).
# Test user: posta@zenmetix.test (password "parola" for plain logins).
set -euo pipefail
cd "$(dirname "$0")/.."

CONF=/etc/zenmetix-mail
DATA=/var/lib/zenmetix-mail
USER_ADDR=posta@zenmetix.test
open_port() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() { for _ in $(seq 1 60); do open_port "$1" && return 0; sleep 0.5; done; echo "port $1 did not open" >&2; return 1; }

missing=()
dpkg -s dovecot-imapd >/dev/null 2>&1 || missing+=(dovecot-imapd)
dpkg -s python3-aiosmtpd >/dev/null 2>&1 || missing+=(python3-aiosmtpd)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

id zmmail >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin zmmail
mkdir -p "$CONF" "$DATA/$USER_ADDR"
chown -R zmmail:zmmail "$DATA"
UID_MAIL=$(id -u zmmail)

cat > "$CONF/dovecot.conf" <<CONFEOF
base_dir = /run/zenmetix-dovecot
instance_name = zenmetix-dovecot
protocols = imap
listen = 127.0.0.1
log_path = /var/log/zenmetix-dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login xoauth2 oauthbearer
mail_location = maildir:~/Maildir
first_valid_uid = $UID_MAIL
last_valid_uid = $UID_MAIL
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = 10143
  }
  inet_listener imaps {
    port = 0
  }
}
passdb {
  driver = oauth2
  mechanisms = xoauth2 oauthbearer
  args = $CONF/oauth2.conf.ext
}
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $CONF/users
}
userdb {
  driver = static
  args = uid=zmmail gid=zmmail home=$DATA/%u
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Drafts {
    special_use = \Drafts
    auto = subscribe
  }
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
  mailbox Trash {
    special_use = \Trash
    auto = subscribe
  }
  mailbox Junk {
    special_use = \Junk
    auto = subscribe
  }
  mailbox Archive {
    special_use = \Archive
    auto = subscribe
  }
}
CONFEOF
cat > "$CONF/oauth2.conf.ext" <<'CONFEOF'
introspection_mode = post
introspection_url = http://127.0.0.1:18791/introspect
username_attribute = email
active_attribute = active
active_value = true
CONFEOF
echo "$USER_ADDR:{PLAIN}parola" > "$CONF/users"

# OAuth stand-in first: Dovecot asks it about every XOAUTH2 token.
if ! open_port 18791; then
    dotnet build stubs/OAuthProvider -c Release -o /var/lib/zenmetix-oauth -v q -nologo >/dev/null
    setsid nohup dotnet /var/lib/zenmetix-oauth/OAuthProvider.dll 18791 >/var/log/zenmetix-oauth.log 2>&1 < /dev/null &
    wait_port 18791
fi

if ! open_port 10143; then
    dovecot -c "$CONF/dovecot.conf"
    wait_port 10143
else
    doveadm -c "$CONF/dovecot.conf" reload 2>/dev/null || true
fi

if ! open_port 10025; then
    setsid nohup runuser -u zmmail -- /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:10025 \
        -c aiosmtpd.handlers.Mailbox "$DATA/$USER_ADDR/Maildir" >/var/log/zenmetix-smtp.log 2>&1 < /dev/null &
    wait_port 10025
fi
echo "mail servers: IMAP 127.0.0.1:10143, SMTP 127.0.0.1:10025, OAuth 127.0.0.1:18791"
