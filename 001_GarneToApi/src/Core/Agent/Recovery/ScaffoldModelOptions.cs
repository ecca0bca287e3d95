namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Configuration for the incremental application generator's model.
/// Bound from the "IncrementalScaffold" configuration section.
/// </summary>
public sealed class ScaffoldModelOptions
{
    /// <summary>
    /// Must match the configuration section name the options are bound from.
    /// </summary>
    public const string SectionName = "IncrementalScaffold";

    /// <summary>
    /// The ModelCatalog entry whose resolved deployment generates scaffold files.
    /// </summary>
    public string GenerationModel { get; set; } = "deepseek-reasoning";
}
