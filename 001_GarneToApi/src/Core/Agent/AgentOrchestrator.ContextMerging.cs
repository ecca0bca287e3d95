/*
 * Folds code-retrieval chunks and LLM investigation results into an AgentIntent, turns
 * investigation evidence into a short root-cause preview, and derives clarification candidates, a
 * target file, a scope note and a workspace root. The two merge methods return a copy made with
 * `with`, so the caller's intent is left as it was. Sections and file paths are de-duplicated
 * case-insensitively, keeping the first occurrence, so data already on the intent wins over newly
 * merged data. Most helpers are static; only ResolveExecutionWorkspaceRoot reads the
 * orchestrator's workspace accessor and repository index.
 */
using System.Net.Http;
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Observability;
using GarneTo.Api.Core.Repository;
using GarneTo.Cloud.ModelGateway;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
	/// <summary>
	/// Returns the intent as it is when retrieval found no chunks; otherwise only RelevantSections,
	/// and DiscoveredFiles if allowed, take new values.
	/// </summary>
	static GarneTo.Api.Core.Agent.Models.AgentIntent MergeRetrievalContext(
		GarneTo.Api.Core.Agent.Models.AgentIntent intent,
		CodebaseRetrievalResult retrieval,
		bool allowDiscoveredFiles)
	{
		if (retrieval.Chunks.Count == 0)
		{
			return intent;
		}

		// Each chunk becomes a section tagged with the retrieval mode; this projection is lazy and
		// runs only inside the merge below.
		var retrievedSections = retrieval.Chunks.Select(chunk => BuildRetrievalSection(
			chunk.Path,
			chunk.StartLine,
			chunk.EndLine,
			chunk.Score,
			chunk.Reason,
			chunk.Snippet,
			retrieval.Mode));

		// The key is path, start line, end line and purpose, compared ignoring case, so
		// "src/A.cs|10|20|fix" and "SRC/a.cs|10|20|Fix" collapse to whichever came first, and
		// intent sections come first.
		var mergedSections = intent.RelevantSections
			.Concat(retrievedSections)
			.GroupBy(section => $"{section.Path}|{section.StartLine}|{section.EndLine}|{section.Purpose}", StringComparer.OrdinalIgnoreCase)
			.Select(group => group.First())
			.ToArray();

		// NormalizePath can yield null, which OfType<string> drops; when allowDiscoveredFiles is
		// false the intent's list is kept unnormalized.
		var mergedDiscoveredFiles = (allowDiscoveredFiles
			? intent.DiscoveredFiles
				.Concat(retrieval.Chunks.Select(chunk => chunk.Path))
				.Select(ScopedSectionPathRules.NormalizePath)
				.OfType<string>()
				.Where(path => !string.IsNullOrWhiteSpace(path))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToArray()
			: intent.DiscoveredFiles);

		return intent with
		{
			SessionId = intent.SessionId,
			RelevantSections = mergedSections,
			DiscoveredFiles = mergedDiscoveredFiles,
			RootCauseSites = intent.RootCauseSites,
			DependencyImpact = intent.DependencyImpact,
			ImpactAnalysis = intent.ImpactAnalysis,
			Diagnostics = intent.Diagnostics,
			UseLocal = intent.UseLocal,
			HighRiskApprovalGranted = intent.HighRiskApprovalGranted,
			OperationBatchIndex = intent.OperationBatchIndex,
			OperationBatchTotal = intent.OperationBatchTotal,
			CurrentOperationBatch = intent.CurrentOperationBatch,
			PendingOperationCount = intent.PendingOperationCount,
			CanonicalEnvelope = intent.CanonicalEnvelope
		};
	}

	/// <summary>
	/// Returns the intent unchanged only when the investigation has no sections, no files and blank
	/// final content.
	/// </summary>
	static GarneTo.Api.Core.Agent.Models.AgentIntent MergeInvestigationContext(
		GarneTo.Api.Core.Agent.Models.AgentIntent intent,
		LlmInvestigationResult investigation)
	{
		if (investigation.Sections.Count == 0 &&
			investigation.Files.Count == 0 &&
			string.IsNullOrWhiteSpace(investigation.FinalContent))
		{
			return intent;
		}

		// Final content becomes a section only when it is non-blank and its kind is neither
		// direct_answer nor clarification_request, which compare ignoring case.
		var finalSections = string.IsNullOrWhiteSpace(investigation.FinalContent) ||
			string.Equals(investigation.FinalKind, "direct_answer", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(investigation.FinalKind, "clarification_request", StringComparison.OrdinalIgnoreCase)
			? Array.Empty<CodeContextSection>()
			: new[]
			{
				new CodeContextSection
				{
					Purpose = "llm_investigation_final",
					Content = investigation.FinalContent,
					Source = "llm_investigation"
				}
			};

		// This key uses only path and purpose, so two investigation sections of one file with the
		// same purpose but different line ranges keep just the first.
		var mergedSections = intent.RelevantSections
			.Concat(investigation.Sections)
			.Concat(finalSections)
			.GroupBy(section => $"{section.Path}|{section.Purpose}", StringComparer.OrdinalIgnoreCase)
			.Select(group => group.First())
			.ToArray();

		// Section paths also count as discovered files; a null path turns into an empty string and
		// is then filtered out.
		var mergedDiscoveredFiles = intent.DiscoveredFiles
			.Concat(investigation.Files)
			.Concat(investigation.Sections.Select(section => section.Path ?? string.Empty))
			.Select(ScopedSectionPathRules.NormalizePath)
			.OfType<string>()
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();

		return intent with
		{
			SessionId = intent.SessionId,
			RelevantSections = mergedSections,
			DiscoveredFiles = mergedDiscoveredFiles.Length > 0 ? mergedDiscoveredFiles : intent.DiscoveredFiles,
			RootCauseSites = intent.RootCauseSites,
			DependencyImpact = intent.DependencyImpact,
			ImpactAnalysis = intent.ImpactAnalysis,
			Diagnostics = intent.Diagnostics,
			UseLocal = intent.UseLocal,
			HighRiskApprovalGranted = intent.HighRiskApprovalGranted,
			OperationBatchIndex = intent.OperationBatchIndex,
			OperationBatchTotal = intent.OperationBatchTotal,
			CurrentOperationBatch = intent.CurrentOperationBatch,
			PendingOperationCount = intent.PendingOperationCount,
			CanonicalEnvelope = intent.CanonicalEnvelope
		};
	}

	/// <summary>
	/// Returns null when no finding, hypothesis or patch_proposal content is available, otherwise
	/// one formatted line, a bullet list, or in dev mode the technical detail.
	/// </summary>
	internal static string? BuildInvestigationRootCausePreview(
		LlmInvestigationResult investigation,
		GarneTo.Api.Core.Agent.Models.AgentIntent intent,
		string? objective = null,
		bool isDevMode = false,
		GarneTo.Api.Core.Agent.Models.TaskType? resolvedTaskType = default)
	{
		// Prefer validated evidence (grounded in actual file contents) over raw LLM guesses.
		var fallbackRootCause = investigation.ValidatedEvidence
			.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.Finding))?.Finding
			?? investigation.Evidence.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.Finding))?.Finding
			?? investigation.Hypotheses.FirstOrDefault(h => !string.IsNullOrWhiteSpace(h.Statement))?.Statement
			?? (string.Equals(investigation.FinalKind, "patch_proposal", StringComparison.OrdinalIgnoreCase) ? investigation.FinalContent : null);

		if (string.IsNullOrWhiteSpace(fallbackRootCause))
		{
			return null;
		}

		// Collect up to 5 distinct root-cause file paths from evidence, falling back to investigation sections.
		var rootCauseFiles = NormalizeDistinctReferenceables(
			investigation.ValidatedEvidence.Select(e => e.File)
				.Concat(investigation.Evidence.Select(e => e.File)), 5);

		// Sections are a fallback only when no evidence names a file, and they are capped at three
		// rather than five.
		if (rootCauseFiles.Length == 0)
		{
			rootCauseFiles = NormalizeDistinctReferenceables(
				investigation.Sections.Select(s => s.Path), 3);
		}

		// Build a primary phrase citing all root-cause files, e.g. "`Banking.Console/Top/Runner.cs`" or
		// "`IN.cs`, `OUT.cs`, `TOP.cs`" when the cause lives in multiple files.
		var rootCauseFileList = rootCauseFiles.Length > 0
			? string.Join(", ", rootCauseFiles.Select(f => $"`{f}`"))
			: (NormalizePath(intent.TargetPath) is { Length: > 0 } tp ? $"`{tp}`" : "the identified file");

		// Build a bulleted block of all validated evidence findings, preferring validated evidence.
		var evidenceBullets = investigation.ValidatedEvidence
			.Concat(investigation.Evidence)
			.Where(e => !string.IsNullOrWhiteSpace(e.Finding))
			.Select(e => (File: NormalizePath(e.File) ?? string.Empty, Finding: e.Finding!.Trim()))
			.DistinctBy(e => string.IsNullOrWhiteSpace(e.File) ? e.Finding : e.File, StringComparer.OrdinalIgnoreCase)
			.Take(5)
			.ToArray();

		// When multiple distinct evidence entries exist, list each one on its own line.
		// Otherwise fall back to the single-line format.
		string proposedChange;
		// The bullets keep one entry per file, or per finding when the file is blank, with
		// validated evidence first; so two findings in one file yield a single bullet.
		if (evidenceBullets.Length > 1)
		{
			var bulletLines = string.Join("\n", evidenceBullets.Select(e =>
				string.IsNullOrWhiteSpace(e.File) ? $"- {e.Finding}" : $"- `{e.File}` — {e.Finding}"));
			proposedChange = bulletLines;
		}
		else
		{
			// With no bullets the fallback text is used without a file, e.g. finding "null check
			// missing" and file list "`A.cs`" gives "`A.cs` — null check missing".
			var primaryEvidence = evidenceBullets.Length == 1
				? evidenceBullets[0]
				: (File: string.Empty, Finding: fallbackRootCause.Trim());

			var primaryPhrase = string.IsNullOrWhiteSpace(primaryEvidence.File)
				? rootCauseFileList
				: $"`{primaryEvidence.File}`";

			// Only prefix the finding with a file reference when one is known.
			proposedChange = rootCauseFiles.Length > 0 || NormalizePath(intent.TargetPath) is { Length: > 0 }
				? $"{primaryPhrase} — {primaryEvidence.Finding}"
				: primaryEvidence.Finding;
		}

		// In dev mode a non-empty technical detail replaces the preview built above rather than
		// being added to it.
		var rootCauseTechnicalDetail = isDevMode ? BuildRootCauseTechnicalDetail(investigation) : null;
		return !string.IsNullOrWhiteSpace(rootCauseTechnicalDetail)
			? rootCauseTechnicalDetail
			: proposedChange;
	}

	/// <summary>
	/// Keeps the first entry per normalized file, at most three, and needs both a file and a
	/// finding on each entry.
	/// </summary>
	static string? BuildRootCauseTechnicalDetail(LlmInvestigationResult investigation)
	{
		var entries = investigation.ValidatedEvidence
			.Concat(investigation.Evidence)
			.Where(e => !string.IsNullOrWhiteSpace(e.File) && !string.IsNullOrWhiteSpace(e.Finding))
			.GroupBy(e => NormalizePath(e.File), StringComparer.OrdinalIgnoreCase)
			.Select(group => group.First())
			.Take(3)
			.Select(e =>
			{
				var file = NormalizePath(e.File) ?? e.File;
				// With file A.cs, start 10 and end 20 the anchor is "A.cs:10-20"; an end not above
				// the start gives "A.cs:10", and a start of 0 gives just "A.cs".
				var anchor = e.StartLine > 0
					? (e.EndLine is > 0 and var end && end > e.StartLine ? $"{file}:{e.StartLine}-{end}" : $"{file}:{e.StartLine}")
					: file;
				var category = string.IsNullOrWhiteSpace(e.Category) ? string.Empty : $" [{e.Category}]";
				return $"- {anchor}{category}: {e.Finding!.Trim()}";
			})
			.ToArray();

		return entries.Length == 0 ? null : string.Join("\n", entries);
	}

	/// <summary>
	/// Order is section paths, discovered files, scope files and then the target path, so the first
	/// spelling of each path survives de-duplication.
	/// </summary>
	static IReadOnlyList<string> BuildClarificationCandidateFiles(
		GarneTo.Api.Core.Agent.Models.AgentIntent intent,
		GarneTo.Api.Core.Agent.Models.AgentScopeDecision scopeDecision)
	{
		return intent.RelevantSections
			.Select(section => section.Path)
			.Concat(intent.DiscoveredFiles)
			.Concat(scopeDecision.Files)
			.Append(intent.TargetPath)
			.Select(ScopedSectionPathRules.NormalizePath)
			.OfType<string>()
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}

	/// <summary>
	/// An explicit target path is returned raw; otherwise a single distinct section path wins, then
	/// a single candidate, else null.
	/// </summary>
	static string? ResolveClarificationTargetPath(
		GarneTo.Api.Core.Agent.Models.AgentIntent intent,
		IReadOnlyList<string> candidateFiles)
	{
		if (!string.IsNullOrWhiteSpace(intent.TargetPath))
		{
			return intent.TargetPath;
		}

		var sectionPaths = intent.RelevantSections
			.Select(section => ScopedSectionPathRules.NormalizePath(section.Path))
			.OfType<string>()
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();

		if (sectionPaths.Length == 1)
		{
			return sectionPaths[0];
		}

		return candidateFiles.Count == 1 ? candidateFiles[0] : null;
	}

	static string AppendScopeSelectionDisclosure(
		string message,
		bool hadExplicitClientScope,
		GarneTo.Api.Core.Agent.Models.AgentScopeDecision scopeDecision,
		IReadOnlyList<string> changedFiles)
	{
		var normalizedMessage = string.IsNullOrWhiteSpace(message)
			? "I prepared changes but have not written them yet."
			: message.Trim();

		// && binds tighter than ||, so the message stays as it is when the client gave scope or
		// when neither list holds exactly one file.
		if (hadExplicitClientScope || scopeDecision.Files.Count != 1 && changedFiles.Count != 1)
		{
			return normalizedMessage;
		}

		// The scope decision's single file takes precedence over the single changed file.
		var selectedFile = scopeDecision.Files.Count == 1 ? scopeDecision.Files[0] : changedFiles[0];
		if (string.IsNullOrWhiteSpace(selectedFile) ||
			normalizedMessage.Contains("Selected target file:", StringComparison.OrdinalIgnoreCase))
		{
			return normalizedMessage;
		}

		return $"{normalizedMessage}{Environment.NewLine}{Environment.NewLine}Selected target file: {selectedFile}{Environment.NewLine}Selection reason: resolved by canonical workspace discovery from the request scope.";
	}

	/// <summary>
	/// Any one of the four path sources being non-blank counts as explicit scope.
	/// </summary>
	static bool HasExplicitClientScope(GarneTo.Api.Contracts.AgentRequest request)
	{
		return !string.IsNullOrWhiteSpace(request.TargetPath)
			|| request.RelevantSections.Any(section => !string.IsNullOrWhiteSpace(section.Path))
			|| request.Steps.Any(step => !string.IsNullOrWhiteSpace(step.TargetPath))
			|| !string.IsNullOrWhiteSpace(request.Context?.IdeAction?.TargetPath);
	}

	static bool HasApprovedClarification(GarneTo.Api.Contracts.AgentRequest request)
	{
		// Both inputs are searched as one string, so a marker in either one approves, matched as a
		// case-insensitive substring.
		var combined = request.Input + "\n" + request.OriginalInput;
		return combined.Contains("User clarification decision: Yes", StringComparison.OrdinalIgnoreCase)
			|| combined.Contains("Clarification approved:", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Precedence is the request's workspace root, then the accessor's current root, then the
	/// repository index root, then a root inferred from paths.
	/// </summary>
	private string? ResolveExecutionWorkspaceRoot(GarneTo.Api.Contracts.AgentRequest request, GarneTo.Api.Core.Agent.Models.AgentIntent intent)
	{
		if (!string.IsNullOrWhiteSpace(request.Context.WorkspaceRoot))
		{
			return request.Context.WorkspaceRoot;
		}

		if (!string.IsNullOrWhiteSpace(_workspaceExecutionContextAccessor.CurrentWorkspaceRoot))
		{
			return _workspaceExecutionContextAccessor.CurrentWorkspaceRoot;
		}

		var repoRoot = _repositoryIndexService?.GetSnapshot().RootPath;
		if (!string.IsNullOrWhiteSpace(repoRoot))
		{
			return repoRoot;
		}

		// Request values come before intent values, and only rooted paths are used; relative ones
		// are skipped.
		var candidateValues = new[]
		{
			request.TargetPath,
			intent.TargetPath,
			request.Context.IdeAction?.TargetPath,
			intent.IdeAction?.TargetPath
		}
			.Concat(request.RelevantSections.Select(section => section.Path))
			.Concat(intent.RelevantSections.Select(section => section.Path))
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.Cast<string>();

		foreach (var candidate in candidateValues)
		{
			if (!Path.IsPathRooted(candidate))
			{
				continue;
			}

			var normalized = Path.GetFullPath(candidate);
			if (File.Exists(normalized))
			{
				return Path.GetDirectoryName(normalized);
			}

			if (Directory.Exists(normalized))
			{
				return normalized;
			}

			// A path that exists neither as file nor as directory still yields its parent, so the
			// first rooted candidate with a parent decides.
			var containingDirectory = Path.GetDirectoryName(normalized);
			if (!string.IsNullOrWhiteSpace(containingDirectory))
			{
				return containingDirectory;
			}
		}

		return null;
	}

	/// <summary>
	/// A blank workspace root makes this return true without touching the disk.
	/// </summary>
	internal static bool IsFolderOnDisk(string workspaceRoot, string relativeFolder)
		=> string.IsNullOrWhiteSpace(workspaceRoot) || Directory.Exists(Path.Combine(workspaceRoot, relativeFolder));
}
