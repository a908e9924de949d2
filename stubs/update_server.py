#!/usr/bin/env python3
# Stand-in for the update server (127.0.0.1:18083): offers the newest PackagingRecorderWin_<ver>.zip
# (notes: same-name .txt) of stubs/releases or the folder argument.
import hashlib, json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

folder = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "releases")
ver = lambda s: [*map(int, re.findall(r"\d+", s)), 0, 0, 0, 0][:4]

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        path = os.path.join(folder, os.path.basename(url.path))
        if url.path == "/api/update/check":
            current = parse_qs(url.query)["currentVersion"][0]
            zips = filter(None, map(re.compile(r"PackagingRecorderWin_([\d.]+)\.zip$").match, os.listdir(folder)))
            m = max(zips, key=lambda m: ver(m[1]), default=0)
            res = {"success": True, "hasUpdate": False, "latestVersion": current}
            if m and ver(m[1]) > ver(current):
                data = open(path := os.path.join(folder, m[0]), "rb").read()
                notes = path[:-4] + ".txt"
                res.update(hasUpdate=True, latestVersion=m[1], mandatory=False, sha256=hashlib.sha256(data).hexdigest(),
                           downloadUrl=f"http://{self.headers['Host']}/download/{m[0]}", fileSize=len(data),
                           releaseNotes=open(notes, encoding="utf-8").read() if os.path.exists(notes) else "")
            body = json.dumps(res).encode()
        elif url.path.startswith("/download/") and os.path.isfile(path):
            body = open(path, "rb").read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", len(body))
        self.end_headers()
        self.wfile.write(body)

os.makedirs(folder, exist_ok=True)
ThreadingHTTPServer(("127.0.0.1", 18083), Handler).serve_forever()
