#!/usr/bin/env python3
"""Plain local stand-in for the account/cloud-save service and the weather service.

Not the real services: state lives in memory only, and codes are printed on this console in place
of emails. Usage: python3 stubs/local_service.py PORT [CONDITIONS_FILE]  (listens on 127.0.0.1:PORT)
cloud.xml in the data folder: Url http://127.0.0.1:PORT, Key local-anon-key.
CONDITIONS_FILE: JSON {"temperature_2m":..,"weather_code":..,"is_day":..}, re-read on each request.
"""
import json, secrets, sys, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

KEY = "local-anon-key"
LIFETIME = 3600  # seconds an access token lives
CONDITIONS = sys.argv[2] if len(sys.argv) > 2 else None
DEFAULT = {"temperature_2m": 3.4, "weather_code": 61, "is_day": 0}
CITIES = [("Oslo", 59.91, 10.75, "Norway", "Oslo"), ("London", 51.51, -0.13, "United Kingdom", "England"),
          ("Paris", 48.85, 2.35, "France", "Île-de-France"), ("Berlin", 52.52, 13.41, "Germany", "Berlin"),
          ("Madrid", 40.42, -3.70, "Spain", "Madrid"), ("Rome", 41.89, 12.51, "Italy", "Lazio"),
          ("New York", 40.71, -74.01, "United States", "New York"), ("Toronto", 43.70, -79.42, "Canada", "Ontario"),
          ("Tokyo", 35.69, 139.69, "Japan", "Tokyo"), ("Sydney", -33.87, 151.21, "Australia", "New South Wales"),
          ("Cairo", 30.06, 31.25, "Egypt", "Cairo"), ("São Paulo", -23.55, -46.64, "Brazil", "São Paulo")]

lock = threading.Lock()
users = {}     # email -> {id, email, password, confirmed, code, recovery, created}
sessions = {}  # refresh token -> {email, access, expires}
saves = {}     # email -> row


class Refusal(Exception):
    def __init__(self, status, body):
        self.status, self.body = status, body


def auth_error(status, code, msg):
    return Refusal(status, {"code": status, "error_code": code, "msg": msg})


def now_iso():
    return datetime.now(timezone.utc).isoformat(timespec="seconds")


def user_json(u):
    return {"id": u["id"], "aud": "authenticated", "email": u["email"], "created_at": u["created"],
            "email_confirmed_at": u["created"] if u["confirmed"] else None}


def new_session(u):
    refresh, access = secrets.token_urlsafe(24), secrets.token_urlsafe(32)
    sessions[refresh] = {"email": u["email"], "access": access, "expires": time.time() + LIFETIME}
    return {"access_token": access, "token_type": "bearer", "expires_in": LIFETIME, "expires_at": int(time.time()) + LIFETIME,
            "refresh_token": refresh, "user": user_json(u)}


def code():
    return "%06d" % secrets.randbelow(1000000)


