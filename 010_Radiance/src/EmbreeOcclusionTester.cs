/*
 * Wraps an Embree device and one triangle-mesh scene, built once in the constructor from a flat
 * vertex list, and answers occlusion queries against it. Both public queries go through Occluded1,
 * which fills one ray record and asks Embree whether anything lies inside a distance interval
 * along the ray. The native handles are released by Dispose or by the finalizer, whichever runs
 * first.
 */
using System;
using System.Collections.Generic;
using GalsaNex;

namespace Radiance;

public sealed class EmbreeOcclusionTester : IOcclusionTester, IDisposable
{
    /// <summary>
    /// Native handles owned by this instance; zero means not yet created or already released.
    /// </summary>
    nint _device;
    nint _scene;

    /// <summary>
    /// Rounds a pointer up to the next multiple of 16; an address 7 past a multiple of 16 gains 9
    /// bytes.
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

        // Each three consecutive vertices form one triangle; vertices past the last full group of
        // three are ignored.
        int triangles = triangleVertices.Count / 3;
        nint geometry = EmbreeOcclusion.Native.rtcNewGeometry(_device, EmbreeOcclusion.Native.GeometryTypeTriangle);
        float* vertices = (float*)EmbreeOcclusion.Native.rtcSetNewGeometryBuffer(
            geometry, EmbreeOcclusion.Native.BufferTypeVertex, 0,
            EmbreeOcclusion.Native.FormatFloat3, 3 * sizeof(float), (nuint)Math.Max(1, triangles * 3));
        uint* indices = (uint*)EmbreeOcclusion.Native.rtcSetNewGeometryBuffer(
            geometry, EmbreeOcclusion.Native.BufferTypeIndex, 0,
            EmbreeOcclusion.Native.FormatUint3, 3 * sizeof(uint), (nuint)Math.Max(1, triangles));
        for (int i = 0; i < triangles * 3; i++)
        {
            vertices[i * 3] = (float)triangleVertices[i].X;
            vertices[i * 3 + 1] = (float)triangleVertices[i].Y;
            vertices[i * 3 + 2] = (float)triangleVertices[i].Z;
            // Vertices are not shared between triangles, so triangle k indexes vertices 3k, 3k+1
            // and 3k+2.
            indices[i] = (uint)i;
        }
        if (triangles == 0)
        {
            // An empty scene is not representable; a degenerate triangle keeps callers safe.
            for (int i = 0; i < 9; i++) vertices[i] = 0;
            indices[0] = 0; indices[1] = 1; indices[2] = 2;
        }
        // The geometry is committed before it is attached, and the scene is committed last so
        // queries see the finished structure; the scene keeps its own reference, so the geometry
        // handle can be released here.
        EmbreeOcclusion.Native.rtcCommitGeometry(geometry);
        EmbreeOcclusion.Native.rtcAttachGeometry(_scene, geometry);
        EmbreeOcclusion.Native.rtcReleaseGeometry(geometry);
        EmbreeOcclusion.Native.rtcCommitScene(_scene);
    }

    /// <summary>
    /// One any-hit query through rtcOccluded1. The RTCRay (origin, tnear, direction, time, tfar,
    /// mask, id, flags: 48 bytes) sits on a 16-byte aligned stack slot; Embree sets tfar to
    /// -infinity when something is hit.
    /// </summary>
    unsafe bool Occluded1(Vec3 origin, Vec3 direction, double tfar, double epsilon)
    {
        // 64 bytes leave room for the 48-byte ray after moving forward up to 15 bytes to reach
        // 16-byte alignment.
        byte* buffer = stackalloc byte[48 + 16];
        float* ray = (float*)Align16(buffer);
        ray[0] = (float)origin.X; ray[1] = (float)origin.Y; ray[2] = (float)origin.Z;
        // tnear: hits closer than epsilon to the origin are ignored, so a ray starting on a
        // surface does not hit that surface.
        ray[3] = (float)epsilon;
        ray[4] = (float)direction.X; ray[5] = (float)direction.Y; ray[6] = (float)direction.Z;
        ray[7] = 0f;
        // tfar bounds the search; the next three words set the mask to all bits so every geometry
        // is tested, and the id and flags to zero.
        ray[8] = (float)tfar;
        ((uint*)ray)[9] = uint.MaxValue;
        ((uint*)ray)[10] = 0;
        ((uint*)ray)[11] = 0;
        EmbreeOcclusion.Native.rtcOccluded1(_scene, ray, null);
        return float.IsNegativeInfinity(ray[8]);
    }

    /// <inheritdoc/>
    public bool HitsAlongRay(Vec3 origin, Vec3 direction)
        => Occluded1(origin, direction, float.PositiveInfinity, 0.0001);

    /// <inheritdoc/>
    public bool Occluded(Vec3 from, Vec3 to)
    {
        // As in the managed tester: only geometry strictly between the two points counts.
        Vec3 d = to - from;
        double dist = d.Length;
        // Coincident or nearly coincident points are treated as not occluded.
        if (dist <= 1e-12) return false;
        // Example: from (0,0,0) to (0,0,10) tests t from 0.0001 to 9.9999, so surfaces touching
        // either endpoint are not counted.
        return Occluded1(from, d.Unitized(), dist - 0.0001, 0.0001);
    }

    void ReleaseNative()
    {
        // The scene goes before the device, and each handle is zeroed after release, so a second
        // call from Dispose or the finalizer does nothing.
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
