using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalreDor.Setup;

/// <summary>What the operator suite needs from capability truth, and nothing about how it is hosted.</summary>
/// <remarks>
/// The contract a catalogue implements: detect the machine, then report capabilities against it.
/// Kept deliberately to those two things.
/// </remarks>
public interface ISetupCatalog
{
    /// <summary>The detected facts every capability was evaluated against, or an empty
    /// <see cref="HostProfile"/> before the first detection has finished.</summary>
    HostProfile Host { get; }

    /// <summary>Every capability, in a stable presentation order.</summary>
    IReadOnlyList<ISetupCapability> Capabilities { get; }

    /// <summary>Detects the machine once, then evaluates each capability against it.</summary>
    Task DetectHostAsync(CancellationToken ct);
}
