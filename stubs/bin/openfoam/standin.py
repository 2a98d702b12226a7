#!/usr/bin/env python3
"""Stand-in for OpenFOAM 12 with urbanMicroclimateFoam (the image the container engine runs): one
script answering by the name it is called under (the files beside it link here). No CFD: the meshing
tools build plain meshes sized from the case's dictionaries and write real polyMesh files, and the
solver steps through the controlDict's times writing logs, residuals and time folders.
  blockMesh            the blocks of system/blockMeshDict as hex grids (no grading), its boundary patches
  snappyHexMesh        removes the cells whose centres lie inside the closed refinement surfaces
                       (their faces become the surface's patch; a surface with a cellZone makes a zone)
  extrudeMesh          constructFrom surface: prism layers under the STL (inward with flipNormals);
                       constructFrom mesh: layers added outside sourcePatches, cellSet addedCells
  createPatch          merges the listed patches into the new one
  topoSet              cellSet/cellZoneSet actions with boxToCell, cellToCell, setToCellZone
  checkMesh            counts, cell types, volumes, non-orthogonality, as checkMesh reports them
  foamToSurface        the boundary faces as OBJ
  urbanMicroclimateFoam  time steps of system/controlDict: log, residuals, fields at write times
  hamFoam              1-D heat and moisture through the wall's cells: Ts, pc, ws at the write times
  foamRun, postProcess  the OpenFOAM 12 stand-in's (../openfoam12/standin.py, loaded as a module)
  splitMeshRegions     -cellZones: a constant/<zone>/polyMesh per cellZone, <a>_to_<b> between them
  foamMultiRun         no flow: each region's T conducts heat toward its boundary temperatures
Others (surfaceFeatures, changeDictionary, setFields, faceAgglomerate, viewFactorsGen,
solarRayTracingGen, decomposePar, reconstructPar) only log. -region R reads
constant/R/polyMesh and system/R/<dict>."""
import math, os, re, struct, sys

TOOL = os.path.basename(sys.argv[0])
ARGS = sys.argv[1:]


def arg(name, default=None):
    return ARGS[ARGS.index(name) + 1] if name in ARGS else default


REGION = arg("-region")


def banner():
    print("/*---------------------------------------------------------------------------*\\")
    print("  =========                 |")
    print("  \\\\      /  F ield         | OpenFOAM: The Open Source CFD Toolbox (stand-in)")
    print("   \\\\    /   O peration     | Website:  https://openfoam.org")
    print("    \\\\  /    A nd           | Version:  12")
    print("     \\\\/     M anipulation  |")
    print("\\*---------------------------------------------------------------------------*/")
    print("Build  : 12-standin")
    print("Exec   : " + " ".join([TOOL] + ARGS))
    print("Case   : " + os.getcwd())
    print("nProcs : 1\n")


# --- dictionaries --------------------------------------------------------------------------

def tokens(text):
    text = re.sub(r"/\*.*?\*/", " ", text, flags=re.S)
    text = re.sub(r"//[^\n]*", " ", text)
    text = "\n".join(l for l in text.split("\n") if not l.lstrip().startswith("#"))
    return re.findall(r'"[^"]*"|[{}();]|[^\s{}();"]+', text)


def atom(t):
    if t.startswith('"'):
        return t[1:-1]
    try:
        return int(t)
    except ValueError:
        try:
            return float(t)
        except ValueError:
            return t


def parse_item(tk, i):
    if tk[i] == "(":
        items, i = [], i + 1
        while tk[i] != ")":
            item, i = parse_item(tk, i)
            items.append(item)
        return items, i + 1
    if tk[i] == "{":
        return parse_dict(tk, i + 1)
    return atom(tk[i]), i + 1


def parse_dict(tk, i):
    d = {}
    while i < len(tk) and tk[i] != "}":
        key, i = tk[i], i + 1
        if tk[i] == "{":
            d[key], i = parse_dict(tk, i + 1)
            continue
        items = []
        while tk[i] not in (";", "}"):
            item, i = parse_item(tk, i)
            items.append(item)
        if tk[i] == ";":
            i += 1
        d[key] = items[0] if len(items) == 1 else items
    return d, i + 1


def read_dict(path):
    return parse_dict(tokens(open(path).read()) + ["}"], 0)[0]


def system_dict(name):
    path = arg("-dict") or os.path.join("system", REGION, name) if REGION else arg("-dict") or os.path.join("system", name)
    return read_dict(path)


def mesh_dir(region=None):
    return os.path.join("constant", region, "polyMesh") if region else os.path.join("constant", "polyMesh")


# --- polyMesh ------------------------------------------------------------------------------

def header(cls, location, obj, note=None):
    extra = f'    note        "{note}";\n' if note else ""
    return ("FoamFile\n{\n    format      ascii;\n" f"    class       {cls};\n{extra}"
            f'    location    "{location}";\n    object      {obj};\n}}\n\n')


def body(path):
    text = open(path).read()
    m = re.search(r"FoamFile\s*\{.*?\}", text, re.S)
    return re.sub(r"//[^\n]*", "", text[m.end():] if m else text)


def read_mesh(d):
    num = r"[-+\d.eE]+"
    points = [tuple(map(float, p)) for p in re.findall(rf"\(\s*({num})\s+({num})\s+({num})\s*\)", body(os.path.join(d, "points")))]
    faces = [tuple(int(v) for v in f.split()) for f in re.findall(r"\d+\s*\(([^()]*)\)", body(os.path.join(d, "faces")))]
    owner = [int(v) for v in re.findall(r"-?\d+", body(os.path.join(d, "owner")))[1:]]
    neighbour = [int(v) for v in re.findall(r"-?\d+", body(os.path.join(d, "neighbour")))[1:]]
    b = tokens(body(os.path.join(d, "boundary")))
    items, _ = parse_item(b, b.index("("))
    patches = [(items[k], items[k + 1]) for k in range(0, len(items), 2)]
    ncells = max(owner + neighbour) + 1 if owner else 0
    cells = [[] for _ in range(ncells)]
    patch_of = {}
    for f, face in enumerate(faces):
        cells[owner[f]].append(face)
        if f < len(neighbour):
            cells[neighbour[f]].append(tuple(reversed(face)))
    for name, info in patches:
        for f in range(info["startFace"], info["startFace"] + info["nFaces"]):
            patch_of[tuple(sorted(faces[f]))] = name
    types = {name: info.get("type", "patch") for name, info in patches}
    return points, cells, patch_of, types, [name for name, _ in patches]


def centre(points, ids):
    n = len(ids)
    return tuple(sum(points[i][a] for i in ids) / n for a in range(3))


