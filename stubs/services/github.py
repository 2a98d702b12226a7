#!/usr/bin/env python3
"""Stand-in for GitHub (REST API and raw file host) on 127.0.0.1, serving repositories from a local
folder laid out as ROOT/<owner>/<repo>/<branch>/<files>. It answers the calls GitHubFileLister and
GitHubRawDownloader make:
  GET /repos/<owner>/<repo>/commits/<branch>             -> {"sha": ...} (hash of the branch's files)
  GET /repos/<owner>/<repo>/git/trees/<branch>[?recursive=1] -> {"sha", "tree": [{path, type, size}]}
  GET /<owner>/<repo>/<branch>/<path>                    -> the file's bytes
Start: python3 github.py ROOT [PORT]; it prints "listening on PORT" once ready (PORT 0 picks a free one).
Point the code at it with GALREDOR_GITHUB_API and GALREDOR_GITHUB_RAW = http://127.0.0.1:PORT."""
import hashlib
import json
import os
import sys
from urllib.parse import unquote, urlsplit, parse_qs
from http_service import QuietHandler, serve

ROOT = os.path.realpath(sys.argv[1])


def branch_dir(owner, repo, branch):
    path = os.path.realpath(os.path.join(ROOT, owner, repo, branch))
    return path if path.startswith(ROOT + os.sep) and os.path.isdir(path) else None


def files_of(base, recursive=True):
    entries = []
    for folder, dirs, names in os.walk(base):
        dirs.sort()
        relative = os.path.relpath(folder, base)
        for name in dirs:
            entries.append({"path": os.path.normpath(os.path.join(relative, name)).replace(os.sep, "/"), "type": "tree"})
        for name in sorted(names):
            full = os.path.join(folder, name)
            entries.append({"path": os.path.normpath(os.path.join(relative, name)).replace(os.sep, "/"),
                            "type": "blob", "size": os.path.getsize(full)})
        if not recursive:
            break
    return entries


def tree_sha(base):
    digest = hashlib.sha1()
    for entry in files_of(base):
        if entry["type"] == "blob":
            digest.update(entry["path"].encode())
            with open(os.path.join(base, entry["path"]), "rb") as handle:
                digest.update(handle.read())
    return digest.hexdigest()


class Handler(QuietHandler):
    def send(self, status, body, content_type="application/json"):
        self.respond(status, json.dumps(body) if content_type == "application/json" else body, content_type)

    def do_GET(self):
        url = urlsplit(self.path)
        parts = [unquote(part) for part in url.path.split("/") if part]
        not_found = (404, {"message": "Not Found"})
        if len(parts) == 5 and parts[0] == "repos" and parts[3] == "commits":
            base = branch_dir(parts[1], parts[2], parts[4])
            return self.send(*((200, {"sha": tree_sha(base)}) if base else not_found))
        if len(parts) == 6 and parts[0] == "repos" and parts[3:5] == ["git", "trees"]:
            base = branch_dir(parts[1], parts[2], parts[5])
            if not base:
                return self.send(*not_found)
            recursive = "recursive" in parse_qs(url.query)
            return self.send(200, {"sha": tree_sha(base), "tree": files_of(base, recursive), "truncated": False})
        if len(parts) >= 4:
            base = branch_dir(parts[0], parts[1], parts[2])
            path = os.path.realpath(os.path.join(base, *parts[3:])) if base else None
            if path and path.startswith(base + os.sep) and os.path.isfile(path):
                with open(path, "rb") as handle:
                    return self.send(200, handle.read(), "application/octet-stream")
        self.send(*not_found)


serve(Handler, int(sys.argv[2]) if len(sys.argv) > 2 else 0)
