# Stand-in for the licence server (License:ServerUrl, http://127.0.0.1:18081).
# POST /api/license/check {machineCode} and /api/license/activate {licenseKey, machineCode}:
# checks the request and refuses every one with a JSON refusal; it never grants a licence.
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROUTES = {
    "/api/license/check": (["machineCode"], "License không hợp lệ hoặc chưa được kích hoạt cho máy này."),
    "/api/license/activate": (["licenseKey", "machineCode"], "License Key không hợp lệ hoặc không dùng được cho máy này."),
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        route = ROUTES.get(self.path.split("?")[0])
        if not route:
            return self.reply(404, "Không tìm thấy: " + self.path)
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"null")
        except ValueError:
            body = None
        missing = [f for f in route[0] if not isinstance(body, dict) or not str(body.get(f) or "").strip()]
        if missing:
            return self.reply(400, "Yêu cầu không hợp lệ, thiếu: " + ", ".join(missing))
        self.reply(403, route[1])

    def reply(self, code, message):
        data = json.dumps({"success": False, "valid": False, "activated": False, "message": message}, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(("127.0.0.1", 18081), Handler).serve_forever()
