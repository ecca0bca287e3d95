/*
 * Drives a GitHub release flow through the gh command line and renders a project's Markdown
 * report. SdlcReleaseProvider resolves owner/repo from a remote and checks gh sign-in. It then
 * either dispatches release.yml or gathers workflow runs, per-environment deployments and
 * production approvals into a snapshot. Every gh call goes through the injected process runner.
 * SdlcReport builds report.md from stages, work items, bugs and optional schedule history, then
 * replaces the file through a temporary copy.
 */
using System.Globalization;
using System.Text.Json;
namespace GarneTo.Api.Core.Sdlc;
public sealed class SdlcReleaseProvider {
 private ISdlcProcessRunner process; public SdlcReleaseProvider(ISdlcProcessRunner process){this.process=process;}
 /// <summary>
 /// Accepts only a non-blank value of at most 120 characters that does not start with a dot and
 /// uses ASCII letters, digits, '-', '.' or '_'. For example, 1.4.0-rc_2 passes, while .1 or "1.0
 /// beta" throws.
 /// </summary>
 public static void ValidateVersion(string version){if(string.IsNullOrWhiteSpace(version)||version.Length>120||version[0]=='.'||version.Any(ch=>!char.IsAsciiLetterOrDigit(ch)&&ch is not '-' and not '.' and not '_'))throw new SdlcProjectException("Use an explicit version or immutable artifact identity containing letters, digits, dots, hyphens or underscores.");}
 /// <summary>
 /// Requires host github.com and exactly two non-empty path segments, dropping one trailing .git. A
 /// path of /owner/repo.git yields owner/repo, while /owner/group/repo throws.
 /// </summary>
 public static string Repository(string remote){var uri=SdlcPullRequests.RepositoryUri(remote);var parts=uri.AbsolutePath.Trim('/').Split('/');if(uri.Host!="github.com"||parts.Length!=2||parts.Any(part=>part.Length==0))throw new SdlcProjectException("Release automation currently supports GitHub repositories only.");return parts[0]+"/"+(parts[1].EndsWith(".git",StringComparison.Ordinal)?parts[1][..^4]:parts[1]);}
 /// <summary>
 /// Sign-in is judged only by the exit code of gh auth status; its output is ignored.
 /// </summary>
 private async Task Authenticate(string root,CancellationToken token){var r=await process.RunAsync(root,"gh",["auth","status"],token);if(r.ExitCode!=0)throw new SdlcProjectException("Sign in using gh auth login. Deployment credentials stay with GitHub; open the Actions page if gh is unavailable.");}
 /// <summary>
 /// A nonzero exit becomes an exception. Clone is needed because the parsed document is disposed
 /// when the try block ends.
 /// </summary>
 private async Task<JsonElement> Json(string root,IReadOnlyList<string> args,CancellationToken token){var r=await process.RunAsync(root,"gh",args,token);if(r.ExitCode!=0)throw new SdlcProjectException("GitHub could not verify release information. No deployment success was recorded.");try{using var d=JsonDocument.Parse(r.Output);return d.RootElement.Clone();}catch(JsonException){throw new SdlcProjectException("GitHub returned invalid structured release information.");}}
 /// <summary>
 /// Inputs and the remote are validated before any process runs. For production, promotion is
 /// refused unless some protection rule of type required_reviewers lists at least one reviewer. The
 /// returned 'requested' status only means the dispatch command exited with zero; RefreshAsync
 /// later shows the deployment outcome.
 /// </summary>
 public async Task<SdlcPromotionReceipt> PromoteAsync(string root,string remote,string branch,string environment,string version,CancellationToken token){ValidateVersion(version);if(environment is not("qa" or "uat" or "production"))throw new SdlcProjectException("Choose QA, UAT or production.");var repo=Repository(remote);await Authenticate(root,token);if(environment=="production"){var policy=await Json(root,$"api repos/{repo}/environments/production".Split(' '),token);if(!policy.TryGetProperty("protection_rules",out var rules)||rules.ValueKind!=JsonValueKind.Array||!rules.EnumerateArray().Any(rule=>rule.TryGetProperty("type",out var type)&&type.GetString()=="required_reviewers"&&rule.TryGetProperty("reviewers",out var reviewers)&&reviewers.ValueKind==JsonValueKind.Array&&reviewers.GetArrayLength()>0))throw new SdlcProjectException("Configure required reviewers for the production environment in GitHub before promotion.");}var r=await process.RunAsync(root,"gh",["workflow","run","release.yml","--repo",repo,"--ref",branch,"-f","environment="+environment,"-f","version="+version],token);if(r.ExitCode!=0)throw new SdlcProjectException("Promotion was not confirmed. Check GitHub Actions before retrying to avoid a duplicate dispatch.");return new("" +environment,version,"requested","https://github.com/"+repo+"/actions/workflows/release.yml",DateTimeOffset.UtcNow);}
 /// <summary>
 /// REPO and BRANCH are substituted after splitting, so each value stays one argument. Per
 /// environment only the newest deployment and its newest status are fetched. With no deployment,
 /// only the name and configured URL are set. With no status, the default element is Undefined, so
 /// state and log are null and the URL falls back to the configured one.
 /// </summary>
 public async Task<SdlcReleaseSnapshot> RefreshAsync(string root,string remote,string branch,SdlcReleaseSetup setup,CancellationToken token){var repo=Repository(remote);await Authenticate(root,token);var runs=await Json(root,"run list --repo REPO --workflow release.yml --branch BRANCH --limit 30 --json databaseId,status,conclusion,headSha,createdAt,url,displayTitle".Split(' ').Select(a=>a=="REPO"?repo:a=="BRANCH"?branch:a).ToArray(),token);if(runs.ValueKind!=JsonValueKind.Array)throw new SdlcProjectException("Expected a structured workflow run list.");var environments=new List<SdlcEnvironmentDeployment>();foreach(var env in setup.Environments){var list=await Json(root,["api",$"repos/{repo}/deployments?environment={Uri.EscapeDataString(env.Name)}&per_page=1"],token);if(list.ValueKind!=JsonValueKind.Array)throw new SdlcProjectException("Expected structured deployments.");if(list.GetArrayLength()==0){environments.Add(new(env.Name,null,null,null,env.Url,null,null));continue;}var deployment=list[0];var id=deployment.GetProperty("id").GetInt64();var statusPage=await Json(root,["api",$"repos/{repo}/deployments/{id}/statuses?per_page=1"],token);if(statusPage.ValueKind!=JsonValueKind.Array)throw new SdlcProjectException("Expected structured deployment statuses.");var status=statusPage.GetArrayLength()>0?statusPage[0]:default;var version=deployment.TryGetProperty("payload",out var payload)&&payload.ValueKind==JsonValueKind.Object?Text(payload,"version"):null;environments.Add(new(env.Name,version,Text(deployment,"sha"),status.ValueKind==JsonValueKind.Object?Text(status,"state"):null,status.ValueKind==JsonValueKind.Object?Text(status,"environment_url")??env.Url:env.Url,status.ValueKind==JsonValueKind.Object?Text(status,"log_url"):null,Text(deployment,"created_at")));}
 // The first successful run, in gh's order, counts as approved only if an approval in state
 // approved names the production environment. Its headSha is then reported; a non-array approvals
 // response leaves approved null.
 string? approved=null;var successful=runs.EnumerateArray().FirstOrDefault(run=>run.TryGetProperty("conclusion",out var c)&&c.GetString()=="success");if(successful.ValueKind==JsonValueKind.Object){var runId=successful.GetProperty("databaseId").GetInt64();var reviews=await Json(root,$"api repos/{repo}/actions/runs/{runId}/approvals".Split(' '),token);if(reviews.ValueKind==JsonValueKind.Array&&reviews.EnumerateArray().Any(review=>review.TryGetProperty("state",out var s)&&s.GetString()=="approved"&&review.TryGetProperty("environments",out var envs)&&envs.ValueKind==JsonValueKind.Array&&envs.EnumerateArray().Any(env=>env.TryGetProperty("name",out var name)&&name.GetString()=="production")))approved=successful.GetProperty("headSha").GetString();}return new(DateTimeOffset.UtcNow,runs,environments,approved);}
 /// <summary>
 /// Returns null when the key is missing or its value is not a JSON string.
 /// </summary>
 internal static string? Text(JsonElement row,string key)=>row.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
}
public sealed record SdlcReportView(string Content,IReadOnlyList<string> Files);
public sealed record SdlcArtifactPreview(string Content, string? ContentType = null, string? Base64 = null);
public static class SdlcReport {
 /// <summary>
 /// Keeps each value inside one table cell: null becomes an em dash, pipes are escaped and line
 /// breaks become spaces. For example, "a|b" plus a newline and "c" renders as a\|b c.
 /// </summary>
 static string Cell(string? value)=>(value??"—").Replace("|","\\|").Replace("\r"," ").Replace("\n"," ");
 /// <summary>
 /// Refuses to overwrite a report.md that is a reparse point. Read turns project, IO and access
 /// failures into a warning line and an empty list, so the report is still written with the gap
 /// stated.
 /// </summary>
 public static void Write(string root,SdlcProject project){var service=new SdlcProjectService(TimeProvider.System);var folder=Path.Combine(root,"sdlc",project.Slug);var path=Path.Combine(folder,"report.md");if(File.Exists(path)&&File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))throw new SdlcProjectException("Report cannot follow symbolic links.");var warnings=new List<string>();IReadOnlyList<T> Read<T>(Func<IReadOnlyList<T>> read,string kind){try{return read();}catch(Exception ex)when(ex is SdlcProjectException or IOException or UnauthorizedAccessException){warnings.Add(kind+" could not be read; their absence below does not prove there are none. Restore the invalid or inaccessible record before approval.");return [];}}
 var sb=new System.Text.StringBuilder($"# {Cell(project.Name)} · project report\n\n- Planned delivery: {project.Delivery:yyyy-MM-dd HH:mm zzz}\n- Project manager: {Cell(project.Manager)}\n\n");
 sb.Append("| Stage | Planned finish | Actual finish | Variance hours | Status | Approvers | Outputs |\n|---|---|---|---:|---|---|---|\n");
 // Planned finish is the last instant of the planned date in the delivery's offset. Variance is
 // actual minus planned in hours, shown with one decimal in invariant culture. Finishing at noon
 // on the next day gives 12.0, finishing early gives a negative value, and an unfinished stage
 // shows a dash.
 foreach(var stage in project.Stages){var planned=new DateTimeOffset(stage.PlannedFinish.ToDateTime(TimeOnly.MaxValue),project.Delivery.Offset);var variance=stage.FinishedAt==null?"—":((stage.FinishedAt.Value-planned).TotalHours).ToString("0.0",CultureInfo.InvariantCulture);sb.Append($"| [{Cell(stage.Name)}](#stage-{stage.Key}) | {stage.PlannedFinish:yyyy-MM-dd} | {stage.FinishedAt?.ToString("yyyy-MM-dd HH:mm zzz",CultureInfo.InvariantCulture)??"—"} | {variance} | {stage.Status} | {Cell(string.Join(", ",stage.SignOffs.Select(s=>s.By)))} | {Cell(stage.Document)} |\n");}
 // Work items and bugs are read before warnings are appended, so failures are listed above the
 // tables. Schedule history is included only if it exists, is not a reparse point and is at most
 // 512 KiB. The report goes to a uniquely named temp file that is moved over report.md, and the
 // finally block deletes the temp file if it is left behind.
 var items=Read(()=>service.ListWorkItems(root,project.Slug),"Work items");var bugs=Read(()=>service.ListBugs(root,project.Slug),"Bugs");if(warnings.Count>0)sb.Append("\n## Data warnings\n\n").AppendJoin("\n",warnings.Select(warning=>"- "+warning)).Append('\n');sb.Append("\n## Work items\n\n| Item | Title | Status | Owner | Branch | PR |\n|---|---|---|---|---|---|\n");foreach(var item in items)sb.Append($"| {item.Id} | {Cell(item.Title)} | {item.Status} | {Cell(item.Owner)} | {Cell(item.Branch)} | {Cell(item.Pr)} |\n");sb.Append("\n## Bugs\n\n| Bug | Title | Found in | Severity | Status | Owner | Proving test |\n|---|---|---|---|---|---|---|\n");foreach(var bug in bugs)sb.Append($"| {bug.Id} | {Cell(bug.Title)} | {bug.FoundIn} | {bug.Severity} | {bug.Status} | {Cell(bug.Owner)} | {Cell(bug.ProvingTest)} |\n");foreach(var stage in project.Stages){sb.Append($"\n## Stage {stage.Key}\n\n### {Cell(stage.Name)}\n\n");sb.Append($"- Owner: {Cell(stage.Owner)}\n- Status: {stage.Status}\n- Artifacts: {SdlcProjectFolder.StageFolder(project,stage)}/{stage.Document}\n");foreach(var sign in stage.SignOffs)sb.Append($"- Approved: {Cell(sign.By)} · {sign.At:yyyy-MM-dd HH:mm zzz} · commit {Cell(sign.Commit)} · {Cell(sign.CommitState)}\n");foreach(var criterion in stage.Acceptance)sb.Append($"- [{(criterion.Met?"x":" ")}] {Cell(criterion.Text)} · {Cell(criterion.Evidence)}\n");}var history=Path.Combine(folder,"schedule-history.md");if(File.Exists(history)&&!File.GetAttributes(history).HasFlag(FileAttributes.ReparsePoint)&&new FileInfo(history).Length<=512*1024)sb.Append("\n## Schedule changes\n\n").Append(File.ReadAllText(history));var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temp,sb.ToString());File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
}
