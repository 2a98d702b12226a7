using System;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace Outdoor;

public static class VersionManager
{
    /// <summary>
    /// .NET runtime version the Outdoor assembly was tested against.
    /// </summary>
    public static readonly string RequiredDotNetVersion = "8.0.20";
    public static readonly string RequiredRhinoVersion = "8.21.25188.17001";
    public static readonly string DotNetDownloadUrl = "https://dotnet.microsoft.com/en-us/download/dotnet/thank-you/runtime-aspnetcore-8.0.20-windows-x64-installer";
    public static readonly string RhinoDownloadUrl = "https://files.mcneel.com/dujour/exe/20250707/rhino_en-us_8.21.25188.17001.exe";

    public static string GetCurrentDotNetVersion()
    {
        return Environment.Version.ToString();
    }
    
    public static bool IsDotNetVersionCompatible()
    {
        // Major version check only: any runtime with major version 8 or higher passes.
        var version = Environment.Version;
        // Only the major version is tested, so 9.x and later runtimes also pass.
        return version.Major >= 8;
    }

    /// <summary>
    /// True when the loaded runtime is at or above the exact tested version.
    /// </summary>
    public static bool IsDotNetPatchCurrent()
    {
        // The comparison runs component by component, so 8.0.21 and 9.0.0 pass and 8.0.19 fails.
        // An unparsable constant returns false.
        return Version.TryParse(RequiredDotNetVersion, out var floor)
               && Environment.Version >= floor;
    }

    public static string GetVersionCompatibilityMessage()
    {
        var currentVersion = GetCurrentDotNetVersion();
        
        // The message quotes the exact tested version, even though IsDotNetVersionCompatible only
        // checks the major version.
        return $"Incompatible .NET runtime version.\n" +
               $"Expected: {RequiredDotNetVersion}\n" +
               $"Found: {currentVersion}\n\n" +
               $"Please update the .NET runtime:\n" +
               $"{DotNetDownloadUrl}\n\n" +
               $"And install this version of Rhinoceros:\n" +
               $"{RhinoDownloadUrl}";
    }

    /// <summary>
    /// Advisory note when the running runtime differs from the tested version.
    /// </summary>
    public static string GetPatchDriftMessage()
    {
        var currentVersion = GetCurrentDotNetVersion();

        // This text is advisory only. It pairs with IsDotNetPatchCurrent being false, not with an
        // incompatible runtime.
        return $".NET runtime {currentVersion} differs from the tested " +
               $"{RequiredDotNetVersion}. This is fine — update only if you " +
               $"hit runtime issues: {DotNetDownloadUrl}";
    }
    
    public static string GetApplicationVersionInfo()
    {
        return $"Outdoor Application\n" +
               $"Required .NET runtime: {RequiredDotNetVersion}\n" +
               $"Required Rhino: {RequiredRhinoVersion}\n" +
               $"Current .NET runtime: {GetCurrentDotNetVersion()}";
    }
}
