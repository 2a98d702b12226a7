using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Wrf.Core;

/// <summary>
/// WPS/WRF namelist schemas: which variables each Fortran namelist group contains and which
/// of those are <c>type: list</c> (every element is an independent per-nest value).
/// </summary>
/// <remarks>
/// Vendored from gis4wrf <c>gis4wrf/core/readers/nml_schemas/</c> (<c>wps.json</c>,
/// <c>wrf.json</c>) and embedded in this assembly.
/// </remarks>
public sealed class NamelistSchema
{
    private const string WpsResource = "Wrf.Core.Resources.wps.json";
    private const string WrfResource = "Wrf.Core.Resources.wrf.json";

    /// <summary>
    /// The outer key is the group name and the inner one the variable name, and both are compared
    /// case-insensitively (see Load); the bool is true only for list variables.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, bool>> _groups;

    private NamelistSchema(string name, Dictionary<string, Dictionary<string, bool>> groups)
    {
        Name = name;
        _groups = groups;
    }

    /// <summary>Which namelist this schema describes: <c>"WPS"</c> or <c>"WRF"</c>.</summary>
    public string Name { get; }

    /// <summary>The <c>namelist.wps</c> schema (<c>geogrid</c>, <c>metgrid</c>, <c>share</c>).</summary>
    public static NamelistSchema Wps => LazyWps.Value;

    /// <summary>The <c>namelist.input</c> schema (<c>share</c>, <c>physics</c>, <c>dynamics</c>, ...).</summary>
    public static NamelistSchema Wrf => LazyWrf.Value;

    /// <summary>How many namelist groups this schema knows about.</summary>
    public int GroupCount => _groups.Count;

    /// <summary>How many variables this schema knows about, in every group put together.</summary>
    public int VariableCount => _groups.Values.Sum(g => g.Count);

    /// <summary>
    /// Whether <paramref name="variableName"/> in <paramref name="groupName"/> is a
    /// <c>type: list</c> variable, i.e. carries one independent value per domain.
    /// </summary>
    /// <remarks>
    /// Unknown groups and variables answer <c>false</c> rather than throwing, so callers fall
    /// through to the value's own shape.
    /// </remarks>
    public bool IsList(string groupName, string variableName) =>
        _groups.TryGetValue(groupName, out var group) && group.TryGetValue(variableName, out var isList) && isList;

    /// <summary>Whether the schema names this variable at all.</summary>
    public bool Knows(string groupName, string variableName) =>
        _groups.TryGetValue(groupName, out var group) && group.ContainsKey(variableName);

    /// <summary>
    /// Promotes every scalar <paramref name="namelist"/> value whose variable the schema types
    /// as a list to <see cref="NamelistValue.AsList"/>.
    /// </summary>
    public void Apply(Namelist namelist)
    {
        // Keys are copied with ToList before values are replaced, so assigning to the group does
        // not change the collection being walked.
        foreach (var groupName in namelist.GroupNames)
        {
            var group = namelist[groupName];
            foreach (var key in group.Keys.ToList())
            {
                var value = group[key];
                // Values that are already lists are left alone, so running Apply again changes
                // nothing.
                if (!value.IsList && IsList(groupName, key))
                {
                    group[key] = value.AsList();
                }
            }
        }
    }

    private static NamelistSchema Load(string resourceName, string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded namelist schema '{resourceName}' is missing from Wrf.Core. " +
                "It is vendored from gis4wrf/core/readers/nml_schemas/ and declared as an " +
                "EmbeddedResource in Wrf.Core.csproj.");
        using var doc = JsonDocument.Parse(stream);

        var groups = new Dictionary<string, Dictionary<string, bool>>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in doc.RootElement.EnumerateObject())
        {
            var variables = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var variable in group.Value.EnumerateObject())
            {
                // Only variables whose "type" is "list" answer true.
                var isList = variable.Value.ValueKind == JsonValueKind.Object
                    && variable.Value.TryGetProperty("type", out var typeElement)
                    && typeElement.ValueKind == JsonValueKind.String
                    && typeElement.GetString() == "list";
                variables[variable.Name] = isList;
            }
            groups[group.Name] = variables;
        }

        // A resource that parses to no groups stops here rather than giving a schema that answers
        // false for everything.
        if (groups.Count == 0)
        {
            throw new InvalidOperationException($"The {name} namelist schema parsed to zero groups.");
        }
        return new NamelistSchema(name, groups);
    }

    /// <summary>
    /// Each schema is parsed once, on first use, and the result is shared by every later caller.
    /// </summary>
    private static readonly Lazy<NamelistSchema> LazyWps =
        new(() => Load(WpsResource, "WPS"));

    private static readonly Lazy<NamelistSchema> LazyWrf =
        new(() => Load(WrfResource, "WRF"));
}
