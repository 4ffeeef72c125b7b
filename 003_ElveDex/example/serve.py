# Serves this folder on 127.0.0.1:8000, each response setting the cookie visited=yes.
import http.server, os

class Handler(http.server.SimpleHTTPRequestHandler):
    def end_headers(self):
        self.send_header("Set-Cookie", "visited=yes; Path=/")
        super().end_headers()

os.chdir(os.path.dirname(os.path.abspath(__file__)))
http.server.HTTPServer(("127.0.0.1", 8000), Handler).serve_forever()
