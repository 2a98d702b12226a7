#!/usr/bin/env python3
"""Stand-in on 127.0.0.1 for the weather services the Outdoor components read, answering from a small
station data set (data/weather.json: position, monthly mean temperature, daily range, humidity, mean
wind speed and its share per 8 sectors). Every answer is computed from the request: hourly values
come from the station's climate (a daily and yearly temperature cycle; wind drawn per hour from its
sector shares and a Weibull distribution of its mean, seeded by station and hour, so a request always
gets the same hours).
  GET /onebuilding/sources/RegionN_*.kml      the climate.onebuilding.org station list of region N (KML)
  GET /onebuilding/<path>.zip                 that station's TMYx record: a zip holding its .epw and .stat
  GET /energyplus/?list-type=2...             the EnergyPlus weather store listing (ListObjectsV2 XML)
  GET /energyplus/<key>.epw | .stat           a store file
  GET /v1/archive?latitude=&longitude=&start_date=&end_date=&hourly=...
                                              Open-Meteo's ERA5 archive: hourly 10 m wind of the 0.25 deg
                                              cell, from the nearest station's wind (within 500 km)
  GET /isd/isd-history.csv                    NOAA's ISD station list: the data set's stations and a grid of
                                              stations every isd_grid_deg degrees (data/weather.json)
  GET /isd/isd-lite/YEAR/USAF-WBAN-YEAR.gz    that station's ISD-Lite year (the current year up to the last
                                              hour): a grid station measures its nearest data station's wind
                                              and climate within 500 km, and has no files farther out
Start: python3 weather.py [DATA.json] [PORT]; prints "listening on PORT" (PORT 0 picks a free one).
Point the code at it with GALREDOR_ONEBUILDING_URL=http://127.0.0.1:PORT/onebuilding/,
GALREDOR_ENERGYPLUS_URL=http://127.0.0.1:PORT/energyplus/ and
GALREDOR_OPENMETEO_URL=http://127.0.0.1:PORT/v1/archive and GALREDOR_ISD_URL=http://127.0.0.1:PORT/isd."""
import gzip
import io
import json
import math
import os
import random
import sys
import zipfile
from datetime import date, datetime, timedelta
from urllib.parse import parse_qs, unquote, urlsplit
from http_service import QuietHandler, serve

HERE = os.path.dirname(os.path.abspath(__file__))
STATIONS = []
GRID = []


def base(station):
    return os.path.splitext(os.path.basename(station["path"]))[0]


def nearest(lat, lon):
    def km(s):
        p1, p2 = math.radians(lat), math.radians(s["lat"])
        a = math.sin((p2 - p1) / 2) ** 2 + math.cos(p1) * math.cos(p2) * math.sin(math.radians(s["lon"] - lon) / 2) ** 2
        return 6371 * 2 * math.asin(math.sqrt(a))
    best = min(STATIONS, key=km)
    return best, km(best)


def wind(station, moment):
    """The station's wind at one hour: a sector by its share, a speed from a Weibull (k 2) of its mean."""
    rng = random.Random(f"{station['wmo']}-{moment:%Y%m%d%H}")
    pick, total = rng.random(), 0.0
    sector = len(station["sectors"]) - 1
    for i, share in enumerate(station["sectors"]):
        total += share
        if pick < total:
            sector = i
            break
    direction = (sector * 45 + rng.uniform(-22.5, 22.5)) % 360
    scale = station["wind"] / math.gamma(1.5)
    speed = scale * math.sqrt(-math.log(1 - rng.random() * 0.999))
    return round(speed, 1), round(direction), round(speed * 1.5, 1)


def temperature(station, moment):
    """Monthly means interpolated through the year, with the daily swing peaking at 15:00."""
    day = (moment - datetime(moment.year, 1, 1)).total_seconds() / 86400.0
    m = (day / 365.0 * 12 - 0.5) % 12
    lo = int(m)
    t = station["temp"][lo] + (station["temp"][(lo + 1) % 12] - station["temp"][lo]) * (m - lo)
    return t + station["range"] / 2 * math.sin(2 * math.pi * (moment.hour - 9) / 24)


