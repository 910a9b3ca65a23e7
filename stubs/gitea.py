# Stand-in for a Gitea server: serves the tags and branches of the git repositories under a folder, read-only.
# Usage: python3 stubs/gitea.py FOLDER PORT  (binds 127.0.0.1; a repository lives at FOLDER/OWNER/NAME)
import json, os, re, subprocess, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FOLDER, PORT = sys.argv[1], int(sys.argv[2])
ROUTE = re.compile(r"^/api/v1/repos/([\w.-]+)/([\w.-]+)/(tags|branches)$")


def refs(repository, kind):
    prefix, date = ("refs/tags", "creatordate") if kind == "tags" else ("refs/heads", "committerdate")
    output = subprocess.run(["git", "-C", repository, "for-each-ref", prefix, f"--format=%(refname:short)\t%({date}:iso-strict)"],
                            capture_output=True, text=True, check=True).stdout
    for line in output.splitlines():
        name, when = line.split("\t")
        yield {"name": name, "createdAt": when} if kind == "tags" else {"name": name, "commit": {"timestamp": when}}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        match = ROUTE.match(self.path.split("?")[0])
        repository = match and os.path.join(FOLDER, match[1], match[2])
        # The ceiling keeps git from answering with a repository that merely encloses the folder.
        ceiling = dict(os.environ, GIT_CEILING_DIRECTORIES=os.path.dirname(os.path.abspath(repository or ".")))
        if not match or ".." in match[1] + match[2] or subprocess.run(
                ["git", "-C", repository, "rev-parse", "--git-dir"], capture_output=True, env=ceiling).returncode != 0:
            self.send_error(404)
            return
        body = json.dumps(list(refs(repository, match[3]))).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
