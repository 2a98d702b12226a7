#!/usr/bin/env python3
"""Stand-in on 127.0.0.1 for the three rasters Site Context reads by HTTP Range requests (GEDTM30
terrain, the canopy height map, ESA WorldCover), served as tiled GeoTIFFs the way the code's own reader
takes them: little-endian BigTIFF, one band, uncompressed 256-pixel tiles, ModelPixelScale,
ModelTiepoint, GeoKeyDirectory and GDAL_NODATA tags. No file is stored: every range asked for is
computed, the header and tile tables from the raster's layout, each tile it touches from the areas of
data/site_rasters.json (around each area's centre, in metres east and north within half_m: terrain is
a base plus a plane slope and Gaussian hills; canopy is flat-topped circular patches of a height; land
cover is a default WorldCover class with circular patches of other classes).
  GET /gedtm30.tif                     GEDTM30: one global float32 raster of 0.00025 deg (EPSG:4326),
                                       elevation in m, -9999 (no data) outside every area
  GET /canopy/chm/<quadkey>.tif        canopy height (float32 m) of the zoom-9 Web Mercator tile of the
                                       quadkey (EPSG:3857), 16384 pixels a side, 0 outside the patches;
                                       404 for a tile no area meets
  GET /worldcover/ESA_WorldCover_10m_2021_v200_<N45E006>_Map.tif
                                       WorldCover classes (uint8) of the 3 deg tile at 1/12000 deg,
                                       0 (no data) outside every area; 404 for a tile no area meets
Start: python3 rasters.py [DATA.json] [PORT]; prints "listening on PORT" (PORT 0 picks a free one).
Point the code at it with GALREDOR_GEDTM30_URL=http://127.0.0.1:PORT/gedtm30.tif,
GALREDOR_CANOPY_URL=http://127.0.0.1:PORT/canopy and GALREDOR_WORLDCOVER_URL=http://127.0.0.1:PORT/worldcover."""
import json
import math
import os
import re
import struct
import sys
from urllib.parse import unquote, urlsplit
from http_service import QuietHandler, serve

HERE = os.path.dirname(os.path.abspath(__file__))
AREAS = []
R = 6378137.0
BLOCK = 256


def metres_lon(area):
    return 111320.0 * math.cos(math.radians(area["lat"]))


def north_of(area, lat):
    return (lat - area["lat"]) * 110540.0


def lon_at(area, x):
    return area["lon"] + x / metres_lon(area)


def columns(lon0, dlon, n, west, east):
    """The columns k of a row (centres at lon0 + k dlon) whose centre lies in [west, east]."""
    return max(0, math.ceil((west - lon0) / dlon)), min(n, math.floor((east - lon0) / dlon) + 1)


def chords(area, lat, lon0, dlon, n, patches):
    """Per circular patch the row crosses inside the area: its columns and the patch."""
    y, h = north_of(area, lat), area["half_m"]
    for p in patches:
        dy = y - p["y"]
        if abs(y) > h or abs(dy) >= p["radius_m"]:
            continue
        half = math.sqrt(p["radius_m"] ** 2 - dy * dy)
        k0, k1 = columns(lon0, dlon, n, lon_at(area, max(-h, p["x"] - half)), lon_at(area, min(h, p["x"] + half)))
        if k1 > k0:
            yield k0, k1, p


def terrain_row(lat, lon0, dlon, n):
    values = [-9999.0] * n
    for a in AREAS:
        y, h, t = north_of(a, lat), a["half_m"], a["terrain"]
        if abs(y) > h:
            continue
        k0, k1 = columns(lon0, dlon, n, lon_at(a, -h), lon_at(a, h))
        for k in range(k0, k1):
            x = (lon0 + k * dlon - a["lon"]) * metres_lon(a)
            z = t["base_m"] + t["slope_east"] * x + t["slope_north"] * y
            for hill in t["hills"]:
                z += hill["height_m"] * math.exp(-((x - hill["x"]) ** 2 + (y - hill["y"]) ** 2) / (2 * hill["radius_m"] ** 2))
            values[k] = z
    return struct.pack(f"<{n}f", *values)


