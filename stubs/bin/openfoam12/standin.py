#!/usr/bin/env python3
# Stand-in for OpenFOAM 12 as the plain OpenFOAM 12 image (docker.io/dicehub/openfoam:12, the wind
# profile's) holds it: no solver. Every command the wind pipeline's run scripts call is this file,
# answering by the name it is called under, on the case in the working folder (or -case DIR):
#   blockMesh        the hex blocks of system/blockMeshDict (vertices, cell counts, simple/multi
#                    grading; arc edges are straight) as a real constant/polyMesh with its patches
#   surfaceFeatures  the feature edges of each surface in surfaceFeaturesDict -> triSurface/*.eMesh
#   snappyHexMesh    no refinement or snapping: keeps the background cells reachable from
#                    locationInMesh without crossing a refinement surface (a face whose cell-centre
#                    segment crosses one is a wall); the cut faces become the surface's patch
#   topoSet, subsetMesh  cellSet/cellZoneSet actions (regionToCell, surfaceToCell, boxToCell), subset
#   checkMesh        the mesh's own counts, volumes, non-orthogonality and skewness
#   decomposePar, reconstructPar  processor folders hold the whole case (no partition); a -parallel
#                    tool works on processor0 and copies its result to the others
#   foamRun / simpleFoam / potentialFoam  no flow solve: the written field is the equilibrium
#                    atmospheric boundary layer of 0/ABLConditions (Richards & Hoxey: U, k, epsilon,
#                    omega, nut) in every cell, or the uniform initial flow; the residuals decay to the
#                    SIMPLE residualControl; function objects residuals, yPlus, probes, volFieldValue,
#                    surfaceFieldValue (phi from 0/U's inflow, leaving by the open patches), age (V/Q)
#   foamPostProcess / postProcess  -func probes (cell values at the points, Not Found outside the
#                    mesh), streamlines (tracks through the cell velocities), pressure coefficient
#   foamDictionary   -entry A/B -set V / -value, edits and writes the dictionary
#   renumberMesh, foamToVTK  leave the mesh as it is / write legacy VTK of the latest cell fields
import math, os, re, shutil, sys, time

CMD = os.path.basename(sys.argv[0])
ARGS = sys.argv[1:]
KAPPA, CMU = 0.41, 0.09
VGREAT = 1e300


# ---------------------------------------------------------------- options and banner

def opts(args):
    flags, valued, rest = set(), {}, []
    takes = {"-case", "-region", "-time", "-dict", "-func", "-entry", "-set", "-add", "-solver",
             "-fileHandler", "-fields", "-decomposeParDict", "-funcs", "-roots", "-merge", "-remove"}
    i = 0
    while i < len(args):
        a = args[i]
        if a in takes and i + 1 < len(args):
            valued[a] = args[i + 1]
            i += 2
            continue
        if a.startswith("-") and len(a) > 1 and not re.match(r"^-[0-9.]", a):
            flags.add(a)
        else:
            rest.append(a)
        i += 1
    return flags, valued, rest


FLAGS, VAL, POS = opts(ARGS)
if "-case" in VAL:
    os.chdir(VAL["-case"])
CASE = os.getcwd()


def banner():
    nprocs = os.environ.get("OMPI_COMM_WORLD_SIZE", "1") if "-parallel" in FLAGS else "1"
    print("/*---------------------------------------------------------------------------*\\")
    print("  =========                 |")
    print("  \\\\      /  F ield         | OpenFOAM: The Open Source CFD Toolbox")
    print("   \\\\    /   O peration     | Website:  https://openfoam.org")
    print("    \\\\  /    A nd           | Version:  12")
    print("     \\\\/     M anipulation  |")
    print("\\*---------------------------------------------------------------------------*/")
    print("Build  : 12-standin")
    print("Exec   : " + " ".join([CMD] + ARGS))
    print("Date   : " + time.strftime("%b %d %Y"))
    print("Time   : " + time.strftime("%H:%M:%S"))
    print("Host   : " + os.uname().nodename)
    print("PID    : " + str(os.getpid()))
    print("Case   : " + CASE)
    print("nProcs : " + nprocs)
    print("")


def fatal(msg):
    print("\n--> FOAM FATAL ERROR: \n" + msg + "\n\nFOAM exiting\n", flush=True)
    sys.exit(1)


def fnum(x):
    if isinstance(x, float) and (math.isnan(x) or math.isinf(x)):
        return "0"
    return "%.8g" % x


def vec(v):
    return "(" + " ".join(fnum(c) for c in v) + ")"


# ---------------------------------------------------------------- dictionaries

TOKEN = re.compile(r'\s+|//[^\n]*|/\*.*?\*/|"(?:[^"\\]|\\.)*"|[{}();]|\[[^\]]*\]|[^\s{}();"]+', re.S)


def tokenize(text):
    out, pos = [], 0
    while pos < len(text):
        m = TOKEN.match(text, pos)
        if not m:
            pos += 1
            continue
        t, pos = m.group(0), m.end()
        if t[0].isspace() or t.startswith("//") or t.startswith("/*"):
            continue
        # A word such as div(phi,U) keeps its parentheses: a word that starts with a letter and meets
        # '(' without a space runs to the matching ')'.
        if (t[0].isalpha() or t[0] == "_") and pos < len(text) and text[pos] == "(":
            depth, j = 0, pos
            while j < len(text):
                if text[j] == "(":
                    depth += 1
                elif text[j] == ")":
                    depth -= 1
                    if depth == 0:
                        break
                elif text[j] in " \n\t;{}":
                    break
                j += 1
            if j < len(text) and text[j] == ")" and depth == 0:
                t, pos = t + text[pos:j + 1], j + 1
        out.append(t)
    return out


class Dict:
    """An OpenFOAM dictionary: ordered (key, value) entries; a value is a sub-Dict or a list of items
    (a word, or a list for a parenthesised group, or a Dict for a braced group inside a list)."""

    def __init__(self):
        self.entries = []

    def get(self, key, default=None):
        for k, v in reversed(self.entries):
            if k == key:
                return v
        for k, v in reversed(self.entries):
            if len(k) > 1 and k[0] == '"' and k[-1] == '"':
                try:
                    if re.fullmatch(k[1:-1], key):
                        return v
                except re.error:
                    pass
        return default

    def set(self, key, value):
        for i, (k, _) in enumerate(self.entries):
            if k == key:
                self.entries[i] = (key, value)
                return
        self.entries.append((key, value))

    def remove(self, key):
        self.entries = [(k, v) for k, v in self.entries if k != key]

    def keys(self):
        return [k for k, _ in self.entries if not k.startswith("#")]

    def sub(self, key):
        v = self.get(key)
        return v if isinstance(v, Dict) else None

    def word(self, key, default=None):
        v = self.get(key)
        if isinstance(v, list) and v and isinstance(v[0], str):
            return v[0].strip('"')
        return default

    def num(self, key, default=None):
        v = self.get(key)
        if isinstance(v, list) and v:
            items = [x for x in v if isinstance(x, str) and x != "uniform" and not x.startswith("[")]
            if items:
                try:
                    return float(items[0])
                except ValueError:
                    return default
        return default

    def lst(self, key):
        """The items of a parenthesised list value: `key ( ... );`."""
        v = self.get(key)
        if isinstance(v, list) and len(v) == 1 and isinstance(v[0], list):
            return v[0]
        return v if isinstance(v, list) else []

    def vector(self, key, default=None):
        v = self.get(key)
        if isinstance(v, list):
            for item in v:
                if isinstance(item, list) and len(item) == 3:
                    try:
                        return tuple(float(c) for c in item)
                    except (ValueError, TypeError):
                        return default
        return default


def parse_items(tokens, i, closer):
    items = []
    while i < len(tokens) and tokens[i] != closer:
        t = tokens[i]
        if t == "(":
            sub, i = parse_items(tokens, i + 1, ")")
            items.append(sub)
        elif t == "{":
            d, i = parse_dict(tokens, i + 1, "}")
            items.append(d)
        elif t == ";" and closer == ";":
            break
        else:
            items.append(t)
        i += 1
    return items, i


def parse_dict(tokens, i, closer, base=None, expand=True):
    d = Dict()
    while i < len(tokens) and tokens[i] != closer:
        key = tokens[i]
        if key == ";":
            i += 1
            continue
        if key.startswith("#"):
            arg = tokens[i + 1] if i + 1 < len(tokens) else ""
            i += 2
            if i < len(tokens) and tokens[i] == ";":
                i += 1
            if key.startswith("#include") and expand and base is not None:
                path = os.path.join(base, arg.strip('"'))
                if os.path.exists(path):
                    inc = parse_text(open(path).read(), os.path.dirname(path))
                    d.entries.extend(inc.entries)
                elif key == "#include":
                    fatal("Cannot open include file " + path)
            else:
                d.entries.append((key, [arg]))
            continue
        i += 1
        if i < len(tokens) and tokens[i] == "{":
            sub, i = parse_dict(tokens, i + 1, "}", base, expand)
            d.entries.append((key, sub))
            i += 1
        else:
            items, i = parse_items(tokens, i, ";")
            d.entries.append((key, items))
            i += 1
    return d, i


def parse_text(text, base=None, expand=True):
    d, _ = parse_dict(tokenize(text), 0, None, base, expand)
    return d


def read_dict(path, expand=True):
    if not os.path.exists(path):
        return None
    return parse_text(open(path).read(), os.path.dirname(path), expand)


def macro(d, v, top):
    """A $name value resolved against the dictionary and the file's top level."""
    if isinstance(v, list) and len(v) == 1 and isinstance(v[0], str) and v[0].startswith("$"):
        name = v[0][1:].strip("{}")
        for scope in (d, top):
            if scope is not None and scope.get(name) is not None:
                return scope.get(name)
    return v


def fmt_items(items, indent):
    out = []
    for it in items:
        if isinstance(it, Dict):
            out.append("\n" + " " * indent + "{\n" + fmt_dict(it, indent + 4) + " " * indent + "}\n")
        elif isinstance(it, list):
            out.append("(" + fmt_items(it, indent).strip() + ")")
        else:
            out.append(it)
    return " ".join(out)


def fmt_dict(d, indent=0):
    s = ""
    for k, v in d.entries:
        pad = " " * indent
        if isinstance(v, Dict):
            s += pad + k + "\n" + pad + "{\n" + fmt_dict(v, indent + 4) + pad + "}\n"
        elif k.startswith("#"):
            s += pad + k + " " + fmt_items(v, indent) + "\n"
        else:
            s += pad + k.ljust(16) + " " + fmt_items(v, indent) + ";\n"
    return s


def foam_header(cls, obj, location=None, note=None):
    s = "FoamFile\n{\n    format      ascii;\n    class       %s;\n" % cls
    if location:
        s += '    location    "%s";\n' % location
    if note:
        s += '    note        "%s";\n' % note
    return s + "    object      %s;\n}\n\n" % obj


