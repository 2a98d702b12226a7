namespace GalsaNex.Node;

public sealed class SyncthingCandidate
{
}
