/*
 * Classifies an objective, a task type and an intent kind into a task domain. TaskDomainIntent,
 * declared alongside, has Unknown as its zero value.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface ITaskDomainClassifier
{
    TaskDomainClassification Classify(string? objective, TaskType taskType, string? intentKind);
}

public enum TaskDomainIntent
{
    Unknown,
    UiChange,
    BackendApiChange,
    DatabaseChange,
    TestChange,
    ConfigChange,
    DocumentationChange,
    DevOpsChange,
    CrossCuttingChange,
    RepoAnalysis
}
