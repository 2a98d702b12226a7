namespace GalsaNex.Share;

public readonly struct ShareBounds
{
}
