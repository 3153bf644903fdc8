#!/usr/bin/env python3
"""Stand-in for the licensing server that Brimeto.AuthAPI (Brimeto.AuthAPI/src) talks to.

It is only for trying the library's sign-in, listing, trial and update paths against a server on
this machine. It ALWAYS REFUSES A LICENCE: it holds no key, signs nothing, and get_auth never
answers a lease. Its users, tokens and applications come only from its command line and its own
JSON data file; it has no other fixed answers.

Routes (HOST is what the library's WebClient.LicensingHost must be set to, e.g. localhost:8443,
through the environment variable BRIMETO_LICENSING_HOST or the registry value "LicensingHost" of
the "Licensing" product; the library builds https://HOST/...):

  GET  /api/v0.2/list_products/?lang=xx
       The listing that UserStatus.UpdateFromJson parses: {"person", "company", "applications",
       "sorted_applications"}. "applications" is an object keyed by uuid whose entries have uuid,
       name, version, main_category, urls (plus any other keys given in the data file, such as
       office_templates or zwcad_plugins); "sorted_applications" lists their names in data order.
       person/company are filled only for a request carrying a signed-in session cookie, else {}.
  GET  /api/v0.2/get_auth/{uuid}/?v=VERSION[&lease_proof=...]
       Always a refusal, with a JSON body {"status": code, "detail": ...}:
         404 unknown uuid;
         409 (outdated) when VERSION is older than the version the listing publishes for that
             product -- the one documented exception to 401/403, and still a refusal;
         401 no signed-in session; 403 otherwise.
  GET  /api/v0.2/get_installer/{uuid}/
       The installer file the data file names for that application ("installer"), else 404.
  GET  /{lang}/sign_in/ (also /ca/inici_sessio/, /de/anmelden/, /es/inicio_sesion/)
       ?sso=true&json=true  with a session cookie -> {"token": one-time SSO token}; without -> 401.
       ?next=PATH&email=E&token=T  with a valid SSO token -> session cookie and 302 to PATH.
       otherwise a plain HTML page.
  POST same login paths, form fields:
       email, json            -> {"generated_token": true} for a known user (plus "company_logo"
                                 when the data gives one), {"generated_token": false} otherwise.
                                 No mail is sent: the user's token is the one given in the data.
       email, token, json     -> right token: Set-Cookie session and {"logged_in": true, ...};
                                 wrong token: {"invalid_token": true}.
  GET  /{lang}/trial/{uuid}/?json=true&email=E
       The trial URL the listing publishes (urls.trial). Trials are refused too: 403 JSON.
  GET  /  and  /{lang}/{name}/docs/
       Plain HTML pages (what OpenUrl/SSO redirects land on in a browser).
  GET  any path listed under "files" in the data file (e.g. an office template): that file.
  GET  /api/v0.1/feedback
       The report service's challenge (View/ReporterDialog.Model.cs): a text body "ID,SALT", new
       for each GET.
  POST /api/v0.1/feedback, multipart form fields id, response, subject, message
       Accepted (200) only when id is a challenge this server issued and not yet used, and
       response is the lowercase hex MD5 of the ASCII bytes of ID + SALT; else 403. An accepted
       report is appended to the --reports file, or printed when there is none.

Data file (--data FILE), every key optional:
  {"users": [{"email": "a@b.example", "token": "123456", "name": "A B",
              "company": {"name": "C", "uuid": "...", "web": "/", "logo": "https://..."}}],
   "applications": [{"uuid": "...", "name": "DynaOne", "version": "1.2.0",
                     "main_category": "revit", "trial": true, "urls": {"docs": "/en/DynaOne/docs/"},
                     "installer": "path/to/DynaOneSetup.exe"}],
   "files": {"/static/template.dotx": "path/to/template.dotx"}}
Relative file paths are taken from the data file's folder. An application gets
urls.trial = /{lang}/trial/{uuid}/ unless it sets "trial": false or its own urls.trial.

Command line:
  python3 stubs/licence-server/licence_server.py --port 8443 --cert cert.pem --key key.pem \
      [--data data.json] [--user EMAIL:TOKEN[:NAME]]... [--app UUID:NAME:VERSION[:CATEGORY]]... \
      [--reports FILE]
It listens on 127.0.0.1 only. When the --cert file does not exist (or --cert is not given) a
self-signed certificate for localhost/127.0.0.1 is made first with:
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost \
      -addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout KEY -out CERT
(into a temporary folder when --cert/--key are not given). A client must trust that certificate
or skip verification (curl -k). Try it by hand:
  curl -k "https://127.0.0.1:8443/api/v0.2/list_products/?lang=en"
  curl -k -i "https://127.0.0.1:8443/api/v0.2/get_auth/UUID/?v=1.0.0"
  curl -k -c jar -d email=a@b.example -d token=123456 -d json=true https://127.0.0.1:8443/en/sign_in/
"""

