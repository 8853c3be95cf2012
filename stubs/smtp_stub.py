#!/usr/bin/python3
"""Stand-in for the author's mail server (mail.sample-dev.example), started by stubs/start.sh.

An SMTP server on aiosmtpd that offers STARTTLS and takes a mail only after a login with the one
configured account and password, as the real server did. Each mail it takes is kept, as it
arrived, in a file <time>.eml in the spool folder, where the tests read it back.

Usage: smtp_stub.py HOST PORT ACCOUNT PASSWORD CERTFILE KEYFILE SPOOLFOLDER
"""
import ssl
import sys
import threading
import time
from pathlib import Path

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

host, port, account, password, certfile, keyfile, spool = sys.argv[1:8]
spool = Path(spool)


def authenticator(server, session, envelope, mechanism, auth_data):
    ok = (isinstance(auth_data, LoginPassword)
          and auth_data.login.decode() == account
          and auth_data.password.decode() == password)
    return AuthResult(success=ok, handled=False)


class Spool:
    async def handle_DATA(self, server, session, envelope):
        (spool / ("%d.eml" % time.time_ns())).write_bytes(envelope.original_content)
        return "250 Message accepted"


# Mono's TLS client is old: it needs TLS 1.0 and the older ciphers to finish STARTTLS.
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(certfile, keyfile)

controller = Controller(Spool(), hostname=host, port=int(port), tls_context=context,
                        require_starttls=True, auth_required=True, authenticator=authenticator)
controller.start()
threading.Event().wait()