def epw(station, year=2019):
    lines = [f"LOCATION,{station['name']},-,{station['country']},TMYx,{station['wmo']},{station['lat']:.3f},{station['lon']:.3f},{station['tz']:.1f},{station['elev']:.1f}",
             "DESIGN CONDITIONS,0", "TYPICAL/EXTREME PERIODS,0", "GROUND TEMPERATURES,0", "HOLIDAYS/DAYLIGHT SAVINGS,No,0,0,0",
             "COMMENTS 1,weather stand-in", "COMMENTS 2,made from the station's climate", "DATA PERIODS,1,1,Data,Sunday, 1/ 1,12/31"]
    moment = datetime(year, 1, 1)
    daily = []
    for h in range(8760):
        t = round(temperature(station, moment), 1)
        rh = round(max(5, min(100, station["rh"] - 15 * math.sin(2 * math.pi * (moment.hour - 9) / 24))))
        speed, direction, _ = wind(station, moment)
        dew = round(t - (100 - rh) / 5, 1)
        lines.append(f"{year},{moment.month},{moment.day},{moment.hour + 1},60,?9?9?9?9E0?9?9?9?9?9?9?9?9?9?9?9?9?9?9?9*9*9?9?9?9,"
                     f"{t},{dew},{rh},101325,0,0,300,0,0,0,0,0,0,0,{direction},{speed},5,5,9999,99999,9,999999999,10,0.1,0,88,0.2,0,1")
        daily.append(t)
        moment += timedelta(hours=1)
    means = [sum(daily[d * 24:(d + 1) * 24]) / 24 for d in range(365)]
    hdd = round(sum(max(0, 18 - m) for m in means))
    cdd = round(sum(max(0, m - 10) for m in means))
    return "\r\n".join(lines) + "\r\n", hdd, cdd


def stat(station, hdd, cdd):
    return (f" Location -- {station['name']} {station['country']}\n"
            f" - Climate type \"{station['zone']}\" (ASHRAE Standard 196-2006 Climate Zone)**\n"
            f" - {hdd} annual (wthr file) heating degree-days (18\u00b0C baseline)\n"
            f" - {cdd} annual (wthr file) cooling degree-days (10\u00b0C baseline)\n")


def kml(region, prefix):
    marks = []
    for s in STATIONS:
        if s["region"] != region:
            continue
        text, hdd, cdd = epw(s)
        temps = [float(l.split(",")[6]) for l in text.split("\r\n")[8:] if l]
        heat = sorted(temps)[int(0.01 * len(temps))]
        cool = sorted(temps)[int(0.99 * len(temps))]
        description = (f"<![CDATA[<b>{s['name']}</b><br/>WMO <b>{s['wmo']}</b><br/>Elevation <b>{s['elev']}</b> m<br/>"
                       f"Time Zone {{GMT <b>{s['tz']:+.1f}</b> Hours}}<br/>Climate Zone <b>{s['zone']}</b><br/>"
                       f"99% Heating DB <b>{heat:.1f} C</b><br/>1% Cooling DB <b>{cool:.1f} C</b><br/>"
                       f"HDD18 <b>{hdd}</b>, CDD10 <b>{cdd}</b><br/>Period of Record = 2009-2023<br/>"
                       f"URL {prefix}{s['path']}]]>")
        marks.append(f"<Placemark><name>{s['name']}</name><description>{description}</description>"
                     f"<Point><coordinates>{s['lon']},{s['lat']},{s['elev']}</coordinates></Point></Placemark>")
    return ('<?xml version="1.0" encoding="UTF-8"?><kml xmlns="http://www.opengis.net/kml/2.2"><Document>'
            + "".join(marks) + "</Document></kml>")


def archive(query):
    lat, lon = float(query["latitude"][0]), float(query["longitude"][0])
    station, km = nearest(lat, lon)
    if km > 500:
        return {"error": True, "reason": f"no data near {lat}, {lon}"}
    start = date.fromisoformat(query["start_date"][0])
    end = date.fromisoformat(query["end_date"][0])
    if end < start:
        return {"error": True, "reason": "end_date before start_date"}
    names = query.get("hourly", ["wind_speed_10m,wind_direction_10m"])[0].split(",")
    columns = {n: [] for n in names}
    times = []
    moment = datetime(start.year, start.month, start.day)
    while moment.date() <= end:
        times.append(f"{moment:%Y-%m-%dT%H:%M}")
        speed, direction, gust = wind(station, moment)
        for n in names:
            columns[n].append({"wind_speed_10m": speed, "wind_direction_10m": direction, "wind_gusts_10m": gust}.get(n))
        moment += timedelta(hours=1)
    columns["time"] = times
    return {"latitude": round(lat * 4) / 4, "longitude": round(lon * 4) / 4, "elevation": station["elev"], "hourly": columns}


def isd_history():
    rows = ['"USAF","WBAN","STATION NAME","CTRY","STATE","ICAO","LAT","LON","ELEV(M)","BEGIN","END"']
    end = f"{datetime.utcnow() - timedelta(days=1):%Y%m%d}"
    for s in STATIONS + GRID:
        rows.append(f'"{s["usaf"]}","{s["wban"]}","{s["name"].upper()}","{s["country"]}","","",'
                    f'"{s["lat"]:+07.3f}","{s["lon"]:+08.3f}","{s["elev"]:+07.1f}","{s["begin"]}","{end}"')
    return "\n".join(rows) + "\n"