def control():
    return read_dict(os.path.join(CASE, "system", "controlDict")) or Dict()


# ---------------------------------------------------------------- mesh

def poly_dir(root=None, region=None):
    root = root or CASE
    return os.path.join(root, "constant", region, "polyMesh") if region else os.path.join(root, "constant", "polyMesh")


def strip_header(text):
    text = re.sub(r"/\*.*?\*/", "", text, flags=re.S)
    text = re.sub(r"//[^\n]*", "", text)
    m = re.search(r"FoamFile\s*\{.*?\}", text, re.S)
    return text[m.end():] if m else text


def read_list_body(text):
    body = strip_header(text)
    m = re.search(r"(\d+)\s*\(", body)
    return body[m.end():body.rfind(")")] if m else ""


class Mesh:
    def __init__(self):
        self.points, self.faces, self.owner, self.neighbour = [], [], [], []
        self.patches = []  # [name, type, start, n]
        self.zones = {}    # cellZone name -> cell list

    @property
    def n_cells(self):
        return max(max(self.owner, default=-1), max(self.neighbour, default=-1)) + 1

    @property
    def n_internal(self):
        return len(self.neighbour)

    @staticmethod
    def read(d):
        if not os.path.exists(os.path.join(d, "owner")):
            fatal("Cannot find polyMesh in " + d)
        m = Mesh()
        pts = read_list_body(open(os.path.join(d, "points")).read())
        m.points = [tuple(float(c) for c in g.split()) for g in re.findall(r"\(([^()]*)\)", pts)]
        fcs = read_list_body(open(os.path.join(d, "faces")).read())
        m.faces = [tuple(int(c) for c in g.split()) for g in re.findall(r"\d+\s*\(([^()]*)\)", fcs)]
        m.owner = [int(x) for x in read_list_body(open(os.path.join(d, "owner")).read()).split()]
        nb = os.path.join(d, "neighbour")
        m.neighbour = [int(x) for x in read_list_body(open(nb).read()).split()] if os.path.exists(nb) else []
        bd = strip_header(open(os.path.join(d, "boundary")).read())
        for name, body in re.findall(r"([A-Za-z0-9_.\-]+)\s*\{([^{}]*)\}", bd):
            get = lambda k: re.search(k + r"\s+([^;]+);", body)
            m.patches.append([name, get("type").group(1).strip() if get("type") else "patch",
                              int(get("startFace").group(1)), int(get("nFaces").group(1))])
        zf = os.path.join(d, "cellZones")
        if os.path.exists(zf):
            zt = strip_header(open(zf).read())
            for name, body in re.findall(r"([A-Za-z0-9_.\-]+)\s*\{[^{}]*?cellLabels\s+List<label>\s*\d*\s*\(([^()]*)\)", zt, re.S):
                m.zones[name] = [int(x) for x in body.split()]
        return m

    def write(self, d):
        os.makedirs(d, exist_ok=True)
        for stale in ("cellLevel", "pointLevel", "surfaceIndex", "refinementHistory"):
            if os.path.exists(os.path.join(d, stale)):
                os.remove(os.path.join(d, stale))
        note = "nPoints:%d  nCells:%d  nFaces:%d  nInternalFaces:%d" % (
            len(self.points), self.n_cells, len(self.faces), self.n_internal)
        with open(os.path.join(d, "points"), "w") as f:
            f.write(foam_header("vectorField", "points", "constant/polyMesh"))
            f.write("%d\n(\n" % len(self.points))
            f.write("".join("(%s %s %s)\n" % (fnum(p[0]), fnum(p[1]), fnum(p[2])) for p in self.points))
            f.write(")\n")
        with open(os.path.join(d, "faces"), "w") as f:
            f.write(foam_header("faceList", "faces", "constant/polyMesh"))
            f.write("%d\n(\n" % len(self.faces))
            f.write("".join("%d(%s)\n" % (len(fc), " ".join(map(str, fc))) for fc in self.faces))
            f.write(")\n")
        for name, data in (("owner", self.owner), ("neighbour", self.neighbour)):
            with open(os.path.join(d, name), "w") as f:
                f.write(foam_header("labelList", name, "constant/polyMesh", note))
                f.write("%d\n(\n" % len(data) + "".join("%d\n" % x for x in data) + ")\n")
        with open(os.path.join(d, "boundary"), "w") as f:
            f.write(foam_header("polyBoundaryMesh", "boundary", "constant/polyMesh"))
            f.write("%d\n(\n" % len(self.patches))
            for name, typ, start, n in self.patches:
                f.write("    %s\n    {\n        type            %s;\n" % (name, typ))
                if typ == "wall":
                    f.write("        inGroups        List<word> 1(wall);\n")
                f.write("        nFaces          %d;\n        startFace       %d;\n    }\n" % (n, start))
            f.write(")\n")
        zf = os.path.join(d, "cellZones")
        if self.zones:
            with open(zf, "w") as f:
                f.write(foam_header("regIOobject", "cellZones", "constant/polyMesh"))
                f.write("%d\n(\n" % len(self.zones))
                for name, cells in self.zones.items():
                    f.write("%s\n{\n    type cellZone;\ncellLabels      List<label> %d\n(\n%s)\n;\n}\n" % (
                        name, len(cells), "".join("%d\n" % c for c in cells)))
                f.write(")\n")
        elif os.path.exists(zf):
            os.remove(zf)

    # geometry -------------------------------------------------------------------------------

    def face_geom(self):
        """Face centres and area vectors."""
        P = self.points
        cs, ss = [], []
        for fc in self.faces:
            n = len(fc)
            cx = sum(P[i][0] for i in fc) / n
            cy = sum(P[i][1] for i in fc) / n
            cz = sum(P[i][2] for i in fc) / n
            sx = sy = sz = 0.0
            for k in range(n):
                a, b = P[fc[k]], P[fc[(k + 1) % n]]
                ax, ay, az = a[0] - cx, a[1] - cy, a[2] - cz
                bx, by, bz = b[0] - cx, b[1] - cy, b[2] - cz
                sx += 0.5 * (ay * bz - az * by)
                sy += 0.5 * (az * bx - ax * bz)
                sz += 0.5 * (ax * by - ay * bx)
            cs.append((cx, cy, cz))
            ss.append((sx, sy, sz))
        return cs, ss

    def cell_faces(self):
        cf = [[] for _ in range(self.n_cells)]
        for f, o in enumerate(self.owner):
            cf[o].append(f)
        for f, nb in enumerate(self.neighbour):
            cf[nb].append(f)
        return cf

    def cell_geom(self):
        """Cell centres (volume-weighted pyramid centres) and volumes."""
        fcs, fss = self.face_geom()
        cf = self.cell_faces()
        centres, vols = [], []
        for c, faces in enumerate(cf):
            pts = set()
            for f in faces:
                pts.update(self.faces[f])
            n = max(len(pts), 1)
            ex = sum(self.points[p][0] for p in pts) / n
            ey = sum(self.points[p][1] for p in pts) / n
            ez = sum(self.points[p][2] for p in pts) / n
            vol, wx, wy, wz = 0.0, 0.0, 0.0, 0.0
            for f in faces:
                sgn = 1.0 if self.owner[f] == c else -1.0
                fc, s = fcs[f], fss[f]
                pv = sgn * (s[0] * (fc[0] - ex) + s[1] * (fc[1] - ey) + s[2] * (fc[2] - ez)) / 3.0
                vol += pv
                wx += pv * (0.75 * fc[0] + 0.25 * ex)
                wy += pv * (0.75 * fc[1] + 0.25 * ey)
                wz += pv * (0.75 * fc[2] + 0.25 * ez)
            centres.append((wx / vol, wy / vol, wz / vol) if abs(vol) > 1e-300 else (ex, ey, ez))
            vols.append(vol)
        return centres, vols, fcs, fss, cf

    def subset(self, keep, exposed_patch_of):
        """The mesh of the kept cells; a face between a kept and a removed cell goes to the patch
        exposed_patch_of(removed cell, face) (oriented out of the kept cell)."""
        newid, n = {}, 0
        for c in range(self.n_cells):
            if keep[c]:
                newid[c] = n
                n += 1
        internal, boundary = [], {}
        order = [p[0] for p in self.patches]
        types = {p[0]: p[1] for p in self.patches}
        for f in range(len(self.faces)):
            o = self.owner[f]
            if f < self.n_internal:
                nb = self.neighbour[f]
                ko, kn = keep[o], keep[nb]
                if ko and kn:
                    internal.append((newid[o], newid[nb], self.faces[f]))
                elif ko or kn:
                    cell, other = (o, nb) if ko else (nb, o)
                    fc = self.faces[f] if ko else tuple(reversed(self.faces[f]))
                    name, typ = exposed_patch_of(other, f)
                    if name not in types:
                        order.append(name)
                        types[name] = typ
                    boundary.setdefault(name, []).append((newid[cell], fc))
            else:
                if keep[o]:
                    name = next(p[0] for p in self.patches if p[2] <= f < p[2] + p[3])
                    boundary.setdefault(name, []).append((newid[o], self.faces[f]))
        internal.sort(key=lambda t: (t[0], t[1]))
        m = Mesh()
        used = {}
        def remap(fc):
            out = []
            for p in fc:
                if p not in used:
                    used[p] = len(m.points)
                    m.points.append(self.points[p])
                out.append(used[p])
            return tuple(out)
        for o, nb, fc in internal:
            m.faces.append(remap(fc))
            m.owner.append(o)
            m.neighbour.append(nb)
        for name in order:
            start = len(m.faces)
            for o, fc in boundary.get(name, []):
                m.faces.append(remap(fc))
                m.owner.append(o)
            if boundary.get(name) or name in [p[0] for p in self.patches]:
                m.patches.append([name, types[name], start, len(m.faces) - start])
        for zone, cells in self.zones.items():
            m.zones[zone] = [newid[c] for c in cells if c in newid]
        return m


