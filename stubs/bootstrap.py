# Stand-in for bootstrap.py, the local Agent service that the launcher starts with
# runtime/python.exe -u bootstrap.py; standard library only. On 127.0.0.1:38171 it answers
# /desktop/health with CELL_DESKTOP_INSTANCE and /agent/ with a small page in place of the workbench.
import html, os, urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/desktop/health":
            body = '{"status": "ok", "instance": "%s"}' % os.environ.get("CELL_DESKTOP_INSTANCE", "")
            kind = "application/json"
        elif url.path == "/agent/":
            lang = urllib.parse.parse_qs(url.query).get("lang", [""])[0]
            body = "<!doctype html><meta charset=utf-8><title>Agent</title><p>Agent 工作台（替身），lang=%s</p>" % html.escape(lang)
            kind = "text/html; charset=utf-8"
        else:
            return self.send_error(404)
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


print("bootstrap stand-in: data folder %s, OpenAI key %s" % (os.environ.get("CELL_DESKTOP_DATA"), "given" if os.environ.get("OPENAI_API_KEY") else "not given"))
HTTPServer(("127.0.0.1", 38171), Handler).serve_forever()