def sub(a, b): return (a[0] - b[0], a[1] - b[1], a[2] - b[2])
def dot(a, b): return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]
def cross(a, b): return (a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0])
def norm(a): return math.sqrt(dot(a, a))


def area(points, face):
    c = centre(points, face)
    s = (0.0, 0.0, 0.0)
    for k in range(len(face)):
        t = cross(sub(points[face[k]], c), sub(points[face[(k + 1) % len(face)]], c))
        s = (s[0] + t[0] / 2, s[1] + t[1] / 2, s[2] + t[2] / 2)
    return s


def cell_centre(points, cell):
    return centre(points, sorted({i for f in cell for i in f}))


def build(points, cells, patch_of, types, order):
    """Faces of the cells (each face outward of its cell, fixed from the geometry), internal faces
    first in upper-triangular order, then the boundary faces patch by patch."""
    seen, internal = {}, []
    for c, cell in enumerate(cells):
        cc = cell_centre(points, cell)
        for face in cell:
            if dot(area(points, face), sub(centre(points, face), cc)) < 0:
                face = tuple(reversed(face))
            key = tuple(sorted(face))
            if key in seen:
                o, f = seen.pop(key)
                internal.append((o, c, f))
            else:
                seen[key] = (c, face)
    internal.sort(key=lambda t: (t[0], t[1]))
    groups = {name: [] for name in order}
    for key, (c, face) in seen.items():
        groups.setdefault(patch_of(c, key), []).append((c, face))
    faces = [f for _, _, f in internal]
    owner = [o for o, _, _ in internal]
    neighbour = [n for _, n, _ in internal]
    patches = []
    for name, members in groups.items():
        members.sort()
        patches.append((name, types.get(name, "patch"), len(members), len(faces)))
        faces += [f for _, f in members]
        owner += [c for c, _ in members]
    return points, faces, owner, neighbour, patches


def write_mesh(d, mesh, zones=None):
    points, faces, owner, neighbour, patches = mesh
    os.makedirs(d, exist_ok=True)
    loc = d.replace(os.sep, "/")
    note = f"nPoints:{len(points)}  nCells:{max(owner) + 1 if owner else 0}  nFaces:{len(faces)}  nInternalFaces:{len(neighbour)}"
    with open(os.path.join(d, "points"), "w") as f:
        f.write(header("vectorField", loc, "points") + f"{len(points)}\n(\n")
        f.writelines(f"({p[0]:.9g} {p[1]:.9g} {p[2]:.9g})\n" for p in points)
        f.write(")\n")
    with open(os.path.join(d, "faces"), "w") as f:
        f.write(header("faceList", loc, "faces") + f"{len(faces)}\n(\n")
        f.writelines(f"{len(x)}({' '.join(map(str, x))})\n" for x in faces)
        f.write(")\n")
    for name, values in (("owner", owner), ("neighbour", neighbour)):
        with open(os.path.join(d, name), "w") as f:
            f.write(header("labelList", loc, name, note) + f"{len(values)}\n(\n")
            f.writelines(f"{v}\n" for v in values)
            f.write(")\n")
    with open(os.path.join(d, "boundary"), "w") as f:
        f.write(header("polyBoundaryMesh", loc, "boundary") + f"{len(patches)}\n(\n")
        for name, kind, n, start in patches:
            f.write(f"    {name}\n    {{\n        type            {kind};\n        nFaces          {n};\n        startFace       {start};\n    }}\n")
        f.write(")\n")
    if zones is not None:
        write_zones(d, zones)


def write_zones(d, zones):
    with open(os.path.join(d, "cellZones"), "w") as f:
        f.write(header("regIOobject", d.replace(os.sep, "/"), "cellZones") + f"{len(zones)}\n(\n")
        for name, ids in zones.items():
            f.write(f"{name}\n{{\n    type cellZone;\ncellLabels      List<label> {len(ids)}\n(\n")
            f.writelines(f"{i}\n" for i in sorted(ids))
            f.write(")\n;\n}\n\n")
        f.write(")\n")


def write_set(d, name, ids):
    os.makedirs(os.path.join(d, "sets"), exist_ok=True)
    with open(os.path.join(d, "sets", name), "w") as f:
        f.write(header("cellSet", d.replace(os.sep, "/") + "/sets", name) + f"{len(ids)}\n(\n")
        f.writelines(f"{i}\n" for i in sorted(ids))
        f.write(")\n")


def read_set(d, name):
    path = os.path.join(d, "sets", name)
    return set(int(v) for v in re.findall(r"-?\d+", body(path))[1:]) if os.path.exists(path) else set()


def read_zones(d):
    path = os.path.join(d, "cellZones")
    zones = {}
    if os.path.exists(path):
        for name, ids in re.findall(r"(\w+)\s*\{\s*type cellZone;\s*cellLabels\s+List<label>\s+\d+\s*\(([^)]*)\)", body(path)):
            zones[name] = set(int(v) for v in ids.split())
    return zones


# --- surfaces ------------------------------------------------------------------------------

def read_stl(path):
    data = open(path, "rb").read()
    tris = []
    if len(data) >= 84 and 84 + 50 * struct.unpack("<I", data[80:84])[0] == len(data):
        for k in range(struct.unpack("<I", data[80:84])[0]):
            v = struct.unpack("<12f", data[84 + 50 * k:84 + 50 * k + 48])
            tris.append((v[3:6], v[6:9], v[9:12]))
    else:
        vs = [tuple(map(float, m)) for m in re.findall(r"vertex\s+(\S+)\s+(\S+)\s+(\S+)", data.decode("ascii", "replace"))]
        tris = [tuple(vs[k:k + 3]) for k in range(0, len(vs) - 2, 3)]
    return tris


def weld(tris):
    index, points, faces = {}, [], []
    for t in tris:
        ids = []
        for p in t:
            key = tuple(round(c, 6) for c in p)
            if key not in index:
                index[key] = len(points)
                points.append(tuple(map(float, p)))
            ids.append(index[key])
        if len(set(ids)) == 3:
            faces.append(tuple(ids))
    return points, faces


def closed(faces):
    edges = {}
    for f in faces:
        for k in range(3):
            e = tuple(sorted((f[k], f[(k + 1) % 3])))
            edges[e] = edges.get(e, 0) + 1
    return bool(edges) and all(n == 2 for n in edges.values())


