#!/usr/bin/env python3
"""Stand-in for the case broker that compute nodes (`E3D node`) lease cases from, on 127.0.0.1. It keeps a
small queue of cases in a state folder (STATE/state.json, the case archives under STATE/blobs) and answers
the /v1 calls BrokerClient makes, doing the broker's work on them: pairing (pair/start, pair/poll, whoami),
leases with expiry and attempts (lease, heartbeat, release, fail, complete), telemetry, reported parts and
which are wanted again (parts, parts/wanted), direction fields (cases/<id>/fields/<dir>[/backfill]), the
case's part download with Range resume (cases/<id>/parts/<part>/blob) and the fleet's build (node/release).
Every call but pair/start needs the bearer token of a paired node. /v1/syncthing is not served (404: no
Syncthing master is configured).
Commands:
  broker.py serve STATE [PORT]           listen; prints "listening on PORT" once ready (PORT 0 picks one)
  broker.py queue STATE CASE_DIR SPEC    queue CASE_DIR (packed with its own folder name) with SPEC (JSON)
  broker.py approve STATE CODE           approve a pairing code a node shows
  broker.py release STATE BUILD FILE SHA256 [APPLY]   name the build nodes should run
  broker.py show STATE                   print the cases and their state"""
import fcntl
import hashlib
import io
import json
import math
import os
import secrets
import sys
import tarfile
import time
import uuid
from contextlib import contextmanager
from urllib.parse import parse_qs, unquote, urlsplit
from http_service import QuietHandler, serve

MAX_ATTEMPTS = 3
PAIR_SECONDS = 600


@contextmanager
def state(root, write=True):
    """The state, read and (when changed) written back under a lock the CLI and the server share."""
    os.makedirs(root, exist_ok=True)
    with open(os.path.join(root, ".lock"), "w") as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        path = os.path.join(root, "state.json")
        data = json.load(open(path)) if os.path.exists(path) else {}
        for key in ("cases", "nodes", "pairings"):
            data.setdefault(key, {})
        yield data
        if write:
            with open(path + ".tmp", "w") as out:
                json.dump(data, out, indent=1)
            os.replace(path + ".tmp", path)


