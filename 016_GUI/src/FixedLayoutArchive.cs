using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace GUI;

/// <summary>
/// Restores a component's fixed parameter layout from the indexed
/// <c>param_input</c> / <c>param_output</c> chunks of a saved definition.
///
/// The params the component declared in its constructor are captured once, in order,
/// and on read each one is registered again and rebuilt from the chunk stored under
/// its index.
/// </summary>
public sealed class FixedLayoutArchive
{
    private readonly IGH_Component _owner;
    private readonly IGH_Param[] _inputs;
    private readonly IGH_Param[] _outputs;

    private FixedLayoutArchive(IGH_Component owner, IGH_Param[] inputs, IGH_Param[] outputs)
    {
        _owner = owner;
        _inputs = inputs;
        _outputs = outputs;
    }

    /// <summary>
    /// Capture the params the component declared in its constructor, in order.
    /// </summary>
    public static FixedLayoutArchive Hold(IGH_Component owner)
    {
        if (owner is null)
        {
            throw new System.ArgumentNullException(nameof(owner));
        }

        // ToArray takes a copy, so the declared params survive if the server's lists are later
        // cleared.
        return new FixedLayoutArchive(
            owner,
            owner.Params?.Input?.ToArray() ?? System.Array.Empty<IGH_Param>(),
            owner.Params?.Output?.ToArray() ?? System.Array.Empty<IGH_Param>()
        );
    }

    /// <summary>
    /// Whether the reader holds indexed param chunks and no <c>ParameterData</c> or
    /// <c>ParamTypeData</c> chunk. Any failure while probing counts as "no".
    /// </summary>
    public static bool IsFixedShape(GH_IReader reader)
    {
        if (reader is null)
        {
            return false;
        }

        try
        {
            // A ParameterData or ParamTypeData chunk marks a different layout, which this class
            // does not handle.
            return reader.FindChunk("ParameterData") == null
                && reader.FindChunk("ParamTypeData") == null
                && (reader.FindChunk("param_input", 0) != null || reader.FindChunk("param_output", 0) != null);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Register the held params again and let each one rebuild itself from its own chunk,
    /// using the <c>param_input</c> / <c>param_output</c> index layout.
    ///
    /// Does nothing when the reader is not fixed-shape or the component already has
    /// registered params. Returns the number of chunks that were actually applied.
    /// </summary>
    public int Restore(GH_IReader reader)
    {
        GH_ComponentParamServer server = _owner.Params;
        if (server is null || !IsFixedShape(reader))
        {
            return 0;
        }

        // Registering again would list every param twice, so an already populated server is left
        // untouched.
        if (server.Input.Count > 0 || server.Output.Count > 0)
        {
            return 0;
        }

        int applied = 0;

        for (var i = 0; i < _inputs.Length; i++)
        {
            IGH_Param param = _inputs[i];
            // The param is registered even when its chunk is missing or unreadable; it just keeps
            // its constructor state and is not counted.
            server.RegisterInputParam(param);
            // Chunk index i must match the held order, so a component whose declared order differs
            // from the saved file would load the wrong settings.
            if (ReadInto(param, reader.FindChunk("param_input", i)))
            {
                applied++;
            }
        }

        for (var i = 0; i < _outputs.Length; i++)
        {
            IGH_Param param = _outputs[i];
            server.RegisterOutputParam(param);
            if (ReadInto(param, reader.FindChunk("param_output", i)))
            {
                applied++;
            }
        }

        (_owner as IGH_VariableParameterComponent)?.VariableParameterMaintenance();

        // Raised once after all registrations, so listeners see the complete layout.
        server.OnParametersChanged();

        return applied;
    }

    /// <summary>
    /// Read one param from its chunk, keeping the param's <c>Access</c> setting as it was.
    /// </summary>
    private static bool ReadInto(IGH_Param param, GH_IReader chunk)
    {
        if (param is null || chunk is null)
        {
            return false;
        }

        GH_ParamAccess access = param.Access;
        try
        {
            ((GH_IO.GH_ISerializable)param).Read(chunk);
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
        finally
        {
            // Put back the declared access whether or not Read threw, so the stored chunk never
            // changes how the param accepts data.
            param.Access = access;
        }
    }
}