import argparse
import email
import email.policy
import hashlib
import html
import http.cookies
import json
import os
import secrets
import ssl
import subprocess
import sys
import tempfile
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

API = "/api/v0.2"
FEEDBACK = "/api/v0.1/feedback"
# The login page of each language the library supports (UserStatus.LangToLoginUrl).
LOGIN_PATHS = {
    "/ca/inici_sessio/": "ca",
    "/de/anmelden/": "de",
    "/en/sign_in/": "en",
    "/es/inicio_sesion/": "es",
}
SESSION_COOKIE = "sessionid"


def version_key(v):
    """'1.10.2' -> (1, 10, 2); None when v is not a dotted number."""
    try:
        return tuple(int(p) for p in v.strip().split("."))
    except (AttributeError, ValueError):
        return None


def is_older(requested, published):
    a, b = version_key(requested), version_key(published)
    if a is None or b is None:
        return False
    n = max(len(a), len(b))
    return a + (0,) * (n - len(a)) < b + (0,) * (n - len(b))


class Store:
    """Users, applications and files from the command line and data file; sessions in memory."""

    def __init__(self, data, base_dir, reports=None):
        self.base_dir = base_dir
        self.users = {}
        for u in data.get("users", []):
            self.users[u["email"].strip().lower()] = u
        self.apps = list(data.get("applications", []))
        self.files = dict(data.get("files", {}))
        self.sessions = {}    # session id -> email
        self.sso_tokens = {}  # one-time SSO token -> email
        self.challenges = {}  # feedback challenge id -> salt, each used once
        self.reports = reports  # file that accepted reports are appended to, else printed
        self.lock = threading.Lock()

    def path(self, p):
        return p if os.path.isabs(p) else os.path.join(self.base_dir, p)

    def app(self, uuid):
        return next((a for a in self.apps if a.get("uuid") == uuid), None)

    def user(self, email):
        return self.users.get((email or "").strip().lower())

    def new_session(self, email):
        sid = secrets.token_hex(16)
        with self.lock:
            self.sessions[sid] = email
        return sid

    def session_user(self, cookie_header):
        if not cookie_header:
            return None
        jar = http.cookies.SimpleCookie()
        try:
            jar.load(cookie_header)
        except http.cookies.CookieError:
            return None
        morsel = jar.get(SESSION_COOKIE)
        if morsel is None:
            return None
        with self.lock:
            email = self.sessions.get(morsel.value)
        return self.user(email) if email else None

    def new_sso_token(self, email):
        tok = secrets.token_urlsafe(16)
        with self.lock:
            self.sso_tokens[tok] = email
        return tok

    def use_sso_token(self, email, tok):
        with self.lock:
            owner = self.sso_tokens.get(tok)
            if owner is None or owner.lower() != (email or "").strip().lower():
                return False
            del self.sso_tokens[tok]
            return True

    def new_challenge(self):
        cid, salt = secrets.token_hex(8), secrets.token_hex(8)
        with self.lock:
            self.challenges[cid] = salt
        return cid, salt

    def answer_challenge(self, cid, response):
        with self.lock:
            salt = self.challenges.pop(cid, None)
        if salt is None:
            return False
        return response == hashlib.md5((cid + salt).encode("ascii")).hexdigest()

    def keep_report(self, subject, message):
        text = "=== Report: %s\n%s\n\n" % (subject, message)
        with self.lock:
            if self.reports:
                with open(self.reports, "a", encoding="utf-8") as f:
                    f.write(text)
            else:
                print(text, end="", flush=True)

    def listing(self, lang, user):
        applications = {}
        sorted_names = []
        for a in self.apps:
            entry = {k: v for k, v in a.items() if k not in ("installer", "trial")}
            urls = dict(a.get("urls", {}))
            if a.get("trial", True) and "trial" not in urls:
                urls["trial"] = "/%s/trial/%s/" % (lang, a["uuid"])
            entry["urls"] = urls
            applications[a["uuid"]] = entry
            sorted_names.append(a.get("name"))
        person, company = {}, {}
        if user is not None:
            person = {"email": user["email"], "name": user.get("name")}
            c = user.get("company") or {}
            company = {k: c[k] for k in ("name", "uuid", "web") if k in c}
        return {"person": person, "company": company,
                "applications": applications, "sorted_applications": sorted_names}


