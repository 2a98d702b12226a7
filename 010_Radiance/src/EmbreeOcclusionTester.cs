using System;
using System.Collections.Generic;
using GalsaNex;

namespace Radiance;

/// <summary>
/// Builds one committed triangle scene from a flat vertex list. Owns the device and scene handles
/// and releases them once, through Dispose or the finalizer.
/// </summary>
public sealed class EmbreeOcclusionTester : IOcclusionTester
{
    nint _device;
    nint _scene;

    /// <summary>
    /// Rounds a pointer up to the next multiple of 16. For example, address 0x1009 becomes 0x1010,
    /// and an address that is already aligned is unchanged.
    /// </summary>
    static unsafe void* Align16(byte* p)
        => (void*)(((nint)p + 15) & ~(nint)15);

    public unsafe EmbreeOcclusionTester(IReadOnlyList<Vec3> triangleVertices)
    {
        EmbreeOcclusion.EnsureResolver();
        _device = EmbreeOcclusion.Native.rtcNewDevice(null);
        if (_device == nint.Zero)
            throw new InvalidOperationException("Embree device creation failed.");
        _scene = EmbreeOcclusion.Native.rtcNewScene(_device);

        // Each three consecutive vertices form one triangle, and a trailing one or two vertices
        // are dropped by the integer division.
        int triangles = triangleVertices.Count / 3;
        nint geometry = EmbreeOcclusion.Native.rtcNewGeometry(_device, (int)EmbreeOcclusion.GeometryType.Triangle);
        float* vertices = (float*)EmbreeOcclusion.Native.rtcSetNewGeometryBuffer(
            geometry, (int)EmbreeOcclusion.BufferType.Vertex, 0,
            (int)EmbreeOcclusion.Format.Float3, 3 * sizeof(float), (nuint)Math.Max(1, triangles * 3));
        uint* indices = (uint*)EmbreeOcclusion.Native.rtcSetNewGeometryBuffer(
            geometry, (int)EmbreeOcclusion.BufferType.Index, 0,
            (int)EmbreeOcclusion.Format.Uint3, 3 * sizeof(uint), (nuint)Math.Max(1, triangles));
        for (int i = 0; i < triangles * 3; i++)
        {
            vertices[i * 3] = (float)triangleVertices[i].X;
            vertices[i * 3 + 1] = (float)triangleVertices[i].Y;
            vertices[i * 3 + 2] = (float)triangleVertices[i].Z;
            // Indices are sequential, so no vertex is shared between triangles.
            indices[i] = (uint)i;
        }
        if (triangles == 0)
        {
            // An empty scene is not representable; a degenerate triangle keeps callers safe.
            for (int i = 0; i < 9; i++) vertices[i] = 0;
            indices[0] = 0; indices[1] = 1; indices[2] = 2;
        }
        EmbreeOcclusion.Native.rtcCommitGeometry(geometry);
        EmbreeOcclusion.Native.rtcAttachGeometry(_scene, geometry);
        // Once attached, the scene holds its own reference, so releasing the local geometry handle
        // here does not free it.
        EmbreeOcclusion.Native.rtcReleaseGeometry(geometry);
        EmbreeOcclusion.Native.rtcCommitScene(_scene);
    }

    void ReleaseNative()
    {
        // Each handle is zeroed after release, so a second call never releases it again. The scene
        // is released before the device that created it.
        if (_scene != nint.Zero)
        {
            EmbreeOcclusion.Native.rtcReleaseScene(_scene);
            _scene = nint.Zero;
        }
        if (_device != nint.Zero)
        {
            EmbreeOcclusion.Native.rtcReleaseDevice(_device);
            _device = nint.Zero;
        }
    }

    public void Dispose()
    {
        ReleaseNative();
        GC.SuppressFinalize(this);
    }

    ~EmbreeOcclusionTester() => ReleaseNative();
}
