namespace GalsaNex;

/// <summary>
/// An LOD-0 seated manikin built from boxes: legs, torso and head, 1.75 m tall by default, plus a
/// small mouth box jutting from the face of the head it is facing. Boxes rather than round shapes,
/// so the mouth sits on a flat face and is kept as its own solid.
/// </summary>
public sealed class ManikinLod0
{
    /// <summary>
    /// The mouth centre, mouth box and top of the head box all use this same fraction, so the mouth
    /// always sits below the crown at 0.9 of the height; 1.575 m for the default 1.75 m.
    /// </summary>
    private const double MouthHeightFraction = 0.9;

    public double Height { get; init; } = 1.75;
    public Vec3 Position { get; init; } = new Vec3(0, 0, 0);

    /// <summary>The facing direction, horizontal; its dominant axis is the face the mouth sits on.</summary>
    public Vec3 Facing { get; init; } = new Vec3(1, 0, 0);

    /// <summary>Side of the mouth square, in metres.</summary>
    public double MouthSize { get; init; } = 0.02;

    /// <summary>How far the mouth juts past the face, in metres.</summary>
    public double MouthProtrusion { get; init; } = 0.015;

    /// <summary>Where the mouth is: on the outer face of the mouth box, in front of the head at the mouth height.</summary>
    public Vec3 MouthCentre
    {
        get
        {
            var (fx, fy) = DominantFacing();
            // Same head depth as Solids uses (0.14 m at 1.75 m, scaled with height), so the centre
            // lands on the outer face of the mouth box: 0.07 + 0.015 = 0.085 m in front of
            // Position.
            double depth = 0.14 * Height / 1.75;
            double h = MouthHeightFraction * Height;
            return new Vec3(
                Position.X + fx * (depth / 2 + MouthProtrusion),
                Position.Y + fy * (depth / 2 + MouthProtrusion),
                Position.Z + h);
        }
    }

    /// <summary>The two solids, as named parts so the MOUTH stays findable as its own zone.</summary>
    public IReadOnlyList<(string Name, STLMesh Mesh)> Solids(string bodyName = "body", string mouthName = "mouth")
    {
        // k scales the widths with height, so a taller manikin keeps the proportions of the 1.75 m
        // one; heights scale with h directly.
        double h = Height;
        double k = h / 1.75;

        var bodyMesh = new STLMesh();
        // Legs up to 0.48 of the height, torso to 0.82, head to the top; the boxes share faces so
        // the body has no gaps between its parts.
        bodyMesh.Append(BoxAt(0.30 * k, 0.20 * k, Position.Z, Position.Z + 0.48 * h));
        bodyMesh.Append(BoxAt(0.40 * k, 0.24 * k, Position.Z + 0.48 * h, Position.Z + 0.82 * h));

        double headW  = 0.16 * k, headD = 0.14 * k;
        // The head's depth runs along the dominant facing axis so the mouth box meets its front
        // face.
        bodyMesh.Append(BoxAt(HeadX(headW, headD), HeadY(headW, headD), Position.Z + 0.82 * h, Position.Z + h));

        // The mouth stays a separate mesh and is never appended to the body, so it can be named as
        // its own solid.
        var mouth = MouthBox(headD);
        return new (string, STLMesh)[] { (bodyName, bodyMesh), (mouthName, mouth) };
    }

    // ----------------------------------------------------------------- internals

    private (double FX, double FY) DominantFacing()
        => Math.Abs(Facing.X) >= Math.Abs(Facing.Y) ? (Math.Sign(Facing.X == 0 ? 1 : Facing.X), 0) : (0, Math.Sign(Facing.Y));

    /// <summary>
    /// The tie test matches DominantFacing: equal X and Y magnitudes count as X-facing, so head and
    /// mouth agree on the axis.
    /// </summary>
    private double HeadX(double headW, double headD)
        => Math.Abs(Facing.X) >= Math.Abs(Facing.Y) ? headD : headW;
    private double HeadY(double headW, double headD)
        => Math.Abs(Facing.X) >= Math.Abs(Facing.Y) ? headW : headD;

    private STLMesh BoxAt(double sizeX, double sizeY, double z0, double z1)
        => MeshPrimitives.Box(new Aabb(
            new Vec3(Position.X - sizeX / 2, Position.Y - sizeY / 2, z0),
            new Vec3(Position.X + sizeX / 2, Position.Y + sizeY / 2, z1)));

    private STLMesh MouthBox(double headDepth)
    {
        // A zero Facing counts as +X, since the X branch wins the tie and a zero sign is replaced
        // by 1.
        var (fx, fy) = DominantFacing();
        double half = MouthSize / 2;
        double z0 = Position.Z + MouthHeightFraction * Height;

        // A square across the head's front face at the mouth height, reaching from the face out by
        // the protrusion. Min and max are taken so either facing sign gives a valid box.
        Vec3 lo, hi;
        if (fx != 0)
        {
            // x0 is the head face and x1 the outer mouth face; with fx = -1 x1 < x0, hence the Min
            // and Max below.
            double x0 = Position.X + fx * (headDepth / 2);
            double x1 = Position.X + fx * (headDepth / 2 + MouthProtrusion);
            lo = new Vec3(Math.Min(x0, x1), Position.Y - half, z0 - half);
            hi = new Vec3(Math.Max(x0, x1), Position.Y + half, z0 + half);
        }
        else
        {
            double y0 = Position.Y + fy * (headDepth / 2);
            double y1 = Position.Y + fy * (headDepth / 2 + MouthProtrusion);
            lo = new Vec3(Position.X - half, Math.Min(y0, y1), z0 - half);
            hi = new Vec3(Position.X + half, Math.Max(y0, y1), z0 + half);
        }
        return MeshPrimitives.Box(new Aabb(lo, hi));
    }
}
