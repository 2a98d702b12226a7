#!/usr/bin/env python3
"""Stand-in for NOAA NOMADS' operational GFS files on 127.0.0.1. It answers the GETs WRF Met Data makes
(NomadsGfsClient.Plan's addresses under BaseUrl):
  GET /gfs.<YYYYMMDD>/<HH>/atmos/gfs.t<HH>z.pgrb2.<0p25|0p50|1p00>.f<FFF>
with a GRIB2 file (one message each for 2 m temperature, 10 m wind u and v, mean sea-level pressure, simple
packing) for the valid time cycle + FFF hours, taken from a small local data set (a CSV of those fields on a
1-degree box, 3-hourly) and interpolated bilinearly onto the requested grid spacing over the data set's box.
A cycle hour other than 00/06/12/18, an unknown resolution or a valid time the data set does not hold is 404,
as on NOMADS for a file that is not (or no longer) posted.
Start: python3 nomads.py [DATA.csv] [PORT]; prints "listening on PORT" once ready (PORT 0 picks a free one).
Point the code at it with GALREDOR_NOMADS_URL = http://127.0.0.1:PORT/"""
import csv
import datetime as dt
import os
import re
import struct
import sys
from http_service import QuietHandler, serve

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "data", "gfs_surface.csv")
FIELDS = [  # column, GRIB2 discipline/category/number, fixed surface type and value
    ("TMP_2m_K", 0, 0, 0, 103, 2), ("UGRD_10m", 0, 2, 2, 103, 10),
    ("VGRD_10m", 0, 2, 3, 103, 10), ("PRMSL_Pa", 0, 3, 1, 101, 0)]
STEPS = {"0p25": 0.25, "0p50": 0.5, "1p00": 1.0}
PATH = re.compile(r"/gfs\.(\d{8})/(\d{2})/atmos/gfs\.t(\d{2})z\.pgrb2\.(\w+)\.f(\d{3})$")

records = {}
for row in csv.DictReader(open(DATA)):
    t = dt.datetime.strptime(row["valid_utc"], "%Y-%m-%dT%H:%M")
    records.setdefault(t, {})[(float(row["lat"]), float(row["lon"]))] = {f[0]: float(row[f[0]]) for f in FIELDS}


def signed(value, size):
    """GRIB2's sign-and-magnitude integers."""
    return (abs(value) | (1 << (8 * size - 1) if value < 0 else 0)).to_bytes(size, "big")


def grid(points, step):
    lats = sorted({p[0] for p in points}); lons = sorted({p[1] for p in points})
    n_lat = int(round((lats[-1] - lats[0]) / step)) + 1; n_lon = int(round((lons[-1] - lons[0]) / step)) + 1
    return lats, lons, [lats[0] + j * step for j in range(n_lat)], [lons[0] + i * step for i in range(n_lon)]


def interpolate(field, lats, lons, lat, lon):
    j = min(max(0, sum(1 for v in lats if v <= lat) - 1), len(lats) - 2)
    i = min(max(0, sum(1 for v in lons if v <= lon) - 1), len(lons) - 2)
    fy = (lat - lats[j]) / (lats[j + 1] - lats[j]); fx = (lon - lons[i]) / (lons[i + 1] - lons[i])
    at = lambda a, b: field[(lats[a], lons[b])]
    return ((1 - fx) * (1 - fy) * at(j, i) + fx * (1 - fy) * at(j, i + 1)
            + (1 - fx) * fy * at(j + 1, i) + fx * fy * at(j + 1, i + 1))


def message(cycle, hour, spec, values, new_lats, new_lons):
    column, discipline, category, number, surface, level = spec
    sec1 = struct.pack(">IBHHBBBHBBBBBBB", 21, 1, 7, 0, 2, 1, 1, cycle.year, cycle.month, cycle.day,
                       cycle.hour, 0, 0, 0, 1)
    step = new_lats[1] - new_lats[0] if len(new_lats) > 1 else 1.0
    lon0, lon1 = new_lons[0] % 360, new_lons[-1] % 360
    sec3 = (struct.pack(">IBBIBBH", 72, 3, 0, len(values), 0, 0, 0) + bytes([6, 0]) + bytes(4) + bytes([0]) + bytes(4)
            + bytes([0]) + bytes(4) + struct.pack(">IIII", len(new_lons), len(new_lats), 0, 0)
            + signed(round(new_lats[0] * 1e6), 4) + signed(round(lon0 * 1e6), 4) + bytes([48])
            + signed(round(new_lats[-1] * 1e6), 4) + signed(round(lon1 * 1e6), 4)
            + struct.pack(">II", round(step * 1e6), round(step * 1e6)) + bytes([64]))
    sec4 = struct.pack(">IBHHBBBBBHBBIBBIBBI", 34, 4, 0, 0, category, number, 2, 0, 96, 0, 0, 1, hour,
                       surface, 0, level, 255, 0, 0)
    scaled = [round(v * 100) for v in values]  # decimal scale factor 2
    low = min(scaled); span = max(scaled) - low
    bits = max(1, span.bit_length())
    sec5 = struct.pack(">IBIHf", 21, 5, len(values), 0, float(low)) + signed(0, 2) + signed(2, 2) + bytes([bits, 0])
    packed = 0
    for s in scaled:
        packed = (packed << bits) | (s - low)
    nbytes = (bits * len(scaled) + 7) // 8
    payload = (packed << (nbytes * 8 - bits * len(scaled))).to_bytes(nbytes, "big")
    sec6 = struct.pack(">IBB", 6, 6, 255)
    sec7 = struct.pack(">IB", 5 + len(payload), 7) + payload
    body = sec1 + sec3 + sec4 + sec5 + sec6 + sec7 + b"7777"
    return b"GRIB" + bytes([0, 0, discipline, 2]) + struct.pack(">Q", 16 + len(body)) + body


class Handler(QuietHandler):
    def do_GET(self):
        m = PATH.search(self.path.split("?")[0])
        if not m or m.group(2) != m.group(3) or m.group(2) not in ("00", "06", "12", "18") or m.group(4) not in STEPS:
            return self.send_error(404)
        cycle = dt.datetime.strptime(m.group(1) + m.group(2), "%Y%m%d%H")
        hour = int(m.group(5))
        field = records.get(cycle + dt.timedelta(hours=hour))
        if field is None:
            return self.send_error(404)
        lats, lons, new_lats, new_lons = grid(field.keys(), STEPS[m.group(4)])
        body = b"".join(message(cycle, hour, spec,
                                [interpolate({k: v[spec[0]] for k, v in field.items()}, lats, lons, la, lo)
                                 for la in new_lats for lo in new_lons], new_lats, new_lons) for spec in FIELDS)
        self.respond(200, body)


serve(Handler, int(sys.argv[2]) if len(sys.argv) > 2 else 0)
