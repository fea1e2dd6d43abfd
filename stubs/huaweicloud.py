# Stand-in for the cloud's IAM (sign-in) and VAT-invoice OCR services, which can't be reached here.
# It is not the real service: it signs in one account and reads no invoice, it only checks the token and the image.
# Usage: python3 stubs/huaweicloud.py PORT USER PASSWORD   (listens on 127.0.0.1:PORT only)
import base64, json, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, USER, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3]
tokens = set()
SIGNATURES = [(b"\x89PNG\r\n\x1a\n", "png"), (b"\xff\xd8\xff", "jpeg"), (b"GIF87a", "gif"), (b"GIF89a", "gif"), (b"BM", "bmp")]


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, headers={}):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers.items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            body = {}
        if self.path == "/v3/auth/tokens":
            self.auth(body)
        elif self.path == "/v1.0/ocr/vat-invoice":
            self.ocr(body)
        else:
            self.answer(404, {"error_code": "NOT_FOUND", "error_msg": "no such path"})

    def auth(self, body):
        try:
            user = body["auth"]["identity"]["password"]["user"]
            project = body["auth"]["scope"]["project"]["id"]
        except (KeyError, TypeError):
            user, project = {}, ""
        if user.get("name") != USER or user.get("password") != PASSWORD or not project:
            return self.answer(401, {"error": {"code": 401, "message": "The username or password is wrong."}})
        token = secrets.token_hex(32)
        tokens.add(token)
        self.answer(201, {"token": {"user": {"name": USER}, "project": {"id": project}}}, {"X-Subject-Token": token})

    def ocr(self, body):
        if self.headers.get("X-Auth-Token") not in tokens:
            return self.answer(401, {"error_code": "UNAUTHORIZED", "error_msg": "The token is missing or not valid."})
        try:
            image = base64.b64decode(body.get("image") or "", validate=True)
        except ValueError:
            image = b""
        kind = next((name for magic, name in SIGNATURES if image.startswith(magic)), None)
        if not kind:
            return self.answer(400, {"error_code": "BAD_IMAGE", "error_msg": "The image is empty or not PNG, JPEG, GIF or BMP."})
        self.answer(200, {"result": {"image_format": kind, "image_bytes": len(image)}})


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
