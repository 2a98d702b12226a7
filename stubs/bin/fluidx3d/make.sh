#!/usr/bin/env python3
# Stand-in for FluidX3D's make.sh (build the solver, then run it). No compiler, no GPU: it reads
# the lattice, units, inflow and schedule from src/setup.cpp and writes what the solver would
# export, sized from them: every export interval a velocity frame bin/export/u-#########.vtk
# (log-law inflow along the flow direction, SI m/s) and a density frame rho-#########.vtk, as
# FluidX3D's legacy VTK STRUCTURED_POINTS files (big-endian float, lattice centred on the origin).
import math, os, re, struct

setup = open(os.path.join("src", "setup.cpp")).read()
def grab(pattern):
    m = re.search(pattern, setup)
    if not m: raise SystemExit("stand-in make.sh: setup.cpp lacks " + pattern)
    return [float(g.rstrip("fu")) for g in m.groups()]
nx, ny, nz = (int(v) for v in grab(r"uint3\((\d+)u, (\d+)u, (\d+)u\)"))
dx, = grab(r"si_dx = ([-\d.eE+]+)f")
uref, zref, z0 = grab(r"si_u = ([-\d.eE+]+)f, si_zref = ([-\d.eE+]+)f, si_z0 = ([-\d.eE+]+)f")
rho0, = grab(r"si_rho = ([-\d.eE+]+)f")
lbm_u, = grab(r"lbm_u = ([-\d.eE+]+)f")
fx, fy = grab(r"float2\(([-\d.eE+]+)f, ([-\d.eE+]+)f\)")
steps, = grab(r"lbm_T = (\d+)ull")
every, = grab(r"lbm_export = (\d+)ull")
steps, every = int(steps), int(every)
print(f"[stand-in FluidX3D] {nx} x {ny} x {nz} cells, {steps} steps, a frame every {every} steps", flush=True)

os.makedirs(os.path.join("bin", "export"), exist_ok=True)
def header(components):
    o = [dx * (0.5 - 0.5 * n) for n in (nx, ny, nz)]
    return ("# vtk DataFile Version 3.0\nFluidX3D stand-in\nBINARY\nDATASET STRUCTURED_POINTS\n"
            f"DIMENSIONS {nx} {ny} {nz}\nORIGIN {o[0]} {o[1]} {o[2]}\nSPACING {dx} {dx} {dx}\n"
            f"POINT_DATA {nx * ny * nz}\nSCALARS data float {components}\nLOOKUP_TABLE default\n").encode()
speeds = []
for k in range(nz):
    h = (k + 0.5) * dx
    speeds.append(0.0 if k == 0 else uref * math.log((h + z0) / z0) / math.log((zref + z0) / z0))
t = every
while True:
    t = min(t, steps)
    u_layers = [struct.pack(">" + "f" * 3 * nx * ny, *([s * fx, s * fy, 0.0] * (nx * ny))) for s in speeds]
    rho_layers = [struct.pack(">" + "f" * nx * ny, *([rho0 * (1 + 1.5 * lbm_u * lbm_u * (1 - (s / uref) ** 2))] * (nx * ny))) for s in speeds]
    for name, comps, layers in (("u", 3, u_layers), ("rho", 1, rho_layers)):
        with open(os.path.join("bin", "export", f"{name}-{t:09d}.vtk"), "wb") as f:
            f.write(header(comps))
            for layer in layers: f.write(layer)
    if t >= steps: break
    t += every
print("[stand-in FluidX3D] finished", flush=True)
