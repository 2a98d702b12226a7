#!/usr/bin/env python3
"""Stand-in for the Overpass API on 127.0.0.1, answering from a small local OSM data set.

The data set is a JSON file in Overpass's own "out geom" shape: {"elements": [...]} where a node has
"lat"/"lon", a way has "geometry": [{"lat", "lon"}, ...] and a relation has "members" whose ways carry
their "geometry"; an optional "osm3s": {"timestamp_osm_base": ...} dates it. The server runs the query
it is sent (POST form field "data", or GET ?data=) for real: it reads the query's statements of the
form  TYPE[FILTER][FILTER]...(south,west,north,east);  (alone or in a union "( ...; ...; );"), where a
filter is ["k"], ["k"="v"], ["k"!="v"], ["k"~"regex"] or ["k"!~"regex"], and returns every element of
the data set that one statement selects: the right type, every filter true of its tags, and its extent
meeting the statement's box. The answer is Overpass JSON, as "out geom" gives it.
  POST /api/interpreter   data=QUERY  -> {"version", "osm3s", "elements": [...]}
  GET  /api/status                    -> "... slots available now."
Start: python3 overpass.py DATA.json [PORT]; it prints "listening on PORT" once ready (PORT 0 picks a
free one). Point the code at it with GALREDOR_OVERPASS_URL=http://127.0.0.1:PORT/api/interpreter."""
import json
import re
import sys
from urllib.parse import parse_qs, urlsplit
from http_service import QuietHandler, serve

STATEMENT = re.compile(r'\b(node|way|relation|nwr)((?:\[[^\]]*\])*)\(\s*([-0-9.eE+]+)\s*,\s*([-0-9.eE+]+)\s*,'
                       r'\s*([-0-9.eE+]+)\s*,\s*([-0-9.eE+]+)\s*\)')
FILTER = re.compile(r'\[\s*"([^"]*)"\s*(?:(!=|=|!~|~)\s*"([^"]*)")?\s*\]')


def load(path):
    with open(path, encoding="utf-8") as handle:
        data = json.load(handle)
    return data.get("elements", []), data.get("osm3s", {"timestamp_osm_base": "1970-01-01T00:00:00Z"})


def points(element):
    if "lat" in element and "lon" in element:
        yield element["lat"], element["lon"]
    for point in element.get("geometry") or []:
        if point:
            yield point["lat"], point["lon"]
    for member in element.get("members") or []:
        yield from points(member)


def meets_box(element, south, west, north, east):
    coords = list(points(element))
    if not coords:
        return False
    lats = [c[0] for c in coords]
    lons = [c[1] for c in coords]
    return min(lats) <= north and max(lats) >= south and min(lons) <= east and max(lons) >= west


def tag_filter_holds(tags, key, op, value):
    actual = tags.get(key)
    if op is None:
        return actual is not None
    if op == "=":
        return actual == value
    if op == "!=":
        return actual != value
    if op == "~":
        return actual is not None and re.search(value, actual) is not None
    return actual is None or re.search(value, actual) is None  # "!~"


def run_query(query, elements):
    statements = []
    for match in STATEMENT.finditer(query):
        kind, filters = match.group(1), FILTER.findall(match.group(2))
        box = tuple(float(match.group(i)) for i in range(3, 7))
        statements.append((kind, [(k, op or None, v) for k, op, v in filters], box))
    selected, seen = [], set()
    for element in elements:
        tags = element.get("tags") or {}
        for kind, filters, box in statements:
            if kind != "nwr" and element.get("type") != kind:
                continue
            if all(tag_filter_holds(tags, k, op, v) for k, op, v in filters) and meets_box(element, *box):
                key = (element.get("type"), element.get("id"))
                if key not in seen:
                    seen.add(key)
                    selected.append(element)
                break
    return selected


class Handler(QuietHandler):
    elements, osm3s = [], {}

    def answer(self, query):
        if not query:
            self.respond(400, "no query given", "text/plain")
            return
        result = run_query(query, self.elements)
        self.respond(200, json.dumps({"version": 0.6, "generator": "GalreDor Overpass stand-in",
                                      "osm3s": self.osm3s, "elements": result}), "application/json")

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.endswith("/status"):
            self.respond(200, "Connected as: 0\n1 slots available now.\n", "text/plain")
            return
        self.answer(parse_qs(url.query).get("data", [""])[0])

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8")
        self.answer(parse_qs(body).get("data", [""])[0])


def main():
    Handler.elements, Handler.osm3s = load(sys.argv[1])
    serve(Handler, int(sys.argv[2]) if len(sys.argv) > 2 else 0)


if __name__ == "__main__":
    main()