def canopy_row(lat, lon0, dlon, n):
    row = bytearray(4 * n)
    for a in AREAS:
        for k0, k1, p in chords(a, lat, lon0, dlon, n, a["canopy"]):
            row[4 * k0:4 * k1] = struct.pack("<f", p["height_m"]) * (k1 - k0)
    return bytes(row)


def landcover_row(lat, lon0, dlon, n):
    row = bytearray(n)
    for a in AREAS:
        h = a["half_m"]
        if abs(north_of(a, lat)) > h:
            continue
        k0, k1 = columns(lon0, dlon, n, lon_at(a, -h), lon_at(a, h))
        if k1 > k0:
            row[k0:k1] = bytes([a["land_cover"]["default"]]) * (k1 - k0)
        for k0, k1, p in chords(a, lat, lon0, dlon, n, a["land_cover"]["patches"]):
            row[k0:k1] = bytes([p["class"]]) * (k1 - k0)
    return bytes(row)


def meets(west, south, east, north):
    """Whether any area's square meets the box (degrees)."""
    for a in AREAS:
        h = a["half_m"]
        if lon_at(a, -h) <= east and lon_at(a, h) >= west and a["lat"] - h / 110540.0 <= north and a["lat"] + h / 110540.0 >= south:
            return True
    return False