class Handler(BaseHTTPRequestHandler):
    store = None  # set in main
    server_version = "LicenceServerStandIn/1"

    # --- answers ---------------------------------------------------------------------------
    def send_body(self, code, content_type, body, extra_headers=()):
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for k, v in extra_headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def send_json(self, code, obj, extra_headers=()):
        body = json.dumps(obj).encode("utf-8")
        self.send_body(code, "application/json; charset=utf-8", body, extra_headers)

    def send_html(self, code, text):
        body = ("<!DOCTYPE html><html><body><p>%s</p>"
                "<p>Licensing server stand-in: it never grants a licence.</p></body></html>"
                % html.escape(text)).encode("utf-8")
        self.send_body(code, "text/html; charset=utf-8", body)

    def send_file(self, path):
        try:
            with open(path, "rb") as f:
                body = f.read()
        except OSError:
            return self.send_json(404, {"status": 404, "detail": "file not found"})
        self.send_body(200, "application/octet-stream", body)

    def session_cookie(self, email):
        sid = self.store.new_session(email)
        return ("Set-Cookie", "%s=%s; Path=/; Secure; HttpOnly" % (SESSION_COOKIE, sid))

    # --- routing ---------------------------------------------------------------------------
    def parse(self):
        u = urllib.parse.urlsplit(self.path)
        q = {k: v[-1] for k, v in urllib.parse.parse_qs(u.query, keep_blank_values=True).items()}
        return u.path, q

    def current_user(self):
        return self.store.session_user(self.headers.get("Cookie"))

    def do_GET(self):
        path, q = self.parse()
        parts = [p for p in path.split("/") if p]
        if path == API + "/list_products/":
            lang = q.get("lang") or "en"
            return self.send_json(200, self.store.listing(lang, self.current_user()))
        if path.startswith(API + "/get_auth/") and len(parts) == 4:
            return self.get_auth(parts[3], q.get("v"))
        if path.startswith(API + "/get_installer/") and len(parts) == 4:
            app = self.store.app(parts[3])
            if app is None or not app.get("installer"):
                return self.send_json(404, {"status": 404, "detail": "no installer"})
            return self.send_file(self.store.path(app["installer"]))
        if path == FEEDBACK:
            body = ("%s,%s" % self.store.new_challenge()).encode("ascii")
            return self.send_body(200, "text/plain; charset=ascii", body)
        if path in LOGIN_PATHS:
            return self.login_get(q)
        if len(parts) == 3 and parts[1] == "trial":
            # Trials are refused like licences.
            return self.send_json(403, {"status": 403, "detail": "trial refused by the stand-in"})
        if path in self.store.files:
            return self.send_file(self.store.path(self.store.files[path]))
        if path == "/" or (len(parts) == 3 and parts[2] == "docs"):
            return self.send_html(200, path)
        return self.send_json(404, {"status": 404, "detail": "not found"})

    def do_POST(self):
        path, q = self.parse()
        if path == FEEDBACK:
            return self.feedback()
        if path not in LOGIN_PATHS:
            return self.send_json(404, {"status": 404, "detail": "not found"})
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length).decode("utf-8", "replace")
        form = {k: v[-1] for k, v in urllib.parse.parse_qs(raw, keep_blank_values=True).items()}
        email = form.get("email", "").strip()
        user = self.store.user(email)
        if "token" not in form:
            # Token request. The stand-in mails nothing: the token is the one in its data.
            if user is None:
                return self.send_json(200, {"generated_token": False})
            res = {"generated_token": True}
            logo = (user.get("company") or {}).get("logo")
            if logo:
                res["company_logo"] = logo
            return self.send_json(200, res)
        if user is None or form["token"].strip() != str(user.get("token", "")):
            return self.send_json(200, {"invalid_token": True})
        return self.send_json(200, {"logged_in": True, "email": user["email"]},
                              [self.session_cookie(user["email"])])

    # --- handlers --------------------------------------------------------------------------
    def feedback(self):
        length = int(self.headers.get("Content-Length") or 0)
        head = "Content-Type: %s\r\n\r\n" % self.headers.get("Content-Type", "")
        msg = email.message_from_bytes(head.encode("latin-1") + self.rfile.read(length),
                                       policy=email.policy.HTTP)
        form = {}
        if msg.is_multipart():
            for part in msg.iter_parts():
                name = part.get_param("name", header="content-disposition")
                if name:
                    form[name] = part.get_payload(decode=True).decode(
                        part.get_content_charset() or "utf-8", "replace")
        if not self.store.answer_challenge(form.get("id", ""), form.get("response", "")):
            return self.send_json(403, {"status": 403, "detail": "challenge not answered"})
        self.store.keep_report(form.get("subject", ""), form.get("message", ""))
        return self.send_json(200, {"status": 200, "detail": "report received"})

    def get_auth(self, uuid, v):
        app = self.store.app(uuid)
        if app is None:
            return self.send_json(404, {"status": 404, "detail": "unknown product"})
        if is_older(v, app.get("version")):
            return self.send_json(409, {"status": 409, "detail": "outdated",
                                        "version": app.get("version")})
        if self.current_user() is None:
            return self.send_json(401, {"status": 401, "detail": "not signed in"})
        return self.send_json(403, {"status": 403, "detail": "no licence (stand-in refuses all)"})

    def login_get(self, q):
        if q.get("sso") == "true":
            user = self.current_user()
            if user is None:
                return self.send_json(401, {"status": 401, "detail": "not signed in"})
            return self.send_json(200, {"token": self.store.new_sso_token(user["email"])})
        if q.get("email") and q.get("token") and self.store.use_sso_token(q["email"], q["token"]):
            target = q.get("next") or "/"
            if not target.startswith("/") or target.startswith("//"):
                target = "/"
            self.send_response(302)
            k, val = self.session_cookie(self.store.user(q["email"])["email"])
            self.send_header(k, val)
            self.send_header("Location", target)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return None
        return self.send_html(200, "Sign in")


