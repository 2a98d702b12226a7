namespace GalsaNex;

public sealed class FwgOutput
{
}