class Raster:
    """A tiled BigTIFF laid out as header, tile offsets, tile byte counts, then the tiles in row order."""

    def __init__(self, width, height, floats, origin, pixel, epsg, nodata, row, mercator=False):
        self.width, self.height, self.floats, self.mercator = width, height, floats, mercator
        self.origin, self.pixel, self.row = origin, pixel, row
        self.size = 4 if floats else 1
        self.across = -(-width // BLOCK)
        self.tiles = self.across * -(-height // BLOCK)
        self.tile_bytes = BLOCK * BLOCK * self.size
        geokeys = [1, 1, 0, 3, 1024, 0, 1, 1 if mercator else 2, 1025, 0, 1, 1, 3072 if mercator else 2048, 0, 1, epsg]
        fields = [(256, 4, struct.pack("<I", width)), (257, 4, struct.pack("<I", height)),
                  (258, 3, struct.pack("<H", 8 * self.size)), (259, 3, struct.pack("<H", 1)),
                  (262, 3, struct.pack("<H", 1)), (277, 3, struct.pack("<H", 1)), (284, 3, struct.pack("<H", 1)),
                  (322, 3, struct.pack("<H", BLOCK)), (323, 3, struct.pack("<H", BLOCK)), (324, 16, None), (325, 16, None),
                  (339, 3, struct.pack("<H", 3 if floats else 1)),
                  (33550, 12, struct.pack("<3d", pixel[0], pixel[1], 0)),
                  (33922, 12, struct.pack("<6d", 0, 0, 0, origin[0], origin[1], 0)),
                  (34735, 3, struct.pack(f"<{len(geokeys)}H", *geokeys))]
        if nodata is not None:
            fields.append((42113, 2, nodata.encode("ascii") + b"\0"))
        at = 16 + 8 + 20 * len(fields) + 8
        extras, placed = bytearray(), {}
        for tag, _, payload in fields:
            if payload is not None and len(payload) > 8:
                placed[tag] = at + len(extras)
                extras += payload + bytes(-len(payload) % 8)
        self.offsets = at + len(extras)
        self.counts = self.offsets + 8 * self.tiles
        self.data = self.counts + 8 * self.tiles
        self.length = self.data + self.tiles * self.tile_bytes
        ifd = bytearray(struct.pack("<Q", len(fields)))
        for tag, kind, payload in fields:
            if payload is None:
                count = self.tiles
                value = struct.pack("<Q", self.offsets if tag == 324 else self.counts)
            else:
                count = len(payload) // {2: 1, 3: 2, 4: 4, 12: 8}[kind]
                value = struct.pack("<Q", placed[tag]) if tag in placed else payload.ljust(8, b"\0")
            ifd += struct.pack("<HHQ", tag, kind, count) + value
        ifd += struct.pack("<Q", 0)
        self.head = b"II" + struct.pack("<HHHQ", 43, 8, 0, 16) + bytes(ifd) + bytes(extras)

    def lon(self, col):
        u = self.origin[0] + (col + 0.5) * self.pixel[0]
        return math.degrees(u / R) if self.mercator else u

    def lat(self, row):
        v = self.origin[1] - (row + 0.5) * self.pixel[1]
        return math.degrees(math.atan(math.sinh(v / R))) if self.mercator else v

    def tile(self, i):
        ty, tx = divmod(i, self.across)
        lon0 = self.lon(tx * BLOCK)
        dlon = self.lon(tx * BLOCK + 1) - lon0
        rows = [self.row(self.lat(ty * BLOCK + r), lon0, dlon, BLOCK) if ty * BLOCK + r < self.height
                else bytes(BLOCK * self.size) for r in range(BLOCK)]
        return b"".join(rows)

    def read(self, first, last):
        """Bytes first..last (inclusive) of the file."""
        last = min(last, self.length - 1)
        out = bytearray()
        a, b = first, min(last + 1, len(self.head))
        if a < b:
            out += self.head[a:b]
        for base, value in ((self.offsets, lambda i: self.data + i * self.tile_bytes), (self.counts, lambda i: self.tile_bytes)):
            a, b = max(first, base), min(last + 1, base + 8 * self.tiles)
            if a < b:
                i0 = (a - base) // 8
                chunk = b"".join(struct.pack("<Q", value(i)) for i in range(i0, (b - base - 1) // 8 + 1))
                out += chunk[a - base - 8 * i0:b - base - 8 * i0]
        a, b = max(first, self.data), last + 1
        if a < b:
            i0 = (a - self.data) // self.tile_bytes
            chunk = b"".join(self.tile(i) for i in range(i0, (b - self.data - 1) // self.tile_bytes + 1))
            out += chunk[a - self.data - self.tile_bytes * i0:b - self.data - self.tile_bytes * i0]
        return bytes(out)


def raster(path):
    """The raster a path names, or None."""
    if path == "/gedtm30.tif":
        return Raster(1440000, 720000, True, (-180.0, 90.0), (0.00025, 0.00025), 4326, "-9999", terrain_row)
    m = re.fullmatch(r"/canopy/chm/([0-3]+)\.tif", path)
    if m:
        key = m.group(1)
        tx = sum(((int(d) & 1) << (len(key) - 1 - i)) for i, d in enumerate(key))
        ty = sum(((int(d) >> 1) << (len(key) - 1 - i)) for i, d in enumerate(key))
        size = 2 * math.pi * R / (1 << len(key))
        west, north = -math.pi * R + tx * size, math.pi * R - ty * size
        lat = lambda v: math.degrees(math.atan(math.sinh(v / R)))
        if not meets(math.degrees(west / R), lat(north - size), math.degrees((west + size) / R), lat(north)):
            return None
        return Raster(16384, 16384, True, (west, north), (size / 16384, size / 16384), 3857, None, canopy_row, mercator=True)
    m = re.fullmatch(r"/worldcover/ESA_WorldCover_10m_2021_v200_([NS])(\d\d)([EW])(\d\d\d)_Map\.tif", path)
    if m:
        south = int(m.group(2)) * (1 if m.group(1) == "N" else -1)
        west = int(m.group(4)) * (1 if m.group(3) == "E" else -1)
        if not meets(west, south, west + 3, south + 3):
            return None
        return Raster(36000, 36000, False, (float(west), south + 3.0), (1 / 12000, 1 / 12000), 4326, "0", landcover_row)
    return None


class Handler(QuietHandler):

    def do_GET(self):
        tiff = raster(unquote(urlsplit(self.path).path))
        if tiff is None:
            return self.respond(404, "not found", "text/plain")
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", "").strip())
        if not m or int(m.group(1)) >= tiff.length:
            return self.respond(416, "range reads only, within the file", "text/plain", [("Content-Range", f"bytes */{tiff.length}")])
        first = int(m.group(1))
        last = min(int(m.group(2)) if m.group(2) else tiff.length - 1, tiff.length - 1)
        self.respond(206, tiff.read(first, last), "image/tiff", [("Content-Range", f"bytes {first}-{last}/{tiff.length}"), ("Accept-Ranges", "bytes")])


def main():
    data = sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "data", "site_rasters.json")
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 0
    with open(data, encoding="utf-8") as handle:
        AREAS.extend(json.load(handle)["areas"])
    serve(Handler, port)


if __name__ == "__main__":
    main()
