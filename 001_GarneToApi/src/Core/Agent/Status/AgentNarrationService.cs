/*
 * Turns agent status events, command runs and checkpoints into short first-person sentences for a
 * user. Describe prefers an event's own non-blank message. Only when that is blank does it pick a
 * fixed sentence by stage, and it hands context resolution, investigation and recovery to helpers
 * that read the event's string metadata. DescribeCommandExecution and DescribeCheckpoint build
 * their text from the given values alone, and no method keeps state between calls.
 */
using System.Linq;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Status;

public sealed class AgentNarrationService : IAgentNarrationService
{
    public string Describe(AgentStatusEvent statusEvent)
    {
        // A message that is not blank wins over every stage default, so callers that set Message
        // fully control the text; it is returned with surrounding whitespace trimmed.
        if (!string.IsNullOrWhiteSpace(statusEvent.Message))
        {
            return statusEvent.Message.Trim();
        }

        // Any stage value without its own arm gets the generic sentence in the last arm.
        return statusEvent.Stage switch
        {
            AgentStage.Received => "I received the request and I am preparing the run.",
            AgentStage.IntentDetection => "I am identifying what kind of task this request needs.",
            AgentStage.TaskClassification => "I am classifying the task before execution.",
            AgentStage.ContextResolution => DescribeContextResolution(statusEvent.Metadata),
            AgentStage.Investigation => DescribeInvestigation(statusEvent),
            AgentStage.Planning => "I am preparing a concrete implementation plan before generating edits.",
            AgentStage.PromptConstruction => "I am assembling the execution prompt and context.",
            AgentStage.LlmExecution => "I am generating the requested result from the selected context.",
            AgentStage.DiffGeneration => "I am converting the planned changes into reviewable diffs.",
            AgentStage.ApprovalRequired => "I prepared changes for review. Please approve them before I apply anything.",
            AgentStage.WaitingForApproval => "The diff is ready and I am waiting for your approval.",
            AgentStage.PatchApplication => "I am applying the approved edits.",
            AgentStage.Validation => "I am validating the changes before completing the task.",
            AgentStage.Build => "I am running the build to validate the changes.",
            AgentStage.Test => "I am running tests to validate the changes.",
            AgentStage.Recovery => DescribeRecovery(statusEvent.Metadata),
            AgentStage.Completed => "The task completed successfully.",
            AgentStage.Failed => "The task could not be completed.",
            AgentStage.Cancelled => "The task was cancelled.",
            _ => "I am processing the request."
        };
    }

    public string DescribeCommandExecution(AgentCommandExecutionEvent commandEvent)
    {
        // A null event still yields a neutral sentence instead of throwing.
        if (commandEvent is null)
        {
            return "Running a command.";
        }

        // Commands over 80 characters are cut: a 100-character command keeps its first 80
        // characters, loses any trailing spaces there and gains "...", so the shown text is at
        // most 83 characters.
        var command = (commandEvent.Command ?? string.Empty).Trim();
        if (command.Length > 80)
        {
            command = command.Substring(0, 80).TrimEnd() + "...";
        }

        // A missing status counts as running, and lowercasing lets "Failed" or "COMPLETED" match
        // the arms below; an unknown status is echoed in lowercase by the last arm.
        var status = (commandEvent.Status ?? "running").ToLowerInvariant();

        // The working directory and exit code appear only when present; a failed command without
        // an exit code uses the shorter form.
        return status switch
        {
            "running" when !string.IsNullOrWhiteSpace(commandEvent.WorkingDirectory)
                => $"Running: {command} in {commandEvent.WorkingDirectory}",
            "running" => $"Running: {command}",
            "completed" => $"Command completed: {command}",
            "failed" when commandEvent.ExitCode.HasValue
                => $"Command failed (exit code {commandEvent.ExitCode}): {command}",
            "failed" => $"Command failed: {command}",
            "cancelled" => $"Command cancelled: {command}",
            _ => $"Command {status}: {command}",
        };
    }

