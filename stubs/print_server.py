#!/usr/bin/env python3
"""Stand-in for the restaurant ordering server's print-agent API (the real server can't be had).

Serves the wire contract in the README on 127.0.0.1:
  GET  /api/print-agent/jobs             -> {"ok": true, "count": n, "jobs": [...]}, each job once
  POST /api/print-agent/jobs/<id>/done   -> {"ok": true}
  POST /api/print-agent/jobs/<id>/fail   -> {"ok": true}  (body {"error": "..."})
A wrong or missing bearer token answers 401, an unknown job 404.

Usage: print_server.py PORT TOKEN JOBS_FILE
JOBS_FILE is a JSON list of {"target", "content_type", "payload"} (optional "order_id",
"pattern_id"); a payload that is not a string is sent as its JSON text. One line is printed for
each job handed out, done or failed.
"""
import json
import re
import sys
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def load_jobs(path):
    with open(path, encoding="utf-8") as f:
        entries = json.load(f)
    jobs = {}
    for number, entry in enumerate(entries, start=1):
        payload = entry.get("payload", "")
        if not isinstance(payload, str):
            payload = json.dumps(payload, ensure_ascii=False)
        jobs[number] = {
            "id": number,
            "order_id": entry.get("order_id", 1000 + number),
            "pattern_id": entry.get("pattern_id"),
            "target": entry.get("target", ""),
            "content_type": entry.get("content_type", "application/json"),
            "payload": payload,
            "created_at": datetime.now(timezone.utc).isoformat(),
            "attempt": 0,
            "status": "pending",
        }
    return jobs


class Handler(BaseHTTPRequestHandler):
    token = ""
    jobs = {}

    def log_message(self, *args):
        pass

    def answer(self, code, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        if self.headers.get("Authorization") == "Bearer " + self.token:
            return True
        print(f"401 {self.command} {self.path}: wrong or missing token", flush=True)
        self.answer(401, {"ok": False, "error": "unauthorized"})
        return False

    def do_GET(self):
        if not self.authorized():
            return
        if self.path != "/api/print-agent/jobs":
            return self.answer(404, {"ok": False, "error": "not found"})
        handed = []
        for job in self.jobs.values():
            if job["status"] == "pending":
                job["status"] = "claimed"
                job["attempt"] += 1
                handed.append(dict(job))
                print(f"handed out job {job['id']} target={job['target']!r} "
                      f"content_type={job['content_type']!r}", flush=True)
        self.answer(200, {"ok": True, "count": len(handed), "jobs": handed})

    def do_POST(self):
        if not self.authorized():
            return
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        match = re.fullmatch(r"/api/print-agent/jobs/(\d+)/(done|fail)", self.path)
        job = self.jobs.get(int(match.group(1))) if match else None
        if job is None:
            return self.answer(404, {"ok": False, "error": "unknown job"})
        if match.group(2) == "done":
            job["status"] = "done"
            print(f"done job {job['id']}", flush=True)
        else:
            try:
                reason = json.loads(body or b"{}").get("error", "")
            except ValueError:
                reason = body.decode("utf-8", "replace")
            job["status"] = "failed"
            print(f"fail job {job['id']}: {reason}", flush=True)
        self.answer(200, {"ok": True})


def main():
    if len(sys.argv) != 4:
        sys.exit(__doc__)
    port, Handler.token, jobs_file = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    Handler.jobs = load_jobs(jobs_file)
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"print server stand-in on http://127.0.0.1:{port} with {len(Handler.jobs)} job(s)", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