def inside(p, tris):
    """Ray parity along a slightly tilted direction."""
    d = (1.0, 0.000123, 0.000457)
    hits = 0
    for a, b, c in tris:
        e1, e2 = sub(b, a), sub(c, a)
        h = cross(d, e2)
        det = dot(e1, h)
        if abs(det) < 1e-12:
            continue
        s = sub(p, a)
        u = dot(s, h) / det
        if u < 0 or u > 1:
            continue
        q = cross(s, e1)
        v = dot(d, q) / det
        if v < 0 or u + v > 1:
            continue
        if dot(e2, q) / det > 0:
            hits += 1
    return hits % 2 == 1


# --- tools ---------------------------------------------------------------------------------

HEX_SIDES = [(0, 4, 7, 3), (1, 2, 6, 5), (0, 1, 5, 4), (3, 7, 6, 2), (0, 3, 2, 1), (4, 5, 6, 7)]


def block_mesh():
    d = read_dict(os.path.join("system", "blockMeshDict"))
    scale = float(d.get("convertToMeters", d.get("scale", 1)))
    corners = [tuple(float(c) * scale for c in v) for v in d["vertices"]]
    blk = d["blocks"]
    blocks = [(blk[b + 1], blk[b + 2]) for b in range(len(blk)) if blk[b] == "hex"]
    points, index, cells, where = [], {}, [], []
    for b, (ids, (nx, ny, nz)) in enumerate(blocks):
        v = [corners[i] for i in ids]

        def at(u, s, w):
            lo = [v[0][a] * (1 - u) * (1 - s) + v[1][a] * u * (1 - s) + v[2][a] * u * s + v[3][a] * (1 - u) * s for a in range(3)]
            hi = [v[4][a] * (1 - u) * (1 - s) + v[5][a] * u * (1 - s) + v[6][a] * u * s + v[7][a] * (1 - u) * s for a in range(3)]
            return tuple(lo[a] * (1 - w) + hi[a] * w for a in range(3))

        # the blocks' shared faces share their points, so neighbouring blocks make one mesh
        grid = {}
        for k in range(nz + 1):
            for j in range(ny + 1):
                for i in range(nx + 1):
                    p = at(i / nx, j / ny, k / nz)
                    grid[i, j, k] = index.setdefault(tuple(round(c, 9) for c in p), len(points))
                    if grid[i, j, k] == len(points):
                        points.append(p)
        pid = lambda i, j, k: grid[i, j, k]
        for k in range(nz):
            for j in range(ny):
                for i in range(nx):
                    c = [pid(i, j, k), pid(i + 1, j, k), pid(i + 1, j + 1, k), pid(i, j + 1, k),
                         pid(i, j, k + 1), pid(i + 1, j, k + 1), pid(i + 1, j + 1, k + 1), pid(i, j + 1, k + 1)]
                    cells.append([tuple(c[s] for s in side) for side in HEX_SIDES])
                    where.append((b, i, j, k))
    sides, types = {}, {}
    bnd = d.get("boundary", [])
    for n in range(0, len(bnd), 2):
        name, info = bnd[n], bnd[n + 1]
        types[name] = info.get("type", "patch")
        for f in info.get("faces", []):
            for b, (ids, _) in enumerate(blocks):
                for s, side in enumerate(HEX_SIDES):
                    if set(ids[x] for x in side) == set(f):
                        sides[b, s] = name
    order = [bnd[n] for n in range(0, len(bnd), 2)]

    def patch_of(c, key):
        b, i, j, k = where[c]
        nx, ny, nz = blocks[b][1]
        bounds = [i == 0, i == nx - 1, j == 0, j == ny - 1, k == 0, k == nz - 1]
        for s, side in enumerate(HEX_SIDES):
            cell = cells[c][s]
            if bounds[s] and tuple(sorted(cell)) == key:
                return sides.get((b, s), "defaultFaces")
        return "defaultFaces"

    write_mesh(mesh_dir(), build(points, cells, patch_of, types, order))
    print(f"Writing polyMesh\n\nMesh Information\n  boundingBox: {points[0]} {points[-1]}\n  nPoints: {len(points)}\n  nCells: {len(cells)}")


def snappy_hex_mesh():
    d = system_dict("snappyHexMeshDict")
    points, cells, patch_of, types, order = read_mesh(mesh_dir(REGION))
    geometry = d.get("geometry", {})
    surfaces = d.get("castellatedMeshControls", {}).get("refinementSurfaces", {}) or {}
    centres = [cell_centre(points, c) for c in cells]
    keep, zones, cut = set(range(len(cells))), {}, {}
    for name, ref in surfaces.items():
        geo = geometry.get(name) or next((g for g in geometry.values() if isinstance(g, dict) and g.get("name") == name), None)
        path = os.path.join("constant", "triSurface", str((geo or {}).get("file", name + ".stl")))
        if not os.path.exists(path):
            print(f"--> FOAM Warning : surface {path} not found, skipped")
            continue
        tris = read_stl(path)
        if not closed(weld(tris)[1]):
            print(f"Surface {name} is not closed: no cells removed for it")
            continue
        inner = {c for c in keep if inside(centres[c], tris)}
        if isinstance(ref, dict) and "cellZone" in ref:
            zones[ref["cellZone"]] = inner
        else:
            for c in inner:
                cut[c] = name
            keep -= inner
            types[name] = (ref.get("patchInfo", {}) if isinstance(ref, dict) else {}).get("type", "wall")
            order.append(name)
        print(f"Surface {name}: {len(inner)} cells inside")
    renumber = {old: new for new, old in enumerate(sorted(keep))}
    kept = [cells[c] for c in sorted(keep)]
    inverse = sorted(keep)
    owner_faces = {}
    for c, cell in enumerate(cells):
        for face in cell:
            owner_faces.setdefault(tuple(sorted(face)), []).append(c)

    def new_patch(c, key):
        if key in patch_of:
            return patch_of[key]
        other = [x for x in owner_faces[key] if x != inverse[c]]
        return cut.get(other[0], "defaultFaces") if other else "defaultFaces"

    zones = {z: {renumber[c] for c in ids if c in renumber} for z, ids in zones.items()}
    write_mesh(mesh_dir(REGION), build(points, kept, new_patch, types, order), zones or None)
    print(f"Snapped mesh : cells:{len(kept)}\nFinished meshing without any errors")