def make_cert(cert, key):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1",
                    "-keyout", key, "-out", cert],
                   check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)


def main(argv=None):
    p = argparse.ArgumentParser(description="Licensing server stand-in (always refuses a licence).")
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--cert", help="PEM certificate; made with openssl when the file is missing")
    p.add_argument("--key", help="PEM private key of the certificate")
    p.add_argument("--data", help="JSON file with users, applications and files")
    p.add_argument("--user", action="append", default=[], metavar="EMAIL:TOKEN[:NAME]")
    p.add_argument("--app", action="append", default=[], metavar="UUID:NAME:VERSION[:CATEGORY]")
    p.add_argument("--reports", help="file that accepted error and feedback reports are appended to")
    a = p.parse_args(argv)

    data, base_dir = {}, os.getcwd()
    if a.data:
        with open(a.data, encoding="utf-8") as f:
            data = json.load(f)
        base_dir = os.path.dirname(os.path.abspath(a.data))
    data.setdefault("users", [])
    data.setdefault("applications", [])
    for spec in a.user:
        fields = spec.split(":", 2)
        if len(fields) < 2:
            p.error("--user needs EMAIL:TOKEN")
        u = {"email": fields[0], "token": fields[1]}
        if len(fields) == 3:
            u["name"] = fields[2]
        data["users"].append(u)
    for spec in a.app:
        fields = spec.split(":")
        if len(fields) < 3:
            p.error("--app needs UUID:NAME:VERSION")
        app = {"uuid": fields[0], "name": fields[1], "version": fields[2]}
        if len(fields) > 3:
            app["main_category"] = fields[3]
        data["applications"].append(app)

    cert, key = a.cert, a.key
    if not cert or not key:
        d = tempfile.mkdtemp(prefix="licence-server-")
        cert, key = cert or os.path.join(d, "cert.pem"), key or os.path.join(d, "key.pem")
    if not os.path.exists(cert):
        make_cert(cert, key)
        print("made self-signed certificate %s (key %s)" % (cert, key), flush=True)

    Handler.store = Store(data, base_dir, a.reports)
    httpd = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True)
    print("licence server stand-in on https://127.0.0.1:%d (LicensingHost localhost:%d); "
          "it refuses every licence" % (a.port, a.port), flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        httpd.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