class Locator:
    """Finds the cell that holds a point: a bucket grid of cell centres, then the face half-spaces."""

    def __init__(self, mesh, geom=None):
        self.mesh = mesh
        self.centres, self.vols, self.fcs, self.fss, self.cf = geom or mesh.cell_geom()
        n = max(len(self.centres), 1)
        xs = [c[0] for c in self.centres] or [0]
        ys = [c[1] for c in self.centres] or [0]
        zs = [c[2] for c in self.centres] or [0]
        self.lo = (min(xs), min(ys), min(zs))
        span = max(max(xs) - min(xs), max(ys) - min(ys), max(zs) - min(zs), 1e-9)
        vol = sum(abs(v) for v in self.vols) or span ** 3
        self.h = max((vol / n) ** (1.0 / 3.0), span / 200.0)
        self.grid = {}
        for c, p in enumerate(self.centres):
            self.grid.setdefault(self.key(p), []).append(c)

    def key(self, p):
        return tuple(int(math.floor((p[i] - self.lo[i]) / self.h)) for i in range(3))

    def inside(self, c, p):
        tol = 1e-9 * self.h
        for f in self.cf[c]:
            s, fc = self.fss[f], self.fcs[f]
            sgn = 1.0 if self.mesh.owner[f] == c else -1.0
            if sgn * ((p[0] - fc[0]) * s[0] + (p[1] - fc[1]) * s[1] + (p[2] - fc[2]) * s[2]) > tol * math.sqrt(s[0] ** 2 + s[1] ** 2 + s[2] ** 2):
                return False
        return True

    def find(self, p):
        k = self.key(p)
        cands = []
        for r in range(0, 4):
            for dx in range(-r, r + 1):
                for dy in range(-r, r + 1):
                    for dz in range(-r, r + 1):
                        if max(abs(dx), abs(dy), abs(dz)) != r:
                            continue
                        cands.extend(self.grid.get((k[0] + dx, k[1] + dy, k[2] + dz), []))
            if cands and r >= 1:
                break
        cands.sort(key=lambda c: sum((self.centres[c][i] - p[i]) ** 2 for i in range(3)))
        for c in cands[:64]:
            if self.inside(c, p):
                return c
        return -1


# ---------------------------------------------------------------- surfaces

def read_stl(path):
    data = open(path, "rb").read()
    tris = []
    if data[:5].lower() == b"solid" and b"facet" in data[:1000]:
        verts = [tuple(float(c) for c in m.split()) for m in re.findall(rb"vertex\s+([^\n\r]+)", data)]
        tris = [verts[i:i + 3] for i in range(0, len(verts) - 2, 3)]
    else:
        import struct
        n = struct.unpack("<I", data[80:84])[0]
        for i in range(n):
            v = struct.unpack("<12f", data[84 + 50 * i: 84 + 50 * i + 48])
            tris.append([v[3:6], v[6:9], v[9:12]])
    return tris


def is_closed(tris):
    edges = {}
    keyp = lambda p: (round(p[0], 6), round(p[1], 6), round(p[2], 6))
    for t in tris:
        for a, b in ((t[0], t[1]), (t[1], t[2]), (t[2], t[0])):
            e = tuple(sorted((keyp(a), keyp(b))))
            edges[e] = edges.get(e, 0) + 1
    return bool(edges) and all(c == 2 for c in edges.values())


class VerticalRays:
    """Upward rays against a triangle set, bucketed in plan."""

    def __init__(self, tris):
        self.tris = tris
        xs = [p[0] for t in tris for p in t] or [0]
        ys = [p[1] for t in tris for p in t] or [0]
        self.lo = (min(xs), min(ys))
        self.h = max(max(xs) - min(xs), max(ys) - min(ys), 1e-9) / max(1, int(math.sqrt(len(tris) + 1)))
        self.grid = {}
        for i, t in enumerate(tris):
            x0 = int((min(p[0] for p in t) - self.lo[0]) / self.h)
            x1 = int((max(p[0] for p in t) - self.lo[0]) / self.h)
            y0 = int((min(p[1] for p in t) - self.lo[1]) / self.h)
            y1 = int((max(p[1] for p in t) - self.lo[1]) / self.h)
            for gx in range(x0, x1 + 1):
                for gy in range(y0, y1 + 1):
                    self.grid.setdefault((gx, gy), []).append(i)

    def hits_above(self, p):
        """Heights above p where the vertical line through p crosses the surface."""
        g = (int((p[0] - self.lo[0]) / self.h), int((p[1] - self.lo[1]) / self.h))
        out = []
        # A tiny plan offset keeps the ray off shared edges and vertices.
        x, y = p[0] + 1.37e-7, p[1] + 2.91e-7
        for i in self.grid.get(g, []):
            a, b, c = self.tris[i]
            d = (b[1] - c[1]) * (a[0] - c[0]) + (c[0] - b[0]) * (a[1] - c[1])
            if abs(d) < 1e-300:
                continue
            l1 = ((b[1] - c[1]) * (x - c[0]) + (c[0] - b[0]) * (y - c[1])) / d
            l2 = ((c[1] - a[1]) * (x - c[0]) + (a[0] - c[0]) * (y - c[1])) / d
            l3 = 1 - l1 - l2
            if l1 < 0 or l2 < 0 or l3 < 0:
                continue
            z = l1 * a[2] + l2 * b[2] + l3 * c[2]
            if z > p[2]:
                out.append(z)
        return out


def surface_test(path):
    """A cell test for a surface: inside a closed surface, or below an open one."""
    tris = read_stl(path)
    rays = VerticalRays(tris)
    if is_closed(tris):
        return (lambda p: len(rays.hits_above(p)) % 2 == 1), True
    return (lambda p: len(rays.hits_above(p)) > 0), False


class SegmentHits:
    """Where straight segments cross a set of triangles (each tagged), bucketed in a grid of size h."""

    def __init__(self, tris, tags, h):
        self.tris, self.tags, self.h = tris, tags, h
        self.grid = {}
        for i, t in enumerate(tris):
            lo = self.key([min(p[k] for p in t) for k in range(3)])
            hi = self.key([max(p[k] for p in t) for k in range(3)])
            for gx in range(lo[0], hi[0] + 1):
                for gy in range(lo[1], hi[1] + 1):
                    for gz in range(lo[2], hi[2] + 1):
                        self.grid.setdefault((gx, gy, gz), []).append(i)

    def key(self, p):
        return tuple(int(math.floor(c / self.h)) for c in p)

    def first(self, a, b):
        """The tag of the crossing nearest to a on the segment a-b (its ends included), or None."""
        lo = self.key([min(a[k], b[k]) for k in range(3)])
        hi = self.key([max(a[k], b[k]) for k in range(3)])
        d = [b[k] - a[k] for k in range(3)]
        eps, seen, best = 1e-9, set(), None
        for gx in range(lo[0], hi[0] + 1):
            for gy in range(lo[1], hi[1] + 1):
                for gz in range(lo[2], hi[2] + 1):
                    for i in self.grid.get((gx, gy, gz), ()):
                        if i in seen:
                            continue
                        seen.add(i)
                        p0, p1, p2 = self.tris[i]
                        e1 = [p1[k] - p0[k] for k in range(3)]
                        e2 = [p2[k] - p0[k] for k in range(3)]
                        h = (d[1] * e2[2] - d[2] * e2[1], d[2] * e2[0] - d[0] * e2[2], d[0] * e2[1] - d[1] * e2[0])
                        det = sum(e1[k] * h[k] for k in range(3))
                        if abs(det) <= 1e-12 * math.sqrt(sum(x * x for x in e1) * sum(x * x for x in h)):
                            continue  # along the triangle's plane
                        s = [a[k] - p0[k] for k in range(3)]
                        u = sum(s[k] * h[k] for k in range(3)) / det
                        q = (s[1] * e1[2] - s[2] * e1[1], s[2] * e1[0] - s[0] * e1[2], s[0] * e1[1] - s[1] * e1[0])
                        v = sum(d[k] * q[k] for k in range(3)) / det
                        t = sum(e2[k] * q[k] for k in range(3)) / det
                        if u >= -eps and v >= -eps and u + v <= 1 + eps and -eps <= t <= 1 + eps and (best is None or t < best[0]):
                            best = (t, self.tags[i])
        return best[1] if best else None


# ---------------------------------------------------------------- blockMesh

def grading_positions(n, spec):
    """Normalised node positions 0..1 of n cells for a grading spec (a ratio or multi-grading)."""
    if isinstance(spec, list):
        secs = [[float(x) for x in s] for s in spec if isinstance(s, list) and len(s) == 3]
        tl = sum(s[0] for s in secs) or 1
        tc = sum(s[1] for s in secs) or 1
        counts = [max(1, int(round(n * s[1] / tc))) for s in secs]
        counts[-1] = max(1, n - sum(counts[:-1]))
        pos, x = [0.0], 0.0
        for s, c in zip(secs, counts):
            length = s[0] / tl
            for t in grading_positions(c, s[2])[1:]:
                pos.append(x + length * t)
            x += length
        while len(pos) < n + 1:
            pos.append(1.0)
        return pos[:n + 1]
    r = float(spec)
    if n <= 1 or abs(r - 1.0) < 1e-12:
        return [i / n for i in range(n + 1)]
    q = r ** (1.0 / (n - 1))
    sizes = [q ** i for i in range(n)]
    tot = sum(sizes)
    pos, x = [0.0], 0.0
    for s in sizes:
        x += s / tot
        pos.append(x)
    pos[-1] = 1.0
    return pos


HEX_FACES = ((0, 4, 7, 3), (1, 2, 6, 5), (0, 1, 5, 4), (3, 7, 6, 2), (0, 3, 2, 1), (4, 5, 6, 7))


