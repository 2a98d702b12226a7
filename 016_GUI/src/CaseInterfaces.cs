using System.Collections.Generic;
using Rhino.Geometry;

namespace GUI
{
    /// <summary>The reference wind of an atmospheric boundary layer inlet.</summary>
    public interface IAblBoundary
    {
        double ReferenceSpeed { get; }
        double ReferenceHeight { get; }
        double RoughnessLength { get; }
        double GroundHeight { get; }
        /// <summary>Direction the air flows towards.</summary>
        Vector3d FlowDirection { get; }
    }

    /// <summary>What a case shows of itself: name, kind, preview geometry and domain.</summary>
    public interface ICaseInfo
    {
        string CaseName { get; }
        string CaseKind { get; }
        Mesh DisplayMesh { get; }
        /// <summary>An invalid box when no domain is known.</summary>
        Box DomainBox { get; }
    }

    /// <summary>The geometry and folder a mesh check surveys.</summary>
    public interface ICheckableGeometry
    {
        Mesh CheckBuildingMesh { get; }
        IReadOnlyList<Mesh> CheckTreeMeshes { get; }
        string CheckCaseDir { get; }
    }

    /// <summary>
    /// A component with a variable layout names every input and output it can have; null for a
    /// side whose names are fixed.
    /// </summary>
    public interface IDeclaresParameterVocabulary
    {
        IEnumerable<string> PossibleInputNames { get; }
        IEnumerable<string> PossibleOutputNames { get; }
    }
}