def extrude_mesh():
    d = read_dict(os.path.join("system", "extrudeMeshDict"))
    layers = int(d.get("nLayers", 1))
    thickness = float(d.get("linearNormalCoeffs", {}).get("thickness", 0.1))
    flip = str(d.get("flipNormals", "false")).lower() in ("true", "yes", "on")
    step = thickness / layers
    if d.get("constructFrom") == "surface":
        base, faces = weld(read_stl(str(d["surface"])))
        sign = -1 if flip else 1
        faces_of, cells_src, old_patch, old_types, order = {}, [], {}, {}, []
        start, existing = base, []
    else:
        points, cells_src, old_patch, old_types, order = read_mesh(mesh_dir())
        sources = d.get("sourcePatches", [])
        sources = sources if isinstance(sources, list) else [sources]
        faces = [k for k, n in old_patch.items() if n in sources]
        # the stored boundary faces point out of the mesh: orient them by their owner cells
        outward = {}
        for cell in cells_src:
            for f in cell:
                if tuple(sorted(f)) in faces:
                    outward[tuple(sorted(f))] = f
        faces = [outward[k] for k in faces]
        base, sign = points, 1
    normals = {}
    for f in faces:
        n = area(base, f)
        for i in f:
            normals[i] = tuple(a + b for a, b in zip(normals.get(i, (0, 0, 0)), n))
    points = list(base)
    layer_id = {}
    for i, n in normals.items():
        u = tuple(sign * c / (norm(n) or 1) for c in n)
        layer_id[(i, 0)] = i
        for L in range(1, layers + 1):
            layer_id[(i, L)] = len(points)
            points.append(tuple(base[i][a] + u[a] * step * L for a in range(3)))
    cells = list(cells_src)
    first = len(cells)
    bottom, top = set(), set()
    for f in faces:
        for L in range(layers):
            lo = tuple(layer_id[(i, L)] for i in f)
            hi = tuple(layer_id[(i, L + 1)] for i in f)
            sides = [(lo[k], lo[(k + 1) % len(f)], hi[(k + 1) % len(f)], hi[k]) for k in range(len(f))]
            cells.append([lo, hi] + sides)
            if L == 0:
                bottom.add(tuple(sorted(lo)))
            if L == layers - 1:
                top.add(tuple(sorted(hi)))
    exposed = d.get("exposedPatchName", "originalPatch")

    def patch_of(c, key):
        if c < first:
            return old_patch.get(key, "defaultFaces")
        if key in top:
            return exposed if d.get("constructFrom") != "surface" else "otherSide"
        if key in bottom:
            return "originalPatch"
        return "sides"

    types = dict(old_types)
    order = list(order) + [n for n in ("originalPatch", "otherSide", "sides", exposed) if n not in order]
    mesh = build(points, cells, patch_of, types, order)
    # patches left without faces are dropped, as extrudeMesh writes only those it uses
    mesh = mesh[:4] + ([p for p in mesh[4] if p[2] > 0],)
    write_mesh(mesh_dir(), mesh)
    if d.get("constructFrom") != "surface":
        write_set(mesh_dir(), "addedCells", range(first, len(cells)))
    print(f"Extruded {len(faces)} faces into {layers} layers of {step:g}: {len(cells) - first} cells added")


def create_patch():
    d = system_dict("createPatchDict")
    points, cells, patch_of, types, order = read_mesh(mesh_dir(REGION))
    rename = {}
    for p in d.get("patches", []):
        srcs = p.get("patches", [])
        for s in srcs if isinstance(srcs, list) else [srcs]:
            rename[s] = p["name"]
        types[p["name"]] = p.get("patchInfo", {}).get("type", "patch")
        order.append(p["name"])
    mesh = build(points, cells, lambda c, k: rename.get(patch_of.get(k), patch_of.get(k, "defaultFaces")), types, order)
    zones = read_zones(mesh_dir(REGION))
    write_mesh(mesh_dir(REGION), mesh[:4] + ([p for p in mesh[4] if p[2] > 0],), zones or None)
    print(f"Patches: {', '.join(p[0] for p in mesh[4] if p[2] > 0)}")


def topo_set():
    d = system_dict("topoSetDict")
    md = mesh_dir(REGION)
    points, cells, _, _, _ = read_mesh(md)
    centres = [cell_centre(points, c) for c in cells]
    zones = read_zones(md)
    sets = {}
    for a in d.get("actions", []):
        name, kind, action, source = a["name"], a["type"], a["action"], a.get("source")
        info = a.get("sourceInfo", a)
        if source == "boxToCell":
            boxes = info.get("box") or info.get("boxes")
            boxes = [boxes] if boxes and not isinstance(boxes[0][0], list) else boxes
            found = {c for c, p in enumerate(centres) if any(all(b[0][x] <= p[x] <= b[1][x] for x in range(3)) for b in boxes)}
        elif source in ("cellToCell", "setToCellZone"):
            s = info.get("set")
            found = sets.get(s) if s in sets else read_set(md, s)
        else:
            print(f"    Skipping {source}: not in this stand-in")
            continue
        if kind == "cellZoneSet":
            current = zones.get(name, set())
            zones[name] = found if action == "new" else current | found if action == "add" else current - found
        else:
            current = sets.get(name, read_set(md, name))
            sets[name] = found if action == "new" else current | found if action == "add" else current - found if action == "delete" else current & found
        print(f"    Applying source {source}\n    {kind} {name} now size {len((zones if kind == 'cellZoneSet' else sets)[name])}")
    for name, ids in sets.items():
        write_set(md, name, ids)
    if zones:
        write_zones(md, zones)