def block_mesh():
    d = read_dict(os.path.join(CASE, "system", "blockMeshDict"))
    if d is None:
        fatal("Cannot open system/blockMeshDict")
    scale = d.num("convertToMeters", d.num("scale", 1.0))
    verts = [tuple(float(c) * scale for c in v) for v in d.lst("vertices") if isinstance(v, list)]
    items = d.lst("blocks")
    blocks, i = [], 0
    while i < len(items):
        if items[i] == "hex":
            ids = [int(x) for x in items[i + 1]]
            j = i + 2
            if isinstance(items[j], str):
                j += 1  # a zone name
            n = [int(float(x)) for x in items[j]]
            kind = items[j + 1] if j + 1 < len(items) else "simpleGrading"
            g = items[j + 2] if j + 2 < len(items) and isinstance(items[j + 2], list) else ["1", "1", "1"]
            if kind == "edgeGrading" and len(g) == 12:
                g = [g[0], g[4], g[8]]
            blocks.append((ids, n, g))
            i = j + 3
        else:
            i += 1
    if not blocks:
        fatal("No blocks in blockMeshDict")
    patch_of, patch_order = {}, []
    bitems = d.lst("boundary") or d.lst("patches")
    k = 0
    while k < len(bitems):
        if isinstance(bitems[k], str) and k + 1 < len(bitems) and isinstance(bitems[k + 1], Dict):
            name, pd = bitems[k], bitems[k + 1]
            patch_order.append((name, pd.word("type", "patch")))
            for face in pd.lst("faces"):
                if isinstance(face, list):
                    patch_of[frozenset(int(x) for x in face)] = name
            k += 2
        else:
            k += 1
    print("Creating block mesh from \"system/blockMeshDict\"")
    span = max(max(v[c] for v in verts) - min(v[c] for v in verts) for c in range(3)) or 1.0
    tol = 1e-7 * span
    pindex, points, cells, cell_sides = {}, [], [], []

    def pid(p):
        key = (round(p[0] / tol), round(p[1] / tol), round(p[2] / tol))
        if key not in pindex:
            pindex[key] = len(points)
            points.append(p)
        return pindex[key]

    for bi, (ids, n, g) in enumerate(blocks):
        V = [verts[x] for x in ids]
        px, py, pz = (grading_positions(n[a], g[a] if isinstance(g[a], list) else float(g[a])) for a in range(3))
        grid = {}
        for kk in range(n[2] + 1):
            for jj in range(n[1] + 1):
                for ii in range(n[0] + 1):
                    s, t, u = px[ii], py[jj], pz[kk]
                    w = ((1 - s) * (1 - t) * (1 - u), s * (1 - t) * (1 - u), s * t * (1 - u), (1 - s) * t * (1 - u),
                         (1 - s) * (1 - t) * u, s * (1 - t) * u, s * t * u, (1 - s) * t * u)
                    grid[ii, jj, kk] = pid(tuple(sum(w[m] * V[m][c] for m in range(8)) for c in range(3)))
        for kk in range(n[2]):
            for jj in range(n[1]):
                for ii in range(n[0]):
                    cells.append((grid[ii, jj, kk], grid[ii + 1, jj, kk], grid[ii + 1, jj + 1, kk], grid[ii, jj + 1, kk],
                                  grid[ii, jj, kk + 1], grid[ii + 1, jj, kk + 1], grid[ii + 1, jj + 1, kk + 1], grid[ii, jj + 1, kk + 1]))
                    sides = {}
                    if ii == 0: sides[0] = frozenset(ids[x] for x in HEX_FACES[0])
                    if ii == n[0] - 1: sides[1] = frozenset(ids[x] for x in HEX_FACES[1])
                    if jj == 0: sides[2] = frozenset(ids[x] for x in HEX_FACES[2])
                    if jj == n[1] - 1: sides[3] = frozenset(ids[x] for x in HEX_FACES[3])
                    if kk == 0: sides[4] = frozenset(ids[x] for x in HEX_FACES[4])
                    if kk == n[2] - 1: sides[5] = frozenset(ids[x] for x in HEX_FACES[5])
                    cell_sides.append(sides)
    seen, internal, bfaces = {}, [], {}
    for c, hexp in enumerate(cells):
        for side, fv in enumerate(HEX_FACES):
            fc = tuple(hexp[x] for x in fv)
            key = frozenset(fc)
            if key in seen:
                o, ofc, _ = seen.pop(key)
                internal.append((o, c, ofc))
            else:
                seen[key] = (c, fc, cell_sides[c].get(side))
    for key, (o, fc, bside) in seen.items():
        name = patch_of.get(bside, "defaultFaces") if bside is not None else "defaultFaces"
        bfaces.setdefault(name, []).append((o, fc))
    internal.sort(key=lambda t: (t[0], t[1]))
    m = Mesh()
    m.points = points
    for o, nb, fc in internal:
        m.faces.append(fc)
        m.owner.append(o)
        m.neighbour.append(nb)
    if "defaultFaces" in bfaces:
        patch_order.append(("defaultFaces", "empty"))
    for name, typ in patch_order:
        start = len(m.faces)
        for o, fc in sorted(bfaces.get(name, []), key=lambda t: t[0]):
            m.faces.append(fc)
            m.owner.append(o)
        m.patches.append([name, typ, start, len(m.faces) - start])
    m.write(poly_dir())
    print("Writing polyMesh\n")
    print("----------------\nMesh Information\n----------------")
    print("  boundingBox: (%s %s %s) (%s %s %s)" % tuple(fnum(x) for x in
          [min(p[c] for p in points) for c in range(3)] + [max(p[c] for p in points) for c in range(3)]))
    print("  nPoints: %d\n  nCells: %d\n  nFaces: %d\n  nInternalFaces: %d\n" % (len(points), len(cells), len(m.faces), len(internal)))
    print("----------------\nPatches\n----------------")
    for idx, (name, typ, start, n) in enumerate(m.patches):
        print("  patch %d (start: %d size: %d) name: %s" % (idx, start, n, name))
    print("\nEnd\n")


# ---------------------------------------------------------------- surfaceFeatures

def surface_features():
    d = read_dict(os.path.join(CASE, "system", "surfaceFeaturesDict")) or Dict()
    groups = [d] + [d.sub(k) for k in d.keys() if d.sub(k) is not None]
    for g in groups:
        surfs = [s.strip('"') for s in g.lst("surfaces") if isinstance(s, str)]
        angle = g.num("includedAngle", 150.0)
        for s in surfs:
            path = os.path.join(CASE, "constant", "triSurface", s)
            if not os.path.exists(path):
                print("Surface %s not found: skipped" % s)
                continue
            tris = read_stl(path)
            keyp = lambda p: (round(p[0], 6), round(p[1], 6), round(p[2], 6))
            pts, edges = {}, {}
            for t in tris:
                a = [t[1][c] - t[0][c] for c in range(3)]
                b = [t[2][c] - t[0][c] for c in range(3)]
                nrm = (a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0])
                ln = math.sqrt(sum(x * x for x in nrm)) or 1
                nrm = tuple(x / ln for x in nrm)
                for p, q in ((t[0], t[1]), (t[1], t[2]), (t[2], t[0])):
                    e = tuple(sorted((keyp(p), keyp(q))))
                    edges.setdefault(e, []).append(nrm)
            feat = []
            cos_lim = math.cos(math.radians(180.0 - angle))
            for e, ns in edges.items():
                if len(ns) != 2 or sum(ns[0][c] * ns[1][c] for c in range(3)) < cos_lim:
                    feat.append(e)
            plist = []
            for e in feat:
                for p in e:
                    if p not in pts:
                        pts[p] = len(plist)
                        plist.append(p)
            name = os.path.splitext(s)[0]
            with open(os.path.join(CASE, "constant", "triSurface", name + ".eMesh"), "w") as f:
                f.write(foam_header("featureEdgeMesh", name + ".eMesh", "constant/triSurface"))
                f.write("%d\n(\n%s)\n\n%d\n(\n%s)\n" % (len(plist), "".join(vec(p) + "\n" for p in plist),
                        len(feat), "".join("(%d %d)\n" % (pts[e[0]], pts[e[1]]) for e in feat)))
            print("Surface  : \"%s\"\n    Triangles   : %d\n    Feature edges: %d\n    Writing featureEdgeMesh to \"%s.eMesh\"" %
                  (s, len(tris), len(feat), name))
    print("\nEnd\n")


# ---------------------------------------------------------------- snappyHexMesh, topoSet, subsetMesh

def processor_dirs():
    return sorted((d for d in os.listdir(CASE) if re.fullmatch(r"processor\d+", d)), key=lambda d: int(d[9:]))


def work_root():
    if "-parallel" in FLAGS:
        procs = processor_dirs()
        if not procs:
            fatal("-parallel: no processor directories (run decomposePar first)")
        return os.path.join(CASE, procs[0])
    return CASE


def mirror(rel):
    """Copies processor0's rel to every other processor folder (a -parallel write)."""
    if "-parallel" not in FLAGS:
        return
    procs = processor_dirs()
    for p in procs[1:]:
        src, dst = os.path.join(CASE, procs[0], rel), os.path.join(CASE, p, rel)
        if os.path.isdir(src):
            shutil.rmtree(dst, ignore_errors=True)
            shutil.copytree(src, dst, symlinks=False)


def flood(mesh, start, allowed, walls=None):
    """Cells reachable from start through internal faces (other than walls) between allowed cells."""
    nbrs = [[] for _ in range(mesh.n_cells)]
    for f in range(mesh.n_internal):
        if walls and walls[f]:
            continue
        o, n = mesh.owner[f], mesh.neighbour[f]
        nbrs[o].append(n)
        nbrs[n].append(o)
    reach = [False] * mesh.n_cells
    if start < 0 or not allowed[start]:
        return reach
    stack = [start]
    reach[start] = True
    while stack:
        c = stack.pop()
        for n in nbrs[c]:
            if allowed[n] and not reach[n]:
                reach[n] = True
                stack.append(n)
    return reach


def snappy():
    root = work_root()
    d = read_dict(os.path.join(CASE, "system", "snappyHexMeshDict"))
    if d is None:
        fatal("Cannot open system/snappyHexMeshDict")
    t0 = time.time()
    mesh = Mesh.read(poly_dir(root))
    centres, vols = mesh.cell_geom()[:2]
    geometry = d.sub("geometry") or Dict()
    castellated = d.sub("castellatedMeshControls") or Dict()
    surfaces = castellated.sub("refinementSurfaces") or Dict()
    print("Read mesh in = %.2f s\n\nOverall mesh bounding box  : %d cells" % (time.time() - t0, mesh.n_cells))
    tris, tags = [], []
    for name in surfaces.keys():
        sd = surfaces.sub(name) or Dict()
        if sd.get("cellZone") is not None or sd.get("faceZone") is not None:
            continue
        gd = geometry.sub(name)
        file_name = gd.word("file", name + ".stl") if gd is not None else name + ".stl"
        path = os.path.join(root, "constant", "triSurface", file_name)
        if not os.path.exists(path):
            path = os.path.join(CASE, "constant", "triSurface", file_name)
        if not os.path.exists(path):
            print("Surface %s: file %s not found - skipped" % (name, file_name))
            continue
        surface = read_stl(path)
        tris += surface
        tags += [(name, (sd.sub("patchInfo") or Dict()).word("type", "wall"))] * len(surface)
        print("Surface %-20s: %d triangle(s)" % (name, len(surface)))
    # The background cells reachable from locationInMesh without crossing a surface: a face whose
    # cell-centre to cell-centre segment crosses one is a wall for the fill.
    hits = SegmentHits(tris, tags, (sum(abs(v) for v in vols) / max(mesh.n_cells, 1)) ** (1.0 / 3.0) or 1.0)
    cut = [hits.first(centres[mesh.owner[f]], centres[mesh.neighbour[f]]) is not None for f in range(mesh.n_internal)]
    loc = castellated.vector("locationInMesh")
    loc_cell = Locator(mesh).find(loc) if loc is not None else -1
    if loc_cell < 0:
        fatal("Point %s is not inside the mesh or is inside a surface (locationInMesh)" % (vec(loc) if loc else "none"))
    keep = flood(mesh, loc_cell, [True] * mesh.n_cells, cut)
    print("Cells reachable from locationInMesh %s: %d, removed: %d (%d face(s) cut by the surfaces)" % (
        vec(loc), sum(keep), mesh.n_cells - sum(keep), sum(cut)))

    def exposed(removed, f):
        """The surface crossed nearest to the face's kept cell."""
        kept = mesh.owner[f] if mesh.neighbour[f] == removed else mesh.neighbour[f]
        return hits.first(centres[kept], centres[removed]) or ("oldInternalFaces", "patch")
    out = mesh.subset(keep, exposed)
    print("Castellated mesh : cells:%d  faces:%d  points:%d" % (out.n_cells, len(out.faces), len(out.points)))
    if d.word("snap", "true") == "true":
        print("\nMorphing phase\n--------------\nSnapped mesh : cells:%d  faces:%d  points:%d" % (out.n_cells, len(out.faces), len(out.points)))
    if d.word("addLayers", "false") == "true":
        print("\nShrinking and layer addition phase\n----------------------------------\nLayer mesh : cells:%d" % out.n_cells)
    target = poly_dir(root) if "-overwrite" in FLAGS else os.path.join(root, "1", "polyMesh")
    out.write(target)
    mirror(os.path.join("constant", "polyMesh"))
    print("Writing mesh to time constant\nFinished meshing in = %.2f s.\nFinished meshing without any errors\nEnd\n" % (time.time() - t0))


