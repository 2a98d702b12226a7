using System;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GUI
{
    // Meshing volume taken from a Box Domain component. Accepts Box and BoundingBox
    // values as well as Box Domain goos — a scripted box, a Brep bounding box, or a
    // saved domain all produce a placement.
    public sealed class WindDomainOverride
    {
        /// <summary>
        /// A null margin is unset, and so is every margin on an exact-box placement.
        /// </summary>
        public double? UpwindMeters { get; private set; }
        public double? DownwindMeters { get; private set; }
        public double? SideMeters { get; private set; }
        public double? TopMeters { get; private set; }

        // Exact box placement: when set, the volume is this box verbatim and
        // the margins are meaningless.
        public Box? ExactBox { get; private set; }

        private WindDomainOverride() { }

        // Returns null for a null input (nothing wired to steer the domain with).
        // Box values produce an exact placement; a Box Domain goo is read by shape:
        // Box carries margins, Cylinder is rejected.
        public static WindDomainOverride TryParse(object input, out string error)
        {
            error = null;
            // A goo is unwrapped to its script value, falling back to the goo itself when that
            // value is null.
            if (input is not null and IGH_Goo goo) input = goo.ScriptVariable() ?? input;
            if (input is null) return null;

            switch (input)
            {
                // An invalid Box or BoundingBox falls through to the reflection path, which
                // reports a type error.
                case Box exact when exact.IsValid:
                    return new WindDomainOverride { ExactBox = exact };
                case BoundingBox exact when exact.IsValid:
                    return new WindDomainOverride { ExactBox = new Box(exact) };
            }

            // The Box Domain type is read by reflection: any object with a Shape property and a
            // double[] Parameters property is accepted.
            Type type = input.GetType();
            PropertyInfo shapeProperty = type.GetProperty("Shape");
            PropertyInfo parametersProperty = type.GetProperty("Parameters");
            if (shapeProperty == null || parametersProperty == null ||
                parametersProperty.GetValue(input) is not double[] parameters)
            {
                error = "Domain input of type " + type.Name + " is not a Box Domain object or a Box.";
                return null;
            }

            // Any shape other than "Box", case-insensitive, gets the cylinder message.
            if (!string.Equals(shapeProperty.GetValue(input)?.ToString(), "Box", StringComparison.OrdinalIgnoreCase))
            {
                error = "Cylinder domains are OpenFOAM-only — wire the Box Domain component here.";
                return null;
            }

            // Box Domain parameters 1 to 4 carry the upwind, downwind, side and top
            // margins; a missing or non-positive value leaves that margin unset.
            double? At(int i) => i < parameters.Length && parameters[i] > 0 ? parameters[i] : null;
            // Parameter 0 is never read here. For example, {p0, 50, 200, 0} gives upwind 50 and
            // downwind 200, and leaves side and top unset.
            return new WindDomainOverride
            {
                UpwindMeters = At(1),
                DownwindMeters = At(2),
                SideMeters = At(3),
                TopMeters = At(4),
            };
        }
    }
}
