using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;

namespace GrasshopperHost;

/// <summary>
/// Does the host program's part: loads plug-in assemblies, creates their GH_AssemblyInfo, runs
/// their GH_AssemblyPriority.PriorityLoad, registers their objects with the component server and
/// creates them by name.
/// </summary>
public sealed class Host
{
    readonly List<GH_AssemblyInfo> libraries = new();
    readonly List<IGH_ObjectProxy> proxies = new();

    /// <summary>Problems met while loading (an object that could not be created, a priority that aborted).</summary>
    public List<string> LoadMessages { get; } = new();
    public IReadOnlyList<GH_AssemblyInfo> Libraries => libraries;
    public IReadOnlyList<IGH_ObjectProxy> Objects => proxies;

    /// <summary>Windows Forms comes from Mono here: the resolver is in place before any plug-in type loads.</summary>
    static Host() => Grasshopper.StandIn.MonoWindowsForms.Install();

    public Host(IEnumerable<Assembly> assemblies)
    {
        // Grasshopper's own objects (number, panel, slider, toggle, value list...) are in its server too.
        Load(typeof(GH_Document).Assembly);
        foreach (var assembly in assemblies) Load(assembly);
    }

    /// <summary>A host with every plug-in assembly (*.gha, or *.dll that references Grasshopper) in the folder.</summary>
    public static Host FromFolder(string folder)
    {
        var found = new List<Assembly>();
        var files = Directory.GetFiles(folder, "*.gha").Concat(Directory.GetFiles(folder, "*.dll")).OrderBy(f => f, StringComparer.Ordinal);
        foreach (var file in files)
        {
            if (!ReferencesGrasshopper(file)) continue;
            var assembly = LoadAssembly(file);
            // A plug-in needs no GH_AssemblyInfo (013 has none): one with a component loads too.
            if (assembly != null && Types(assembly).Any(t => (typeof(GH_AssemblyInfo).IsAssignableFrom(t) || typeof(GH_Component).IsAssignableFrom(t)) && !t.IsAbstract))
                found.Add(assembly);
        }
        return new Host(found);
    }

    static bool ReferencesGrasshopper(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            using var pe = new PEReader(stream);
            if (!pe.HasMetadata) return false;
            var md = pe.GetMetadataReader();
            return md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == "Grasshopper");
        }
        catch (BadImageFormatException)
        {
            return false;
        }
    }

    static Assembly LoadAssembly(string file)
    {
        var name = AssemblyName.GetAssemblyName(file);
        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
        if (loaded != null) return loaded;
        try { return AssemblyLoadContext.Default.LoadFromAssemblyName(name); }
        catch (FileNotFoundException) { return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(file)); }
    }

    static IEnumerable<Type> Types(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null)!; }
    }

    void Load(Assembly assembly)
    {
        var types = Types(assembly).Where(t => t.IsClass && !t.IsAbstract).ToList();
        var infos = types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)).Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)!).ToList();
        foreach (var priority in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
        {
            var instruction = ((GH_AssemblyPriority)Activator.CreateInstance(priority)!).PriorityLoad();
            if (instruction == GH_LoadingInstruction.Abort)
            {
                LoadMessages.Add($"{assembly.GetName().Name}: {priority.Name} aborted loading");
                return;
            }
        }
        foreach (var info in infos)
        {
            libraries.Add(info);
            Instances.ComponentServer.AddLibrary(info);
        }
        var libraryId = infos.FirstOrDefault()?.Id ?? Guid.Empty;
        foreach (var type in types.Where(t => typeof(IGH_DocumentObject).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
        {
            try
            {
                var prototype = (IGH_DocumentObject)Activator.CreateInstance(type)!;
                var proxy = new GH_ObjectProxy(prototype, libraryId);
                proxies.Add(proxy);
                Instances.ComponentServer.AddProxy(proxy);
            }
            catch (Exception ex)
            {
                var inner = ex is TargetInvocationException { InnerException: { } e } ? e : ex;
                LoadMessages.Add($"{type.FullName}: not created ({inner.GetType().Name}: {inner.Message})");
            }
        }
    }

    /// <summary>Creates the object whose display name (or else nickname) is given.</summary>
    public IGH_DocumentObject Create(string name, string subcategory = null)
    {
        // Two plug-ins may use one display name (Box Domain in 012 and 021): a subcategory picks one.
        var proxies = subcategory == null ? this.proxies : this.proxies.Where(p => p.Desc.SubCategory == subcategory).ToList();
        var proxy = proxies.FirstOrDefault(p => p.Desc.Name == name)
                    ?? proxies.FirstOrDefault(p => string.Equals(p.Desc.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? proxies.FirstOrDefault(p => p.Desc.NickName == name)
                    ?? throw new KeyNotFoundException($"No component named '{name}'.");
        return proxy.CreateInstance();
    }

    /// <summary>Creates the object whose ComponentGuid is given.</summary>
    public IGH_DocumentObject Create(Guid guid) =>
        (proxies.FirstOrDefault(p => p.Guid == guid) ?? throw new KeyNotFoundException($"No component with GUID {guid}.")).CreateInstance();

    /// <summary>Each object: category, subcategory, name, inputs and outputs.</summary>
    public string List()
    {
        var sb = new StringBuilder();
        foreach (var p in proxies.OrderBy(p => p.Desc.Category).ThenBy(p => p.Desc.SubCategory).ThenBy(p => p.Desc.Name))
        {
            sb.AppendLine($"{p.Desc.Category} > {p.Desc.SubCategory} > {p.Desc.Name}");
            if (p.Exposure == GH_Exposure.hidden) sb.AppendLine("  (hidden)");
            if (p.CreateInstance() is IGH_Component c)
            {
                sb.AppendLine("  in:  " + Describe(c.Params.Input));
                sb.AppendLine("  out: " + Describe(c.Params.Output));
            }
        }
        return sb.ToString();
    }

    static string Describe(IEnumerable<IGH_Param> ps) =>
        string.Join(", ", ps.Select(p => $"{p.Name} ({p.TypeName}, {p.Access}{(p.Optional ? ", optional" : "")})"));
}
