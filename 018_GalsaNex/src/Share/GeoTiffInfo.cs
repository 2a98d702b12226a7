/*
 * Record pairing a byte payload with grid dimensions, pixel size, origin, EPSG code, CRS name and
 * filled-pixel count.
 */
namespace GalsaNex.Share;

public sealed record GeoTiffInfo(byte[] Bytes, int Width, int Height, double PixelSize,
    double OriginX, double OriginY, int Epsg, string CrsName, int FilledPixels);
