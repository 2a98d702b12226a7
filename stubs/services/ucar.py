#!/usr/bin/env python3
"""Stand-in for UCAR's WPS static geography downloads on 127.0.0.1. It answers the GET WRF Geo Data makes
(WrfGeogCatalog.BaseUrl + <archive>):
  GET /<name>.tar.gz   a bundle, unpacking to WPS_GEOG/<dataset>/...
  GET /<name>.tar.bz2  a single dataset, unpacking to <dataset>/...
Each archive is built on the request from a small local data set (data/wps_geog.json: which datasets each
archive holds, and each dataset's geogrid index): every dataset folder gets its `index` and one tile of
tile_x x tile_y x tile_z zero-valued words, as geogrid names tiles (00001-01200.00001-01200). Unknown archives
are 404.
Start: python3 ucar.py [DATA.json] [PORT]; prints "listening on PORT" once ready (PORT 0 picks a free one).
Point the code at it with GALREDOR_UCAR_URL = http://127.0.0.1:PORT/"""
import io
import json
import os
import sys
import tarfile
from http_service import QuietHandler, serve

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = json.load(open(sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "data", "wps_geog.json")))
TILE_WORDS = 8  # the tile is cut to a few words: geogrid is a stand-in here and reads none of it


def index_text(meta):
    return "".join(f"{k} = {json.dumps(v) if isinstance(v, str) else v}\n" for k, v in meta.items())


def archive(name):
    datasets = DATA["archives"][name]
    bundle = name.endswith(".tar.gz")
    buffer = io.BytesIO()
    with tarfile.open(fileobj=buffer, mode="w:gz" if bundle else "w:bz2") as tar:
        for dataset in datasets:
            meta = DATA["datasets"][dataset]
            folder = ("WPS_GEOG/" if bundle else "") + dataset
            tile = f"00001-{meta['tile_x']:05d}.00001-{meta['tile_y']:05d}"
            for member, content in (("index", index_text(meta).encode()),
                                    (tile, bytes(meta["wordsize"] * TILE_WORDS))):
                info = tarfile.TarInfo(f"{folder}/{member}")
                info.size = len(content)
                tar.addfile(info, io.BytesIO(content))
    return buffer.getvalue()


class Handler(QuietHandler):
    def do_GET(self):
        name = self.path.split("?")[0].rsplit("/", 1)[-1]
        if name not in DATA["archives"]:
            return self.send_error(404)
        body = archive(name)
        self.respond(200, body, "application/x-tar")


serve(Handler, int(sys.argv[2]) if len(sys.argv) > 2 else 0)
