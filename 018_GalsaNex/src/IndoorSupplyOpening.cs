using System.Globalization;

namespace GalsaNex;

/// <summary>
/// One OPENING in the indoor layout's supply: the surface the flow is imposed on, the prescribed flow
/// rate through it, and the area it draws that rate across.
///
/// A rate and not a speed is the carried quantity because a ventilation system is RATED as a flow
/// (m³/h, l/s, ACH); the speed follows from the drawn area of the surface.
/// </summary>
public sealed class IndoorSupplyOpening
{
    /// <summary>
    /// An opening from its surface and its flow rate in m³/s, POSITIVE INTO the room.
    /// </summary>
    public IndoorSupplyOpening(STLMesh mesh, double flowRate, string? note = null)
    {
        // The drawn area and perimeter are taken from the faces, so an empty surface would give a
        // zero area and a meaningless speed.
        if (mesh == null || mesh.Faces.Count == 0)
            throw new ArgumentException("A supply opening needs a surface.", nameof(mesh));
        // Written as !(flowRate > 0) so NaN is refused along with zero and negatives; infinity is
        // refused separately.
        if (!(flowRate > 0) || double.IsInfinity(flowRate))
            throw new ArgumentOutOfRangeException(nameof(flowRate),
                "The supply flow rate must be positive (m³/s). An opening that removes air is an outlet.");

        Mesh = mesh;
        FlowRate = flowRate;
        DrawnArea = OpeningCutter.Area(mesh);
        Perimeter = OpeningCutter.BoundaryLength(mesh);
        Note = note;
    }

    /// <summary>
    /// An opening from the speed across its drawn area, in m/s: the flow rate is the speed times that area.
    /// </summary>
    public static IndoorSupplyOpening FromSpeed(STLMesh mesh, double speed)
    {
        // Same NaN-refusing form as the flow-rate check; the area check is left to the
        // constructor.
        if (!(speed > 0) || double.IsInfinity(speed))
            throw new ArgumentOutOfRangeException(nameof(speed), "The supply speed must be positive (m/s).");
        // The constructor checks the mesh and the product, so a null mesh fails in
        // OpeningCutter.Area before the constructor's message.
        return new IndoorSupplyOpening(mesh, speed * OpeningCutter.Area(mesh));
    }

    /// <summary>Litres per second, the unit a residential vent is rated in.</summary>
    public static IndoorSupplyOpening FromLitresPerSecond(STLMesh mesh, double litresPerSecond)
        => new(mesh, litresPerSecond / 1000.0);

    /// <summary>
    /// The rate GIVEN as a velocity vector: only its component INTO the face becomes flow, because that
    /// is the only part that crosses it. A velocity parallel to the face carries NOTHING and is
    /// reported as an error, as is one pointing out of the room.
    ///
    /// <paramref name="roomInterior"/> is a point in the room, to tell which side of the face is in it.
    /// </summary>
    public static IndoorSupplyOpening FromVelocity(STLMesh mesh, Vec3 velocity, Vec3 roomInterior)
    {
        if (mesh == null || mesh.Faces.Count == 0)
            throw new ArgumentException("A supply opening needs a surface.", nameof(mesh));

        // The inward normal is needed before the checks, because only the component along it
        // counts as flow.
        var inward = InwardNormal(mesh, roomInterior);
        double intoRoom = Vec3.Dot(velocity, inward);
        double speed = velocity.Length;

        // Zero is caught before the parallel test, which scales its tolerance by the speed and
        // would otherwise divide nothing meaningful.
        if (!(speed > 0))
            throw new ArgumentOutOfRangeException(nameof(velocity), "The supply velocity is zero.");
        // Tolerance is relative to the speed: a 1 m/s velocity counts as parallel if less than
        // 1e-6 m/s of it crosses the face.
        if (Math.Abs(intoRoom) <= 1e-6 * speed)
            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                "The supply velocity ({0:G4} {1:G4} {2:G4}) m/s is PARALLEL to the inlet opening (its inward normal is ({3:G3} {4:G3} {5:G3})), so it carries no air into the room — the default [0.5, 0, 0] on a floor or ceiling inlet does this. Give a velocity along the inward normal, or the flow rate instead.",
                velocity.X, velocity.Y, velocity.Z, inward.X, inward.Y, inward.Z),
                nameof(velocity));
        // Reached only when the component is clearly non-zero, so the sign alone decides outward.
        if (intoRoom < 0)
            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                "The supply velocity ({0:G4} {1:G4} {2:G4}) m/s points OUT of the room through the inlet (its component along the inward normal ({3:G3} {4:G3} {5:G3}) is {6:G4} m/s): the inlet would exhaust air and the outlet would become the supply. Reverse it, or give the flow rate instead.",
                velocity.X, velocity.Y, velocity.Z, inward.X, inward.Y, inward.Z, intoRoom),
                nameof(velocity));

        // The component along the face is not carried: a flow-rate inlet blows along the face normal.
        // When it is more than 1 % of the speed, that is recorded in the note.
        double left = Math.Sqrt(Math.Max(0.0, speed * speed - intoRoom * intoRoom));
        // Example: velocity (0.5, 0, 0.5) with inward normal +Z gives 0.5 m/s into the room and
        // 0.5 m/s dropped, which is noted.
        string? note = left > 0.01 * speed
            ? string.Format(CultureInfo.InvariantCulture,
                "the supply velocity's {0:G3} m/s component along the opening is dropped: the flow-rate inlet blows along the face normal ({1:G4} m/s into the room)",
                left, intoRoom)
            : null;

        // The flow uses the normal component only, so the drawn speed of the result equals
        // intoRoom.
        return new IndoorSupplyOpening(mesh, intoRoom * OpeningCutter.Area(mesh), note);
    }

    /// <summary>
    /// The head-on direction of the opening, oriented INTO the room: the surface's area normal, flipped
    /// when it points away from <paramref name="roomInterior"/>.
    /// </summary>
    public static Vec3 InwardNormal(STLMesh mesh, Vec3 roomInterior)
    {
        var n = OpeningCutter.AreaNormal(mesh);
        // Flipping by the side the interior point is on makes the result independent of the
        // surface's winding.
        return Vec3.Dot(n, roomInterior - OpeningCutter.Centroid(mesh)) < 0 ? -1.0 * n : n;
    }

    /// <summary>The surface the flow is imposed on.</summary>
    public STLMesh Mesh { get; }

    /// <summary>Volumetric flow through it, positive INTO the room, in m³/s.</summary>
    public double FlowRate { get; }

    /// <summary>The area the rate is drawn across — the surface's own drawn area.</summary>
    public double DrawnArea { get; }

    /// <summary>Length of its rim: the boundary edges of the surface.</summary>
    public double Perimeter { get; }

    /// <summary>4 · A / P: the hydraulic diameter of the drawn opening. 0 for a surface with no rim.</summary>
    public double HydraulicDiameter => Perimeter > 0 ? 4.0 * DrawnArea / Perimeter : 0.0;

    /// <summary>
    /// The speed the rate produces over the DRAWN area. 0 for a surface with no area.
    /// </summary>
    public double DrawnSpeed => DrawnArea > 0 ? FlowRate / DrawnArea : 0.0;

    /// <summary>
    /// What <see cref="FromVelocity"/> left out (and why), so the receiver has something to show.
    /// <c>null</c> when nothing worth noting was dropped.
    /// </summary>
    public string? Note { get; }
}
