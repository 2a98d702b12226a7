/*
 * Declares two three-member enums with implicit values 0, 1 and 2, so VelocityU and Latest are
 * their defaults.
 */
using FluidX3D;

namespace FluidX3D;

public enum FluidX3DVtkProbeQuantity { VelocityU, DensityRho, PressureCoefficientCp }
public enum FluidX3DVtkProbeTimeMode { Latest, ClosestPhysicalTime, AverageOverRange }
