#!/bin/bash
# Stands in for the mail hosts that play by e-mail talks to (smtp.gmail.com and pop.gmail.com, smtp.live.com and
# pop3.live.com, smtp.mail.yahoo.com and pop.mail.yahoo.com) on this machine, with Debian's own mail servers:
# postfix takes mail on 587 (STARTTLS, then AUTH LOGIN or PLAIN) and on 465 (TLS), and dovecot keeps a mailbox for
# each player and serves it over POP3 on 995 (TLS) and 110 (STARTTLS). Mail is taken only from a player who has
# logged in and only for another player's address; nothing leaves this machine.
#
# Run as root, naming each player's address and password:
#     bash stubs/MailServer/start.sh host@gmail.com:secret1 second@gmail.com:secret2
# It installs the packages where missing, makes a certificate authority and a server certificate for the host
# names above, trusts it in the system store and in Mono's (cert-sync), points the host names at 127.0.0.1 in
# /etc/hosts, and (re)starts postfix and dovecot. Run again to add players.
set -eo pipefail
conf=/etc/armada-mail
names="smtp.gmail.com pop.gmail.com smtp.live.com pop3.live.com smtp.mail.yahoo.com pop.mail.yahoo.com"

if ! command -v postfix >/dev/null || ! command -v dovecot >/dev/null || ! command -v cert-sync >/dev/null \
	|| [ ! -e /usr/lib/dovecot/lmtp ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y postfix dovecot-pop3d dovecot-lmtpd ca-certificates-mono openssl
fi
mkdir -p $conf
id armadamail >/dev/null 2>&1 || useradd -r -d /var/mail/armada -s /usr/sbin/nologin armadamail
install -d -o armadamail -g armadamail /var/mail/armada

# The certificate: a CA of its own, trusted by the system and by Mono, and a server certificate for every name.
if [ ! -e $conf/server.crt ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Armada local mail CA" \
		-keyout $conf/ca.key -out $conf/ca.crt
	openssl req -newkey rsa:2048 -nodes -subj "/CN=smtp.gmail.com" -keyout $conf/server.key -out $conf/server.csr
	printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' \
		"$(for n in $names localhost; do printf 'DNS:%s,' $n; done)IP:127.0.0.1" > $conf/server.ext
	openssl x509 -req -in $conf/server.csr -CA $conf/ca.crt -CAkey $conf/ca.key -CAcreateserial -days 3650 \
		-extfile $conf/server.ext -out $conf/server.crt
	chmod 600 $conf/*.key
fi
cp $conf/ca.crt /usr/local/share/ca-certificates/armada-mail.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt

# The code's host names lead to this machine.
grep -q "smtp.gmail.com" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts

# The players: address:password, one a line, for dovecot's login and postfix's list of mailboxes.
touch $conf/users
for p in "$@"; do
	user=${p%%:*}
	sed -i "/^$(sed 's/[.]/[.]/g' <<<"$user"):/d" $conf/users
	echo "$user:{PLAIN}${p#*:}" >> $conf/users
done
chown root:dovecot $conf/users
chmod 640 $conf/users
sed 's/:.*/ OK/' $conf/users > $conf/mailboxes

cat > $conf/dovecot.conf <<EOF
protocols = pop3 lmtp
listen = 127.0.0.1
base_dir = /run/armada-dovecot
log_path = /var/log/armada-dovecot.log
ssl = yes
ssl_cert = <$conf/server.crt
ssl_key = <$conf/server.key
ssl_dh = </usr/share/dovecot/dh.pem
ssl_min_protocol = TLSv1
disable_plaintext_auth = yes
auth_mechanisms = plain login
# every player logs in from 127.0.0.1, so one player's failed logins must not slow the others down
login_trusted_networks = 127.0.0.0/8
mail_location = maildir:/var/mail/armada/%d/%n
pop3_uidl_format = %08Xu%08Xv
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $conf/users
}
userdb {
  driver = static
  args = uid=armadamail gid=armadamail home=/var/mail/armada/%d/%n
}
service pop3-login {
  inet_listener pop3 {
    port = 110
  }
  inet_listener pop3s {
    port = 995
    ssl = yes
  }
}
service lmtp {
  unix_listener /var/spool/postfix/private/armada-lmtp {
    mode = 0600
    user = postfix
    group = postfix
  }
}
service auth {
  unix_listener /var/spool/postfix/private/armada-auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
EOF

postconf -e "myhostname = mail.armada.localdomain" "inet_interfaces = loopback-only" "inet_protocols = ipv4" \
	"mydestination = localhost" "relayhost =" "maillog_file = /var/log/armada-postfix.log" \
	"virtual_mailbox_domains = gmail.com live.com hotmail.com yahoo.com" \
	"virtual_mailbox_maps = texthash:$conf/mailboxes" "virtual_transport = lmtp:unix:private/armada-lmtp" \
	"default_transport = error:mail leaves this machine for no one" "relay_transport = error:mail leaves this machine for no one" \
	"smtpd_sasl_type = dovecot" "smtpd_sasl_path = private/armada-auth" \
	"smtpd_tls_cert_file = $conf/server.crt" "smtpd_tls_key_file = $conf/server.key" "smtpd_tls_security_level = may" \
	"smtpd_relay_restrictions = permit_sasl_authenticated, reject_unauth_destination" \
	"message_size_limit = 52428800"
postconf -M "submission/inet=submission inet n - n - - smtpd" "smtps/inet=smtps inet n - n - - smtpd"
for s in submission smtps; do
	postconf -P "$s/inet/smtpd_sasl_auth_enable=yes" "$s/inet/smtpd_tls_auth_only=yes" \
		"$s/inet/smtpd_client_restrictions=permit_sasl_authenticated,reject" \
		"$s/inet/smtpd_recipient_restrictions=permit_sasl_authenticated,reject"
done
postconf -P "submission/inet/smtpd_tls_security_level=encrypt" "smtps/inet/smtpd_tls_wrappermode=yes"

# The servers run on in the background, with their output in their logs; a second run reloads them.
dovecot -c $conf/dovecot.conf reload 2>/dev/null || dovecot -c $conf/dovecot.conf </dev/null >>/var/log/armada-dovecot.log 2>&1
if postfix status >/dev/null 2>&1; then postfix reload; else postfix start </dev/null >>/var/log/armada-postfix.log 2>&1; fi
echo "mail server ready: SMTP 587/465, POP3 995/110 on 127.0.0.1 for: $(cut -d: -f1 $conf/users | tr '\n' ' ')"