def isd_year(name):
    """One station's ISD-Lite year: the hours from its (or its nearest data station's) climate, None if it has none."""
    stem, _, year = name[:-len(".gz")].rpartition("-")
    site = next((s for s in STATIONS + GRID if f"{s['usaf']}-{s['wban']}" == stem), None)
    if site is None or not year.isdigit() or int(year) < int(site["begin"][:4]):
        return None
    station, km = (site, 0) if site in STATIONS else nearest(site["lat"], site["lon"])
    if km > 500:
        return None
    moment, end = datetime(int(year), 1, 1), min(datetime(int(year) + 1, 1, 1), datetime.utcnow().replace(minute=0, second=0, microsecond=0))
    lines = []
    while moment < end:
        speed, direction, _ = wind(station, moment)
        t = temperature(station, moment)
        lines.append(f"{moment:%Y %m %d %H} {round(t * 10):5d} {round((t - (100 - station['rh']) / 5) * 10):5d} {10132:5d} "
                     f"{direction:5d} {round(speed * 10):5d} {-9999:5d} {0:5d} {-9999:5d}")
        moment += timedelta(hours=1)
    return gzip.compress(("\n".join(lines) + "\n").encode("ascii"))


class Handler(QuietHandler):

    def do_GET(self):
        url = urlsplit(self.path)
        path = unquote(url.path)
        host = f"http://127.0.0.1:{self.server.server_address[1]}"
        if path == "/v1/archive":
            return self.respond(200, json.dumps(archive(parse_qs(url.query))), "application/json")
        if path == "/isd/isd-history.csv":
            return self.respond(200, isd_history(), "text/csv")
        if path.startswith("/isd/isd-lite/") and path.endswith(".gz"):
            body = isd_year(path.rsplit("/", 1)[1])
            return self.respond(200, body, "application/gzip") if body else self.respond(404, "not found", "text/plain")
        if path.startswith("/onebuilding/sources/Region") and path.endswith(".kml"):
            region = int(path[len("/onebuilding/sources/Region"):].split("_")[0])
            return self.respond(200, kml(region, host + "/onebuilding/"), "application/vnd.google-earth.kml+xml")
        if path.startswith("/onebuilding/"):
            relative = path[len("/onebuilding/"):]
            station = next((s for s in STATIONS if s["path"] == relative), None)
            if station is None or not relative.endswith(".zip"):
                return self.respond(404, "not found", "text/plain")
            text, hdd, cdd = epw(station)
            buffer = io.BytesIO()
            with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive_zip:
                archive_zip.writestr(base(station) + ".epw", text)
                archive_zip.writestr(base(station) + ".stat", stat(station, hdd, cdd))
            return self.respond(200, buffer.getvalue(), "application/zip")
        if path.startswith("/energyplus/"):
            key = path[len("/energyplus/"):]
            if key == "":
                keys = "".join(f"<Contents><Key>{s['energyplus']}</Key></Contents>" for s in STATIONS if s.get("energyplus"))
                return self.respond(200, '<?xml version="1.0" encoding="UTF-8"?><ListBucketResult xmlns="http://s3.amazonaws.com/doc/2006-03-01/">'
                                    f"{keys}<IsTruncated>false</IsTruncated></ListBucketResult>", "application/xml")
            for s in STATIONS:
                stem = s.get("energyplus", "")[:-4]
                if stem and key in (stem + ".epw", stem + ".stat"):
                    text, hdd, cdd = epw(s)
                    return self.respond(200, text if key.endswith(".epw") else stat(s, hdd, cdd), "text/plain")
        return self.respond(404, "not found", "text/plain")


def main():
    data = sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "data", "weather.json")
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 0
    with open(data, encoding="utf-8") as handle:
        loaded = json.load(handle)
    STATIONS.extend(dict(s, begin=s.get("begin", "19730101")) for s in loaded["stations"])
    step = loaded.get("isd_grid_deg", 5)
    for i, (lat, lon) in enumerate((a, o) for a in range(-80, 81, step) for o in range(-180, 180, step)):
        GRID.append({"usaf": f"{990000 + i}", "wban": "99999", "name": f"GRID {abs(lat)}{'NS'[lat < 0]} {abs(lon)}{'EW'[lon < 0]}",
                     "country": "", "lat": lat, "lon": lon, "elev": 0, "begin": "19730101"})
    serve(Handler, port)


if __name__ == "__main__":
    main()
