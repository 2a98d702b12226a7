/*
 * Turns a Grasshopper document into snapshot objects: Capture builds detailed descriptions for at
 * most MaximumObjects objects, while CaptureIndex builds a lighter entry for every object with no
 * cap. Describe for a document object records its identity, layout, enabled and preview state,
 * panel text and runtime messages, and for a component it calls the parameter overload on each
 * input and output. The parameter overload records wiring as instance ids, fills dropdown or
 * value-list choices through DescribeSelection, and adds a bounded preview of branches and scalar
 * values through TryPreviewScalar. Each call builds new result objects and no state is shared
 * between calls.
 */
using System.Globalization;
using Pelnovex.Core;
using GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Pelnovex;

public static class PelnovexCanvasInspector
{
  /// <summary>
  /// Capture stops after this many objects and sets Truncated; CaptureIndex does not use this
  /// limit.
  /// </summary>
  public const int MaximumObjects = 200;
  public const int MaximumPersistentTextPreviewLength = 500;
  public const int MaximumBranchPreviewCount = 10;
  public const int MaximumValuePreviewItemsPerBranch = 5;
  public const int MaximumValuePreviewTextLength = 100;

  public static PelnovexCanvasContext Capture(GH_Document document)
  {
    // CapturedAt is UTC in the round-trip "O" format, and ObjectCount is the full count even when
    // Objects is cut short.
    var result = new PelnovexCanvasContext
    {
      CapturedAt = DateTimeOffset.UtcNow.ToString("O"),
      ObjectCount = document?.Objects.Count ?? 0,
    };
    if (document is null)
    {
      return result;
    }

    // With 250 objects, ObjectCount is 250, Truncated is true and only the first 200 in document
    // order are described.
    result.Truncated = document.Objects.Count > MaximumObjects;
    foreach (var documentObject in document.Objects.Take(MaximumObjects))
    {
      result.Objects.Add(Describe(documentObject));
    }
    return result;
  }

  public static PelnovexCanvasIndex CaptureIndex(GH_Document document)
  {
    var result = new PelnovexCanvasIndex
    {
      CapturedAt = DateTimeOffset.UtcNow.ToString("O"),
      ObjectCount = document?.Objects.Count ?? 0
    };
    if (document is null)
    {
      return result;
    }
    foreach (var documentObject in document.Objects)
    {
      // GH_Component is tested before IGH_Param, and any other object reports its runtime type
      // name as Kind.
      result.Entries.Add(new PelnovexCanvasIndexEntry
      {
        InstanceId = documentObject.InstanceGuid.ToString(),
        ComponentId = documentObject.ComponentGuid.ToString(),
        Name = documentObject.Name,
        NickName = documentObject.NickName,
        Category = documentObject.Category,
        Kind = documentObject is GH_Component ? "component" : documentObject is IGH_Param ? "parameter" : documentObject.GetType().Name,
        X = documentObject.Attributes?.Pivot.X ?? 0,
        Y = documentObject.Attributes?.Pivot.Y ?? 0
      });
    }
    return result;
  }

