# Stand-in for the mail server the mailer sends through, built on Debian's python3-aiosmtpd.
# Usage: /usr/bin/python3 stubs/smtp_server.py PORT DIR USER PASS
# Listens on 127.0.0.1:PORT, requires AUTH (LOGIN or PLAIN, no TLS) as USER/PASS, refuses with 550
# any recipient at the domain "invalid" and writes each accepted message, raw, to DIR/N.eml.
import os, sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

port, folder, user, password = sys.argv[1:5]


def authenticator(server, session, envelope, mechanism, data):
    return AuthResult(success=(data.login, data.password) == (user.encode(), password.encode()))


class Handler:
    async def handle_RCPT(self, server, session, envelope, address, options):
        if address.lower().endswith("@invalid"):
            return "550 No such recipient"
        envelope.rcpt_tos.append(address)
        return "250 OK"

    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(folder, "%d.eml" % (1 + sum(n.endswith(".eml") for n in os.listdir(folder))))
        with open(name, "wb") as f:
            f.write(envelope.original_content)
        return "250 Message accepted"


Controller(Handler(), hostname="127.0.0.1", port=int(port), authenticator=authenticator,
           auth_required=True, auth_require_tls=False).start()
print("SMTP stand-in ready on 127.0.0.1:%s" % port, flush=True)
while True:
    time.sleep(3600)