def check_mesh():
    md = mesh_dir(REGION)
    points, cells, patch_of, types, order = read_mesh(md)
    faces = {}
    for c, cell in enumerate(cells):
        for f in cell:
            faces.setdefault(tuple(sorted(f)), []).append((c, f))
    vols, hexes, prisms = [], 0, 0
    centres = [cell_centre(points, c) for c in cells]
    for c, cell in enumerate(cells):
        v = sum(dot(centre(points, f), area(points, f)) for f in cell) / 3
        vols.append(v)
        if len(cell) == 6 and all(len(f) == 4 for f in cell):
            hexes += 1
        elif len(cell) == 5 and sorted(len(f) for f in cell) == [3, 3, 4, 4, 4]:
            prisms += 1
    nonortho, internal = [], 0
    for key, owners in faces.items():
        if len(owners) == 2:
            internal += 1
            (o, f), (n, _) = owners
            s, dv = area(points, f), sub(centres[n], centres[o])
            cosine = dot(s, dv) / ((norm(s) * norm(dv)) or 1)
            nonortho.append(math.degrees(math.acos(max(-1.0, min(1.0, abs(cosine))))))
    lo = tuple(min(p[a] for p in points) for a in range(3))
    hi = tuple(max(p[a] for p in points) for a in range(3))
    negative = sum(1 for v in vols if v <= 0)
    zones = read_zones(md)
    print("Create time\n\nCreate mesh for time = 0\n\nTime = 0\n\nMesh stats")
    print(f"    points:           {len(points)}\n    faces:            {len(faces)}\n    internal faces:   {internal}")
    print(f"    cells:            {len(cells)}\n    faces per cell:   {sum(len(c) for c in cells) / max(1, len(cells)):.6g}")
    print(f"    boundary patches: {len(order)}\n    point zones:      0\n    face zones:       0\n    cell zones:       {len(zones)}\n")
    print("Overall number of cells of each type:")
    print(f"    hexahedra:     {hexes}\n    prisms:        {prisms}\n    wedges:        0\n    pyramids:      0\n    tet wedges:    0\n    tetrahedra:    0\n    polyhedra:     {len(cells) - hexes - prisms}\n")
    print("Checking topology...\n    Boundary definition OK.\n    Cell to face addressing OK.\n    Point usage OK.\n    Upper triangular ordering OK.\n    Face vertices OK.")
    print(f"    Number of regions: 1 (OK).\n\nChecking patch topology for multiply connected surfaces...\n    Patch               Faces    Points")
    counts = {}
    for key, name in patch_of.items():
        counts[name] = counts.get(name, 0) + 1
    for name in order:
        print(f"    {name:<20}{counts.get(name, 0):<9}")
    print(f"\nChecking geometry...\n    Overall domain bounding box ({lo[0]:g} {lo[1]:g} {lo[2]:g}) ({hi[0]:g} {hi[1]:g} {hi[2]:g})")
    print(f"    Min volume = {min(vols, default=0):g}. Max volume = {max(vols, default=0):g}.  Total volume = {sum(vols):g}.  Cell volumes OK." if not negative else
          f"***Zero or negative cell volume detected.  Minimum negative volume: {min(vols):g}, Number of negative volume cells: {negative}")
    mx = max(nonortho, default=0.0)
    print(f"    Mesh non-orthogonality Max: {mx:.6g} average: {sum(nonortho) / max(1, len(nonortho)):.6g}\n    Non-orthogonality check OK.")
    print("    Face pyramids OK.\n    Max skewness = 0 OK.\n")
    print("Mesh OK.\n" if not negative else "Failed 1 mesh checks.\n")
    print("End")


def foam_to_surface():
    target = [a for a in ARGS if not a.startswith("-") and a != REGION][-1]
    points, cells, patch_of, _, _ = read_mesh(mesh_dir(REGION))
    os.makedirs(os.path.dirname(target) or ".", exist_ok=True)
    with open(target, "w") as f:
        f.writelines(f"v {p[0]:.9g} {p[1]:.9g} {p[2]:.9g}\n" for p in points)
        for cell in cells:
            for face in cell:
                if tuple(sorted(face)) in patch_of:
                    f.write("f " + " ".join(str(i + 1) for i in face) + "\n")
    print(f"Writing {target}")


def field_as_list(text, n):
    def expand(m):
        value = m.group(1).strip()
        kind = "vector" if value.startswith("(") else "scalar"
        return f"internalField   nonuniform List<{kind}> {n}\n(\n" + (value + "\n") * n + ")\n;"
    return re.sub(r"internalField\s+uniform\s+([^;]+);", expand, text, count=1)


def solver():
    d = read_dict(os.path.join("system", "controlDict"))
    t0, t1 = float(d.get("startTime", 0)), float(d.get("endTime", 1))
    dt, interval = float(d.get("deltaT", 1)), float(d.get("writeInterval", 1))
    regions = sorted(r for r in os.listdir("constant") if os.path.isdir(os.path.join("constant", r, "polyMesh")))
    sizes = {r: len(read_mesh(mesh_dir(r))[1]) for r in regions}
    residuals = {n: f for n, f in (d.get("functions") or {}).items() if isinstance(f, dict) and f.get("type") == "residuals"}
    logs = {}
    for name, f in residuals.items():
        folder = os.path.join("postProcessing", name, f"{t0:g}")
        os.makedirs(folder, exist_ok=True)
        fields = f.get("fields", [])
        logs[name] = (open(os.path.join(folder, "residuals.dat"), "w"), fields if isinstance(fields, list) else [fields])
        logs[name][0].write("# Residuals\n# Time " + " ".join(logs[name][1]) + "\n")
    print("Create time\n")
    for r in regions:
        print(f"Create mesh for region {r} for time = {t0:g}")
    print("\nStarting time loop\n")
    step, t = 0, t0
    while t < t1 - 1e-9:
        step += 1
        t = t0 + step * dt
        r = max(math.exp(-step / 50.0), 1e-6)
        print(f"Time = {t:g}s\n")
        for region in regions:
            print(f"Solving for {'fluid' if region == 'air' else 'solid'} region {region}")
            for field in (("Ux", "Uy", "Uz", "T", "w", "p_rgh") if region == "air" else ("Ts", "pc")):
                print(f"DILUPBiCGStab:  Solving for {field}, Initial residual = {r:.6g}, Final residual = {r * 1e-3:.6g}, No Iterations 2")
        for name, (f, fields) in logs.items():
            f.write(f"{t:g} " + " ".join(f"{r:.6g}" for _ in fields) + "\n")
        print(f"ExecutionTime = {step * 0.01:.2f} s  ClockTime = {step // 100} s\n")
        if abs(t / interval - round(t / interval)) < 1e-9 or t >= t1 - 1e-9:
            for region in regions:
                src = os.path.join(f"{t0:g}", region)
                dst = os.path.join(f"{t:g}", region)
                os.makedirs(dst, exist_ok=True)
                for field in sorted(os.listdir(src)) if os.path.isdir(src) else []:
                    if os.path.isfile(os.path.join(src, field)):
                        with open(os.path.join(src, field)) as fi, open(os.path.join(dst, field), "w") as fo:
                            fo.write(field_as_list(fi.read(), sizes[region]))
            print(f"Writing fields at time {t:g}\n")
    for f, _ in logs.values():
        f.close()
    print("End")


