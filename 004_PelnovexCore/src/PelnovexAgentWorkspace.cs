/*
 * Provisions an agent workspace folder. Embedded resources are copied to each path an agent reads
 * them from, guidance and workflow files are written, and MCP server configs point at the copied
 * bridge script. EnsureProvisioned is the entry point and rewrites every file on each call,
 * overwriting earlier copies, so a call refreshes the workspace to this assembly's content.
 * WriteResource copies through a temporary file, and WriteMcpConfigs serializes one server entry
 * into each config location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Pelnovex.Core
{
    public static class PelnovexAgentWorkspace
    {
        /// <summary>
        /// Manifest resource names; WriteResource throws if the assembly lacks any of them.
        /// </summary>
        private const string SkillResource = "Pelnovex.Core.SKILL.md";
        private const string OpenAiAgentResource = "Pelnovex.Core.openai.yaml";
        private const string SimulationGuideResource = "Pelnovex.Core.simulation-guide.md";
        private const string BridgeScriptResource = "Pelnovex.Core.pelnovex-mcp.mjs";

        /// <summary>
        /// Must match the destination listed for BridgeScriptResource. The MCP config points at
        /// this path, but only the resource loop writes the file there.
        /// </summary>
        public static readonly string BridgeScriptPath =
            Path.Combine("scripts", "pelnovex-mcp.mjs");

        /// <summary>
        /// Maps each embedded resource to one or more workspace-relative destinations. SKILL.md and
        /// the simulation guide go into both the .agents and .claude trees, while openai.yaml goes
        /// only into .agents.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string[]> Resources = new Dictionary<string, string[]>
        {
            [SkillResource] = new[]
            {
                Path.Combine(".agents", "skills", Core.PelnovexSkill.Name, "SKILL.md"),
                Path.Combine(".claude", "skills", Core.PelnovexSkill.Name, "SKILL.md")
            },
            [OpenAiAgentResource] = new[]
            {
                Path.Combine(".agents", "skills", Core.PelnovexSkill.Name, "agents", "openai.yaml")
            },
            [SimulationGuideResource] = new[]
            {
                Path.Combine(".agents", "skills", Core.PelnovexSkill.Name, "references", "simulation-guide.md"),
                Path.Combine(".claude", "skills", Core.PelnovexSkill.Name, "references", "simulation-guide.md")
            },
            [BridgeScriptResource] = new[]
            {
                Path.Combine("scripts", "pelnovex-mcp.mjs")
            }
        };

        /// <summary>
        /// Written verbatim as both AGENTS.md and CLAUDE.md.
        /// </summary>
        private const string Guidance = "# Pelnovex workspace\n\n" +
            "Use the repo-scoped `pelnovex` skill for every GalreDor simulation, canvas edit, or template request.\n" +
            "This workspace contains bridge tooling, not template files. Never search the local " +
            "GalreDor template cache and never open a `.gh` or `.ghx` file directly. The Pelnovex bridge lists the version-matched " +
            "live catalog, provides read-only context about the active canvas, and can inspect GHX component topology before a " +
            "workflow is assembled from scratch. It applies authorized template, component, persistent-value, wiring, removal, or " +
            "STL edits through undoable " +
            "Grasshopper operations and writes requested template copies. Inspect canvas context before asking the user for information " +
            "that may already be visible there. Treat the user's request as authorization for ordinary undoable edits; ask only before " +
            "an unrequested removal or wire replacement. Default unstated geometry units to meters and inform the user while " +
            "proceeding. Complete routine missing controls and wiring instead of asking the user to restate the requested action. " +
            "Audit template branches against explicit requirements and use readable dependency-column placement for new components.\n";

        public static string RootDirectory =>
            Path.Combine(PelnovexBridge.RootDirectory, "agent-workspace");

        public static string EnsureProvisioned() =>
            EnsureProvisioned(RootDirectory);

        public static string EnsureProvisioned(string rootDirectory)
        {
            // Null, empty or whitespace paths are rejected before anything is created.
            if (string.IsNullOrWhiteSpace(rootDirectory)) throw new ArgumentException("An Pelnovex workspace path is required.", nameof(rootDirectory));

            // The root must exist before the AGENTS.md and CLAUDE.md writes, which do not create
            // directories themselves.
            Directory.CreateDirectory(rootDirectory);
            var assembly = typeof(PelnovexAgentWorkspace).Assembly;
            foreach (var resource in Resources)
                foreach (var relativePath in resource.Value)
                    WriteResource(assembly, resource.Key, Path.Combine(rootDirectory, relativePath));
            File.WriteAllText(Path.Combine(rootDirectory, "AGENTS.md"), Guidance);
            File.WriteAllText(Path.Combine(rootDirectory, "CLAUDE.md"), Guidance);
            var workflowDirectory = Path.Combine(rootDirectory, ".agents", "workflows");
            // No resource targets .agents/workflows, so nothing else creates this folder.
            Directory.CreateDirectory(workflowDirectory);
            File.WriteAllText(Path.Combine(workflowDirectory, "pelnovex.md"),
                "# Pelnovex consultation\n\n" +
                $"Use the repo-scoped `{PelnovexSkill.Name}` skill. {PelnovexAgentLauncher.ConsultationRequest}\n");
            // Runs after the resource loop, so the script the configs reference has already been
            // written.
            WriteMcpConfigs(rootDirectory);
            return rootDirectory;
        }

        // The same server entry is written for each agent's config location,
        // serialized rather than hand-built so any install path stays valid JSON.
        private static void WriteMcpConfigs(string rootDirectory)
        {
            // Made absolute, so the config still resolves whatever working directory the agent
            // starts in.
            var scriptPath = Path.GetFullPath(Path.Combine(rootDirectory, BridgeScriptPath));
            var server = new
            {
                command = PelnovexNodeRuntime.Resolve(),
                args = new[] { scriptPath },
                env = new Dictionary<string, string>
                {
                    ["GALREDOR_PELNOVEX_ROOT"] = PelnovexBridge.RootDirectory,
                    ["GALREDOR_PELNOVEX_VERSION"] = PelnovexTemplateRepository.Version
                }
            };
            // Produces {"mcpServers": {"pelnovex": {"command": ..., "args": [scriptPath], "env":
            // {...}}}}. Anonymous-type member names serialize exactly as written, hence the
            // lowercase names.
            var serverJson = JsonConvert.SerializeObject(
                new { mcpServers = new Dictionary<string, object> { ["pelnovex"] = server } },
                Formatting.Indented);
            File.WriteAllText(Path.Combine(rootDirectory, ".mcp.json"), serverJson);
            var directories = new[] { Path.Combine(rootDirectory, ".agents"), Path.Combine(rootDirectory, ".claude") };
            Directory.CreateDirectory(directories[0]);
            File.WriteAllText(Path.Combine(directories[0], "mcp_config.json"), serverJson);
            Directory.CreateDirectory(directories[1]);
            // Sits beside the root .mcp.json and turns on every project server that file lists.
            File.WriteAllText(Path.Combine(directories[1], "settings.json"),
                JsonConvert.SerializeObject(new { enableAllProjectMcpServers = true }, Formatting.Indented));
        }

        private static void WriteResource(Assembly assembly, string resourceName, string destination)
        {
            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Missing embedded Pelnovex resource: {resourceName}");
            // A bare file name has no directory part, so the directory step is skipped for it.
            var directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            // Complete before replacing, so concurrent agent startup never reads a partial file.
            var temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
            // The using scope closes the temporary file before the move; moving a file still open
            // for writing fails on Windows.
            using (var output = File.Create(temporary)) stream.CopyTo(output);
            // Passing overwrite as true replaces an existing copy, so reprovisioning does not
            // throw on files left by an earlier call.
            File.Move(temporary, destination, true);
        }
    }
}
