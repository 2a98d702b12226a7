namespace GalsaNex;

public sealed class OpenFoamStep
{
}
