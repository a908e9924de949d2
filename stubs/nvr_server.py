#!/usr/bin/env python3
# Stand-in for a Dahua NVR: RPC2 login challenge, mediaFileFind, RPC_Loadfile. Recordings: 1-minute files
# made on request by ffmpeg (H.264 MPEG-TS as .dav) showing clock time. Args: [port], env NVR_PASSWORD
import hashlib, json, os, subprocess, sys, uuid
from datetime import datetime as D, timedelta
from http.server import ThreadingHTTPServer as S, BaseHTTPRequestHandler

U, P, R, F = 'admin', os.environ.get('NVR_PASSWORD', 'admin123'), 'Login to NVR', '%Y-%m-%d %H:%M:%S'
md5 = lambda s: hashlib.md5(s.encode()).hexdigest().upper()
rnd, ses, fnd = {}, set(), {}


class H(BaseHTTPRequestHandler):
    def send(self, body):
        self.send_response(200)
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        q = json.loads(self.rfile.read(int(self.headers['Content-Length'])))
        m, p, s, o = q['method'], q['params'] or {}, q.get('session'), q.get('object')
        r = {'id': q['id'], 'session': s, 'result': True}
        if m == 'global.login' and s in rnd:
            if p['password'] == md5(f"{U}:{rnd.pop(s)}:{md5(f'{U}:{R}:{P}')}"):
                ses.add(s)
            else:
                r.update(result=False, error={'code': 268632085, 'message': 'Bad password'})
        elif m == 'global.login':
            s = uuid.uuid4().hex
            rnd[s] = uuid.uuid4().hex[:9]
            r.update(session=s, result=False, params={'realm': R, 'random': rnd[s]})
        elif s not in ses:
            r.update(result=False, error={'code': 287637505})
        elif m == 'mediaFileFind.factory.create':
            r['result'] = o = len(fnd) + 1
            fnd[o] = []
        elif m == 'mediaFileFind.findFile':
            c = p['condition']
            t, end = D.strptime(c['StartTime'], F).replace(second=0), D.strptime(c['EndTime'], F)
            while t < end:
                e = t + timedelta(minutes=1)
                fnd[o].append({'StartTime': f'{t:{F}}', 'EndTime': f'{e:{F}}',
                                 'FilePath': f"/mnt/dvr/{c['Channel']}/{t:%Y-%m-%d/%H.%M.%S}-{e:%H.%M.%S}.dav"})
                t = e
            r['result'] = bool(fnd[o])
        elif m == 'mediaFileFind.findNextFile':
            r['params'] = {'infos': fnd[o][:p['count']]}
            del fnd[o][:p['count']]
        else:  # close, destroy
            fnd.pop(o, None)
        self.send(json.dumps(r).encode())

    def do_GET(self):
        if str(self.headers['Cookie']).partition('DWebClientSessionID=')[2].split(';')[0] not in ses:
            return self.send_error(401)
        a = self.path.split('/')
        t = D.strptime(a[5] + a[6][:8], '%Y-%m-%d%H.%M.%S').timestamp()
        self.send(subprocess.run(f"ffmpeg -f lavfi -i testsrc=s=320x180:r=25 -t 60 -vf drawtext=text='%{{pts\\:"
                  f"localtime\\:{t:.0f}}}':box=1 -c:v libx264 -preset ultrafast -f mpegts -".split(), capture_output=True).stdout)


S(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 18084), H).serve_forever()
