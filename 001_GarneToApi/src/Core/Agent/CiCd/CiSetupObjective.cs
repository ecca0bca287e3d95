using System;
using System.Collections.Generic;
using System.Linq;

namespace GarneTo.Api.Core.Agent.CiCd;

/// <summary>
/// Builds the bounded-agent turn for <c>ciSetup</c>.
///
/// The deterministic plan from <see cref="CiPipelineGenerator"/> is handed to the code worker
/// as the request itself. The objective orders the loop explicitly: read the project, write the
/// file, run each command in the project's folder, and only then report.
/// </summary>
public static class CiSetupObjective
{
    /// <summary>The CI-setup operation id.</summary>
    public const string Operation = "ciSetup";

    /// <summary>
    /// The conventional file a single-pipeline CI request lands in.
    /// </summary>
    public const string PrimaryFile = ".github/workflows/ci.yml";

    /// <param name="originalRequest">The user's own words - kept verbatim as the spec.</param>
    /// <param name="projects">Every manifest found; empty when none was, so the worker
    /// works the stack out rather than guessing one.</param>
    public static string Build(string originalRequest, IReadOnlyList<CiProject> projects)
    {
        // A project at the repository root has an empty Folder, so it is printed as "./" rather
        // than "/"; with no projects the worker is told to infer the stack instead of getting an
        // empty list.
        string detected = projects.Count == 0
            ? "No project manifest was found at the root or one folder down; work out the stack from the files.\n"
            : string.Join("\n", projects.Select(project =>
                $"- `{(project.Folder.Length == 0 ? "." : project.Folder)}/` ({project.Manager})")) + "\n";

        // Only managers the generator has a pipeline for produce a skeleton; projects whose
        // Generate returns null are still listed above but get no reference YAML.
        string skeletons = string.Join("\n", projects
            .Select(project => (Project: project, Pipeline: CiPipelineGenerator.Generate(project.Manager)))
            .Where(entry => entry.Pipeline is not null)
            .Select(entry =>
                $"Reference skeleton for the {entry.Project.Manager} project in " +
                $"`{(entry.Project.Folder.Length == 0 ? "." : entry.Project.Folder)}/` - adapt it, do not copy it:\n" +
                $"```yaml\n{entry.Pipeline!.Yaml}```"));

        // The request is trimmed but otherwise passed verbatim, and the steps are numbered so the
        // worker maps, writes, runs and only then reports; the skeleton block is appended only
        // when at least one skeleton exists.
        return
            "Set up the build and delivery automation this request asks for. Original request: \"" + originalRequest.Trim() + "\"\n\n" +
            "PROJECTS FOUND (folder, stack):\n" + detected + "\n" +
            "CI LOOP — do all of this, in order:\n" +
            "1. MAP: read each project's manifest and how it installs, builds and tests today " +
            "(scripts, test folders, lockfiles, runtime versions). A workflow step runs in its " +
            "project's own folder - use `working-directory` (or `defaults.run.working-directory`); " +
            "never run a project's command at the repository root unless its manifest is there.\n" +
            "2. WRITE exactly what the request asks for - every file it names (a workflow under " +
            "`.github/workflows/`, a Dockerfile, a compose file, ...). Cover every project the " +
            "request mentions; do not drop one because another was easier.\n" +
            "3. VERIFY LOCALLY: RUN every command the workflow would run, in the same folder, and " +
            "read the real result. When one fails, fix the file you wrote (or report exactly why " +
            "it cannot pass). Never report CI as passing for a step you did not run.\n" +
            "4. REPORT: list each file written and each workflow command with its local result.\n" +
            (skeletons.Length == 0 ? string.Empty : "\n" + skeletons + "\n");
    }
}
