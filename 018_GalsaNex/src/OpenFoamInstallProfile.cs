namespace GalsaNex;

public sealed class OpenFoamInstallProfile
{
}
