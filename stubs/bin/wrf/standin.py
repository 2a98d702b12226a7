#!/usr/bin/env python3
"""Stand-in for the WPS and WRF programs (geogrid.exe, ungrib.exe, metgrid.exe, real.exe, wrf.exe), chosen by
the name it is called under. No model runs: each program reads the namelist and inputs the real one reads,
checks what the real one checks, and writes the logs the run script and WRF Progress read (success lines,
WRF's "Timing for main" clock, FATAL and "Data not found" errors). ungrib really decodes the GRIB2 files
linked as GRIBFILE.* to find which times they hold, and writes one intermediate FILE:<time> per time.
It writes no NetCDF (geo_em, met_em, wrfinput, wrfout)."""
import datetime as dt
import glob
import os
import re
import struct
import sys

PROGRAM = os.path.basename(sys.argv[0])


def namelist(path):
    """Every `key = v1, v2` of a namelist file, values as strings without quotes."""
    values = {}
    for m in re.finditer(r"^\s*(\w+)\s*=\s*([^\n]*)", open(path).read(), re.M):
        values[m.group(1).lower()] = [v.strip().strip("'\"") for v in m.group(2).split(",") if v.strip()]
    return values


def wrf_date(text):
    return dt.datetime.strptime(text, "%Y-%m-%d_%H:%M:%S")


def fail(log, message):
    with open(log, "a") as f:
        f.write(message + "\n")
    print(message)
    sys.exit(1)


def succeed(log, lines, marker):
    with open(log, "w") as f:
        f.write("\n".join(lines + [marker]) + "\n")
    print(marker)


def window(nl):
    start, end = wrf_date(nl["start_date"][0]), wrf_date(nl["end_date"][0])
    step = dt.timedelta(seconds=int(nl["interval_seconds"][0]))
    times, t = [], start
    while t <= end:
        times.append(t)
        t += step
    return times


def grib_times(path):
    """(valid time, discipline/category/number) of each GRIB2 message in a file."""
    data, out, pos = open(path, "rb").read(), [], 0
    while pos + 16 <= len(data):
        if data[pos:pos + 4] != b"GRIB" or data[pos + 7] != 2:
            raise ValueError(f"{path}: not GRIB2 at byte {pos}")
        discipline, total = data[pos + 6], struct.unpack(">Q", data[pos + 8:pos + 16])[0]
        sec, end, ref, hours, param = pos + 16, pos + total - 4, None, None, None
        while sec < end:
            length, number = struct.unpack(">IB", data[sec:sec + 5])
            if number == 1:
                y, mo, d, h, mi, s = struct.unpack(">HBBBBB", data[sec + 12:sec + 19])
                ref = dt.datetime(y, mo, d, h, mi, s)
            elif number == 4:
                param = (discipline, data[sec + 9], data[sec + 10])
                hours = struct.unpack(">I", data[sec + 18:sec + 22])[0]
            sec += length
        if data[end:end + 4] != b"7777":
            raise ValueError(f"{path}: message at byte {pos} has no end section")
        out.append((ref + dt.timedelta(hours=hours), param))
        pos += total
    return out


def geogrid():
    nl = namelist("namelist.wps")
    log, domains = "geogrid.log", int(nl["max_dom"][0])
    if not os.path.isfile("geogrid/GEOGRID.TBL"):
        fail(log, "ERROR: Could not open file geogrid/GEOGRID.TBL")
    geog = nl.get("geog_data_path", [""])[0]
    if not os.path.isdir(geog):
        fail(log, f"ERROR: Could not open {geog}/index")
    succeed(log, [f"Processing domain {d + 1} of {domains} ({nl['e_we'][d]} x {nl['e_sn'][d]})" for d in range(domains)],
            "!  Successful completion of program geogrid.exe  !")


def ungrib():
    nl, log = namelist("namelist.wps"), "ungrib.log"
    if not os.path.isfile("Vtable"):
        fail(log, "ERROR: Could not open Vtable")
    found = {}
    for path in sorted(glob.glob("GRIBFILE.???")):
        for valid, param in grib_times(path):
            found.setdefault(valid, []).append(param)
    for t in window(nl):
        if t not in found:
            fail(log, f"ERROR: Data not found: {t:%Y-%m-%d_%H:%M:%S}.0000")
        with open(f"FILE:{t:%Y-%m-%d_%H}", "w") as f:
            f.write("stand-in intermediate file\n" + "".join(f"{d} {c} {n}\n" for d, c, n in found[t]))
    succeed(log, [f"Inventory for date = {t:%Y-%m-%d %H:%M:%S}" for t in window(nl)],
            "!  Successful completion of program ungrib.exe  !")


def metgrid():
    nl, log = namelist("namelist.wps"), "metgrid.log"
    if not os.path.isfile("metgrid/METGRID.TBL"):
        fail(log, "ERROR: Could not open file metgrid/METGRID.TBL")
    lines = []
    for d in range(int(nl["max_dom"][0])):
        for t in window(nl):
            if not os.path.isfile(f"FILE:{t:%Y-%m-%d_%H}"):
                fail(log, f"ERROR: The mandatory field TT was not found in any input data (FILE:{t:%Y-%m-%d_%H}).")
            lines.append(f"Processing domain {d + 1} of {nl['max_dom'][0]}: {t:%Y-%m-%d_%H:%M:%S}")
    succeed(log, lines, "!  Successful completion of program metgrid.exe  !")


def model_window():
    nl = namelist("namelist.input")
    stamp = lambda p: dt.datetime(*(int(nl[f"{p}_{k}"][0]) for k in ("year", "month", "day", "hour", "minute", "second")))
    return stamp("start"), stamp("end"), int(nl["history_interval"][0])


def rsl(lines):
    for rank in range(int(os.environ.get("OMPI_COMM_WORLD_SIZE", "1"))):
        for kind in ("error", "out"):
            with open(f"rsl.{kind}.{rank:04d}", "w") as f:
                f.write("\n".join(lines) + "\n")


def real():
    if not os.path.isfile("namelist.input"):
        rsl(["-------------- FATAL CALLED ---------------", "FATAL CALLED FROM FILE:  <stdin>  LINE:     0",
             "ERROR OPENING namelist.input", "-------------------------------------------"])
        sys.exit(1)
    start, end, _ = model_window()
    rsl([f"Domain  1: Current date being processed: {start:%Y-%m-%d_%H:%M:%S}.0000",
         f"Domain  1: Current date being processed: {end:%Y-%m-%d_%H:%M:%S}.0000",
         "real_em: SUCCESS COMPLETE REAL_EM INIT"])


def wrf():
    if not os.path.isfile("namelist.input"):
        rsl(["FATAL CALLED FROM FILE:  <stdin>  LINE:     0", "ERROR OPENING namelist.input"])
        sys.exit(1)
    start, end, minutes = model_window()
    lines, t = [], start
    while t < end:
        t = min(end, t + dt.timedelta(minutes=minutes))
        lines.append(f"Timing for main: time {t:%Y-%m-%d_%H:%M:%S} on domain   1:    0.01000 elapsed seconds")
    rsl(lines + [f"d01 {end:%Y-%m-%d_%H:%M:%S} wrf: SUCCESS COMPLETE WRF"])


{"geogrid.exe": geogrid, "ungrib.exe": ungrib, "metgrid.exe": metgrid, "real.exe": real, "wrf.exe": wrf}[PROGRAM]()