    public string DescribeCheckpoint(string checkpointId, IReadOnlyList<string>? changedFiles = null)
    {
        // Without an id only this fixed sentence is returned, even when changed files are given.
        if (string.IsNullOrWhiteSpace(checkpointId))
        {
            return "Checkpoint saved.";
        }

        // Example: five changed files give the first three names joined by commas plus " and 2
        // more"; exactly three files give just the three names.
        var fileCount = changedFiles?.Count ?? 0;
        if (fileCount > 0)
        {
            var names = string.Join(", ", (changedFiles ?? Array.Empty<string>()).Take(3));
            if (fileCount > 3)
            {
                names += $" and {fileCount - 3} more";
            }

            return $"Checkpoint saved — {fileCount} file(s) changed: {names}";
        }

        // With no changed files only the first eight characters of the id are shown; a shorter id
        // is shown whole, still followed by "...".
        return $"Checkpoint saved ({checkpointId[..Math.Min(checkpointId.Length, 8)]}...).";
    }

    private static string DescribeContextResolution(IReadOnlyDictionary<string, string> metadata)
    {
        // Both counts must be present and parse as integers; if only the selected count parses the
        // shorter second form is used, otherwise the plain sentence.
        if (TryReadInt(metadata, "candidateFileCount", out var candidateCount) &&
            TryReadInt(metadata, "selectedFileCount", out var selectedCount))
        {
            return $"I found {candidateCount} candidate files and selected {selectedCount} for deeper investigation.";
        }

        if (TryReadInt(metadata, "selectedFileCount", out var onlySelectedCount))
        {
            return $"I am locating the files that are most relevant to this request. {onlySelectedCount} file(s) are in scope.";
        }

        return "I am locating the files that are most relevant to this request.";
    }

    private static string DescribeInvestigation(AgentStatusEvent statusEvent)
    {
        // A tool start without a tool name falls through to the Finding check, which then fails,
        // and ends in the generic sentence.
        if (statusEvent.EventType == AgentStatusEventType.ToolStarted)
        {
            var toolName = Read(statusEvent.Metadata, "toolName");
            var relatedFilePath = statusEvent.RelatedFilePath;
            if (!string.IsNullOrWhiteSpace(toolName) && !string.IsNullOrWhiteSpace(relatedFilePath))
            {
                return $"I am using {toolName} to inspect {relatedFilePath}.";
            }

            if (!string.IsNullOrWhiteSpace(toolName))
            {
                return $"I am using {toolName} to inspect the workspace.";
            }
        }

        if (statusEvent.EventType == AgentStatusEventType.Finding)
        {
            var selectedFile = Read(statusEvent.Metadata, "selectedFile");
            var reason = Read(statusEvent.Metadata, "selectionReason");
            // Both the file and the reason are needed; the reason is inserted after "because"
            // exactly as given.
            if (!string.IsNullOrWhiteSpace(selectedFile) && !string.IsNullOrWhiteSpace(reason))
            {
                return $"I selected {selectedFile} for deeper inspection because {reason}.";
            }
        }

        return "I am inspecting the selected files before planning the change.";
    }

    private static string DescribeRecovery(IReadOnlyDictionary<string, string> metadata)
    {
        var failedStrategy = Read(metadata, "failedStrategy");
        var nextStrategy = Read(metadata, "nextStrategy");
        // Both strategy names are needed to describe the retry; otherwise the generic recovery
        // sentence is returned.
        if (!string.IsNullOrWhiteSpace(failedStrategy) && !string.IsNullOrWhiteSpace(nextStrategy))
        {
            return $"The previous step failed. I am retrying with {nextStrategy} after {failedStrategy} did not work.";
        }

        return "The previous step failed. I am attempting a safer recovery path.";
    }

    private static string? Read(IReadOnlyDictionary<string, string> metadata, string key)
    {
        // A missing key yields null, which every caller treats like a blank value.
        return metadata.TryGetValue(key, out var value) ? value : null;
    }

    private static bool TryReadInt(IReadOnlyDictionary<string, string> metadata, string key, out int value)
    {
        // The out value is 0 whenever the key is missing or the text does not parse, so callers
        // must check the return value before using it.
        value = 0;
        return metadata.TryGetValue(key, out var raw) &&
               int.TryParse(raw, out value);
    }
}
