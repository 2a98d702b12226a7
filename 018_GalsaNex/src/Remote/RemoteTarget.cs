namespace GalsaNex.Remote;

public sealed class RemoteTarget
{
}