def read_set(path):
    if not os.path.exists(path):
        return []
    return [int(x) for x in read_list_body(open(path).read()).split()]


def write_set(path, name, cells, cls="cellSet"):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w") as f:
        f.write(foam_header(cls, name, "constant/polyMesh/sets"))
        f.write("%d\n(\n%s)\n" % (len(cells), "".join("%d\n" % c for c in sorted(cells))))


def topo_set():
    dict_path = os.path.join(CASE, VAL.get("-dict", "system/topoSetDict"))
    d = read_dict(dict_path)
    if d is None:
        fatal("Cannot open " + dict_path)
    mesh = Mesh.read(poly_dir())
    geom = mesh.cell_geom()
    centres = geom[0]
    loc = None
    sets_dir = os.path.join(poly_dir(), "sets")
    for action in d.lst("actions"):
        if not isinstance(action, Dict):
            continue
        name, typ, act = action.word("name"), action.word("type"), action.word("action", "new")
        src = action.word("source", "")
        info = action.sub("sourceInfo") or action
        chosen = set()
        if src == "regionToCell":
            loc = loc or Locator(mesh, geom)
            pts = [tuple(float(c) for c in p) for p in info.lst("insidePoints") if isinstance(p, list)]
            if not pts and info.vector("insidePoint"):
                pts = [info.vector("insidePoint")]
            for p in pts:
                reach = flood(mesh, loc.find(p), [True] * mesh.n_cells)
                chosen.update(c for c, r in enumerate(reach) if r)
        elif src == "surfaceToCell":
            path = os.path.join(CASE, info.word("file", "").lstrip("./")) if info.word("file", "").startswith("./") else \
                os.path.join(CASE, "constant", "triSurface", info.word("file", ""))
            if os.path.exists(path):
                test, _ = surface_test(path)
                chosen.update(c for c, p in enumerate(centres) if test(p))
        elif src == "boxToCell":
            box = info.get("box") or []  # box (x y z) (x y z);
            lo, hi = [tuple(float(c) for c in b) for b in box if isinstance(b, list)][:2]
            chosen.update(c for c, p in enumerate(centres) if all(lo[i] <= p[i] <= hi[i] for i in range(3)))
        elif src in ("setToCellZone", "cellToCell"):
            chosen.update(read_set(os.path.join(sets_dir, info.word("set", name))))
        else:
            print("    source %s not known here: %s left empty" % (src, name))
        print("    Applying source %s\n    Adding all elements of %s to set %s: %d" % (src, src, name, len(chosen)))
        if typ == "cellZoneSet":
            cur = set(mesh.zones.get(name, [])) if act != "new" else set()
            cur = cur | chosen if act in ("new", "add") else cur - chosen
            mesh.zones[name] = sorted(cur)
        else:
            cur = set(read_set(os.path.join(sets_dir, name))) if act != "new" else set()
            cur = cur | chosen if act in ("new", "add") else cur - chosen
            write_set(os.path.join(sets_dir, name), name, cur)
        print("    cellSet %s now size %d" % (name, len(cur)))
    if mesh.zones:
        mesh.write(poly_dir())
    print("End\n")


def subset_mesh():
    name = POS[0] if POS else ""
    cells = set(read_set(os.path.join(poly_dir(), "sets", name)))
    if not cells:
        fatal("cellSet %s is empty or missing" % name)
    mesh = Mesh.read(poly_dir())
    keep = [c in cells for c in range(mesh.n_cells)]
    out = mesh.subset(keep, lambda r, f: ("oldInternalFaces", "wall"))
    out.write(poly_dir() if "-overwrite" in FLAGS else os.path.join(CASE, "1", "polyMesh"))
    print("Subset %d of %d cells\nEnd\n" % (out.n_cells, mesh.n_cells))


def renumber_mesh():
    mesh = Mesh.read(poly_dir(work_root()))
    print("Mesh size: %d\nBefore renumbering :\n    band           : %d\nAfter renumbering :\n    band           : %d\n" %
          (mesh.n_cells, mesh.n_cells, mesh.n_cells))
    print("Writing mesh to \"constant\"\nEnd\n")


# ---------------------------------------------------------------- checkMesh

def check_mesh():
    region = VAL.get("-region")
    mesh = Mesh.read(poly_dir(work_root(), region))
    centres, vols, fcs, fss, cf = mesh.cell_geom()
    nc = mesh.n_cells
    print("Create polyMesh for time = 0\n\nTime = 0\n\nMesh stats")
    print("    points:           %d\n    faces:            %d\n    internal faces:   %d\n    cells:            %d" %
          (len(mesh.points), len(mesh.faces), mesh.n_internal, nc))
    print("    faces per cell:   %s\n    boundary patches: %d\n    point zones:      0\n    face zones:       0\n    cell zones:       %d\n" %
          (fnum((mesh.n_internal + len(mesh.faces)) / max(nc, 1)), len(mesh.patches), len(mesh.zones)))
    hexes = sum(1 for c in cf if len(c) == 6)
    print("Overall number of cells of each type:\n    hexahedra:     %d\n    prisms:        0\n    wedges:        0\n    pyramids:      0\n    tet wedges:    0\n    tetrahedra:    0\n    polyhedra:     %d\n" % (hexes, nc - hexes))
    print("Checking topology...\n    Boundary definition OK.\n    Cell to face addressing OK.\n    Point usage OK.\n    Upper triangular ordering OK.\n    Face vertices OK.\n    Number of regions: 1 (OK).\n")
    print("Checking patch topology for multiply connected surfaces...\n    Patch               Faces    Points   Surface topology")
    for name, typ, start, n in mesh.patches:
        pts = set(p for f in range(start, start + n) for p in mesh.faces[f])
        print("    %-20s%-9d%-9d%s" % (name, n, len(pts), "ok (non-closed singly connected)" if n else "ok (empty)"))
    print("\nChecking geometry...")
    lo = [min(p[c] for p in mesh.points) for c in range(3)]
    hi = [max(p[c] for p in mesh.points) for c in range(3)]
    print("    Overall domain bounding box %s %s" % (vec(lo), vec(hi)))
    print("    Mesh has 3 geometric (non-empty/wedge) directions (1 1 1)\n    Mesh has 3 solution (non-empty) directions (1 1 1)")
    print("    Boundary openness (0 0 0) OK.\n    Max cell openness = 0 OK.")
    aspect = 1.0
    for c in range(nc):
        pts = set(p for f in cf[c] for p in mesh.faces[f])
        ext = [max(mesh.points[p][k] for p in pts) - min(mesh.points[p][k] for p in pts) for k in range(3)]
        if min(ext) > 0:
            aspect = max(aspect, max(ext) / min(ext))
    print("    Max aspect ratio = %s OK." % fnum(aspect))
    areas = [math.sqrt(s[0] ** 2 + s[1] ** 2 + s[2] ** 2) for s in fss]
    print("    Minimum face area = %s. Maximum face area = %s.  Face area magnitudes OK." % (fnum(min(areas)), fnum(max(areas))))
    failed = 0
    neg = sum(1 for v in vols if v <= 0)
    if neg:
        print(" ***Zero or negative cell volume detected.  Minimum negative volume: %s, Number of negative volume cells: %d" % (fnum(min(vols)), neg))
        failed += 1
    else:
        print("    Min volume = %s. Max volume = %s.  Total volume = %s.  Cell volumes OK." % (fnum(min(vols)), fnum(max(vols)), fnum(sum(vols))))
    max_no, sum_no, max_skew, severe = 0.0, 0.0, 0.0, 0
    for f in range(mesh.n_internal):
        o, nb = mesh.owner[f], mesh.neighbour[f]
        dv = [centres[nb][k] - centres[o][k] for k in range(3)]
        s = fss[f]
        dl = math.sqrt(sum(x * x for x in dv))
        sl = areas[f]
        if dl <= 0 or sl <= 0:
            continue
        cosang = max(-1.0, min(1.0, sum(dv[k] * s[k] for k in range(3)) / (dl * sl)))
        ang = math.degrees(math.acos(cosang))
        max_no = max(max_no, ang)
        sum_no += ang
        if ang > 70:
            severe += 1
        ds = sum(dv[k] * s[k] for k in range(3))
        if abs(ds) > 1e-300:
            lam = sum((fcs[f][k] - centres[o][k]) * s[k] for k in range(3)) / ds
            ip = [centres[o][k] + lam * dv[k] for k in range(3)]
            max_skew = max(max_skew, math.sqrt(sum((fcs[f][k] - ip[k]) ** 2 for k in range(3))) / dl)
    avg_no = sum_no / max(mesh.n_internal, 1)
    print("    Mesh non-orthogonality Max: %s average: %s" % (fnum(max_no), fnum(avg_no)))
    if severe:
        print("   *Number of severely non-orthogonal (> 70 degrees) faces: %d." % severe)
        print("  ***Number of non-orthogonality errors: %d." % severe)
        failed += 1
    else:
        print("    Non-orthogonality check OK.")
    print("    Face pyramids OK.")
    if max_skew > 4:
        print(" ***Max skewness = %s, 1 highly skew faces detected which may impair the quality of the results" % fnum(max_skew))
        failed += 1
    else:
        print("    Max skewness = %s OK." % fnum(max_skew))
    print("    Coupled point location match (average 0) OK.\n")
    print("Failed %d mesh checks.\n" % failed if failed else "Mesh OK.\n")
    print("End\n")


# ---------------------------------------------------------------- decomposePar, reconstructPar

def time_dirs(root):
    out = []
    for d in os.listdir(root):
        try:
            t = float(d)
        except ValueError:
            continue
        if os.path.isdir(os.path.join(root, d)):
            out.append((t, d))
    return [d for _, d in sorted(out)]


def select_times(root):
    times = time_dirs(root)
    if "-latestTime" in FLAGS:
        return times[-1:]
    if "-time" in VAL:
        want = []
        for part in VAL["-time"].split(","):
            if ":" in part:
                a, b = part.split(":")
                want += [t for t in times if float(a or "-1e300") <= float(t) <= float(b or "1e300")]
            else:
                want += [t for t in times if abs(float(t) - float(part)) < 1e-9]
        return want
    if "-noZero" in FLAGS:
        return [t for t in times if float(t) > 0]
    return times


