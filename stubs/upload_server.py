#!/usr/bin/env python3
# Stand-in for the central video upload server (VideoUploadService), 127.0.0.1:18082, checks X-Api-Key.
# POST /api/videos/upload stores the multipart files per videoId; POST /api/videos/{id}/delete removes them.
# Args: [folder, default /tmp/upload-server]; key: env UPLOAD_API_KEY.
import email.parser, email.policy, json, os, re, shutil, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

KEY = os.environ.get("UPLOAD_API_KEY", "local-dev-key")
ROOT = sys.argv[1] if len(sys.argv) > 1 else "/tmp/upload-server"
ID = r"[0-9a-fA-F-]{36}"


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Length", len(body))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        data = self.rfile.read(int(self.headers["Content-Length"] or 0))
        if self.headers.get("X-Api-Key") != KEY:
            return self.reply(401, {"error": "bad key"})
        if self.path == "/api/videos/upload":
            head = f"Content-Type: {self.headers.get('Content-Type')}\r\n\r\n".encode()
            msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + data)
            fields, files = {}, {}
            for part in msg.iter_parts():
                payload, name = part.get_payload(decode=True), part.get_filename()
                if name:
                    files[os.path.basename(name)] = payload
                else:
                    fields[part.get_param("name", header="content-disposition")] = payload.decode()
            vid = fields.get("videoId", "")
            if not re.fullmatch(ID, vid):
                return self.reply(400, {"error": "videoId"})
            files["fields.json"] = json.dumps(fields).encode()
            folder = os.path.join(ROOT, vid)
            os.makedirs(folder, exist_ok=True)
            for name, payload in files.items():
                with open(os.path.join(folder, name), "wb") as f:
                    f.write(payload)
            return self.reply(200, {"files": sorted(files)})
        m = re.fullmatch(f"/api/videos/({ID})/delete", self.path)
        if m and os.path.isdir(os.path.join(ROOT, m[1])):
            shutil.rmtree(os.path.join(ROOT, m[1]))
            return self.reply(200, {"deleted": m[1]})
        self.reply(404, {"error": "not found"})


ThreadingHTTPServer(("127.0.0.1", 18082), Handler).serve_forever()
