# Stands in for the stations' IP cameras: on each address given (default 127.0.0.2 127.0.0.3), port 18090,
# GET /wide and /close stream the camera stand-in's clips (stubs/cameras.sh) live as MPEG-TS through ffmpeg.
import subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

class Camera(BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.strip('/')
        if name not in ('wide', 'close'):
            return self.send_error(404)
        self.send_response(200)
        self.send_header('Content-Type', 'video/mp2t')
        self.end_headers()
        ff = subprocess.Popen(['ffmpeg', '-v', 'error', '-re', '-stream_loop', '-1', '-i', f'/tmp/prw-cams/{name}.mp4',
                               '-c', 'copy', '-f', 'mpegts', '-'], stdout=subprocess.PIPE)
        try:
            while chunk := ff.stdout.read1(65536):
                self.wfile.write(chunk)
        except OSError:
            pass
        finally:
            ff.kill()

for ip in sys.argv[1:] or ['127.0.0.2', '127.0.0.3']:
    threading.Thread(target=ThreadingHTTPServer((ip, 18090), Camera).serve_forever).start()