def ham_foam():
    """hamFoam: heat and moisture through the wall, 1-D along x over the mesh's cells (ordered by
    their centres), each cell's material from its cellZone's buildingMaterials entry (rho, cap,
    lambda1 + ws*lambda2). Implicit steps (deltaT doubling up to Picard maxDeltaT, landing on the write
    times): conduction with, on each end patch, the film alpha to Tambient + rad/alpha and the rain's
    heat gl*c_w at rainTemp; vapour diffusion of pv = phi*psat(T) with one vapour permeability (the
    material curves are compiled into the real solver, not in the case), the film beta to pv_o, rain gl
    absorbed up to saturation; each cell stores ws = xi*phi, xi = ws/phi of the start fields (phi from
    pc by Kelvin's law). Ts, pc and ws at each write time, from the latest time folder on."""
    rho_w, r_v, c_w, delta_p = 1000.0, 461.52390129744987, 4180.0, 2e-11
    psat = lambda t: math.exp(65.8094 - 7066.27 / t - 5.976 * math.log(t))
    d = read_dict(os.path.join("system", "controlDict"))
    end, dt, interval = float(d["endTime"]), float(d["deltaT"]), float(d["writeInterval"])
    max_dt, prec = float(d.get("Picard", {}).get("maxDeltaT", interval)), int(d.get("timePrecision", 6))
    name_of = lambda t: f"{t:.{prec}f}".rstrip("0").rstrip(".") or "0"
    times = [n for n in os.listdir(".") if re.fullmatch(r"[\d.]+", n) and os.path.exists(os.path.join(n, "Ts"))]
    start = max(times, key=float)
    t = float(start)
    print(f"Create time\n\nCreate mesh for time = {start}\n")
    points, cells, patch_of, types, _ = read_mesh(mesh_dir())
    span = [(min(points[i][0] for f in c for i in f), max(points[i][0] for f in c for i in f)) for c in cells]
    chain = sorted(range(len(cells)), key=lambda c: sum(span[c]))
    h = [span[c][1] - span[c][0] for c in chain]
    zone_of = {c: z for z, ids in read_zones(mesh_dir()).items() for c in ids}
    mats = {m["name"]: m for m in read_dict(os.path.join("constant", "transportProperties"))["buildingMaterials"]}
    print("Reading transportProperties")
    for z, m in mats.items():
        print(f"    {z}: buildingMaterialModel {m['buildingMaterialModel']}, {sum(1 for c in chain if zone_of.get(c) == z)} cells")
    mat = [mats[zone_of[c]] for c in chain]
    fields = {f: read_dict(os.path.join(start, f)) for f in ("Ts", "pc", "ws")}

    def values(f):
        v = fields[f]["internalField"]
        return [float(v[1])] * len(cells) if v[0] == "uniform" else [float(x) for x in v[-1]]

    T, pc, ws = ([vals[c] for c in chain] for vals in map(values, ("Ts", "pc", "ws")))
    phi = [math.exp(p / (rho_w * r_v * tk)) for p, tk in zip(pc, T)]
    xi = [w / f for w, f in zip(ws, phi)]

    def table(entry):
        rows = [tuple(map(float, r)) for r in re.findall(r"\(\s*([-+\d.eE]+)\s+([-+\d.eE]+)\s*\)", body(entry["file"]))]
        def at(x):
            k = next((k for k, r in enumerate(rows) if r[0] > x), len(rows))
            if k in (0, len(rows)):
                return rows[min(k, len(rows) - 1)][1]
            (x0, y0), (x1, y1) = rows[k - 1], rows[k]
            return y0 + (y1 - y0) * (x - x0) / (x1 - x0)
        return at

    # the end patches: the patch (not empty) on a face of the first and of the last cell of the chain
    ends = [next(patch_of[k] for k in map(lambda f: tuple(sorted(f)), cells[chain[e]]) if k in patch_of and types[patch_of[k]] != "empty")
            for e in (0, -1)]
    bc = [{k: table(v) for f in ("Ts", "pc") for k, v in fields[f]["boundaryField"][p].items() if isinstance(v, dict) and "file" in v} for p in ends]

    def solve(lower, diag, upper, rhs):
        n = len(diag)
        for i in range(1, n):
            m = lower[i] / diag[i - 1]
            diag[i] -= m * upper[i - 1]
            rhs[i] -= m * rhs[i - 1]
        x = [0.0] * n
        x[-1] = rhs[-1] / diag[-1]
        for i in range(n - 2, -1, -1):
            x[i] = (rhs[i] - upper[i] * x[i + 1]) / diag[i]
        return x

    def films(time):
        """Per end: film conductances (heat, vapour), the ambient they reach, rain flux and its temperature."""
        out = []
        for e, b in zip((0, len(h) - 1), bc):
            lam = mat[e]["lambda1"] + ws[e] * mat[e].get("lambda2", 0)
            alpha, beta = b["alpha"](time), b["beta"](time)
            out.append((e, 1 / (h[e] / (2 * lam) + 1 / alpha), b["Tambient"](time) + b["rad"](time) / alpha,
                        1 / (h[e] / (2 * delta_p) + 1 / beta), b["pv_o"](time), b["gl"](time), b["rainTemp"](time)))
        return out

    def write(time):
        folder = name_of(time)
        os.makedirs(folder, exist_ok=True)
        surface = {}
        for e, kh, ta, kv, pv, gl, tr in films(time):
            lam = mat[e]["lambda1"] + ws[e] * mat[e].get("lambda2", 0)
            ts = T[e] + kh * (ta - T[e]) * h[e] / (2 * lam)
            surface[ends[e != 0]] = {"Ts": ts, "pc": rho_w * r_v * ts * math.log(phi[e])}
        for f, vals in (("Ts", T), ("pc", [rho_w * r_v * tk * math.log(p) for tk, p in zip(T, phi)]), ("ws", ws)):
            by_cell = [0.0] * len(cells)
            for c, v in zip(chain, vals):
                by_cell[c] = v
            text = open(os.path.join(start, f)).read()
            text = re.sub(r"internalField\s+(uniform|nonuniform)[^;]*;", lambda _: f"internalField   nonuniform List<scalar> {len(cells)}\n(\n"
                          + "".join(f"{v:.10g}\n" for v in by_cell) + ")\n;", text, count=1)
            for p, sv in surface.items():
                if f in sv:
                    text = re.sub(rf"(\b{p}\s*\{{[^{{}}]*?value\s+)[^;]+;", lambda m: m.group(1) + f"uniform {sv[f]:.10g};", text, count=1)
            open(os.path.join(folder, f), "w").write(text)
        print(f"Writing fields at time {folder}\n")

    print(f"\nStarting time loop\n")
    step = 0
    while t < end - 1e-9:
        step += 1
        target = min(end, (math.floor(t / interval + 1e-9) + 1) * interval)
        dt = min(2 * dt if step > 1 else dt, max_dt)
        t_new = target if t + dt >= target - 1e-9 else t + dt
        dt_now = t_new - t
        n = len(h)
        # heat: rho c dT/dt = d/dx(lambda dT/dx), lambda = lambda1 + ws lambda2
        lam = [m["lambda1"] + w * m.get("lambda2", 0) for m, w in zip(mat, ws)]
        k = [1 / (h[i] / (2 * lam[i]) + h[i + 1] / (2 * lam[i + 1])) for i in range(n - 1)]
        cap = [m["rho"] * m["cap"] * hi / dt_now for m, hi in zip(mat, h)]
        diag = [cap[i] + (k[i - 1] if i else 0) + (k[i] if i < n - 1 else 0) for i in range(n)]
        rhs = [cap[i] * T[i] for i in range(n)]
        edge = films(t_new)
        for e, kh, ta, _, _, gl, tr in edge:
            diag[e] += kh + gl * c_w
            rhs[e] += kh * ta + gl * c_w * tr
        T_new = solve([0.0] + [-x for x in k], diag, [-x for x in k] + [0.0], rhs)
        # moisture: xi dphi/dt = d/dx(delta_p d(phi psat(T))/dx)
        ps = [psat(x) for x in T_new]
        g = [2 * delta_p / (h[i] + h[i + 1]) for i in range(n - 1)]
        cap = [x * hi / dt_now for x, hi in zip(xi, h)]
        diag = [cap[i] + ((g[i - 1] if i else 0) + (g[i] if i < n - 1 else 0)) * ps[i] for i in range(n)]
        rhs = [cap[i] * phi[i] for i in range(n)]
        for e, _, _, kv, pv, gl, _ in edge:
            diag[e] += kv * ps[e]
            rhs[e] += kv * pv + gl
        phi_new = [min(1.0, max(1e-6, x)) for x in solve([0.0] + [-g[i] * ps[i] for i in range(n - 1)], diag,
                                                           [-g[i] * ps[i + 1] for i in range(n - 1)] + [0.0], rhs)]
        res_t = max(abs(a - b) for a, b in zip(T_new, T)) / max(1e-12, max(abs(a) for a in T_new))
        res_w = max(abs(a - b) for a, b in zip(phi_new, phi)) / max(1e-12, max(phi_new))
        T, phi, t, dt = T_new, phi_new, t_new, dt_now
        ws = [x * p for x, p in zip(xi, phi)]
        print(f"deltaT = {dt:g}\nTime = {name_of(t)}\n\nPicard iteration 1")
        print(f"DICPCG:  Solving for Ts, Initial residual = {res_t:.6g}, Final residual = {res_t * 1e-6:.6g}, No Iterations 1")
        print(f"DICPCG:  Solving for pc, Initial residual = {res_w:.6g}, Final residual = {res_w * 1e-6:.6g}, No Iterations 1")
        print(f"Ts min/max = {min(T):.6g} {max(T):.6g}, ws min/max = {min(ws):.6g} {max(ws):.6g}\nExecutionTime = {step * 0.001:.3f} s\n")
        if abs(t - target) < 1e-9:
            write(t)