def sha256_of(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def current(data, lease_id, case_id=None):
    """The case a lease still holds, or None when it expired, settled or was never this lease."""
    for cid, case in data["cases"].items():
        if case.get("lease_id") == lease_id and case["state"] == "leased" and case["expires_at"] >= time.time():
            return case if case_id in (None, cid) else None
    return None


class Handler(QuietHandler):
    def answer(self, status, body, content_type="application/json", headers=()):
        """Kept until the state is written, so a caller that has its answer finds the state it caused."""
        self.reply = (status, body if isinstance(body, bytes) else json.dumps(body).encode(), content_type, headers)

    def send(self):
        status, data, content_type, headers = self.reply
        self.respond(status, data, content_type, (("Connection", "close"),) + headers)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def node(self, data):
        auth = self.headers.get("Authorization") or ""
        token = auth[7:] if auth.startswith("Bearer ") else ""
        return data["nodes"].get(hashlib.sha256(token.encode()).hexdigest()) if token else None

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def route(self, method):
        url = urlsplit(self.path)
        parts = [unquote(p) for p in url.path.strip("/").split("/")]
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        raw = self.body()
        with state(ROOT) as data:
            self.dispatch(data, method, url, parts, query, raw)
        self.send()

    def dispatch(self, data, method, url, parts, query, raw):
        if (method, url.path) == ("POST", "/v1/pair/start"):
            return self.pair_start(data, json.loads(raw))
        if (method, url.path) == ("POST", "/v1/pair/poll"):
            return self.pair_poll(data, json.loads(raw))
        name = self.node(data)
        if name is None:
            return self.answer(401, {"detail": "not a paired node's token"})
        if parts[:2] == ["v1", "cases"] and len(parts) >= 5:
            return self.case_route(data, name, method, parts[2:], query, raw)
        body = json.loads(raw) if raw else {}
        route = {("GET", "/v1/whoami"): self.whoami, ("GET", "/v1/node/release"): self.node_release,
                 ("POST", "/v1/lease"): self.lease, ("POST", "/v1/heartbeat"): self.heartbeat,
                 ("POST", "/v1/telemetry"): self.telemetry, ("POST", "/v1/parts"): self.parts,
                 ("POST", "/v1/parts/wanted"): self.parts_wanted, ("POST", "/v1/complete"): self.complete,
                 ("POST", "/v1/fail"): self.fail, ("POST", "/v1/release"): self.release}.get((method, url.path))
        if route is None:
            return self.answer(404, {"detail": "no such route"})
        return route(data, name, body if method == "POST" else query)

    def pair_start(self, data, body):
        code = secrets.token_hex(2).upper() + "-" + secrets.token_hex(2).upper()
        data["pairings"][code] = {"name": body.get("name") or body.get("host"), "token_hash": body["token_hash"],
                                  "host": body.get("host"), "platform": body.get("platform"),
                                  "status": "pending", "expires": time.time() + PAIR_SECONDS}
        self.answer(200, {"user_code": code, "expires_in": PAIR_SECONDS, "interval": 1})

    def pair_poll(self, data, body):
        pairing = data["pairings"].get(body.get("user_code"))
        auth = self.headers.get("Authorization") or ""
        if pairing is None or hashlib.sha256(auth[7:].encode()).hexdigest() != pairing["token_hash"]:
            return self.answer(404, {"detail": "no such pairing for this token"})
        if pairing["status"] == "pending" and pairing["expires"] < time.time():
            pairing["status"] = "expired"
        if pairing["status"] == "approved":
            data["nodes"][pairing["token_hash"]] = pairing["name"]
        self.answer(200, {"status": pairing["status"], "name": pairing["name"]})

    def whoami(self, data, name, _):
        self.answer(200, {"scope": "node", "auth": "token", "machine": name})

    def node_release(self, data, name, query):
        self.answer(200, data.get("release") or {"target_build": query.get("build"), "file": None, "sha256": None,
                                                 "apply": "case", "drain": False, "drain_reason": None,
                                                 "blocked": False, "canary": False})

    def lease(self, data, name, body):
        leased, now = [], time.time()
        for cid, case in data["cases"].items():
            if len(leased) >= body.get("count", 1):
                break
            free = case["state"] == "queued" or case["state"] == "leased" and case["expires_at"] < now
            if not free or body.get("recipes") and case["spec"].get("recipe") not in body["recipes"]:
                continue
            case.update(state="leased", lease_id=uuid.uuid4().hex, attempt=case["attempt"] + 1, node=name,
                        worker_id=body.get("worker_id"), expires_at=math.ceil(now + body.get("lease_seconds", 900)))
            leased.append({"case_id": cid, "lease_id": case["lease_id"], "expires_at": case["expires_at"],
                           "attempt": case["attempt"], "spec": case["spec"], "parts": case["parts"]})
        self.answer(200, leased)

    def heartbeat(self, data, name, body):
        case = current(data, body.get("lease_id"))
        if case is None:
            return self.answer(409, {"detail": "the lease is not current"})
        case.update(expires_at=math.ceil(time.time() + body.get("lease_seconds", 900)), detail=body.get("detail"),
                    heartbeats=case.get("heartbeats", 0) + 1)
        self.answer(200, {"expires_at": case["expires_at"]})

    def telemetry(self, data, name, body):
        case = current(data, body.get("lease_id"), body.get("case_id"))
        if case is None:
            return self.answer(409, {"detail": "the lease is not current"})
        case.setdefault("telemetry", {})[body["kind"]] = body["data"]
        self.answer(200, {})

    def parts(self, data, name, body):
        case = current(data, body.get("lease_id"), body.get("case_id"))
        if case is None:
            return self.answer(409, {"detail": "the lease is not current"})
        case.setdefault("reported", {})[body["part"]] = {k: body.get(k) for k in ("part", "archive", "sha256", "bytes")}
        self.answer(200, {})

    def parts_wanted(self, data, name, body):
        cases = {cid: {"state": data["cases"][cid]["state"],
                       "wanted": list(data["cases"][cid].get("reported", {}).values())}
                 for cid in body.get("cases", []) if cid in data["cases"]}
        self.answer(200, {"enabled": True, "cases": cases})

    def complete(self, data, name, body):
        case = current(data, body.get("lease_id"), body.get("case_id"))
        if case is None:
            return self.answer(409, {"detail": "the lease is not current"})
        case.update(state="done", done_by=name, metrics=body.get("metrics"),
                    result={k: body.get(k) for k in ("result_uri", "result_sha256", "result_bytes")})
        self.answer(200, {})

    def fail(self, data, name, body):
        case = current(data, body.get("lease_id"))
        if case is None:
            return self.answer(409, {"detail": "the lease is not current"})
        again = body.get("retryable") and case["attempt"] < MAX_ATTEMPTS
        case.update(state="queued" if again else "failed", error=body.get("error"))
        self.answer(200, {})

    def release(self, data, name, body):
        case = current(data, body.get("lease_id"))
        if case is None:
            return self.answer(409, {"detail": "the lease is not current"})
        case.update(state="queued", attempt=case["attempt"] - 1, released=body.get("reason"))
        self.answer(200, {})

    def case_route(self, data, name, method, rest, query, raw):
        cid, kind, item = rest[0], rest[1], rest[2]
        case = data["cases"].get(cid)
        if case is None:
            return self.answer(404, {"detail": "no such case"})
        if method == "GET" and kind == "parts" and rest[3:] == ["blob"]:
            return self.blob(os.path.join(ROOT, "blobs", f"{cid}.{item}.tar.gz"))
        if method == "PUT" and kind == "fields":
            path = os.path.join(ROOT, "fields", cid, item)
            if rest[3:] == ["backfill"]:
                if case.get("done_by") != name:
                    return self.answer(403, {"detail": "the case is not this node's to fill"})
                if os.path.exists(path):
                    return self.answer(409, {"detail": "the field is already held"})
            elif current(data, query.get("lease_id"), cid) is None:
                return self.answer(409, {"detail": "the lease is not current"})
            os.makedirs(os.path.dirname(path), exist_ok=True)
            with open(path, "wb") as out:
                out.write(raw)
            return self.answer(200, {"bytes": len(raw)})
        self.answer(404, {"detail": "no such route"})

    def blob(self, path):
        if not os.path.exists(path):
            return self.answer(404, {"detail": "the broker holds no such part"})
        with open(path, "rb") as f:
            content = f.read()
        asked = self.headers.get("Range") or ""
        if not asked.startswith("bytes="):
            return self.answer(200, content, "application/octet-stream")
        start = int(asked[6:].split("-")[0])
        if start >= len(content):
            return self.answer(416, b"", "application/octet-stream")
        self.answer(206, content[start:], "application/octet-stream",
                    (("Content-Range", f"bytes {start}-{len(content) - 1}/{len(content)}"),))


def queue(case_dir, spec):
    case_dir = os.path.realpath(case_dir)
    cid = os.path.basename(case_dir)
    os.makedirs(os.path.join(ROOT, "blobs"), exist_ok=True)
    blob = os.path.join(ROOT, "blobs", f"{cid}.archive.tar.gz")
    with tarfile.open(blob, "w:gz") as tar:
        tar.add(case_dir, arcname=cid)
    with state(ROOT) as data:
        data["cases"][cid] = {"state": "queued", "attempt": 0, "spec": json.loads(spec),
                              "parts": [{"part": "archive", "archive": f"{cid}.tar.gz", "sha256": sha256_of(blob),
                                         "bytes": os.path.getsize(blob), "at_broker": True}]}
    print(cid)


if __name__ == "__main__":
    command, ROOT = sys.argv[1], os.path.realpath(sys.argv[2])
    if command == "serve":
        serve(Handler, int(sys.argv[3]) if len(sys.argv) > 3 else 0)
    elif command == "queue":
        queue(sys.argv[3], sys.argv[4])
    elif command == "approve":
        with state(ROOT) as data:
            data["pairings"][sys.argv[3]]["status"] = "approved"
    elif command == "release":
        with state(ROOT) as data:
            data["release"] = {"target_build": sys.argv[3], "file": sys.argv[4], "sha256": sys.argv[5],
                               "apply": sys.argv[6] if len(sys.argv) > 6 else "case", "drain": False,
                               "drain_reason": None, "blocked": False, "canary": False}
    elif command == "show":
        with state(ROOT, write=False) as data:
            print(json.dumps(data["cases"], indent=1))
