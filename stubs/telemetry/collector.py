#!/usr/bin/env python3
"""Stand-in for the product's telemetry service (outside; not rebuilt).

Takes the batches the server app's TelemetryFlusher posts to SiteUrls.TelemetryBatch -- JSON
{"events": [{"event_id": ..., ...}, ...]} -- writes each batch as a JSON file to a folder and
answers {"ok": true, "accepted": [event ids]}, so the app deletes those events from its queue.

    python3 stubs/telemetry/collector.py [port] [folder]     (defaults: 8026, ./telemetry-out)
    PELBETEC_TELEMETRY_URL=http://127.0.0.1:8026/ <run the server app>
"""
import json
import os
import sys
import time
from http.server import HTTPServer

# The mail relay's handler reads a request body, plain or chunked as .NET's HttpClient sends JSON.
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "mail-relay"))
from relay import Relay  # noqa: E402

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8026
OUT = sys.argv[2] if len(sys.argv) > 2 else "telemetry-out"


class Collector(Relay):
    def do_POST(self):
        try:
            batch = json.loads(self.body())
            ids = [e["event_id"] for e in batch["events"] if isinstance(e.get("event_id"), str)]
        except (ValueError, KeyError, TypeError, AttributeError):
            return self.send_error(400)
        os.makedirs(OUT, exist_ok=True)
        name = os.path.join(OUT, f"{time.strftime('%Y%m%d-%H%M%S')}-{time.time_ns() % 10**9}.json")
        with open(name, "w", encoding="utf-8") as f:
            json.dump(batch, f, ensure_ascii=False, indent=1)
        answer = json.dumps({"ok": True, "accepted": ids}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    def log_message(self, fmt, *args):
        sys.stderr.write("telemetry: " + fmt % args + "\n")


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", PORT), Collector).serve_forever()