def check_password(p):
    if not isinstance(p, str) or len(p) < 6:
        raise auth_error(422, "weak_password", "Password should be at least 6 characters.")


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=None):
        data = b"" if body is None else json.dumps(body).encode("utf-8")
        self.send_response(status)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        try:
            with lock:
                if url.path.startswith("/v1/"):
                    status, body = self.weather(url.path, query)
                else:
                    status, body = self.account(url.path, query)
        except Refusal as r:
            status, body = r.status, r.body
        self.reply(status, body)

    do_GET = do_POST = do_PUT = do_DELETE = handle_any

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            data = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            raise auth_error(400, "bad_json", "Could not parse request body as JSON")
        return data if isinstance(data, dict) else {}

    def caller(self):
        """The signed-in account behind the Bearer token; expired or revoked tokens are refused."""
        token = (self.headers.get("Authorization") or "")[7:]
        for s in sessions.values():
            if s["access"] == token:
                if s["expires"] <= time.time():
                    raise Refusal(401, {"code": "PGRST301", "message": "JWT expired"})
                return users[s["email"]]
        raise Refusal(401, {"code": "PGRST301", "message": "Invalid JWT: sign in again"})

    def account(self, path, q):
        if self.headers.get("apikey") != KEY:
            raise Refusal(401, {"message": "Invalid API key", "hint": "Double check your API key."})
        method, b = self.command, self.body()
        email = str(b.get("email", "")).strip().lower()
        if method == "POST" and path == "/auth/v1/signup":
            check_password(b.get("password"))
            u = users.get(email)
            if u and u["confirmed"]:
                raise auth_error(422, "user_already_exists", "User already registered")
            if "@" not in email:
                raise auth_error(400, "validation_failed", "Unable to validate email address: invalid format")
            u = users[email] = {"id": secrets.token_hex(16), "email": email, "password": b["password"], "confirmed": False,
                                "code": code(), "recovery": None, "created": now_iso()}
            print("[account] confirmation code for %s: %s" % (email, u["code"]), flush=True)
            return 200, dict(user_json(u), confirmation_sent_at=now_iso())
        if method == "POST" and path == "/auth/v1/verify":
            u, kind, token = users.get(email), b.get("type"), str(b.get("token", ""))
            field = {"signup": "code", "recovery": "recovery"}.get(kind)
            if field is None:
                raise auth_error(400, "validation_failed", "Verify requires a verification type")
            if not u or not u[field] or u[field] != token:
                raise auth_error(403, "otp_expired", "Token has expired or is invalid")
            u[field], u["confirmed"] = None, True
            return 200, new_session(u)
        if method == "POST" and path == "/auth/v1/token" and q.get("grant_type") == "password":
            u = users.get(email)
            if not u or u["password"] != b.get("password"):
                raise auth_error(400, "invalid_credentials", "Invalid login credentials")
            if not u["confirmed"]:
                raise auth_error(400, "email_not_confirmed", "Email not confirmed")
            return 200, new_session(u)
        if method == "POST" and path == "/auth/v1/token" and q.get("grant_type") == "refresh_token":
            s = sessions.pop(str(b.get("refresh_token", "")), None)  # one use: the reply carries a replacement
            if not s or s["email"] not in users:
                raise auth_error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found")
            return 200, new_session(users[s["email"]])
        if method == "POST" and path == "/auth/v1/recover":
            u = users.get(email)
            if u and u["confirmed"]:
                u["recovery"] = code()
                print("[account] recovery code for %s: %s" % (email, u["recovery"]), flush=True)
            return 200, {}
        if method == "PUT" and path == "/auth/v1/user":
            u = self.caller()
            check_password(b.get("password"))
            if b["password"] == u["password"]:
                raise auth_error(422, "same_password", "New password should be different from the old password.")
            u["password"] = b["password"]
            return 200, user_json(u)
        if method == "POST" and path == "/auth/v1/logout":
            u, token = self.caller(), self.headers["Authorization"][7:]
            for r in [r for r, s in sessions.items() if s["access"] == token]:
                del sessions[r]
            return 204, None
        if method == "GET" and path == "/rest/v1/felix_ravi_saves":
            row = saves.get(self.caller()["email"])
            return 200, [dict(row)] if row else []
        if method == "POST" and path == "/rest/v1/rpc/put_felix_ravi_save":
            u = self.caller()
            payload, platform, expected = b.get("payload"), b.get("platform"), b.get("expected_revision")
            if not isinstance(payload, str) or len(payload.encode("utf-8")) > 65536 or not isinstance(platform, str) or not isinstance(expected, int):
                raise Refusal(400, {"code": "22023", "message": "The save is missing, too large or malformed."})
            current = saves.get(u["email"], {}).get("revision", 0)
            if expected != current:
                raise Refusal(409, {"code": "P0001", "message": "The cloud save changed since you checked it (now revision %d). Check the cloud save before uploading." % current})
            row = saves[u["email"]] = {"revision": current + 1, "saved_at": now_iso(), "platform": platform[:40], "payload": payload}
            return 200, [dict(row)]
        if method == "POST" and path == "/rest/v1/rpc/delete_felix_ravi_account":
            u = self.caller()
            saves.pop(u["email"], None)
            del users[u["email"]]
            for r in [r for r, s in sessions.items() if s["email"] == u["email"]]:
                del sessions[r]
            return 204, None
        raise Refusal(404, {"message": "No route %s %s" % (method, path)})

    def weather(self, path, q):
        if self.command == "GET" and path == "/v1/search":
            name = q.get("name", "").strip().lower()
            count = int(q.get("count", "10")) if q.get("count", "").isdigit() else 10
            found = [{"name": c[0], "latitude": c[1], "longitude": c[2], "country": c[3], "admin1": c[4]}
                     for c in CITIES if name and c[0].lower().startswith(name)][:count]
            return 200, {"results": found} if found else {}
        if self.command == "GET" and path == "/v1/forecast":
            try:
                lat, lon = float(q["latitude"]), float(q["longitude"])
            except (KeyError, ValueError):
                raise Refusal(400, {"error": True, "reason": "latitude and longitude are required"})
            if abs(lat) > 90 or abs(lon) > 180:
                raise Refusal(400, {"error": True, "reason": "Latitude must be in range of -90 to 90°."})
            current = dict(DEFAULT)
            if CONDITIONS:
                try:
                    with open(CONDITIONS, encoding="utf-8") as f:
                        current.update(json.load(f))
                except (OSError, ValueError) as e:
                    raise Refusal(500, {"error": True, "reason": "conditions file: %s" % e})
            current["time"] = datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M")
            return 200, {"current": current}
        raise Refusal(404, {"error": True, "reason": "No route %s" % path})


if __name__ == "__main__":
    port = int(sys.argv[1])
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("local stand-in on http://127.0.0.1:%d (key %s)" % (port, KEY), flush=True)
    server.serve_forever()
