/*
 * Immutable named layer holding its thickness, conductivity, density and specific heat values.
 */
namespace GUI.Library;

public sealed record LibraryLayer(string Name,
    double Thickness, double Conductivity, double Density, double SpecificHeat);
