// Stand-in for the FluidX3D source tree (stubs/bin/fluidx3d): this file is replaced by the case's
// setup.cpp before make.sh runs.
