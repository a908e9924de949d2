# Stand-in for the licence server (License:ServerUrl, http://127.0.0.1:18081).
# POST /api/license/check and /api/license/activate: refuses every one with a JSON refusal; it never grants a licence.
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROUTES = {
    "/api/license/check": "License không hợp lệ hoặc chưa được kích hoạt cho máy này.",
    "/api/license/activate": "License Key không hợp lệ hoặc không dùng được cho máy này.",
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        message = ROUTES.get(self.path.split("?")[0])
        self.reply(403 if message else 404, message or "Không tìm thấy: " + self.path)

    def reply(self, code, message):
        data = json.dumps({"success": False, "valid": False, "activated": False, "message": message}, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(("127.0.0.1", 18081), Handler).serve_forever()
