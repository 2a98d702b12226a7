using System.Diagnostics;
using Grasshopper.Kernel;
using GrasshopperHost;
using Rhino.Geometry;
using Xunit;
using static EvvaNor.Tests.Start;

namespace EvvaNor.Tests;

/// <summary>The setup jobs: templates from GitHub (the local replacement), the engines, gmsh.</summary>
public class SetupTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("evvanor-setup-").FullName;
    Process? _github;

    public void Dispose()
    {
        if (_github != null) { _github.Kill(); _github.WaitForExit(); }
        Environment.SetEnvironmentVariable("GALREDOR_YAK", null);
        Environment.SetEnvironmentVariable("GALREDOR_YAK_SOURCE", null);
        Directory.Delete(_dir, true);
    }

    // Run on a thread of its own: xunit would otherwise wait out the component's background update
    // check, which rests a minute before it allows the next one.
    [Fact]
    public void SelectTemplateListsTheRepositoryTemplatesAndThePublishedUpdate()
    {
        Exception? failure = null;
        var thread = new Thread(() => { try { SelectTemplate(); } catch (Exception e) { failure = e; } });
        thread.Start();
        thread.Join();
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }

    void SelectTemplate()
    {
        // The template repository, on the branch of this release, in the GitHub replacement.
        string branch = Pelnovex.Core.PelnovexTemplateRepository.Branch;
        string repo = Path.Combine(_dir, "github", "GalreDor-Dev", "GalreDor-Templates", branch);
        string extras = Path.Combine(_dir, "github", "Evlara", "Extras", "main");
        foreach (var file in new[] { "Outdoor/wind.gh", "Internal/draft.gh", "README.md" }.Select(f => Path.Combine(repo, f))
                     .Concat(new[] { "Outdoor/street.ghx", "Indoor/room.gh" }.Select(f => Path.Combine(extras, f))))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "template " + file);
        }
        (_github, string url) = GalreDor.Tests.Services.Start("github.py", Path.Combine(_dir, "github"), "0");
        Environment.SetEnvironmentVariable("GALREDOR_GITHUB_API", url);
        Environment.SetEnvironmentVariable("GALREDOR_GITHUB_RAW", url);
        // GalreDor 9.9.9 published in the Yak source, and no earlier check today.
        string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalreDor", "update-check.json");
        if (File.Exists(state)) File.Delete(state);
        string source = Directory.CreateDirectory(Path.Combine(_dir, "yak")).FullName;
        File.WriteAllText(Path.Combine(source, "GalreDor-9.9.9-rh8-any.yak"), "");
        Environment.SetEnvironmentVariable("GALREDOR_YAK", Path.Combine(Stubs, "bin", "yak"));
        Environment.SetEnvironmentVariable("GALREDOR_YAK_SOURCE", source);

        var run = Solve("""
            { "components": [ { "id": "s", "name": "Select Template",
              "inputs": { "HF Token": "hf_example", "Additional Folders": "https://github.com/Evlara/Extras/tree/main/Outdoor" } } ] }
            """, _dir);
        Until(run, () => run.Items("s", "Template Paths").Count > 1
                         && run.Messages("s", GH_RuntimeMessageLevel.Remark).Any(m => m.Contains("9.9.9")));

        // The main list is listed (internal templates stay hidden: the sign-in check refuses the
        // token); the wired repository's folder is downloaded.
        string root = Path.Combine(Pelnovex.Core.PelnovexTemplateRepository.Root, "GitHub");
        string external = Path.Combine(Pelnovex.Core.PelnovexTemplateRepository.Root, "External", "Evlara", "Extras", "main", "Outdoor", "street.ghx");
        Assert.Equal(new object[] { Path.Combine(root, "Outdoor/wind.gh"), external }, run.Items("s", "Template Paths"));
        Assert.Equal("template " + Path.Combine(extras, "Outdoor/street.ghx"), File.ReadAllText(external));
        Assert.Contains(run.Messages("s", GH_RuntimeMessageLevel.Warning), m => m.Contains("internal templates stay hidden"));
        Assert.Contains("Internal/draft.gh", File.ReadAllText(Path.Combine(root, "template_list.json")));

        // The menu's first item (the repository) builds; the separator after it needs a display
        // here, so the later items (Force Refresh, the folder, the update check, the templates) do not.
        var menu = Menus.NewMenu();
        Assert.ThrowsAny<Exception>(() => run.Objects["s"].AppendMenuItems(menu));
        Assert.StartsWith("Branch: " + branch, Menus.Texts(menu).Single());
    }

    [Fact]
    public void InstallEnginesChecksTheContainerEngineAndPullsTheImage()
    {
        string images = Path.Combine(_dir, "images.txt");
        Environment.SetEnvironmentVariable("GALREDOR_STUB_IMAGES", images);
        try
        {
            var run = Solve("""
                { "components": [ { "id": "on", "name": "Test True" },
                  { "id": "ie", "name": "Install Engines", "inputs": { "Check Container Engine": "@on.Value", "Pull Image": "@on.Value" } } ] }
                """, _dir);

            string logs = (string)run.Items("ie", "Logs").Single();
            Assert.Contains("Container Check: Docker detected and running.", logs);
            Assert.Contains("Pull complete.", logs);
            // The status is read before the buttons act: the image was not there yet.
            Assert.Contains("UMF image: Not pulled yet", logs);
            Assert.Contains(GalsaNex.UmfInstallConfig.ContainerImageName, File.ReadAllText(images));
        }
        finally { Environment.SetEnvironmentVariable("GALREDOR_STUB_IMAGES", null); }
    }

    [Fact]
    public void GmshMeshesTheBrepsFromTheirStepExport()
    {
        var run = Solve("""
            { "components": [ { "id": "on", "name": "Test True" },
              { "id": "g", "name": "Gmsh Mesh", "inputs": { "Brep": {"box": [0, 0, 0, 10, 10, 10]}, "Max Size": 4, "Min Size": 2, "Run": "@on.Value" } } ] }
            """, _dir);

        var mesh = (Mesh)run.Items("g", "Mesh").Single();
        Assert.Contains("SUCCESS", (string)run.Items("g", "Logs").Single());
        // Bottom faces (z = 0) are removed: five sides of the box, triangulated finer than 4 m.
        var box = mesh.GetBoundingBox(true);
        Assert.Equal((0.0, 10.0, 10.0), (box.Min.Z, box.Max.X, box.Max.Z));
        Assert.True(mesh.Faces.Count > 5 * 2 * 4);
        Assert.DoesNotContain(Enumerable.Range(0, mesh.Faces.Count), f =>
            new[] { mesh.Faces[f].A, mesh.Faces[f].B, mesh.Faces[f].C }.All(v => mesh.Vertices[v].Z < 1e-6));
    }
}
