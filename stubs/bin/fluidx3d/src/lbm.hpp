// Stand-in for the FluidX3D source tree (stubs/bin/fluidx3d): marks the tree as a FluidX3D checkout.