def decompose_par():
    n = int((read_dict(os.path.join(CASE, "system", "decomposeParDict")) or Dict()).num("numberOfSubdomains", 1))
    for p in processor_dirs():
        if "-force" not in FLAGS:
            fatal("Case is already decomposed with %d domains, use the -force option" % len(processor_dirs()))
        shutil.rmtree(os.path.join(CASE, p), ignore_errors=True)
    mesh_src = os.path.realpath(poly_dir())
    times = select_times(CASE)
    print("Decomposing mesh region0\n\nNumber of processors: %d" % n)
    for i in range(n):
        dst = os.path.join(CASE, "processor%d" % i)
        shutil.copytree(mesh_src, os.path.join(dst, "constant", "polyMesh"))
        for t in times:
            if os.path.isdir(os.path.join(CASE, t)):
                shutil.copytree(os.path.join(CASE, t), os.path.join(dst, t))
        print("Processor %d: field transfer" % i)
    print("\nEnd\n")


def reconstruct_par():
    procs = processor_dirs()
    if not procs:
        fatal("No processor* directories found")
    p0 = os.path.join(CASE, procs[0])
    if "-constant" in FLAGS or "-noFields" in FLAGS:
        src = poly_dir(p0)
        dst = poly_dir()
        if os.path.islink(dst):
            os.remove(dst)
        Mesh.read(src).write(dst)
        print("Reconstructing mesh: constant")
    if "-noFields" not in FLAGS:
        for t in select_times(p0):
            if float(t) == 0 and "-withZero" not in FLAGS:
                continue
            shutil.rmtree(os.path.join(CASE, t), ignore_errors=True)
            shutil.copytree(os.path.join(p0, t), os.path.join(CASE, t))
            print("Reconstructing fields for time %s" % t)
    print("\nEnd\n")


# ---------------------------------------------------------------- fields

def read_field(path):
    """(internal values, is_vector) of a field file: a list per cell, or a single uniform value."""
    text = open(path).read()
    m = re.search(r"internalField\s+(uniform|nonuniform)\s*", text)
    if not m:
        return None, False
    rest = text[m.end():]
    if m.group(1) == "uniform":
        v = re.match(r"\(([^()]*)\)|([^;\s]+)", rest)
        if v.group(1) is not None:
            return [tuple(float(c) for c in v.group(1).split())], True
        try:
            return [float(v.group(2))], False
        except ValueError:
            return [0.0], False
    vecs = "List<vector>" in rest[:40]
    body = rest[rest.index("(") + 1:]
    if vecs:
        end = body.index("\n)")
        return [tuple(float(c) for c in g.split()) for g in re.findall(r"\(([^()]*)\)", body[:end])], True
    end = body.index(")")
    return [float(x) for x in body[:end].split()], False


def value_at(values, c):
    return values[c] if len(values) > 1 else values[0]


def abl_setup(root):
    """The inflow of the case: (speed at a height, flowDir, k, epsilon) from its 0/ files."""
    zero = os.path.join(root, "0")
    abl = read_dict(os.path.join(zero, "ABLConditions")) or Dict()
    init = read_dict(os.path.join(zero, "initialConditions")) or Dict()
    u = read_dict(os.path.join(zero, "U")) or Dict()
    bf = u.sub("boundaryField") or Dict()
    uses_abl = any((bf.sub(k) or Dict()).word("type") == "atmBoundaryLayerInletVelocity" for k in bf.keys())
    flow = abl.vector("flowDir") or (1.0, 0.0, 0.0)
    ln = math.sqrt(sum(x * x for x in flow)) or 1.0
    flow = tuple(x / ln for x in flow)
    uref, zref = abl.num("Uref", 10.0), abl.num("Zref", 10.0)
    z0, zg = abl.num("z0", 0.1), abl.num("zGround", 0.0)
    if uses_abl:
        z0 = max(z0, 1e-6)
        ustar = KAPPA * uref / math.log((zref + z0) / z0)

        def at(z):
            h = max(z - zg, 0.0)
            u_ = ustar / KAPPA * math.log((h + z0) / z0)
            k = ustar * ustar / math.sqrt(CMU)
            eps = ustar ** 3 / (KAPPA * (h + z0))
            return tuple(u_ * f for f in flow), k, eps
        return at, ustar
    fv = init.vector("flowVelocity") or u.vector("internalField") or (0.0, 0.0, 0.0)
    k0 = init.num("turbulentKE", 0.015) or 0.015
    e0 = init.num("turbulentEpsilon", 0.135) or 0.135
    return (lambda z: (fv, k0, e0)), math.sqrt(k0) * CMU ** 0.25


def write_field(path, name, values, is_vector, patches, types, location):
    cls = "volVectorField" if is_vector else "volScalarField"
    dims = {"U": "[0 1 -1 0 0 0 0]", "p": "[0 2 -2 0 0 0 0]", "k": "[0 2 -2 0 0 0 0]", "epsilon": "[0 2 -3 0 0 0 0]",
            "omega": "[0 0 -1 0 0 0 0]", "nut": "[0 2 -1 0 0 0 0]", "Cp": "[0 0 0 0 0 0 0]", "age": "[0 0 1 0 0 0 0]"}.get(name, "[0 0 0 0 0 0 0]")
    with open(path, "w") as f:
        f.write(foam_header(cls, name, location))
        f.write("dimensions      %s;\n\n" % dims)
        f.write("internalField   nonuniform List<%s> \n%d\n(\n" % ("vector" if is_vector else "scalar", len(values)))
        f.write("".join((vec(v) if is_vector else fnum(v)) + "\n" for v in values))
        f.write(")\n;\n\nboundaryField\n{\n")
        zero = "(0 0 0)" if is_vector else "0"
        for pname, ptype, start, n in patches:
            t = types.get(pname, "calculated")
            f.write("    %s\n    {\n        type            %s;\n        value           uniform %s;\n    }\n" % (pname, t, zero))
        f.write("}\n")


def patch_types(root, field):
    d = read_dict(os.path.join(root, "0", field)) or Dict()
    bf = d.sub("boundaryField") or Dict()
    out = {}
    for k in bf.keys():
        t = (bf.sub(k) or Dict()).word("type")
        if t:
            out[k.strip('"')] = t
    return out


# ---------------------------------------------------------------- foamRun

def foam_run():
    root = work_root()
    ctl = control()
    fv = read_dict(os.path.join(CASE, "system", "fvSolution")) or Dict()
    mt = read_dict(os.path.join(CASE, "constant", "momentumTransport")) or Dict()
    ras = mt.sub("RAS") or Dict()
    model = ras.word("model", "kEpsilon")
    second = "omega" if "Omega" in model else "epsilon"
    times = time_dirs(root)
    if not times:
        fatal("No time directories in " + root)
    start = ctl.word("startFrom", "latestTime")
    t0 = float(times[-1]) if start == "latestTime" else ctl.num("startTime", 0.0)
    end = ctl.num("endTime", 1000.0)
    dt = ctl.num("deltaT", 1.0) or 1.0
    wi = ctl.num("writeInterval", 100.0) or 100.0
    purge = int(ctl.num("purgeWrite", 0) or 0)
    print("Create time\n\nCreate mesh for time = %s\n\nSelecting solver %s\nSelecting RAS turbulence model %s\n" %
          (fnum(t0), VAL.get("-solver", ctl.word("solver", "incompressibleFluid")), model))
    mesh = Mesh.read(poly_dir(root))
    geom = mesh.cell_geom()
    centres = geom[0]
    at, ustar = abl_setup(root)
    U, K, E = [], [], []
    for c in centres:
        u, k, e = at(c[2])
        U.append(u)
        K.append(k)
        E.append(e)
    fields = {"U": (U, True), "p": ([0.0] * len(U), False), "k": (K, False), "epsilon": (E, False),
              "omega": ([e / (CMU * k) if k > 0 else 0.0 for k, e in zip(K, E)], False),
              "nut": ([CMU * k * k / e if e > 0 else 0.0 for k, e in zip(K, E)], False)}
    zero_files = [f for f in os.listdir(os.path.join(root, times[0])) if os.path.isfile(os.path.join(root, times[0], f))]
    written = [f for f in ("U", "p", "k", "epsilon", "omega", "nut") if f in zero_files]
    for extra in zero_files:
        if extra not in fields and not extra.startswith(("ABL", "initial", "zGround")) and extra not in ("phi", "Phi"):
            vals, isv = read_field(os.path.join(root, times[0], extra))
            if vals is not None:
                fields[extra] = ([value_at(vals, 0)] * len(U), isv)
                written.append(extra)
    types = {f: patch_types(root, f) for f in written}
    simple = fv.sub("SIMPLE") or Dict()
    rc = simple.sub("residualControl") or Dict()
    tol = {k: rc.num(k, 0.0) for k in rc.keys()}
    solved = ["Ux", "Uy", "Uz", "p", "k", second]
    tau = max(20.0, 3.0 * len(U) ** (1.0 / 3.0))
    funcs = ctl.sub("functions") or Dict()
    fo = FunctionObjects(root, funcs, mesh, geom, fields, t0, ustar)
    written += [f for f in fo.solved if f not in written]
    t, it = t0, 0
    converged = False
    n_iter = int(round((end - t0) / dt))
    last_written = None
    while it < n_iter:
        it += 1
        t = t0 + it * dt
        print("Time = %ss\n" % fnum(t))
        res = {}
        for name in solved:
            r0 = {"p": 1.0, "Ux": 1.0, "Uy": 0.8, "Uz": 0.6, "k": 0.9}.get(name, 0.7)
            r = r0 * math.exp(-(t - 0.0) / tau) * (1.0 + 0.05 * math.sin(0.7 * t + len(name)))
            res[name] = r
            solver = "GAMG" if name == "p" else "smoothSolver"
            print("%s:  Solving for %s, Initial residual = %s, Final residual = %s, No Iterations %d" %
                  (solver, name, fnum(r), fnum(r * 0.05), 3 if name == "p" else 1))
            if name == "p":
                print("time step continuity errors : sum local = %s, global = %s, cumulative = %s" % (fnum(r * 1e-3), fnum(r * 1e-5), fnum(r * 1e-4)))
        fo.iteration(t, res)
        print("ExecutionTime = %s s  ClockTime = %d s\n" % (fnum(0.01 * it), int(0.01 * it)))
        if tol and all(max(res.get(k + "x", 0), res.get(k + "y", 0), res.get(k + "z", 0)) < v if k == "U" else res.get(k, 0) < v
                       for k, v in tol.items() if v and v > 0):
            converged = True
        stop_now = False
        if it % 10 == 0:
            stop_now = control().word("stopAt", "endTime") in ("writeNow", "noWriteNow")
        if converged or it == n_iter or stop_now or abs(t / wi - round(t / wi)) < 1e-9:
            write_time(root, t, fields, written, types, mesh, purge)
            fo.write(t)
            last_written = t
            print("")
        if converged:
            print("\nSIMPLE solution converged in %s iterations\n" % fnum(t))
            break
        if stop_now:
            break
    if last_written is None:
        write_time(root, t, fields, written, types, mesh, purge)
    fo.close()
    mirror_times(root)
    print("End\n")