def openfoam12():
    """The OpenFOAM 12 stand-in beside this one (the image's OpenFOAM is that release): its mesh,
    field and tool code, loaded as a module."""
    import importlib.util
    path = os.path.join(os.path.dirname(os.path.realpath(__file__)), "..", "openfoam12", "standin.py")
    spec = importlib.util.spec_from_file_location("openfoam12", path)
    module = importlib.util.module_from_spec(spec)
    spec.loader.exec_module(module)
    return module


def split_mesh_regions():
    """splitMeshRegions -cellZones: a region per cellZone (cells in none go to -defaultRegionName),
    each written to constant/<region>/polyMesh, the faces between regions as <region>_to_<other>."""
    of = openfoam12()
    mesh = of.Mesh.read(mesh_dir())
    default = arg("-defaultRegionName", "region0")
    region_of = [default] * mesh.n_cells
    for zone, ids in mesh.zones.items():
        for c in ids:
            region_of[c] = zone
    for region in [z for z in mesh.zones if z in region_of] + ([default] if default in region_of else []):
        part = mesh.subset([r == region for r in region_of], lambda other, f: (f"{region}_to_{region_of[other]}", "mappedWall"))
        part.zones = {z: ids for z, ids in part.zones.items() if ids}
        part.write(mesh_dir(region))
        print(f"Region {region}: {part.n_cells} cells, patches {' '.join(p[0] for p in part.patches if p[3])}")


def region_properties(of, region, start):
    """kappa and rho*Cp of a region's physicalProperties: a solid's as given, a fluid's as still air
    (kappa = mu Cp / Pr, a perfect gas at the region's initial p and 20 C)."""
    mix = (of.read_dict(os.path.join("constant", region, "physicalProperties")) or of.Dict()).sub("mixture") or of.Dict()
    sub = lambda k: mix.sub(k) or of.Dict()
    cp = sub("thermodynamics").num("Cv", None) or sub("thermodynamics").num("Cp", 1005.0)
    kappa = sub("transport").num("kappa", None) or sub("transport").num("mu", 1.8e-5) * cp / sub("transport").num("Pr", 0.7)
    rho = sub("equationOfState").num("rho", None)
    if rho is None:
        p = os.path.join(start, region, "p")
        rho = (of.read_field(p)[0][0] if os.path.exists(p) else 1e5) * sub("specie").num("molWeight", 28.96) / 8314.47 / 293.15
    return kappa, rho * cp


