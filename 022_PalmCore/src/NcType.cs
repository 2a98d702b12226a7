namespace Palm.Core;

/// <summary>The netCDF element types the static driver uses, as <see cref="NetCdf3Writer"/> type codes.</summary>
public static class NcType
{
    public const int Byte = NetCdf3Writer.NcByte;
    public const int Int = NetCdf3Writer.NcInt;
    public const int Float = NetCdf3Writer.NcFloat;
}
