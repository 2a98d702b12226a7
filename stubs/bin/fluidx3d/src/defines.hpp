// Stand-in for the FluidX3D source tree (stubs/bin/fluidx3d): the switches a case toggles.
#pragma once

#define D3Q19
#define SRT
//#define FP16S
//#define EQUILIBRIUM_BOUNDARIES
//#define SUBGRID
//#define GRAPHICS