def foam_multi_run():
    """foamMultiRun: no flow solve. The T of every region of regionSolvers conducts heat: implicit
    steps (kappa and rho*Cp of the region; none in a steadyState region) under its fixedValue and
    externalWallHeatFluxTemperature patches, the faces between regions coupled, so each region's T
    goes toward its boundary temperatures. Steps of the diffusion number maxDi (adjustTimeStep) or
    deltaT, landing on the write times; the residuals function objects; at write times each
    region's fields."""
    of = openfoam12()
    ctl = of.control()
    solvers = ctl.sub("regionSolvers") or of.Dict()
    energy = {r: "e" if solvers.word(r) == "solid" else "h" for r in solvers.keys()}
    times = of.time_dirs(of.CASE)
    start = times[-1] if ctl.word("startFrom", "startTime") == "latestTime" and times else of.fnum(ctl.num("startTime", 0.0))
    t, end, wi = float(start), ctl.num("endTime", 1.0), ctl.num("writeInterval", 1.0)
    T, cap, adj, fixed, span, couple = [], [], [], [], {}, {}
    print("Create time\n")
    for r in energy:
        mesh = of.Mesh.read(of.poly_dir(None, r))
        centres, vols, fcs, fss, _ = mesh.cell_geom()
        kappa, rho_cp = region_properties(of, r, start)
        steady = ((of.read_dict(os.path.join("system", r, "fvSchemes")) or of.Dict()).sub("ddtSchemes") or of.Dict()).word("default") == "steadyState"
        base = len(T)
        vals = of.read_field(os.path.join(start, r, "T"))[0]
        T += [of.value_at(vals, c) for c in range(mesh.n_cells)]
        cap += [0.0 if steady else rho_cp * v for v in vols]
        adj += [[] for _ in range(mesh.n_cells)]
        fixed += [[] for _ in range(mesh.n_cells)]
        dist = lambda a, b: math.sqrt(sum((a[k] - b[k]) ** 2 for k in range(3))) or 1e-30
        mag = lambda f: math.sqrt(sum(c * c for c in fss[f]))
        for f in range(mesh.n_internal):
            o, n = base + mesh.owner[f], base + mesh.neighbour[f]
            g = kappa * mag(f) / dist(centres[mesh.owner[f]], centres[mesh.neighbour[f]])
            adj[o].append((n, g))
            adj[n].append((o, g))
        bf = (of.read_dict(os.path.join(start, r, "T")) or of.Dict()).sub("boundaryField") or of.Dict()
        for name, _, first, count in mesh.patches:
            bc = bf.sub(name) or of.Dict()
            typ = bc.word("type", "")
            for f in range(first, first + count):
                c, d = base + mesh.owner[f], dist(centres[mesh.owner[f]], fcs[f])
                if typ == "fixedValue":
                    fixed[c].append((kappa * mag(f) / d, bc.num("value", 0.0)))
                elif typ == "externalWallHeatFluxTemperature" and bc.word("mode") == "coefficient":
                    fixed[c].append((mag(f) / (1.0 / bc.num("h", 1.0) + d / kappa), bc.num("Ta", 0.0)))
                elif typ == "coupledTemperature":
                    couple.setdefault(tuple(round(x, 7) for x in fcs[f]), []).append((c, d / kappa / mag(f)))
        span[r] = (base, len(T))
        print(f"Create mesh for region {r} for time = {start}")
    for sides in couple.values():
        if len(sides) == 2:
            (a, ra), (b, rb) = sides
            adj[a].append((b, 1.0 / (ra + rb)))
            adj[b].append((a, 1.0 / (ra + rb)))
    conductance = [sum(g for _, g in adj[c]) + sum(g for g, _ in fixed[c]) for c in range(len(T))]
    residuals = {}
    for name in (ctl.sub("functions") or of.Dict()).keys():
        fd = ctl.sub("functions").sub(name)
        if fd is not None and fd.word("type") == "residuals" and fd.word("region") in span:
            folder = os.path.join("postProcessing", name, start)
            os.makedirs(folder, exist_ok=True)
            cols = [w for w in fd.lst("fields") if isinstance(w, str)]
            out = open(os.path.join(folder, "residuals.dat"), "w")
            out.write("# Residuals\n# Time" + "".join("  " + w for w in cols) + "\n")
            residuals[name] = (out, cols, fd.word("region"))
    print("\nStarting time loop\n")
    max_di, max_dt = ctl.num("maxDi", 10.0), ctl.num("maxDeltaT", 1e300)
    while t < end - 1e-9 * max(1.0, end):
        dt = ctl.num("deltaT", 1.0)
        if ctl.word("adjustTimeStep", "no") in ("yes", "on", "true"):
            dt = min([max_di * cap[c] / conductance[c] for c in range(len(T)) if cap[c] > 0 and conductance[c] > 0] + [max_dt])
        nxt = (math.floor(t / wi + 1e-9) + 1) * wi
        dt = min(dt, nxt - t, end - t)
        t += dt
        print(f"Time = {of.fnum(t)}s\n")
        old = list(T)

        def imbalance(lo, hi):
            return sum(abs((cap[c] / dt) * (old[c] - T[c]) + sum(g * (T[o] - T[c]) for o, g in adj[c]) +
                           sum(g * (tb - T[c]) for g, tb in fixed[c])) for c in range(lo, hi))
        norms = {r: sum(abs(T[c]) * (cap[c] / dt + conductance[c]) for c in range(*span[r])) or 1.0 for r in span}
        first = {r: imbalance(*span[r]) / norms[r] for r in span}
        sweeps = 0
        while sweeps < 1000:
            sweeps += 1
            change = 0.0
            for c in range(len(T)):
                a = cap[c] / dt + conductance[c]
                if a > 0:
                    new = (cap[c] / dt * old[c] + sum(g * T[o] for o, g in adj[c]) + sum(g * tb for g, tb in fixed[c])) / a
                    change, T[c] = max(change, abs(new - T[c])), new
            if change < 1e-7:
                break
        res = {}
        for r in span:
            res[r] = (first[r], imbalance(*span[r]) / norms[r])
            print(f"Solving for {solvers.word(r)} region {r}\nDICPCG:  Solving for {energy[r]}, "
                  f"Initial residual = {res[r][0]:.6g}, Final residual = {res[r][1]:.6g}, No Iterations {sweeps}")
        for out, cols, r in residuals.values():
            out.write(of.fnum(t) + "".join("  " + (f"{res[r][0]:.6g}" if w == energy[r] else "N/A") for w in cols) + "\n")
        if abs(t / wi - round(t / wi)) < 1e-9 or t >= end - 1e-9 * max(1.0, end):
            for r, (lo, hi) in span.items():
                dst = os.path.join(of.fnum(t), r)
                os.makedirs(dst, exist_ok=True)
                for field in sorted(os.listdir(os.path.join(start, r))):
                    text = open(os.path.join(start, r, field)).read()
                    if field == "T":
                        text = re.sub(r"internalField\s+[^;]*;", lambda m: "internalField   nonuniform List<scalar> %d\n(\n%s)\n;" % (
                            hi - lo, "".join(of.fnum(v) + "\n" for v in T[lo:hi])), text, count=1)
                    with open(os.path.join(dst, field), "w") as fo:
                        fo.write(field_as_list(text, hi - lo))
            print(f"Writing fields at time {of.fnum(t)}\n")
    for out, _, _ in residuals.values():
        out.close()
    print("End")


TOOLS = {"blockMesh": block_mesh, "snappyHexMesh": snappy_hex_mesh, "extrudeMesh": extrude_mesh,
         "createPatch": create_patch, "topoSet": topo_set, "checkMesh": check_mesh,
         "foamToSurface": foam_to_surface, "urbanMicroclimateFoam": solver, "hamFoam": ham_foam,
         "foamRun": lambda: openfoam12().foam_run(), "postProcess": lambda: openfoam12().post_process(),
         "splitMeshRegions": split_mesh_regions, "foamMultiRun": foam_multi_run}

banner()
try:
    TOOLS.get(TOOL, lambda: print(f"{TOOL}: nothing to compute in this stand-in"))()
except Exception as e:
    print(f"\n--> FOAM FATAL ERROR: {type(e).__name__}: {e}\n\n    From function {TOOL}\n\nFOAM exiting\n")
    sys.exit(1)
if TOOL not in ("checkMesh", "urbanMicroclimateFoam"):
    print("\nEnd")
