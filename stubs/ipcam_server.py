# Stands in for the stations' IP cameras: on each address given (default 127.0.0.2 127.0.0.3), port 18090,
# GET /wide and /close stream the camera stand-in's clips (stubs/cameras.sh) live as MPEG-TS through ffmpeg,
# following the wall clock: both streams of an address show the same label, each next address 5 s behind.
import subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ips = sys.argv[1:] or ['127.0.0.2', '127.0.0.3']
for name in ('wide', 'close'):  # copies of all keyframes, so that a stream starts at any frame
    subprocess.run(['ffmpeg', '-v', 'error', '-y', '-i', f'/tmp/prw-cams/{name}.mp4', '-c:v', 'mpeg2video', '-q:v', '4', '-g', '1',
                    f'/tmp/prw-cams/{name}_intra.ts'], check=True)

class Camera(BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.strip('/')
        if name not in ('wide', 'close'):
            return self.send_error(404)
        self.send_response(200)
        self.send_header('Content-Type', 'video/mp2t')
        self.end_headers()
        at = (time.time() - 5 * ips.index(self.server.server_address[0])) % 40  # cameras.sh's clips: 40 s
        ff = subprocess.Popen(['ffmpeg', '-v', 'error', '-re', '-ss', f'{at:.2f}', '-stream_loop', '-1', '-i', f'/tmp/prw-cams/{name}_intra.ts',
                               '-c', 'copy', '-f', 'mpegts', '-'], stdout=subprocess.PIPE)
        try:
            while chunk := ff.stdout.read1(65536):
                self.wfile.write(chunk)
        except OSError:
            pass
        finally:
            ff.kill(); ff.wait()

for ip in ips:
    threading.Thread(target=ThreadingHTTPServer((ip, 18090), Camera).serve_forever).start()