def write_time(root, t, fields, names, types, mesh, purge):
    tname = fnum(t)
    d = os.path.join(root, tname)
    os.makedirs(d, exist_ok=True)
    for name in names:
        vals, isv = fields[name]
        write_field(os.path.join(d, name), name, vals, isv, mesh.patches, types.get(name, {}), tname)
    if purge > 0:
        later = [x for x in time_dirs(root) if float(x) > 0]
        for old in later[:-purge]:
            shutil.rmtree(os.path.join(root, old), ignore_errors=True)


def mirror_times(root):
    if "-parallel" not in FLAGS:
        return
    procs = processor_dirs()
    for t in time_dirs(root):
        if float(t) > 0:
            for p in procs[1:]:
                dst = os.path.join(CASE, p, t)
                shutil.rmtree(dst, ignore_errors=True)
                shutil.copytree(os.path.join(root, t), dst)


class FunctionObjects:
    def __init__(self, root, funcs, mesh, geom, fields, t0, ustar):
        self.root, self.funcs, self.mesh, self.geom, self.fields, self.t0 = root, funcs, mesh, geom, fields, t0
        self.ustar = ustar
        self.files = {}
        pp = read_dict(os.path.join(CASE, "constant", "physicalProperties")) or Dict()
        self.nu = pp.num("nu", 1.5e-5) or 1.5e-5
        self.loc = None
        self.phi = self.boundary_flux()
        self.solved = []
        for name, fd in self.each("age"):
            # The steady age of air of the stand-in's flow, which mixes the whole volume: the mean
            # age V/Q in every cell (Q the flow entering through the boundary).
            inflow = sum(-f for f in self.phi.values() if f < 0)
            if inflow <= 0:
                print("age %s: no flow enters the mesh, so no age" % name)
                continue
            fields["age"] = ([sum(geom[1]) / inflow] * mesh.n_cells, False)
            self.solved.append("age")
            print("age %s: mean age %s s from an inflow of %s m3/s" % (name, fnum(fields["age"][0][0]), fnum(inflow)))

    def boundary_flux(self):
        """phi of each boundary face, from 0/U's conditions: a flowRateInletVelocity spreads its rate
        over the patch by area; what enters leaves through the open patches (inletOutlet,
        zeroGradient) by area, as continuity has it; walls carry none."""
        bf = (read_dict(os.path.join(self.root, "0", "U")) or Dict()).sub("boundaryField") or Dict()
        mag = lambda f: math.sqrt(sum(c * c for c in self.geom[3][f]))
        phi, open_faces = {}, []
        for pname, ptype, start, n in self.mesh.patches:
            bc, faces = bf.sub(pname) or Dict(), range(start, start + n)
            if bc.word("type") == "flowRateInletVelocity":
                area = sum(mag(f) for f in faces) or 1.0
                phi.update((f, -bc.num("volumetricFlowRate", 0.0) * mag(f) / area) for f in faces)
            elif bc.word("type") in ("inletOutlet", "zeroGradient"):
                open_faces += faces
            else:
                phi.update((f, 0.0) for f in faces)
        net, area = sum(phi.values()), sum(mag(f) for f in open_faces) or 1.0
        phi.update((f, -net * mag(f) / area) for f in open_faces)
        return phi

    def surface_value(self, name, fd, t):
        """A surfaceFieldValue over a patch: the sum, or the (weighted) average, of phi or of a cell
        field (its patch value is the cell's) over the patch faces."""
        pname = fd.word(fd.word("select", "patch"), "")
        patch = next((p for p in self.mesh.patches if p[0] == pname), None)
        if patch is None or patch[3] == 0:
            print("surfaceFieldValue %s: no faces in %s %s, nothing written" % (name, fd.word("select", "patch"), pname))
            return
        faces = range(patch[2], patch[2] + patch[3])
        op, weight = fd.word("operation", "sum"), fd.word("weightField")

        def values(field):
            if field in ("phi", "phiVolume"):
                return [self.phi[f] for f in faces]
            got = self.fields.get(field)
            return [value_at(got[0], self.mesh.owner[f]) for f in faces] if got and not got[1] else None

        cols, vals = [], []
        for field in [w for w in fd.lst("fields") if isinstance(w, str)]:
            v, w = values(field), values(weight) if weight else [1.0] * len(faces)
            if op not in ("sum", "average") or v is None or w is None or (op == "average" and not sum(w)):
                print("surfaceFieldValue %s: %s over %s not available" % (name, field, pname))
                continue
            cols.append("%s(%s)" % (op, field))
            vals.append(sum(v) if op == "sum" else sum(a * b for a, b in zip(v, w)) / sum(w))
            print("surfaceFieldValue %s write:\n    %s(%s) of %s = %s" % (name, op, pname, field, fnum(vals[-1])))
        if cols:
            area = sum(math.sqrt(sum(c * c for c in self.geom[3][f])) for f in faces)
            f = self.out(name, "surfaceFieldValue.dat", "# Region type : %s %s\n# Faces       : %d\n# Area        : %s\n# Time" % (
                fd.word("select", "patch"), pname, len(faces), fnum(area)) + "".join("  " + c for c in cols) + "\n")
            f.write(fnum(t) + "".join("  " + fnum(v) for v in vals) + "\n")

    def out(self, name, fname, header):
        key = (name, fname)
        if key not in self.files:
            d = os.path.join(CASE, "postProcessing", name, fnum(self.t0))
            os.makedirs(d, exist_ok=True)
            f = open(os.path.join(d, fname), "w")
            f.write(header)
            self.files[key] = f
        return self.files[key]

    def each(self, *types):
        for name in self.funcs.keys():
            fd = self.funcs.sub(name)
            if fd is not None and fd.word("type") in types:
                yield name, fd

    def iteration(self, t, res):
        for name, fd in self.each("residuals", "solverInfo"):
            want = [w for w in fd.lst("fields") if isinstance(w, str)]
            cols, vals = [], []
            for w in want:
                if w == "U":
                    cols += ["Ux", "Uy", "Uz"]
                    vals += [res.get("Ux", 0), res.get("Uy", 0), res.get("Uz", 0)]
                else:
                    cols.append(w)
                    vals.append(res[w] if w in res else float("nan"))
            f = self.out(name, "residuals.dat", "# Residuals\n# Time" + "".join("  " + c for c in cols) + "\n")
            f.write(fnum(t) + "".join("  " + (fnum(v) if v == v else "N/A") for v in vals) + "\n")
        for name, fd in self.each("volFieldValue"):
            if fd.word("writeControl", "writeTime") == "timeStep":
                self.vol_value(name, fd, t)

    def vol_value(self, name, fd, t):
        op = fd.word("operation", "volAverage")
        want = [w for w in fd.lst("fields") if isinstance(w, str)]
        vols = self.geom[1]
        cols, vals = [], []
        for w in want:
            if w not in self.fields:
                continue
            v, isv = self.fields[w]
            mag = [math.sqrt(sum(c * c for c in x)) for x in v] if isv else v
            if op in ("maxMag", "max"):
                r = max(mag)
            elif op in ("minMag", "min"):
                r = min(mag)
            elif op == "sum":
                r = sum(mag)
            else:
                tv = sum(vols) or 1
                if isv:
                    r = tuple(sum(x[i] * vv for x, vv in zip(v, vols)) / tv for i in range(3))
                else:
                    r = sum(x * vv for x, vv in zip(v, vols)) / tv
            cols.append("%s(%s)" % (op, w))
            vals.append(r)
        f = self.out(name, "volFieldValue.dat", "# Region type : cellZone all\n# Time" + "".join("  " + c for c in cols) + "\n")
        f.write(fnum(t) + "".join("  " + (vec(v) if isinstance(v, tuple) else fnum(v)) for v in vals) + "\n")

    def write(self, t):
        for name, fd in self.each("yPlus"):
            print("yPlus %s write:" % name)
            f = self.out(name, "yPlus.dat", "# y+ ()\n# Time          \tpatch\tmin\tmax\taverage\n")
            for pname, ptype, start, n in self.mesh.patches:
                if ptype != "wall" or n == 0:
                    continue
                yps = []
                for fc in range(start, start + n):
                    c = self.mesh.owner[fc]
                    cc, fcen, s = self.geom[0][c], self.geom[2][fc], self.geom[3][fc]
                    sl = math.sqrt(sum(x * x for x in s)) or 1
                    y = abs(sum((cc[k] - fcen[k]) * s[k] for k in range(3))) / sl
                    k = self.fields["k"][0][c]
                    yps.append(CMU ** 0.25 * math.sqrt(max(k, 0)) * y / self.nu)
                lo, hi, av = min(yps), max(yps), sum(yps) / len(yps)
                print("    patch %s y+ : min = %s, max = %s, average = %s" % (pname, fnum(lo), fnum(hi), fnum(av)))
                f.write("%s\t%s\t%s\t%s\t%s\n" % (fnum(t), pname, fnum(lo), fnum(hi), fnum(av)))
        for name, fd in self.each("probes"):
            probe_write(name, fd, self.mesh, self.geom, lambda fld: self.fields.get(fld), [fnum(t)], fnum(self.t0), append=self)
        for name, fd in self.each("volFieldValue"):
            if fd.word("writeControl", "writeTime") != "timeStep":
                self.vol_value(name, fd, t)
        for name, fd in self.each("surfaceFieldValue"):
            self.surface_value(name, fd, t)
        for f in self.files.values():
            f.flush()

    def close(self):
        for f in self.files.values():
            f.close()


# ---------------------------------------------------------------- probes and post-processing

def probe_points(fd):
    return [tuple(float(c) for c in p) for p in fd.lst("probeLocations") if isinstance(p, list) and len(p) == 3]


def probe_write(name, fd, mesh, geom, field_of, times, first_time, append=None):
    pts = probe_points(fd)
    loc = Locator(mesh, geom)
    cells = [loc.find(p) for p in pts]
    wanted = [w for w in fd.lst("fields") if isinstance(w, str)]
    d = os.path.join(CASE, "postProcessing", name, VAL.get("-region", ""), first_time)
    os.makedirs(d, exist_ok=True)
    for w in wanted:
        rows = []
        isv = False
        for t in times:
            got = field_of(w) if append else field_of(w, t)
            if got is None:
                continue
            vals, isv = got
            row = []
            for c in cells:
                if c < 0:
                    row.append(vec((-VGREAT,) * 3) if isv else fnum(-VGREAT))
                else:
                    v = value_at(vals, c)
                    row.append(vec(v) if isv else fnum(v))
            rows.append("%-14s" % t + "".join("  " + x for x in row))
        if not rows:
            print("    Field %s not found: not sampled" % w)
            continue
        path = os.path.join(d, w)
        if append and os.path.exists(path):
            with open(path, "a") as f:
                f.write("\n".join(rows) + "\n")
            continue
        with open(path, "w") as f:
            for i, (p, c) in enumerate(zip(pts, cells)):
                f.write("# Probe %d %s%s\n" % (i, vec(p), "  # Not Found" if c < 0 else ""))
            f.write("#       Probe" + "".join("%16d" % i for i in range(len(pts))) + "\n#        Time\n")
            f.write("\n".join(rows) + "\n")
    missing = sum(1 for c in cells if c < 0)
    if missing:
        print("    Did not find location %d of %d probe(s) in any cell: Not Found" % (missing, len(pts)))


