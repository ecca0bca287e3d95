namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>Startup-time inference route selection for the local Worker.</summary>
public static class WorkerInferenceModePolicy
{
    public const string DirectDevelopmentConfigurationKey = "WorkerDevelopment:DirectInference";

    /// <summary>CloudManaged is the default; DirectDevelopment is Development-only.</summary>
    public static WorkerInferenceMode Resolve(
        bool isDevelopmentEnvironment,
        bool cloudGatewayEnabled,
        bool directDevelopmentRequested)
    {
        if (directDevelopmentRequested && !isDevelopmentEnvironment)
        {
            throw new InvalidOperationException(
                "Direct Worker inference is permitted only in the Development environment.");
        }

        // Never allow an ambiguous / contradictory execution route.
        if (directDevelopmentRequested && cloudGatewayEnabled)
        {
            throw new InvalidOperationException(
                $"Direct Worker inference requires CloudGateway:Enabled=false to prevent ambiguous routing.");
        }

        if (!directDevelopmentRequested && !cloudGatewayEnabled)
        {
            // A bare local Worker is a /health host only. It may not silently
            // contact an LLM provider directly.
            throw new InvalidOperationException(
                "The Worker requires CloudGateway:Enabled=true unless explicit Development direct inference is enabled.");
        }

        return directDevelopmentRequested
            ? WorkerInferenceMode.DirectDevelopment
            : WorkerInferenceMode.CloudManaged;
    }
}
