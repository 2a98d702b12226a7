#!/usr/bin/env python3
"""Stand-in for the Radiance programs the MRT shortwave chain calls (Radiance cannot be had here).

One script behind every name in bin/ (oconv, cnt, rcalc, gendaymtx, rfluxmtx, rcontrib,
dctimestep, rmtxop); it answers by the name it was called under. Matrices are written in
Radiance's ascii matrix form (header, NROWS/NCOLS/NCOMP, FORMAT=ascii, blank line, rows), sized
from the case: sensors from the points file, hours from the weather block. The values are a plain
model, not ray tracing: a sensor's sky coefficient is the isotropic sky view of its tilt, its sun
coefficient the upward part of its normal; the sky matrix is the diffuse plus direct horizontal
irradiance of each hour, the sun matrix the direct horizontal alone.
"""
import math
import os
import sys


def header(rows, cols, comps):
    return f"#?RADIANCE\nNROWS={rows}\nNCOLS={cols}\nNCOMP={comps}\nFORMAT=ascii\n\n"


def read_matrix(stream):
    rows = cols = comps = 0
    lines = iter(stream.read().splitlines())
    for line in lines:
        if line.startswith("NROWS="): rows = int(line[6:])
        elif line.startswith("NCOLS="): cols = int(line[6:])
        elif line.startswith("NCOMP="): comps = int(line[6:])
        elif line.strip() == "": break
    values = [float(t) for line in lines for t in line.split()]
    m = [[values[(r * cols + c) * comps:(r * cols + c + 1) * comps] for c in range(cols)] for r in range(rows)]
    return m, comps


def write_matrix(out, m, comps):
    out.write(header(len(m), len(m[0]) if m else 0, comps))
    for row in m:
        out.write("\t".join(" ".join(f"{v:.6g}" for v in cell) for cell in row) + "\n")


def opened(path):
    return sys.stdin if path == "-" else open(path)


def sensors(stream):
    pts = []
    for line in stream:
        f = line.split()
        if len(f) >= 6:
            pts.append([float(v) for v in f[:6]])
    return pts


def oconv(args):
    sys.stdout.write("#?RADIANCE\noconv stand-in octree\n")
    for name in args:
        if not name.startswith("-"):
            with open(name) as f:
                sys.stdout.write(f.read())


def cnt(args):
    for i in range(int(args[0])):
        print(i)


def rcalc(args):
    fmt = args[args.index("-o") + 1] if "-o" in args else ""
    for line in sys.stdin:
        out = fmt
        while "${" in out:
            a = out.index("${"); b = out.index("}", a)
            out = out[:a] + "0" + out[b + 1:]
        print(out)


def gendaymtx(args):
    direct_only = "-d" in args
    wea = args[-1]
    lat = lon = tz = 0.0
    hours = []
    with open(wea) as f:
        for line in f:
            k = line.split()
            if not k: continue
            if k[0] == "latitude": lat = float(k[1])
            elif k[0] == "longitude": lon = -float(k[1])          # .wea: west positive
            elif k[0] == "time_zone": tz = -float(k[1]) / 15.0    # .wea: degrees west
            elif len(k) >= 5 and k[0][0].isdigit():
                hours.append([float(v) for v in k[:5]])
    days = [0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334]
    row = []
    for month, day, hour, dni, dhi in hours:
        n = days[int(month) - 1] + int(day)
        decl = math.radians(23.45) * math.sin(2 * math.pi * (284 + n) / 365)
        solar_time = hour + (lon - 15 * tz) / 15.0
        ha = math.radians(15 * (solar_time - 12))
        la = math.radians(lat)
        sin_alt = max(0.0, math.sin(la) * math.sin(decl) + math.cos(la) * math.cos(decl) * math.cos(ha))
        v = dni * sin_alt + (0 if direct_only else dhi)
        row.append([v, v, v])
    write_matrix(sys.stdout, [row], 3)


def coefficients(args, of_normal):
    y = int(args[args.index("-y") + 1]) if "-y" in args else None
    pts = sensors(sys.stdin)
    if y is not None and y != len(pts):
        sys.exit(f"expected {y} sensors, read {len(pts)}")
    m = [[[of_normal(p[5])] * 3] for p in pts]
    write_matrix(sys.stdout, m, 3)


def dctimestep(args):
    with open(args[0]) as f: coef, _ = read_matrix(f)
    with open(args[1]) as f: sky, _ = read_matrix(f)
    m = [[[c[0][k] * s[k] for k in range(3)] for s in sky[0]] for c in coef]
    write_matrix(sys.stdout, m, 3)


def rmtxop(args):
    transpose = "-t" in args
    weights = None
    terms, scale, i = [], 1.0, 0
    while i < len(args):
        a = args[i]
        if a == "-c": weights = [float(v) for v in args[i + 1:i + 4]]; i += 4; continue
        if a == "-s": scale = float(args[i + 1]); i += 2; continue
        if a in ("-fa", "-t", "+"): i += 1; continue
        with opened(a) as f: terms.append((scale, read_matrix(f)))
        scale = 1.0; i += 1
    (s0, (m, comps)) = terms[0]
    out = [[[s0 * v for v in cell] for cell in row] for row in m]
    for s, (other, _) in terms[1:]:
        out = [[[a + s * b for a, b in zip(ca, cb)] for ca, cb in zip(ra, rb)] for ra, rb in zip(out, other)]
    if weights:
        out = [[[sum(w * v for w, v in zip(weights, cell))] for cell in row] for row in out]
        comps = 1
    if transpose:
        out = [list(col) for col in zip(*out)]
    write_matrix(sys.stdout, out, comps)


COMMANDS = {
    "oconv": oconv, "cnt": cnt, "rcalc": rcalc, "gendaymtx": gendaymtx,
    "rfluxmtx": lambda a: coefficients(a, lambda nz: (1 + nz) / 2),
    "rcontrib": lambda a: coefficients(a, lambda nz: max(0.0, nz)),
    "dctimestep": dctimestep, "rmtxop": rmtxop,
}

if __name__ == "__main__":
    COMMANDS[os.path.basename(sys.argv[0])](sys.argv[1:])