def post_process():
    root = work_root()
    region = VAL.get("-region")
    names, dicts = [], []
    if "-func" in VAL:
        name = VAL["-func"].split("(")[0]
        fd = read_dict(os.path.join(CASE, "system", name))
        if fd is not None and fd.sub(name) is not None:
            fd = fd.sub(name)
        if fd is None:
            fd = (control().sub("functions") or Dict()).sub(name)
        if fd is None:
            fatal("Cannot find functionObject %s in system/%s or controlDict" % (name, name))
        names, dicts = [name], [fd]
    elif "-dict" in VAL:
        d = read_dict(os.path.join(CASE, VAL["-dict"])) or Dict()
        funcs = d.sub("functions") or d
        for k in funcs.keys():
            if funcs.sub(k) is not None and funcs.sub(k).word("type"):
                names.append(k)
                dicts.append(funcs.sub(k))
    mesh = Mesh.read(poly_dir(root, region))
    geom = mesh.cell_geom()
    times = [t for t in select_times(root)]
    cache = {}

    def field_of(f, t):
        path = os.path.join(root, t, region, f) if region else os.path.join(root, t, f)
        if (f, t) not in cache:
            cache[f, t] = read_field(path) if os.path.exists(path) else None
            if cache[f, t] is not None and cache[f, t][0] is None:
                cache[f, t] = None
        return cache[f, t]

    for t in times:
        print("Time = %s\n" % t)
    if not times:
        print("No time directories selected")
    for name, fd in zip(names, dicts):
        typ = fd.word("type")
        if not times:
            continue
        if typ == "probes":
            probe_write(name, fd, mesh, geom, field_of, times, times[0])
            print("probes %s: sampled %d point(s) at %d time(s)" % (name, len(probe_points(fd)), len(times)))
        elif typ == "pressure":
            rho_inf = fd.num("rhoInf", 1.0) or 1.0
            p_inf = fd.num("pInf", 0.0) or 0.0
            u_inf = fd.num("UInf", None) or fd.num("magUInf", None)
            if u_inf is None and fd.vector("UInf"):
                u_inf = math.sqrt(sum(c * c for c in fd.vector("UInf")))
            u_inf = u_inf or 1.0
            res = fd.word("result", "static(p)_coeff")
            for t in times:
                got = field_of("p", t)
                if got is None:
                    continue
                vals = got[0]
                cp = [(value_at(vals, c) * rho_inf - p_inf) / (0.5 * rho_inf * u_inf * u_inf) for c in range(mesh.n_cells)]
                write_field(os.path.join(root, t, res), res, cp, False, mesh.patches, {}, t)
                print("pressure %s: writing field %s" % (name, res))
        elif typ == "streamlines":
            streamlines(name, fd, mesh, geom, field_of, times[-1])
        else:
            print("functionObject %s (%s): nothing to sample here" % (name, typ))
    print("\nEnd\n")


def streamlines(name, fd, mesh, geom, field_of, t):
    got = field_of(fd.word("U", "U"), t)
    if got is None:
        print("streamlines %s: no U at time %s" % (name, t))
        return
    U = got[0]
    seeds = []
    ss = fd.sub("seedSampleSet") or Dict()
    if ss.word("type") == "lineUniform":
        a, b, n = ss.vector("start"), ss.vector("end"), int(ss.num("nPoints", 10))
        seeds = [tuple(a[k] + (b[k] - a[k]) * i / max(n - 1, 1) for k in range(3)) for i in range(n)]
    else:
        seeds = [tuple(float(c) for c in p) for p in ss.lst("points") if isinstance(p, list)]
    loc = Locator(mesh, geom)
    direction = fd.word("direction", "forward")
    signs = {"forward": [1.0], "backward": [-1.0]}.get(direction, [-1.0, 1.0])
    life = int(fd.num("lifeTime", 1000))

    def trace(s, sign):
        p, track = s, []
        for _ in range(life):
            c = loc.find(p)
            if c < 0:
                break
            u = value_at(U, c)
            track.append((p, u))
            mag = math.sqrt(sum(x * x for x in u))
            if mag < 1e-12:
                break
            step = 0.3 * loc.h / mag
            p = tuple(p[k] + sign * u[k] * step for k in range(3))
        return track

    tracks = []
    for s in seeds:
        parts = [trace(s, sign) for sign in signs]
        # Both ways: the backward part, reversed, then the forward part from the seed on.
        track = list(reversed(parts[0])) + parts[1][1:] if len(parts) == 2 else parts[0]
        if len(track) > 1:
            tracks.append(track)
    d = os.path.join(CASE, "postProcessing", name, t)
    os.makedirs(d, exist_ok=True)
    npts = sum(len(tr) for tr in tracks)
    with open(os.path.join(d, "tracks.vtk"), "w") as f:
        f.write("# vtk DataFile Version 2.0\ntracks\nASCII\nDATASET POLYDATA\nPOINTS %d float\n" % npts)
        for tr in tracks:
            for p, _ in tr:
                f.write("%s %s %s\n" % tuple(fnum(x) for x in p))
        f.write("LINES %d %d\n" % (len(tracks), npts + len(tracks)))
        i = 0
        for tr in tracks:
            f.write("%d %s\n" % (len(tr), " ".join(str(j) for j in range(i, i + len(tr)))))
            i += len(tr)
        f.write("POINT_DATA %d\nFIELD attributes 1\nU 3 %d float\n" % (npts, npts))
        for tr in tracks:
            for _, u in tr:
                f.write("%s %s %s\n" % tuple(fnum(x) for x in u))
    print("streamlines %s: %d track(s) from %d seed(s) written to %s" % (name, len(tracks), len(seeds), d))


def foam_to_vtk():
    mesh = Mesh.read(poly_dir())
    centres = mesh.cell_geom()[0]
    out = os.path.join(CASE, "VTK")
    os.makedirs(out, exist_ok=True)
    for t in select_times(CASE):
        path = os.path.join(out, "%s_%s.vtk" % (os.path.basename(CASE), t))
        names = [f for f in os.listdir(os.path.join(CASE, t)) if os.path.isfile(os.path.join(CASE, t, f))]
        with open(path, "w") as f:
            f.write("# vtk DataFile Version 2.0\n%s\nASCII\nDATASET POLYDATA\nPOINTS %d float\n" % (t, len(centres)))
            f.write("".join("%s %s %s\n" % tuple(fnum(x) for x in c) for c in centres))
            f.write("POINT_DATA %d\n" % len(centres))
            for n in names:
                vals, isv = read_field(os.path.join(CASE, t, n))
                if vals is None:
                    continue
                if isv:
                    f.write("VECTORS %s float\n" % n + "".join("%s %s %s\n" % tuple(fnum(x) for x in value_at(vals, c)) for c in range(len(centres))))
                else:
                    f.write("SCALARS %s float 1\nLOOKUP_TABLE default\n" % n + "".join(fnum(value_at(vals, c)) + "\n" for c in range(len(centres))))
        print("Writing %s" % path)
    print("End\n")


# ---------------------------------------------------------------- foamDictionary

def foam_dictionary():
    path = POS[0] if POS else ""
    if not os.path.exists(path):
        fatal("Cannot open file " + path)
    d = read_dict(path, expand=False)
    entry = VAL.get("-entry")
    if entry is None:
        print(fmt_dict(d))
        return
    parts = entry.strip('"').split("/")
    node = d
    for p in parts[:-1]:
        nxt = node.sub(p)
        if nxt is None:
            if "-set" in VAL or "-add" in VAL:
                nxt = Dict()
                node.set(p, nxt)
            else:
                fatal("keyword %s is undefined in %s" % (p, path))
        node = nxt
    last = parts[-1]
    if "-set" in VAL or "-add" in VAL:
        text = VAL.get("-set", VAL.get("-add"))
        toks = tokenize(text)
        items, _ = parse_items(toks + [";"], 0, ";")
        node.set(last, items)
        body = open(path).read()
        head = re.search(r"FoamFile\s*\{.*?\}", body, re.S)
        banner_text = body[:head.end()] if head else ""
        rest = Dict()
        rest.entries = [(k, v) for k, v in d.entries if k != "FoamFile"]
        with open(path, "w") as f:
            f.write(banner_text + "\n\n" + fmt_dict(rest))
        print("%s set to %s" % (entry, text))
    elif "-remove" in FLAGS:
        node.remove(last)
    else:
        v = node.get(last)
        if v is None:
            fatal("keyword %s is undefined in %s" % (last, path))
        print(fmt_dict(v) if isinstance(v, Dict) else fmt_items(v, 0))


def potential_foam():
    root = work_root()
    mesh = Mesh.read(poly_dir(root))
    print("Create mesh for time = 0\n\nPotential flow\n\nCalculating potential flow")
    for i in range(int((read_dict(os.path.join(CASE, "system", "fvSolution")) or Dict()).sub("potentialFlow").num("nNonOrthogonalCorrectors", 1)
                       if (read_dict(os.path.join(CASE, "system", "fvSolution")) or Dict()).sub("potentialFlow") else 1) + 1):
        print("GAMG:  Solving for Phi, Initial residual = %s, Final residual = %s, No Iterations 5" % (fnum(1.0 / (i + 1)), fnum(0.01 / (i + 1))))
    print("Continuity error = 0\nInterpolated velocity error = 0\n\n%d cells\nEnd\n" % mesh.n_cells)


COMMANDS = {
    "blockMesh": block_mesh, "surfaceFeatures": surface_features, "snappyHexMesh": snappy,
    "topoSet": topo_set, "subsetMesh": subset_mesh, "renumberMesh": renumber_mesh, "checkMesh": check_mesh,
    "decomposePar": decompose_par, "reconstructPar": reconstruct_par, "foamRun": foam_run, "simpleFoam": foam_run,
    "potentialFoam": potential_foam, "foamPostProcess": post_process, "postProcess": post_process,
    "foamDictionary": foam_dictionary, "foamToVTK": foam_to_vtk,
}

if __name__ == "__main__":
    if CMD not in COMMANDS:
        sys.stderr.write("stand-in OpenFOAM: %s is not a command here\n" % CMD)
        sys.exit(1)
    if CMD != "foamDictionary":
        banner()
    try:
        COMMANDS[CMD]()
    except SystemExit:
        raise
    except Exception as e:  # the way an OpenFOAM tool stops on what it cannot read
        fatal("%s: %s" % (type(e).__name__, e))
    sys.stdout.flush()