  internal static PelnovexCanvasObject Describe(IGH_DocumentObject documentObject)
  {
    var attributes = documentObject.Attributes;
    var result = new PelnovexCanvasObject
    {
      InstanceId = documentObject.InstanceGuid.ToString(),
      ComponentId = documentObject.ComponentGuid.ToString(),
      Name = documentObject.Name,
      NickName = documentObject.NickName,
      Category = documentObject.Category,
      SubCategory = documentObject.SubCategory,
      Kind = documentObject is GH_Component
        ? "component"
        : documentObject is IGH_Param ? "parameter" : documentObject.GetType().Name,
      X = attributes?.Pivot.X ?? 0,
      Y = attributes?.Pivot.Y ?? 0,
      Width = attributes?.Bounds.Width ?? 0,
      Height = attributes?.Bounds.Height ?? 0,
    };
    // Objects that are not IGH_ActiveObject count as enabled; only a locked active object reports
    // false.
    result.Enabled = documentObject is not IGH_ActiveObject activeState || !activeState.Locked;
    // Preview has three states: null when the object cannot preview, otherwise the inverse of
    // Hidden.
    result.Preview = documentObject is not IGH_PreviewObject previewObject || !previewObject.IsPreviewCapable
      ? null
      : !previewObject.Hidden;

    if (documentObject is GH_Component component)
    {
      result.Message = component.Message;
      result.Inputs.AddRange(component.Params.Input.Select(Describe));
      result.Outputs.AddRange(component.Params.Output.Select(Describe));
    }
    else if (documentObject is IGH_Param parameter)
    {
      // A standalone parameter is listed as its own single output, so its data appears in the same
      // shape as a component output.
      result.Outputs.Add(Describe(parameter));
    }

    if (documentObject is GH_Panel panel)
    {
      var text = panel.UserText ?? string.Empty;
      // A 620-character panel text keeps its first 500 characters and sets
      // PersistentTextTruncated.
      result.PersistentTextTruncated = text.Length > MaximumPersistentTextPreviewLength;
      result.PersistentTextPreview = result.PersistentTextTruncated
        ? text[..MaximumPersistentTextPreviewLength]
        : text;
    }

    if (documentObject is IGH_ActiveObject active)
    {
      // Warnings and errors are collected into separate lists.
      result.Warnings.AddRange(active.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
      result.Errors.AddRange(active.RuntimeMessages(GH_RuntimeMessageLevel.Error));
    }
    return result;
  }

  internal static PelnovexCanvasParam Describe(IGH_Param parameter)
  {
    var result = new PelnovexCanvasParam
    {
      InstanceId = parameter.InstanceGuid.ToString(),
      Name = parameter.Name,
      NickName = parameter.NickName,
      DataType = parameter.TypeName,
      Access = parameter.Access.ToString(),
      Optional = parameter.Optional,
      DataCount = parameter.VolatileDataCount,
      Mapping = MappingName(parameter.DataMapping),
      Simplify = parameter.Simplify,
      Reverse = parameter.Reverse,
      Sources = parameter.Sources.Select(source => source.InstanceGuid.ToString()).ToList(),
      Recipients = parameter.Recipients
        .Select(recipient => recipient.InstanceGuid.ToString())
        .ToList(),
    };
    DescribeSelection(parameter, result);

    if (parameter.VolatileData is IGH_Structure structure)
    {
      // BranchCount holds the full path count, but only the first MaximumBranchPreviewCount paths
      // are listed.
      result.BranchCount = structure.PathCount;
      var branchCount = Math.Min(structure.PathCount, MaximumBranchPreviewCount);
      for (var index = 0; index < branchCount; index++)
      {
        var path = structure.Paths[index];
        result.BranchPaths.Add(path.ToString());
        // A branch that comes back null is recorded as holding 0 items.
        result.BranchDataCounts.Add(structure.get_Branch(path)?.Count ?? 0);
      }
      result.BranchesTruncated = structure.PathCount > branchCount;

      // This second pass walks the same capped set of branches to collect value text.
      for (var index = 0; index < branchCount; index++)
      {
        var path = structure.Paths[index];
        var includedItems = 0;
        foreach (var item in structure.get_Branch(path) ?? Array.Empty<object>())
        {
          // Items that are not numbers, integers, booleans or non-null strings are skipped and do
          // not count toward the per-branch limit.
          var text = TryPreviewScalar(item);
          if (text is null)
          {
            continue;
          }
          // The limit is checked only once another previewable item turns up, so a branch with
          // exactly 5 scalars is not flagged, while one with 6 keeps 5 and sets the flag.
          if (includedItems >= MaximumValuePreviewItemsPerBranch)
          {
            result.ValuePreviewTruncated = true;
            break;
          }
          // Entries pair the branch path with the value, for example "{0;1} 3.5".
          result.ValuePreview.Add($"{path} {text}");
          includedItems++;
        }
      }
      // Values in branches past the cap were never read, so the flag is set as well, but only when
      // some values were previewed at all.
      if (result.BranchesTruncated && result.ValuePreview.Count > 0)
      {
        result.ValuePreviewTruncated = true;
      }
    }
    return result;
  }

  private static void DescribeSelection(IGH_Param parameter, PelnovexCanvasParam result)
  {
    // A dropdown whose Options is null does not match here and falls through to the value-list
    // test.
    if (parameter is GH_DropdownParam { Options: not null } dropdown)
    {
      result.Options = [.. dropdown.Options.Keys];
      result.Selected = [.. dropdown.SelectedLabels];
      result.AllowAnyValue = dropdown.AllowAnyValue;
    }
    else if (parameter is GH_ValueList valueList)
    {
      result.Options = [.. valueList.ListItems.Select(item => item.Name)];
      result.Selected = [.. valueList.SelectedItems.Select(item => item.Name)];
      // Value lists always report AllowAnyValue as false.
      result.AllowAnyValue = false;
    }
  }

  /// <summary>
  /// Every mapping other than Flatten and Graft, None included, maps to "none".
  /// </summary>
  internal static string MappingName(GH_DataMapping mapping) => mapping switch
  {
    GH_DataMapping.Flatten => "flatten",
    GH_DataMapping.Graft => "graft",
    _ => "none",
  };

  /// <summary>
  /// Numbers use round-trip "R" formatting with the invariant culture, so the text does not depend
  /// on locale. Null strings return null and are skipped, and longer strings are cut to
  /// MaximumValuePreviewTextLength characters.
  /// </summary>
  private static string? TryPreviewScalar(object item) => item switch
  {
    GH_Number number => number.Value.ToString("R", CultureInfo.InvariantCulture),
    GH_Integer integer => integer.Value.ToString(CultureInfo.InvariantCulture),
    GH_Boolean boolean => boolean.Value ? "true" : "false",
    GH_String text => text.Value is null
      ? null
      : text.Value.Length > MaximumValuePreviewTextLength
        ? text.Value[..MaximumValuePreviewTextLength]
        : text.Value,
    _ => null,
  };
}
