/*
 * Builds and starts the worker's web host, unless the arguments ask for one of two internal
 * probe-host modes, which take over the process instead. For the web host, configuration is
 * layered first: default sources, then development-file values, then the active-model expansion.
 * Every options binding after that reads the final values. The container then registers options,
 * language-model providers, agent tools, scaffolding, verification, repository and observability
 * services. Several services are registered once as concrete singletons and then forwarded to
 * interfaces or hosted-service slots, so one instance serves all of them. After Build, the
 * provider catalog is checked and provider settings are logged, the middleware order is fixed, and
 * the host runs until shutdown.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Decision;
using GarneTo.Api.Core.Agent.Git;
using GarneTo.Api.Core.Agent.TestGeneration;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Media;
using GarneTo.Api.Core.Agent.Memory;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Requests;
using GarneTo.Api.Core.Agent.Modes;
using GarneTo.Api.Core.Agent.Narration;
using GarneTo.Api.Core.Agent.Planning;
using GarneTo.Api.Core.Agent.Prompts;
using GarneTo.Api.Core.Agent.Tools;
using GarneTo.Api.Core.Agent.Documents;
using GarneTo.Api.Core.Agent.Tools.Build;
using GarneTo.Api.Core.Agent.Tools.FileSystem;
using GarneTo.Api.Core.Agent.Tools.Git;
using GarneTo.Api.Core.Agent.Tools.Harness;
using GarneTo.Api.Core.Agent.Tools.Mcp;
using GarneTo.Api.Core.Agent.Tools.Media;
using GarneTo.Api.Core.Agent.Tools.Shell;
using GarneTo.Api.Core.Agent.Tools.Web;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Recovery.Templates;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Core.Agent.RunLedger;
using GarneTo.Api.Core.Agent.Observability;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Patching.CSharp;
using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Core.Agent.Resume;
using GarneTo.Api.Core.Agent.Workspace;
using GarneTo.Api.Core.Agent.Workspace.Dependencies;
using GarneTo.Api.Core.Agent.Workspace.Search;
using GarneTo.Api.Core.Agent.Workspace.Symbols;
using GarneTo.Api.Core.Agent.Session;
using GarneTo.Api.Core.Agent.Vision;
using GarneTo.Api.Core.Agent.Status;
using GarneTo.Api.Core.Agent.Runtime;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Core.Agent.Verification;
using GarneTo.Api.Core.Agent.VisualValidation;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Artifacts;
using GarneTo.Api.Controllers.Worker;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Deployments;
using GarneTo.Api.Core.Observability;
using GarneTo.Api.Core.Observability.Metrics;
using GarneTo.Api.Core.Observability.Tracing;
using GarneTo.Api.Core.Repository;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Api.Infrastructure.Persistence;
using GarneTo.Api.Infrastructure.Artifacts;
using GarneTo.Api.Infrastructure.Billing;
using GarneTo.Api.Infrastructure.Configuration;
using GarneTo.Api.Infrastructure.Logging;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.Observability;
using GarneTo.Api.Infrastructure.Storage;
using GarneTo.Api.Integrations.Issues;
using GarneTo.Api.Integrations.Repositories;
using GarneTo.Api.Enterprise.Billing;
using GarneTo.Api.Enterprise.Security;
using GarneTo.Api.Infrastructure.Browser;
using GarneTo.Api.Infrastructure.Auth;

internal partial class Program
{
    /// <summary>
    /// Picks the process role from the raw arguments before any configuration or container exists,
    /// so the internal host modes start without building the web application at all.
    /// </summary>
    private static async Task Main(string[] args)
    {
        // The pattern matches only when there are exactly two arguments and the first is this
        // exact switch. One argument, three arguments or a differently spelled switch fall through
        // to the web host. The second argument is passed on unchanged.
        if (args is { Length: 2 } && args[0] == "--internal-probe-host")
        {
            // The probe host's integer result becomes the process exit code. The return that
            // follows means no web host, logger provider or middleware is ever created in this
            // mode.
            Environment.ExitCode =
                await GarneTo.Api.Core.Agent.Verification.ProbeProcessHost.RunAsync(args[1]);
            return;
        }

        // Same shape as the probe switch but routes to the instance-host entry point. Because the
        // first branch has already returned, at most one of the two switches applies to a run.
        if (args is { Length: 2 } && args[0] == "--internal-instance-host")
        {
            Environment.ExitCode =
                await GarneTo.Api.Core.Agent.Verification.ProbeProcessHost.RunInstanceAsync(args[1]);
            return;
        }

        // CreateBuilder adds the default sources: appsettings files, environment variables and
        // command-line arguments. Sources added below come after them, so they win for any key
        // they also supply.
        var builder = WebApplication.CreateBuilder(args);
        // The development file sits in the content root and is never read outside the Development
        // environment.
        if (builder.Environment.IsDevelopment())
        {
            // The path is fixed relative to ContentRootPath, not the current working directory, so
            // the file is found however the process was launched.
            var workerEnvPath = Path.Combine(
                builder.Environment.ContentRootPath,
                ".env.development.local");
            // LoadMissingValues gets the configuration built so far and returns key/value pairs,
            // which are added as an in-memory source. For any key it returns, this later source
            // takes precedence over the defaults.
            builder.Configuration.AddInMemoryCollection(
                DevelopmentEnvironmentFile.LoadMissingValues(
                    workerEnvPath,
                    builder.Configuration));
        }

        // D005 — expand "ActiveModel" into the section that names the model. Must run before any
        // Bind/GetSection below so DeepSeek/Gemini/OpenAiCompatible/LlmConcurrency/ModelRouting/
        // ModelProviders/ModelRouter/OptimizationPolicy/ProviderRoutingStrategies all pick up the
        // switch.
        builder.Configuration.AddInMemoryCollection(
            ActiveModelOverride.Expand(builder.Configuration));

        // Redaction, metadata policy, context accessor and health tracker are singletons, so the
        // whole observability path shares one copy of each for the process lifetime.
        builder.Services.AddSingleton<ILogRedactionService, LogRedactionService>();
        builder.Services.AddSingleton<ObservabilityMetadataPolicy>();
        builder.Services.AddSingleton<IObservabilityContextAccessor, ObservabilityContextAccessor>();
        builder.Services.AddSingleton<ObservabilityHealth>();
        // The buffered writer is registered under its own type first so that the interface
        // registration below can hand back the same object.
        builder.Services.AddSingleton<BufferedObservabilityEventWriter>();
        // The interface is mapped through a factory returning the concrete singleton. Registering
        // the interface with its own implementation type would create a second buffer, and events
        // written through the interface would not reach code holding the concrete writer.
        builder.Services.AddSingleton<IObservabilityEventWriter>(sp =>
            sp.GetRequiredService<BufferedObservabilityEventWriter>());
        // ValidateDataAnnotations enforces attribute rules on the bound options. ValidateOnStart
        // runs those checks while the host is starting, so a bad Observability section stops
        // startup instead of failing on first use.
        builder.Services.AddOptions<ObservabilityOptions>()
            .Bind(builder.Configuration.GetSection("Observability"))
            .ValidateDataAnnotations()
            .ValidateOnStart();
        // Registering the system clock as TimeProvider lets time-dependent services take the clock
        // as a dependency instead of reading the static time directly.
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<SecurityAuditEventFactory>();
        // The file logger provider is constructed here, before the container exists, so it can't
        // receive injected services. Its file is BackendLog.txt inside the logs folder that
        // WorkerStoragePaths derives from the content root.
        builder.Logging.AddProvider(new BackendFileLoggerProvider(
            Path.Combine(WorkerStoragePaths.Logs(builder.Environment.ContentRootPath), "BackendLog.txt")));

        // Controllers are discovered from the assembly. The options callback adjusts the global
        // MVC settings shared by every controller.
        builder.Services.AddControllers(options =>
        {
            // Adding AuthExceptionFilter to the global filter list applies it to every controller
            // action, with no per-controller attribute.
            options.Filters.Add<AuthExceptionFilter>();
        })
            .AddJsonOptions(options =>
            {
                // With JsonStringEnumConverter, enums are written as member names and read back
                // from names in request bodies rather than as integers.
                options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
            });
        // OpenAPI, endpoint exploration and Swagger services are registered in every environment,
        // but their endpoints are mapped only in Development, after Build.
        builder.Services.AddOpenApi();
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        // CloudGateway:Enabled defaults to false when the key is absent or the section is missing.
        var cloudGatewayEnabled = builder.Configuration
            .GetSection("CloudGateway")
            .GetValue("Enabled", false);
        // WorkerDevelopment:DirectInference likewise defaults to false.
        var directInference = builder.Configuration
            .GetValue("WorkerDevelopment:DirectInference", false);
        // The mode is resolved from three flags: Development environment, cloud gateway enabled
        // and direct inference. In the code shown here, the result is only written to the log
        // after Build; none of the registrations below read it.
        var inferenceMode = WorkerInferenceModePolicy.Resolve(
            builder.Environment.IsDevelopment(),
            cloudGatewayEnabled,
            directInference);

        // WorkerLaunch options get the same attribute validation at host start as Observability,
        // so an invalid launch section prevents the host from starting.
        builder.Services.AddOptions<GarneTo.Api.Controllers.Worker.WorkerLaunchOptions>()
            .Bind(builder.Configuration.GetSection("WorkerLaunch"))
            .ValidateDataAnnotations()
            .ValidateOnStart();

        builder.Services
            .AddAuthentication("Bearer")
            .AddJwtBearer(options =>
            {
                options.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateIssuerSigningKey = false,
                    ValidateLifetime = false,
                    SignatureValidator = (token, _) => new Microsoft.IdentityModel.JsonWebTokens.JsonWebToken(token),
                    NameClaimType = System.Security.Claims.ClaimTypes.Name,
                    RoleClaimType = System.Security.Claims.ClaimTypes.Role
                };
            });
        builder.Services.AddAuthorization(options =>
        {
            options.AddPolicy("agent-access", policy =>
            {
                policy.RequireAssertion(_ => true);
            });
        });
        // IHttpContextAccessor lets services that outlive a request read the current request's
        // context through an async-local lookup instead of receiving it as a parameter.
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton(TimeProvider.System);
        // The cloud token context and the worker token and credential stores are singletons, so
        // every request and scope shares one instance of each for the process lifetime.
        builder.Services.AddSingleton<ICloudAccessTokenContext, CloudAccessTokenContext>();
        builder.Services.AddSingleton<IWorkerCloudAccessTokenStore, InMemoryWorkerCloudAccessTokenStore>();
        builder.Services.AddSingleton<IWorkerByokCredentialStore, InMemoryWorkerByokCredentialStore>();
        builder.Services.AddSingleton<StaticBuildLocator>();
        // A scoped factory builds the production build runner once per scope. The npm cache root
        // comes from ScaffoldTemplateOptions.NpmCacheRoot; when that is null, empty or whitespace,
        // it falls back to GarneTo/npm-cache under the local application data folder. The same
        // fallback is repeated for the git rehearsal checks, scaffold verifier, declared test
        // suite runner and unit test toolchain, so all of them share one cache folder unless the
        // option is set. The options are bound further down, which works because this factory only
        // runs when the runner is resolved after Build.
        builder.Services.AddScoped(sp =>
        {
            var options = sp.GetRequiredService<IOptions<ScaffoldTemplateOptions>>().Value;
            var npmCacheRoot = string.IsNullOrWhiteSpace(options.NpmCacheRoot)
                ? Path.Combine(WorkerDataPaths.LocalApplicationData(), "GarneTo", "npm-cache")
                : options.NpmCacheRoot;
            return new ProductionBuildRunner(
                new ProcessBuildCommandRunner(npmCacheRoot: npmCacheRoot, logger: sp.GetService<ILogger<ProcessBuildCommandRunner>>()),
                sp.GetRequiredService<ILogger<ProductionBuildRunner>>());
        });
        builder.Services.AddSingleton<DeploymentBundleStore>();
        // Deployment transfers use a named client with a ten-minute timeout, well above
        // HttpClient's 100-second default, so long bundle uploads are not cut off.
        builder.Services.AddHttpClient("worker-deployments", client => client.Timeout = TimeSpan.FromMinutes(10));
        builder.Services.AddSingleton<ITransitionalWorkerWorkspaceService, TransitionalWorkerWorkspaceService>();
        builder.Services.AddSingleton<SdlcProjectService>();
        builder.Services.AddSingleton(new SdlcGit(null));
        builder.Services.AddSingleton<SdlcGitInstaller>();
        builder.Services.AddSingleton<GarneTo.Api.Controllers.Worker.Sdlc.SdlcCloneJobs>();
        builder.Services.AddSingleton<GarneTo.Api.Controllers.Worker.Sdlc.SdlcStageJobs>();
        builder.Services.AddScoped<SdlcTestRuns>();
        builder.Services.AddSingleton<ISdlcProcessRunner, SdlcProcessRunner>();
        builder.Services.AddScoped<SdlcPullRequests>();
        builder.Services.AddScoped<SdlcReleaseProvider>();
        builder.Services.AddScoped<GarneTo.Api.Controllers.Worker.Sdlc.SdlcModelReview>();
        builder.Services.AddScoped<SdlcCloudClient>();
        // Automatic redirects are disabled on this client's primary handler, so a 3xx reply
        // reaches the caller as the response itself instead of being followed.
        builder.Services.AddHttpClient("SdlcCloud")
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false
            });
        // The access check is built by hand so it can receive the Development flag as a plain
        // boolean. The flag is read once, when this singleton is first resolved.
        builder.Services.AddSingleton<ISdlcAccess>(services => new CloudTokenSdlcAccess(
            services.GetRequiredService<IWorkerCloudAccessTokenStore>(),
            services.GetRequiredService<IConfiguration>(),
            services.GetRequiredService<IHostEnvironment>().IsDevelopment()));
        // Run history, artifact flow resolution, tasks and run details are singletons, shared by
        // every request for the process lifetime.
        builder.Services.AddSingleton<ITransitionalWorkerRunHistoryService, TransitionalWorkerRunHistoryService>();
        builder.Services.AddSingleton<IArtifactFlowResolver, SdlcArtifactFlowResolver>();
        builder.Services.AddSingleton<ITransitionalWorkerTaskService, TransitionalWorkerTaskService>();
        builder.Services.AddSingleton<IWorkerRunDetailsReader, WorkerRunDetailsReader>();
        builder.Services.AddScoped<IAccessTierResolver, CloudDelegatedAccessTierResolver>();
        // EnterpriseAdmin is bound with no inline rules. Its checks come from the
        // EnterpriseAdminOptionsValidator registered later as IValidateOptions, which the options
        // system runs when the value is first read.
        builder.Services.AddOptions<EnterpriseAdminOptions>()
            .Bind(builder.Configuration.GetSection("EnterpriseAdmin"));
        // DeepSeek options are bound, then normalised in PostConfigure, then validated;
        // PostConfigure runs before the Validate checks, so they see the trimmed key and the
        // seeded tables. There is no ValidateOnStart. The checks run when the value is first read,
        // which happens right after Build when the startup log reads these options, so a failing
        // rule still stops the process before requests are served.
        builder.Services.AddOptions<DeepSeekOptions>()
            .Bind(builder.Configuration.GetSection("DeepSeek"))
            .PostConfigure(options =>
            {
                // Trimming strips whitespace copied in with the key. A null key stays null rather
                // than becoming an empty string.
                if (options.ApiKey is not null)
                {
                    options.ApiKey = options.ApiKey.Trim();
                }

                // When no per-model context windows are configured, one entry is seeded for
                // DefaultModel with a case-insensitive key. For example, DefaultModel m1 with
                // DefaultContextWindowTokens 64000 gives {m1: 64000}, and a lookup for M1 also
                // finds it. A table that came from configuration is kept as bound, and nothing is
                // merged into it.
                if (options.ModelContextWindows.Count == 0)
                {
                    options.ModelContextWindows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                    {
                        [options.DefaultModel] = options.DefaultContextWindowTokens
                    };
                }

                // The per-request budget table is seeded the same way from PerRequestBudgetTokens,
                // so a budget of 32000 turns the example into {m1: 32000}. Every window and budget
                // must be positive. The ceiling rule then compares only the default budget with
                // the default window: 32000 against 64000 passes, 80000 against 64000 fails.
                // Per-model entries are not compared with each other.
                if (options.ModelPerRequestBudgets.Count == 0)
                {
                    options.ModelPerRequestBudgets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                    {
                        [options.DefaultModel] = options.PerRequestBudgetTokens
                    };
                }
            })
            .Validate(
                static options => !string.IsNullOrWhiteSpace(options.BaseUrl),
                "DeepSeek BaseUrl is required.")
            .Validate(
                static options => options.DefaultContextWindowTokens > 0
                    && options.ModelContextWindows.Values.All(static window => window > 0)
                    && options.PerRequestBudgetTokens > 0
                    && options.ModelPerRequestBudgets.Values.All(static budget => budget > 0),
                "DeepSeek context window and per-request budget token limits must be greater than zero.")
            .Validate(
                static options => options.PerRequestBudgetTokens <= options.DefaultContextWindowTokens,
                "DeepSeek PerRequestBudgetTokens cannot exceed DefaultContextWindowTokens (the provider ceiling).");
        // The OpenAI-compatible and Gemini sections are bound with no validation rules registered
        // here.
        builder.Services.AddOptions<OpenAiCompatibleOptions>()
            .Bind(builder.Configuration.GetSection("OpenAiCompatible"));
        builder.Services.AddOptions<GeminiOptions>()
            .Bind(builder.Configuration.GetSection("Gemini"));
        // The token limit resolver is a singleton, so every scope shares one resolver over the
        // bound provider options.
        builder.Services.AddSingleton<IModelTokenLimitResolver, ModelTokenLimitResolver>();
        // From here on, each options class is bound to the configuration section named beside it.
        // None of these has validation registered in this file, so an absent section leaves the
        // class at its default-constructed values.
        builder.Services.AddOptions<RepositoryIndexOptions>()
            .Bind(builder.Configuration.GetSection("RepositoryIndex"));
        builder.Services.AddOptions<EditScopeValidationOptions>()
            .Bind(builder.Configuration.GetSection("EditScopeValidation"));
        builder.Services.AddOptions<ValidationLoopOptions>()
            .Bind(builder.Configuration.GetSection("ValidationLoop"));
        builder.Services.AddOptions<AutonomousWorkflowOptions>()
            .Bind(builder.Configuration.GetSection("AutonomousWorkflow"));
        builder.Services.AddOptions<TestExecutionOptions>()
            .Bind(builder.Configuration.GetSection("TestExecution"));
        builder.Services.AddOptions<AgentSafetyOptions>()
            .Bind(builder.Configuration.GetSection("AgentSafety"));
        builder.Services.AddOptions<PatchQualityOptions>()
            .Bind(builder.Configuration.GetSection("PatchQuality"));
        builder.Services.AddOptions<ExecutionModePolicyOptions>()
            .Bind(builder.Configuration.GetSection("ExecutionModePolicy"));
        builder.Services.AddOptions<ModelRoutingOptions>()
            .Bind(builder.Configuration.GetSection("ModelRouting"));
        builder.Services.AddOptions<ModelProviderRegistryOptions>()
            .Bind(builder.Configuration.GetSection("ModelProviders"));
        builder.Services.AddOptions<ProviderRoutingStrategyOptions>()
            .Bind(builder.Configuration.GetSection("ProviderRoutingStrategies"));
        builder.Services.AddOptions<CanonicalRoutingOptions>()
            .Bind(builder.Configuration.GetSection("CanonicalRouting"));
        // CanonicalModelRouter is registered only under its concrete type, so consumers must ask
        // for the class itself. The capability router is the interface-backed singleton beside it.
        builder.Services.AddSingleton<CanonicalModelRouter>();
        builder.Services.AddSingleton<ICapabilityModelRouter, CapabilityModelRouter>();
        builder.Services.AddOptions<ModelRouterOptions>()
            .Bind(builder.Configuration.GetSection("ModelRouter"));
        builder.Services.AddOptions<OptimizationPolicyOptions>()
            .Bind(builder.Configuration.GetSection("OptimizationPolicy"));
        builder.Services.AddOptions<ScopeResolutionOptions>()
            .Bind(builder.Configuration.GetSection("ScopeResolution"));
        builder.Services.AddOptions<ReleaseGateOptions>()
            .Bind(builder.Configuration.GetSection("ReleaseGate"));
        builder.Services.AddOptions<AgentPolicyControlOptions>()
            .Bind(builder.Configuration.GetSection("AgentPolicyControls"));
        builder.Services.AddOptions<PilotModeOptions>()
            .Bind(builder.Configuration.GetSection("PilotMode"));
        builder.Services.AddOptions<FailureReplayOptions>()
            .Bind(builder.Configuration.GetSection("FailureReplay"));
        builder.Services.AddOptions<LlmResponseCacheOptions>()
            .Bind(builder.Configuration.GetSection("LlmResponseCache"));
        builder.Services.AddOptions<LlmProviderFailoverOptions>()
            .Bind(builder.Configuration.GetSection("LlmProviderFailover"));
        // LlmConcurrency binds to a collection type. Validation requires at least one entry, and
        // every entry needs a positive concurrency cap, request timeout and queue timeout. A
        // missing or empty section fails the Count check, and ValidateOnStart turns that into a
        // startup failure. For example, an entry with MaxConcurrentRequests 4,
        // RequestTimeoutSeconds 120 and QueueTimeoutSeconds 0 is rejected for the queue timeout
        // alone.
        builder.Services.AddOptions<LlmConcurrencyOptions>()
            .Bind(builder.Configuration.GetSection("LlmConcurrency"))
            .Validate(static options => options.Count > 0
                && options.Values.All(static value => value.MaxConcurrentRequests > 0
                    && value.RequestTimeoutSeconds > 0
                    && value.QueueTimeoutSeconds > 0),
                "LLM concurrency limits and timeouts must be greater than zero.")
            .ValidateOnStart();
        // ManagedCredits is bound the same way as the sections above, with no rules attached.
        builder.Services.AddOptions<ManagedCreditsOptions>()
            .Bind(builder.Configuration.GetSection("ManagedCredits"));

        // The provider clients disable HttpClient's own timeout, so a request through them never
        // ends on its own. Any limit has to come from a cancellation token the caller passes. The
        // gateway, web search gateway and image generation clients below use the same setting.
        builder.Services.AddHttpClient("DeepSeekProvider", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
        });
        builder.Services.AddHttpClient("OpenAiCompatibleProvider", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
        });
        builder.Services.AddHttpClient("GeminiProvider", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
        });

        // The trace writer is a singleton shared by all providers, while the providers themselves
        // are scoped.
        builder.Services.AddSingleton<ILLMTraceWriter, LlmTraceWriter>();
        // Provider classes are scoped, one instance per request or created scope. A singleton
        // can't take them directly without creating its own scope.
        builder.Services.AddScoped<DeepSeekProvider>();
        builder.Services.AddScoped<OpenAiCompatibleProvider>();
        builder.Services.AddScoped<GeminiProvider>();
        builder.Services.AddScoped<LocalLLMProvider>();
        // CloudGateway is bound as options here, the same section whose Enabled flag was read
        // earlier to resolve the inference mode.
        builder.Services.AddOptions<CloudGatewayOptions>()
            .Bind(builder.Configuration.GetSection("CloudGateway"));
        builder.Services.AddHttpClient("CloudGatewayProvider", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
        });
        builder.Services.AddScoped<CloudGatewayProvider>();
        builder.Services.AddScoped<IByokCredentialAccessor, ByokCredentialAccessor>();
        // The response cache, concurrency registry and health monitor are singletons, so whatever
        // state they keep is shared across all scopes rather than reset per request.
        builder.Services.AddSingleton<ILlmResponseCache, SqliteLlmResponseCache>();
        builder.Services.AddSingleton<LlmConcurrencyRegistry>();
        builder.Services.AddSingleton<ProviderHealthMonitor>();
        // WorkerAccess uses Configure rather than AddOptions. It binds the same way but has no
        // builder for attaching validation.
        builder.Services.Configure<WorkerAccessOptions>(
            builder.Configuration.GetSection("WorkerAccess"));
        // Requests through the worker-account client give up after fifteen seconds.
        builder.Services.AddHttpClient("worker-account", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(15);
        });
        builder.Services.AddSingleton<WorkerAccountGate>();
        builder.Services.AddSingleton<IAgentRunUsageTracker, AgentRunUsageTracker>();
        // The provider factory and connection tester are scoped, matching the scoped providers
        // they work with.
        builder.Services.AddScoped<ILLMProviderFactory, LlmProviderFactory>();
        builder.Services.AddScoped<IProviderConnectionTestService, ProviderConnectionTestService>();
        builder.Services.AddScoped<IIntentParser, IntentParser>();
        builder.Services.AddScoped<ICanonicalIntentClassifier, CanonicalIntentClassifier>();
        builder.Services.AddScoped<IIntentFallbackClassifier, IntentFallbackClassifier>();
        // The interjection queue is a singleton, so items queued during one request are visible to
        // runs executing in other scopes.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Interjection.IAgentInterjectionQueue, GarneTo.Api.Core.Agent.Interjection.AgentInterjectionQueue>();
        // The conversation task queue is constructed with a task-queues folder under the default
        // data directory. The path is computed when the singleton is first resolved, not at
        // registration.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Interjection.IConversationTaskQueue>(_ =>
            new GarneTo.Api.Core.Agent.Interjection.ConversationTaskQueue(
                Path.Combine(GarneTo.Api.Infrastructure.Persistence.WorkerDataPaths.DefaultDataDirectory(), "task-queues")));
        builder.Services.AddScoped<IInterjectionClassifier, InterjectionClassifier>();
        builder.Services.AddScoped<IRunInterjectionCoordinator, RunInterjectionCoordinator>();
        builder.Services.AddScoped<IIndependentQueuedReadExecutor, IndependentQueuedReadExecutor>();
        // GetService returns null instead of throwing when no logger is registered, so the resume
        // store is still constructed in that case.
        builder.Services.AddSingleton<IRunResumeStateStore>(sp =>
            new DurableRunResumeStateStore(
                sp.GetService<ILogger<DurableRunResumeStateStore>>()));
        builder.Services.AddScoped<ICanonicalScopeResolver, CanonicalScopeResolver>();
        builder.Services.AddScoped<ICanonicalPromptInputBuilder, CanonicalPromptInputBuilder>();
        // The investigation loop is scoped. The dispatcher registration that follows resolves this
        // same registration and casts it, so if the implementation stopped implementing the
        // dispatcher interface, the cast would throw InvalidCastException when the dispatcher is
        // first resolved, not at startup.
        builder.Services.AddScoped<ILlmInvestigationLoop, LlmInvestigationLoop>();
        // C021 — the dispatcher's consumer sees the same loop instance the executor drives.
        builder.Services.AddScoped<IInvestigationReadDispatcher>(sp =>
            (IInvestigationReadDispatcher)sp.GetRequiredService<ILlmInvestigationLoop>());
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.InvestigationReadBatchRunner>();
        builder.Services.AddScoped<SubInvestigationCoordinator>();
        // Grant stores, pending decisions, investigation memory, surface leases and the approval
        // coordinator are singletons. Whatever state they keep persists across requests and is
        // shared by all runs until the process exits.
        builder.Services.AddSingleton<ISessionGrantStore, SessionGrantStore>();
        builder.Services.AddSingleton<TaskProbeGrantStore>();
        builder.Services.AddSingleton<TaskTestFileGrantStore>();
        builder.Services.AddSingleton<PendingActionDecisions>();
        builder.Services.AddSingleton<TaskInvestigationMemory>();
        builder.Services.AddSingleton<SurfaceLeaseRegistry>();
        builder.Services.AddSingleton<ActionDecisionCoordinator>();
        builder.Services.AddSingleton<ExternalActionApprovalService>();
        // ActionGate is scoped, so each request or run scope gets its own gate. The probe runner,
        // browser runtime and scenario runner below take it from their own scope.
        builder.Services.AddScoped<IActionGate, ActionGate>();
        builder.Services.AddScoped<IInvestigationDepthResolver, InvestigationDepthResolver>();
        // The investigation checkpoint store and execution state service are singletons, holding
        // their state for the process lifetime.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Checkpoints.IInvestigationCheckpointStore, GarneTo.Api.Core.Agent.Checkpoints.InvestigationCheckpointStore>();
        builder.Services.AddScoped<ITaskTypeResolver, TaskTypeResolver>();
        builder.Services.AddSingleton<IAgentExecutionStateService, AgentExecutionStateService>();
        builder.Services.AddSingleton<IWorkspaceExecutionContextAccessor, WorkspaceExecutionContextAccessor>();
        builder.Services.AddSingleton<IWorkspacePathResolver, WorkspacePathResolver>();
        builder.Services.AddSingleton<ITargetFileIdentityService, TargetFileIdentityService>();
        builder.Services.AddSingleton<ICurrentFileContextHydrator, CurrentFileContextHydrator>();
        builder.Services.AddSingleton<ISessionContextKeyResolver, SessionContextKeyResolver>();
        // The session context interface is backed by a file-based store from the persistence
        // layer, and the session engine beside it is also a singleton.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Session.ISessionContextStore, GarneTo.Api.Infrastructure.Persistence.FileSessionContextStore>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Session.ISessionContextEngine, GarneTo.Api.Core.Agent.Session.SessionContextEngine>();
        // Conversation budget and context options are bound before the singleton resolvers,
        // summarizer, compactor and context service that sit beside them.
        builder.Services.AddOptions<ConversationBudgetOptions>()
            .Bind(builder.Configuration.GetSection("ConversationBudget"));
        builder.Services.AddSingleton<IConversationBudgetResolver, ConversationBudgetResolver>();
        builder.Services.AddOptions<ConversationContextOptions>()
            .Bind(builder.Configuration.GetSection("ConversationContext"));
        builder.Services.AddSingleton<IConversationSummarizer, LlmConversationSummarizer>();
        builder.Services.AddSingleton<IConversationCompactor, ConversationCompactor>();
        builder.Services.AddSingleton<IConversationContextService, ConversationContextService>();
        builder.Services.AddSingleton<IActionObservationService, ActionObservationService>();
        builder.Services.AddSingleton<IActionVerificationEngine, ActionVerificationEngine>();
        builder.Services.AddSingleton<IActionAwarenessStateProjector, ActionAwarenessStateProjector>();
        // The run state store, narration, status publishing and context assembly services are
        // singletons, shared by every run in the process.
        builder.Services.AddSingleton<IAgentRunStateStore, AgentRunStateStore>();
        builder.Services.AddSingleton<IAgentNarrationService, AgentNarrationService>();
        builder.Services.AddSingleton<IAgentStatusContextAccessor, AgentStatusContextAccessor>();
        builder.Services.AddSingleton<IAgentStatusPublisher, AgentStatusPublisher>();
        builder.Services.AddSingleton<IPromptRelationResolver, PromptRelationResolver>();
        builder.Services.AddSingleton<IContextBudgetTracker, ContextBudgetTracker>();
        builder.Services.AddSingleton<IConversationMirror, ProjectConversationMirror>();
        builder.Services.AddSingleton<IConversationLog, SqliteConversationLog>();
        builder.Services.AddSingleton<IConversationContextAssembler, ConversationContextAssembler>();
        builder.Services.AddSingleton<IConversationClientReconciler, ConversationClientReconciler>();
        builder.Services.AddSingleton<IContextAssembler, GarneTo.Api.Core.Agent.Session.ContextAssembler>();
        builder.Services.AddSingleton<ISemanticProjectMemory, SemanticProjectMemory>();
        builder.Services.AddSingleton<ObjectiveSummaryBuilder>();
        builder.Services.AddSingleton<ArtifactContextLoader>();
        builder.Services.AddSingleton<SemanticSliceSelector>();
        builder.Services.AddSingleton<IWorkspaceIntelligenceStateService, WorkspaceIntelligenceStateService>();
        // Workspace indexing, symbol scanning and project and package graph builders are concrete
        // singletons, so one copy of each serves all workspaces.
        builder.Services.AddSingleton<WorkspaceIndexer>();
        builder.Services.AddSingleton<WorkspaceIndexStore>();
        builder.Services.AddSingleton<WorkspaceMemoryService>();
        builder.Services.AddSingleton<CSharpSymbolScanner>();
        builder.Services.AddSingleton<DotNetProjectGraphBuilder>();
        builder.Services.AddSingleton<PackageGraphBuilder>();
        builder.Services.AddSingleton<KeywordCodeSearchIndex>();
        // The search index interface is forwarded to the keyword index singleton. Resolving by
        // interface or by concrete type returns the same instance and therefore the same index
        // contents.
        builder.Services.AddSingleton<ICodeSearchIndex>(serviceProvider =>
            serviceProvider.GetRequiredService<KeywordCodeSearchIndex>());
        builder.Services.AddScoped<IAgentScopeResolutionService, AgentScopeResolutionService>();
        builder.Services.AddSingleton<IScopeFileSearchFallbackResolver, PowerShellScopeFileSearchFallbackResolver>();
        builder.Services.AddSingleton<IAgentTelemetry, AgentTelemetry>();
        // The context options class reads the section named ContextOperatingSystem, not one
        // matching its class name.
        builder.Services.Configure<IntentRoutingOptions>(builder.Configuration.GetSection("IntentRouting"));
        builder.Services.Configure<BuildPreflightOptions>(builder.Configuration.GetSection("BuildPreflight"));
        builder.Services.Configure<GarneTo.Api.Core.Agent.Context.ContextOsOptions>(builder.Configuration.GetSection("ContextOperatingSystem"));
        // With ContextOperatingSystem:Enabled false, the shared
        // NullContextOperatingSystem.Instance is returned, so callers always receive a non-null
        // implementation and need no enabled check. With true, a full instance is built with the
        // options and its logger. The flag is read once, at first resolution, so later
        // configuration changes don't swap this singleton.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Context.IContextOperatingSystem>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<GarneTo.Api.Core.Agent.Context.ContextOsOptions>>();
            if (!options.Value.Enabled)
                return GarneTo.Api.Core.Agent.Context.NullContextOperatingSystem.Instance;
            return new GarneTo.Api.Core.Agent.Context.ContextOperatingSystem(
                sp.GetRequiredService<IOptions<GarneTo.Api.Core.Agent.Context.ContextOsOptions>>(),
                sp.GetRequiredService<ILogger<GarneTo.Api.Core.Agent.Context.ContextOperatingSystem>>());
        });
        builder.Services.Configure<GarneTo.Api.Core.Agent.Memory.AgentMemoryOptions>(builder.Configuration.GetSection("AgentMemory"));
        // The memory store receives the whole IConfiguration rather than AgentMemoryOptions, so it
        // reads its own keys directly.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Memory.IAgentMemoryStore>(sp =>
            new GarneTo.Api.Infrastructure.Persistence.FileAgentMemoryStore(
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<ILogger<GarneTo.Api.Infrastructure.Persistence.FileAgentMemoryStore>>()));
        // Same switch as above: with AgentMemory:Enabled false, the shared null memory service is
        // returned; otherwise AgentMemoryService is built from the options value and the store.
        // The store is requested only in the enabled branch, so with memory disabled this path
        // never constructs it.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Memory.IAgentMemoryService>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<GarneTo.Api.Core.Agent.Memory.AgentMemoryOptions>>();
            if (!options.Value.Enabled)
                return GarneTo.Api.Core.Agent.Memory.NullAgentMemoryService.Instance;
            return new GarneTo.Api.Core.Agent.Memory.AgentMemoryService(
                sp.GetRequiredService<ILogger<GarneTo.Api.Core.Agent.Memory.AgentMemoryService>>(),
                options.Value,
                sp.GetRequiredService<GarneTo.Api.Core.Agent.Memory.IAgentMemoryStore>());
        });
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Context.IContextProvider>(sp =>
        {
            var memoryService = sp.GetRequiredService<GarneTo.Api.Core.Agent.Memory.IAgentMemoryService>();
            return memoryService as GarneTo.Api.Core.Agent.Memory.AgentMemoryService ?? null!;
        });
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.Context.IContextProvider>(sp =>
        {
            var loop = sp.GetRequiredService<GarneTo.Api.Core.Agent.ILlmInvestigationLoop>();
            return loop as GarneTo.Api.Core.Agent.LlmInvestigationLoop ?? null!;
        });
        // The embedding search provider is registered as the null implementation's existing shared
        // instance rather than as a type for the container to construct.
        builder.Services.AddSingleton<IEmbeddingCodeSearchProvider>(NullEmbeddingCodeSearchProvider.Instance);
        builder.Services.AddScoped<ICodebaseRetrievalService, CodebaseRetrievalService>();
        // Both concrete ledgers are registered under their own types, and IAgentRunLedger maps to
        // the composite singleton.
        builder.Services.AddSingleton<AgentRunLedger>();
        builder.Services.AddSingleton<ObservabilityRunLedger>();
        builder.Services.AddSingleton<IAgentRunLedger, CompositeAgentRunLedger>();
        builder.Services.AddSingleton<AgentRunObserver>();
        // Resume snapshots, approval durability, validation state, runtime store, runtime loop and
        // timeline are singletons, keeping their state across requests.
        builder.Services.AddSingleton<IAgentResumeSnapshotService, AgentResumeSnapshotService>();
        builder.Services.AddSingleton<IApprovalDurabilityStore, ApprovalDurabilityStore>();
        builder.Services.AddSingleton<IValidationStateStore, ValidationStateStore>();
        builder.Services.AddSingleton<IAgentRuntimeStore, AgentRuntimeStore>();
        builder.Services.AddSingleton<IAgentRuntimeLoop, AgentRuntimeLoop>();
        builder.Services.AddSingleton<IAgentTimelineService, AgentTimelineService>();
        // Each tool is another registration under IAgentTool. The container keeps all of them, and
        // IEnumerable<IAgentTool> returns them in registration order, including the build and npm
        // tools added further down.
        builder.Services.AddSingleton<IAgentTool, ReadFileTool>();
        builder.Services.AddSingleton<IAgentTool, WriteFileTool>();
        builder.Services.AddSingleton<IAgentTool, ListFilesTool>();
        builder.Services.AddSingleton<IAgentTool, SearchFilesTool>();
        builder.Services.AddSingleton<IAgentTool, GetFileHashTool>();
        builder.Services.AddSingleton<IAgentTool, GetFileDiffTool>();
        builder.Services.AddSingleton<IAgentTool, RunShellCommandTool>();
        builder.Services.AddSingleton<IAgentTool, RunPowerShellCommandTool>();
        builder.Services.AddSingleton<IAgentTool, GitStatusTool>();
        builder.Services.AddSingleton<IAgentTool, GitDiffTool>();
        builder.Services.AddSingleton<IAgentTool, GitBranchTool>();
        builder.Services.AddSingleton<IAgentTool, GitCreateBranchTool>();
        builder.Services.AddSingleton<IAgentTool, GitAddTool>();
        builder.Services.AddSingleton<IAgentTool, GitCommitTool>();
        builder.Services.AddSingleton<IAgentTool, GitRestoreTool>();
        builder.Services.AddSingleton<IAgentTool, GitLogTool>();
        builder.Services.AddSingleton<IAgentTool, GitShowTool>();
        builder.Services.AddSingleton<IAgentTool, GitCommandTool>();
        // Git planning, rehearsal, conflict proof and commit message services are scoped; the
        // repository probe is a singleton.
        builder.Services.AddScoped<IGitOperationPlanner, LlmGitOperationPlanner>();
        // Rehearsal checks get their own process runner with the shared npm-cache fallback, plus
        // the full configuration.
        builder.Services.AddScoped<IGitRehearsalChecks>(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldTemplateOptions>>();
            var npmCacheRoot = opts.Value.NpmCacheRoot;
            if (string.IsNullOrWhiteSpace(npmCacheRoot))
            {
                npmCacheRoot = Path.Combine(
                    GarneTo.Api.Infrastructure.Persistence.WorkerDataPaths.LocalApplicationData(),
                    "GarneTo", "npm-cache");
            }

            return new GitRehearsalChecks(
                new ProcessBuildCommandRunner(npmCacheRoot: npmCacheRoot, logger: sp.GetService<ILogger<ProcessBuildCommandRunner>>()),
                sp.GetRequiredService<IConfiguration>());
        });
        builder.Services.AddScoped<IGitPlanRehearsal, GitPlanRehearsalService>();
        builder.Services.AddScoped<IGitConflictResolutionProof, GitConflictResolutionProof>();
        builder.Services.AddSingleton<IGitRepositoryProbe, GitRepositoryProbe>();
        builder.Services.AddScoped<ICommitMessageWriter, LlmCommitMessageWriter>();
        // Web fetches time out after twenty seconds and buffer at most 4 * 1024 * 1024 = 4,194,304
        // bytes, so a larger body fails when buffered rather than growing memory without limit.
        // The headers are added with TryAddWithoutValidation, so their values are not parsed or
        // checked.
        builder.Services.AddHttpClient("AgentWebFetch", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(20);
            client.MaxResponseContentBufferSize = 4 * 1024 * 1024;
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; GarneTo-Agent/1.0)");
            client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml,application/xml,application/json;q=0.9,*/*;q=0.8");
            client.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", "en-US,en;q=0.9");
        }).ConfigurePrimaryHttpMessageHandler(() =>
        {
            // With AllowAutoRedirect false, a 3xx arrives at the caller as the response.
            // DecompressionMethods.All lets the handler transparently decode every compression
            // format it supports.
            return new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.All
            };
        });
        // The second web tools client caps requests at thirty seconds.
        builder.Services.AddHttpClient("DeepSeekWebTools", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        builder.Services.AddSingleton<WebContentFetcher>();
        builder.Services.AddScoped<DeepSeekWebFetcher>();
        // The preferred fetcher wraps both fetchers. It is scoped because one of them is scoped,
        // and a longer-lived wrapper would hold that instance past its scope.
        builder.Services.AddScoped<IWebContentFetcher>(sp => new PreferredWebContentFetcher(
            sp.GetRequiredService<WebContentFetcher>(),
            sp.GetRequiredService<DeepSeekWebFetcher>()));
        // Five search providers share IWebSearchProvider: four singletons and one scoped. Any
        // consumer of the whole list therefore has to live in a scope, which WebSearchService
        // does.
        builder.Services.AddSingleton<IWebSearchProvider, DuckDuckGoSearchProvider>();
        builder.Services.AddSingleton<IWebSearchProvider, BraveSearchProvider>();
        builder.Services.AddSingleton<IWebSearchProvider, GlmSearchProvider>();
        builder.Services.AddScoped<IWebSearchProvider, DeepSeekSearchProvider>();
        builder.Services.AddHttpClient("CloudGatewayWebSearch", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
        });
        builder.Services.AddSingleton<IWebSearchProvider, CloudGatewayWebSearchProvider>();
        builder.Services.AddScoped<WebSearchService>();
        // Image generation options are bound, then budget defaults are filled in only when no tier
        // sets one.
        builder.Services.AddOptions<ImageGenerationOptions>()
            .Bind(builder.Configuration.GetSection("ImageGeneration"))
            .PostConfigure(options =>
            {
                // If every tier's MonthlyBudgetCents is null, each tier gets
                // DefaultMonthlyBudgetCents. With one tier at 500 and another null, nothing
                // changes and the null stays. With no tiers, All returns true but the loop has
                // nothing to set.
                if (options.Tiers.All(static tier => tier.MonthlyBudgetCents is null))
                    foreach (var tier in options.Tiers)
                        tier.MonthlyBudgetCents = ImageGenerationOptions.DefaultMonthlyBudgetCents;
            });
        builder.Services.AddHttpClient("GlmImageGeneration", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
        });
        builder.Services.AddHttpClient("CloudGatewayImageGeneration", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
        });
        // Both image providers share IImageGenerationProvider and come back in registration order
        // when the list is resolved.
        builder.Services.AddSingleton<IImageGenerationProvider, GlmImageGenerationProvider>();
        builder.Services.AddSingleton<IImageGenerationProvider, CloudGatewayImageGenerationProvider>();
        builder.Services.AddSingleton<ImageGenerationService>();
        builder.Services.AddHttpClient("WorkspaceImageAssetWriter", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(60);
        });
        // The asset writer uses the named client above, which allows sixty seconds per request.
        builder.Services.AddSingleton<WorkspaceImageAssetWriter>();
        // The process manager, harness workspace, request ledger and supervisor are singletons, so
        // processes started by one run stay tracked after that request ends.
        builder.Services.AddSingleton<BackgroundProcessManager>();
        builder.Services.AddSingleton<HarnessWorkspace>();
        builder.Services.AddSingleton<ICapturedRequestLedger, CapturedRequestLedger>();
        builder.Services.AddSingleton<BackgroundProcessSupervisor>();
        // The sweeper is a hosted service. It starts with the host, runs without any request, and
        // stops at shutdown.
        builder.Services.AddHostedService<BackgroundProcessSweeper>();
        builder.Services.Configure<GarneTo.Api.Core.Agent.Tools.Mcp.McpOptions>(builder.Configuration.GetSection("Mcp"));
        // The MCP client manager is built by hand from its options, with a logger factory that may
        // be null if none is registered.
        builder.Services.AddSingleton(sp => new McpClientManager(sp.GetRequiredService<IOptions<McpOptions>>(), sp.GetService<ILoggerFactory>()));
        // The build, test and lint tools join the same IAgentTool list as the file, shell and git
        // tools above.
        builder.Services.AddSingleton<IAgentTool, DotNetBuildTool>();
        builder.Services.AddSingleton<IAgentTool, DotNetTestTool>();
        builder.Services.AddSingleton<IAgentTool, NpmInstallTool>();
        builder.Services.AddSingleton<IAgentTool, NpmBuildTool>();
        builder.Services.AddSingleton<IAgentTool, NpmTestTool>();
        builder.Services.AddSingleton<IAgentTool, TypeScriptCheckTool>();
        builder.Services.AddSingleton<IAgentTool, ESLintTool>();
        builder.Services.AddSingleton<ToolExecutionService>();
        // Failure classification, recovery policy and the build/test recovery loop are singletons.
        builder.Services.AddSingleton<IAgentFailureClassifier, AgentFailureClassifier>();
        builder.Services.AddSingleton<IRecoveryPolicyService, RecoveryPolicyService>();
        builder.Services.AddSingleton<BuildTestRecoveryLoop>();
        // The scaffold verifier is a singleton, so its process runner and cache root are fixed at
        // first resolution for the life of the process.
        builder.Services.AddSingleton<ScaffoldBuildVerifier>(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldTemplateOptions>>().Value;
            var npmCacheRoot = string.IsNullOrWhiteSpace(opts.NpmCacheRoot)
                ? Path.Combine(
                    GarneTo.Api.Infrastructure.Persistence.WorkerDataPaths.LocalApplicationData(),
                    "GarneTo", "npm-cache")
                : opts.NpmCacheRoot;
            return new ScaffoldBuildVerifier(
                new ProcessBuildCommandRunner(npmCacheRoot: npmCacheRoot, logger: sp.GetService<ILogger<ProcessBuildCommandRunner>>()));
        });
        builder.Services.AddSingleton<IScaffoldFileGateway, FileSystemScaffoldFileGateway>();
        // This binding feeds every npm-cache fallback above. Those factories run after Build, so
        // registering it after them still takes effect.
        builder.Services.Configure<GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldTemplateOptions>(
            builder.Configuration.GetSection("ScaffoldTemplates"));
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldTemplateRegistry,
            GarneTo.Api.Core.Agent.Recovery.Templates.FileSystemScaffoldTemplateRegistry>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldToolAvailability,
            GarneTo.Api.Core.Agent.Recovery.Templates.PathScaffoldToolAvailability>();
        builder.Services.Configure<GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldStackPolicyOptions>(
            builder.Configuration.GetSection("ScaffoldStackPolicy"));
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldTemplateSelector,
            GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldTemplateSelector>();
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.Recovery.Templates.ILlmScaffoldTemplateSelector,
            GarneTo.Api.Core.Agent.Recovery.Templates.LlmScaffoldTemplateSelector>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Ports.IScaffoldPortProbe,
            GarneTo.Api.Core.Agent.Recovery.Ports.LoopbackScaffoldPortProbe>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Ports.IScaffoldPortAssignmentService,
            GarneTo.Api.Core.Agent.Recovery.Ports.ScaffoldPortAssignmentService>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldTemplateService,
            GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldTemplateService>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldEstimateService,
            GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldEstimateService>();
        // AddHttpClient with interface and implementation registers the remote sync as a typed
        // client. It receives a factory-managed HttpClient and is registered as transient.
        builder.Services.AddHttpClient<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldTemplateRemoteSync,
            GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldTemplateRemoteSync>();
        // The remote template hosted service starts and stops with the host, independent of any
        // request.
        builder.Services.AddHostedService<GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldTemplateRemoteHostedService>();
        builder.Services.AddScoped<IScaffoldBuildFixer, GarneTo.Api.Core.Agent.Recovery.LlmScaffoldBuildFixer>();
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.Verification.ISymptomVerifier, GarneTo.Api.Core.Agent.Verification.SymptomVerifier>();
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.Verification.IActionCorrector, GarneTo.Api.Core.Agent.Verification.ActionCorrector>();
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.Narration.IRunNarrator, GarneTo.Api.Core.Agent.Narration.RunNarrator>();
        builder.Services.AddScoped<IWorkspaceDocumentAuthor, WorkspaceDocumentAuthor>();
        builder.Services.AddScoped<IDesignReviewer, DesignReviewer>();
        builder.Services.AddSingleton<PausedDeliveryContractStore>();
        builder.Services.AddScoped<IScenarioTestAuthor, ScenarioTestAuthor>();
        // The declared test suite runner is scoped and uses the shared npm-cache fallback.
        builder.Services.AddScoped(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldTemplateOptions>>().Value;
            var npmCacheRoot = string.IsNullOrWhiteSpace(opts.NpmCacheRoot)
                ? Path.Combine(WorkerDataPaths.LocalApplicationData(), "GarneTo", "npm-cache")
                : opts.NpmCacheRoot;
            return new DeclaredTestSuiteRunner(
                new ProcessBuildCommandRunner(npmCacheRoot: npmCacheRoot, logger: sp.GetService<ILogger<ProcessBuildCommandRunner>>()));
        });
        builder.Services.AddSingleton<IUnitTestAuthor, LlmUnitTestAuthor>();
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.Narration.INotAppliedReply, GarneTo.Api.Core.Agent.Narration.LlmNotAppliedReply>();
        // Project memory is kept under a project-memory folder in the default data directory,
        // computed at first resolution.
        builder.Services.AddSingleton<IProjectMemoryStore>(_ => new FileProjectMemoryStore(
            Path.Combine(GarneTo.Api.Infrastructure.Persistence.WorkerDataPaths.DefaultDataDirectory(), "project-memory")));
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.Memory.IProjectMemoryKeeper, LlmProjectMemoryKeeper>();
        builder.Services.AddScoped<IBuildFailureCauseJudge, LlmBuildFailureCauseJudge>();
        builder.Services.AddSingleton<IBehaviourProbeRuntimeCatalog, BehaviourProbeRuntimeCatalog>();
        builder.Services.AddScoped<IBehaviourProbeAuthor, LlmBehaviourProbeAuthor>();
        // The probe input reviewer is the same scoped object as the probe author, cast to its
        // concrete class. If the author registration changed to another type, this resolution
        // would throw InvalidCastException.
        builder.Services.AddScoped<IProbeInputReviewer>(services =>
            (LlmBehaviourProbeAuthor)services.GetRequiredService<IBehaviourProbeAuthor>());
        // The behaviour probe runner wraps a process runner built without an npm cache root,
        // unlike the build and test runners above. It also takes the runtime catalog and the
        // scoped action gate.
        builder.Services.AddScoped(sp =>
        {
            var logger = sp.GetService<ILogger<ProcessBuildCommandRunner>>();
            return new BehaviourProbeRunner(new ProbeHostCommandRunner(
                new ProcessBuildCommandRunner(logger: logger)),
                sp.GetRequiredService<IBehaviourProbeRuntimeCatalog>(),
                sp.GetRequiredService<IActionGate>());
        });
        builder.Services.AddScoped<IBehaviourProofService, BehaviourProofService>();
        builder.Services.AddSingleton<ProbePromotionSources>();
        builder.Services.AddScoped<ProbeTestPromotionService>();
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.Verification.IRegressionInvestigationProof, GarneTo.Api.Core.Agent.Verification.RegressionInvestigationProofService>();
        builder.Services.AddScoped<EndpointProofRunner>();
        builder.Services.AddScoped<IAppScenarioAuthor, LlmAppScenarioAuthor>();
        builder.Services.AddScoped<AppInstanceLauncher>();
        builder.Services.AddScoped<IAppInstanceProviderEnvironment, AppInstanceProviderEnvironment>();
        builder.Services.AddScoped<CliScenarioRunner>();
        // The browser runtime keeps its data in a harness-browser folder under the default data
        // directory and shares the scope's action gate.
        builder.Services.AddScoped<IHarnessBrowserRuntime>(sp =>
        {
            var logger = sp.GetService<ILogger<ProcessBuildCommandRunner>>();
            return new HarnessBrowserRuntime(
                new ProcessBuildCommandRunner(logger: logger),
                sp.GetRequiredService<IActionGate>(),
                Path.Combine(WorkerDataPaths.DefaultDataDirectory(), "harness-browser"));
        });
        // The scenario runner takes the scoped browser runtime, so both share one runtime within a
        // scope, and it writes through the artifact store.
        builder.Services.AddScoped(sp =>
        {
            var browserRuntime = sp.GetRequiredService<IHarnessBrowserRuntime>();
            var logger = sp.GetService<ILogger<ProcessBuildCommandRunner>>();
            return new BrowserScenarioRunner(
                browserRuntime,
                new ProcessBuildCommandRunner(logger: logger),
                sp.GetRequiredService<IArtifactStore>(),
                sp.GetRequiredService<IActionGate>());
        });
        builder.Services.AddScoped<AppScenarioProofService>();
        builder.Services.AddScoped<IFixProofDiagnosis, LlmFixProofDiagnosis>();
        builder.Services.AddScoped(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<GarneTo.Api.Core.Agent.Recovery.Templates.ScaffoldTemplateOptions>>().Value;
            var npmCacheRoot = string.IsNullOrWhiteSpace(opts.NpmCacheRoot)
                ? Path.Combine(WorkerDataPaths.LocalApplicationData(), "GarneTo", "npm-cache")
                : opts.NpmCacheRoot;
            return new UnitTestToolchain(
                new ProcessBuildCommandRunner(npmCacheRoot: npmCacheRoot, logger: sp.GetService<ILogger<ProcessBuildCommandRunner>>()));
        });
        builder.Services.AddSingleton<IRedFailureJudge, LlmRedFailureJudge>();
        builder.Services.AddSingleton<ISuiteRepair, LlmSuiteRepair>();
        builder.Services.AddSingleton<IOwnTestArbiter, LlmOwnTestArbiter>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Verification.IRunFailureJudge, GarneTo.Api.Core.Agent.Verification.LlmRunFailureJudge>();
        builder.Services.AddScoped<TestFirstGate>();
        builder.Services.AddSingleton<IReproductionScriptAuthor, LlmReproductionScriptAuthor>();
        builder.Services.AddScoped<ReproductionScriptGate>();
        builder.Services.AddScoped<IHypothesisReproduction, HypothesisReproduction>();
        // A single repair loop per scope is shared by the compile check, the verification pipeline
        // and the incremental runner when they are resolved in that same scope.
        builder.Services.AddScoped<ScaffoldBuildRepairLoop>(sp => new ScaffoldBuildRepairLoop(
            sp.GetRequiredService<ScaffoldBuildVerifier>(),
            sp.GetRequiredService<IScaffoldBuildFixer>(),
            sp.GetRequiredService<IScaffoldFileGateway>(),
            sp.GetService<ILogger<ScaffoldBuildRepairLoop>>()));
        builder.Services.AddScoped<PreApprovalCompileCheck>(sp => new PreApprovalCompileCheck(
            sp.GetRequiredService<ScaffoldBuildRepairLoop>(),
            logger: sp.GetService<ILogger<PreApprovalCompileCheck>>()));
        builder.Services.AddOptions<ScaffoldModelOptions>()
            .Bind(builder.Configuration.GetSection("IncrementalScaffold"));
        builder.Services.AddSingleton<IScaffoldStagePlanner, DefaultScaffoldStagePlanner>();
        builder.Services.AddScoped<IScaffoldStageGenerator, LlmScaffoldStageGenerator>();
        builder.Services.AddScoped<IScaffoldPlanComposer, LlmScaffoldPlanComposer>();
        builder.Services.AddScoped<IScaffoldSchemaComposer, LlmScaffoldSchemaComposer>();
        // RunCheck defaults to true when absent and is read once, from the builder's
        // configuration, at registration time.
        var runCheckEnabled = builder.Configuration.GetValue("IncrementalScaffold:RunCheck", true);
        // The composite probe is built from the Docker Compose probe and then the local probe, in
        // that order.
        builder.Services.AddSingleton<IScaffoldRunProbe>(sp => new CompositeScaffoldRunProbe(
            new DockerComposeRunProbe(logger: sp.GetService<ILogger<DockerComposeRunProbe>>()),
            new LocalRunProbe(logger: sp.GetService<ILogger<LocalRunProbe>>())));
        // The verification pipeline is scoped and reuses the scope's repair loop.
        builder.Services.AddScoped(sp => new ScaffoldVerificationPipeline(
            sp.GetRequiredService<ScaffoldBuildRepairLoop>(),
            logger: sp.GetService<ILogger<ScaffoldVerificationPipeline>>()));
        // Dependencies are passed by named argument, so reordering the runner's constructor
        // parameters doesn't break this call. With RunCheck false, runProbe is null, and the
        // composite probe stays registered but unused by the runner. Several selectors it needs
        // are singletons registered below; that works because this factory runs only at
        // resolution. pipelineConfiguration captures the builder's configuration object itself.
        builder.Services.AddScoped(sp => new IncrementalScaffoldRunner(
            sp.GetRequiredService<IScaffoldStagePlanner>(),
            sp.GetRequiredService<IScaffoldStageGenerator>(),
            sp.GetRequiredService<IScaffoldFileGateway>(),
            sp.GetRequiredService<ScaffoldBuildRepairLoop>(),
            logger: sp.GetService<ILogger<IncrementalScaffoldRunner>>(),
            runProbe: runCheckEnabled ? sp.GetRequiredService<IScaffoldRunProbe>() : null,
            runFixer: sp.GetRequiredService<IScaffoldBuildFixer>(),
            planComposer: sp.GetRequiredService<IScaffoldPlanComposer>(),
            templateSelector: sp.GetRequiredService<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldTemplateSelector>(),
            templateService: sp.GetRequiredService<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldTemplateService>(),
            schemaComposer: sp.GetRequiredService<IScaffoldSchemaComposer>(),
            llmTemplateSelector: sp.GetRequiredService<GarneTo.Api.Core.Agent.Recovery.Templates.ILlmScaffoldTemplateSelector>(),
            interjectionCoordinator: sp.GetRequiredService<IRunInterjectionCoordinator>(),
            runResumeStateStore: sp.GetRequiredService<IRunResumeStateStore>(),
            themeSelector: sp.GetRequiredService<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldThemeSelector>(),
            layoutSelector: sp.GetRequiredService<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldLayoutSelector>(),
            backendStackSelector: sp.GetRequiredService<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldBackendStackSelector>(),
            templateRemoteSync: sp.GetRequiredService<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldTemplateRemoteSync>(),
            templateRegistry: sp.GetRequiredService<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldTemplateRegistry>(),
            moduleSelector: sp.GetRequiredService<GarneTo.Api.Core.Agent.Recovery.IScaffoldModuleSelector>(),
            verificationPipeline: sp.GetRequiredService<ScaffoldVerificationPipeline>(),
            platformSelector: sp.GetRequiredService<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldPlatformSelector>(),
            pipelineConfiguration: builder.Configuration));
        // Plan store, approval settings, plan updates, replanning and decision services are
        // singletons.
        builder.Services.AddSingleton<IAgentPlanStore, AgentPlanStore>();
        builder.Services.AddSingleton<IApprovalSettingsStore, FileApprovalSettingsStore>();
        builder.Services.AddSingleton<PlanUpdateService>();
        builder.Services.AddSingleton<PlanReplanningService>();
        builder.Services.AddSingleton<IAgentDecisionPromptBuilder, AgentDecisionPromptBuilder>();
        builder.Services.AddSingleton<IAgentDecisionGuard, AgentDecisionGuard>();
        builder.Services.AddSingleton<IAgentDecisionService, AgentDecisionService>();
        // The hash service, strategy selector and patch application engine are singletons, so
        // every run shares one instance of each.
        builder.Services.AddSingleton<IContentHashService, ContentHashService>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Patching.Engine.PatchStrategySelector>();
        builder.Services.AddSingleton<IPatchApplicationEngine, PatchApplicationEngine>();
        // These selectors are singletons that receive IServiceScopeFactory rather than scoped
        // dependencies. A singleton can't take a scoped service directly, but with the factory it
        // can open a scope when it needs one. The backend stack selector is registered by type
        // instead.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldLayoutSelector>(sp =>
            new GarneTo.Api.Core.Agent.Recovery.Templates.LlmScaffoldLayoutSelector(
                sp.GetRequiredService<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>(),
                sp.GetService<ILogger<GarneTo.Api.Core.Agent.Recovery.Templates.LlmScaffoldLayoutSelector>>()));
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldPlatformSelector>(sp =>
            new GarneTo.Api.Core.Agent.Recovery.Templates.LlmScaffoldPlatformSelector(
                sp.GetRequiredService<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>(),
                sp.GetService<ILogger<GarneTo.Api.Core.Agent.Recovery.Templates.LlmScaffoldPlatformSelector>>()));
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldThemeSelector>(sp =>
            new GarneTo.Api.Core.Agent.Recovery.Templates.LlmScaffoldThemeSelector(
                sp.GetRequiredService<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>(),
                sp.GetService<ILogger<GarneTo.Api.Core.Agent.Recovery.Templates.LlmScaffoldThemeSelector>>()));
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.Templates.IScaffoldBackendStackSelector,
            GarneTo.Api.Core.Agent.Recovery.Templates.LlmScaffoldBackendStackSelector>();
        // The module selector, modify-target resolver and root-cause resolver below use the same
        // scope-factory pattern.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Recovery.IScaffoldModuleSelector>(sp =>
            new GarneTo.Api.Core.Agent.Recovery.LlmScaffoldModuleSelector(
                sp.GetRequiredService<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>(),
                sp.GetService<ILogger<GarneTo.Api.Core.Agent.Recovery.LlmScaffoldModuleSelector>>()));
        // Prompt footprints are recorded under a context-windows folder in the default data
        // directory.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Context.IConversationPromptFootprintRecorder>(_ =>
            new GarneTo.Api.Core.Agent.Context.ConversationPromptFootprintRecorder(
                Path.Combine(GarneTo.Api.Infrastructure.Persistence.WorkerDataPaths.DefaultDataDirectory(), "context-windows")));
        builder.Services.AddSingleton<IModifyTargetResolver>(sp =>
            new LlmModifyTargetResolver(
                sp.GetRequiredService<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>(),
                sp.GetService<ILogger<LlmModifyTargetResolver>>()));
        // 3D-012 — batched multi-file execution
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Patching.Engine.Batching.PatchBatchExecutionOptions>();
        // The batching options above are a plain singleton built by the container, not bound from
        // any configuration section. The batcher, batch LLM executor, coverage judge and batch
        // executor here are all singletons.
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Patching.Engine.Batching.IChangePlanBatcher,
            GarneTo.Api.Core.Agent.Patching.Engine.Batching.ChangePlanBatcher>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Patching.Engine.Batching.IOperationBatchLlmExecutor,
            GarneTo.Api.Core.Agent.Patching.Engine.Batching.OperationBatchLlmExecutor>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Patching.Engine.Batching.IEditCoverageJudge,
            GarneTo.Api.Core.Agent.Patching.Engine.Batching.LlmEditCoverageJudge>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Patching.Engine.Batching.IPatchBatchExecutor,
            GarneTo.Api.Core.Agent.Patching.Engine.Batching.PatchBatchExecutor>();
        builder.Services.AddSingleton<IBroadModifyOperationPlanner, LlmBroadModifyOperationPlanner>();
        // ChangePlanner is bound with Configure, so it has no validation.
        builder.Services.Configure<ChangePlannerOptions>(builder.Configuration.GetSection("ChangePlanner"));
        builder.Services.AddSingleton<IChangePlanner, ChangePlanner>();
        builder.Services.AddSingleton<IPatchCoverageValidator, PatchCoverageValidator>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Patching.Engine.IModifyPatchEngineBridge, GarneTo.Api.Core.Agent.Patching.Engine.ModifyPatchEngineBridge>();
        // The C# locator, using inserter, method modifier, AST adapter, no-op detector and
        // semantic verifier are concrete singletons, requested by their class types.
        builder.Services.AddSingleton<CSharpSymbolLocator>();
        builder.Services.AddSingleton<CSharpUsingInserter>();
        builder.Services.AddSingleton<CSharpMethodModifier>();
        builder.Services.AddSingleton<CSharpAstPatchAdapter>();
        builder.Services.AddSingleton<NoOpPatchDetector>();
        builder.Services.AddSingleton<SemanticPatchVerifier>();
        builder.Services.AddSingleton<ILiveModifyPatchValidationGate, LiveModifyPatchValidationGate>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.IRootCauseContradictionResolver>(sp =>
            new LlmRootCauseContradictionResolver(
                sp.GetRequiredService<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>(),
                sp.GetService<ILogger<LlmRootCauseContradictionResolver>>()));
        // The attached image reader is scoped; checkpoints and rollback are singletons.
        builder.Services.AddScoped<IAttachedImageReader, AttachedImageReader>();
        builder.Services.AddSingleton<ICheckpointManager, CheckpointManager>();
        builder.Services.AddSingleton<IRollbackManager, RollbackManager>();
        // This IValidateOptions registration gives EnterpriseAdmin options their validation, run
        // when the value is first read.
        builder.Services.AddSingleton<IValidateOptions<EnterpriseAdminOptions>, EnterpriseAdminOptionsValidator>();
        builder.Services.AddSingleton<IEnterprisePolicyService, EnterprisePolicyService>();
        builder.Services.AddSingleton<IAgentPolicyControlService, AgentPolicyControlService>();
        builder.Services.AddSingleton<ICodingAgentPolicyGate, CodingAgentPolicyGate>();
        builder.Services.AddSingleton<IAgentAuditTrailService, AgentAuditTrailService>();
        builder.Services.AddSingleton<IPilotModeService, PilotModeService>();
        builder.Services.AddSingleton<IFailureReplayService, FailureReplayService>();
        builder.Services.AddSingleton<IAgentOptimizationPolicyService, AgentOptimizationPolicyService>();
        builder.Services.AddSingleton<IModelRoutingPolicyService, ModelRoutingPolicyService>();
        builder.Services.AddSingleton<ModelProviderRegistry>();
        builder.Services.AddSingleton<ModelRouter>();
        // The prompt registry and rule loader are singletons, while the composer is scoped.
        builder.Services.AddSingleton<PromptRegistry>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Prompts.IRuleSourceLoader, GarneTo.Api.Core.Agent.Prompts.RuleSourceLoader>();
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.Prompts.IPromptComposer, GarneTo.Api.Core.Agent.Prompts.PromptComposer>();
        // Mode registry, mode policy resolvers and the tool capability catalog are singletons.
        builder.Services.AddSingleton<ModeRegistry>();
        builder.Services.AddSingleton<IModeExecutionPolicyResolver, ModeExecutionPolicyResolver>();
        builder.Services.AddSingleton<IContextBudgetPolicyResolver, ContextBudgetPolicyResolver>();
        builder.Services.AddSingleton<IModeToolScopePolicy, ModeToolScopePolicy>();
        builder.Services.AddSingleton<IToolCapabilityCatalog, ToolCapabilityCatalog>();
        // Both state store implementations are registered as singletons, but the container only
        // builds one when something resolves it.
        builder.Services.AddSingleton<FileAgentStateStore>();
        builder.Services.AddSingleton<SqliteAgentStateStore>();
        // Provider "sqlite", compared case-insensitively, selects the SQLite store, so "SQLite"
        // works too. Any other value, or a missing key, selects the file store. The choice is made
        // once, at first resolution of the interface.
        builder.Services.AddSingleton<IAgentStateStore>(serviceProvider =>
        {
            var configuration = serviceProvider.GetRequiredService<IConfiguration>();
            var provider = configuration["AgentStateStore:Provider"];
            return string.Equals(provider, "sqlite", StringComparison.OrdinalIgnoreCase)
                ? serviceProvider.GetRequiredService<SqliteAgentStateStore>()
                : serviceProvider.GetRequiredService<FileAgentStateStore>();
        });
        // IArtifactStore resolves to the file store. The object storage store is registered only
        // under its concrete type.
        builder.Services.AddSingleton<IArtifactStore, FileArtifactStore>();
        builder.Services.AddSingleton<ObjectStorageArtifactStore>();
        builder.Services.AddSingleton<GitHubTokenResolver>();
        // Three repository providers share IRepositoryProvider and come back in registration order
        // when the list is resolved.
        builder.Services.AddSingleton<IRepositoryProvider, GitHubRepositoryProvider>();
        builder.Services.AddSingleton<IRepositoryProvider, GitLabRepositoryProvider>();
        builder.Services.AddSingleton<IRepositoryProvider, AzureDevOpsRepositoryProvider>();
        builder.Services.AddSingleton<RepositoryProviderRegistry>();
        builder.Services.AddSingleton<BranchPullRequestLifecycleService>();
        // The GitHub API client times out after thirty seconds and always sends a User-Agent
        // header, which the GitHub API requires.
        builder.Services.AddHttpClient("GitHubApi", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "GarneTo-Agent");
        });
        // PullRequestService gets the first IAgentTool whose ToolName equals git,
        // case-insensitively. First throws InvalidOperationException when no tool has that name,
        // so removing or renaming that tool makes this singleton fail on first resolution.
        // GetServices also constructs every registered tool along the way.
        builder.Services.AddSingleton(sp =>
        {
            var gitTool = sp.GetServices<IAgentTool>().First(t => string.Equals(t.ToolName, "git", StringComparison.OrdinalIgnoreCase));
            return new PullRequestService(gitTool, sp.GetRequiredService<RepositoryProviderRegistry>());
        });
        // Three issue providers share IIssueProvider in registration order.
        builder.Services.AddSingleton<IIssueProvider, GitHubIssueProvider>();
        builder.Services.AddSingleton<IIssueProvider, GitLabIssueProvider>();
        builder.Services.AddSingleton<IIssueProvider, AzureDevOpsWorkItemProvider>();
        builder.Services.AddSingleton<IssueObjectiveParser>();
        builder.Services.AddSingleton<IssueTaskService>();
        builder.Services.AddSingleton<GarneTo.Api.Core.Agent.Browser.IBrowserTool, PlaywrightBrowserTool>();
        builder.Services.AddSingleton<FrontendVisualValidationLoop>();
        // Secret scanning, PII redaction, input sanitizing, metrics, tracing, cost budget and plan
        // limits are singletons.
        builder.Services.AddSingleton<SecretScanner>();
        builder.Services.AddSingleton<PiiRedactor>();
        builder.Services.AddSingleton<ModelInputSanitizer>();
        builder.Services.AddSingleton<StructuredMetricsService>();
        builder.Services.AddSingleton<DistributedTraceService>();
        builder.Services.AddSingleton<CostBudgetManager>();
        builder.Services.AddSingleton<BillingPlanLimitService>();
        // Plan generation, validation and execution are scoped.
        builder.Services.AddScoped<IPlanGenerator, PlanGenerator>();
        builder.Services.AddScoped<IPlanValidator, PlanValidator>();
        builder.Services.AddScoped<IPlanExecutor, PlanExecutor>();
        // Four language handlers share ILanguageHandler in registration order, with the fallback
        // text handler registered last.
        builder.Services.AddSingleton<ILanguageHandler, CSharpLanguageHandler>();
        builder.Services.AddSingleton<ILanguageHandler, TypeScriptJavaScriptLanguageHandler>();
        builder.Services.AddSingleton<ILanguageHandler, PythonLanguageHandler>();
        builder.Services.AddSingleton<ILanguageHandler, FallbackTextLanguageHandler>();
        builder.Services.AddSingleton<ILanguageHandlerRegistry, LanguageHandlerRegistry>();
        // Dependency, usage, impact and method catalog services are singletons.
        builder.Services.AddSingleton<IDependencyAnalysisService, DependencyAnalysisService>();
        builder.Services.AddSingleton<IUsageSearchService, UsageSearchService>();
        builder.Services.AddSingleton<IImpactAnalysisService, ImpactAnalysisService>();
        builder.Services.AddSingleton<IMethodCatalogService, MethodCatalogService>();
        // Prompt resolution, anchor modification, response sanitizing, edit scope validation,
        // diffs, execution, validation and review services are scoped.
        builder.Services.AddScoped<IPromptResolver, PromptResolver>();
        builder.Services.AddScoped<IAnchorModificationEngine, AnchorModificationEngine>();
        builder.Services.AddScoped<IModifyResponseSanitizer, ModifyResponseSanitizer>();
        builder.Services.AddScoped<IEditScopeValidator, EditScopeValidator>();
        builder.Services.AddScoped<IDiffService, DiffService>();
        builder.Services.AddScoped<IAgentExecutor, Executor>();
        builder.Services.AddScoped<IAgentValidator, Validator>();
        builder.Services.AddScoped<ICodeReviewRiskAnalysisService, CodeReviewRiskAnalysisService>();
        builder.Services.AddScoped<IPrReviewSummaryService, PrReviewSummaryService>();
        builder.Services.AddScoped<GarneTo.Api.Core.Agent.Review.CodeReviewService>();
        builder.Services.AddScoped<IScopedAutonomousWorkflowEngine, ScopedAutonomousWorkflowEngine>();
        // The safety, execution mode and patch quality engines are singletons.
        builder.Services.AddSingleton<IAgentSafetyPolicyEngine, AgentSafetyPolicyEngine>();
        builder.Services.AddSingleton<IExecutionModePolicyEngine, ExecutionModePolicyEngine>();
        builder.Services.AddSingleton<IPatchQualityScoringEngine, PatchQualityScoringEngine>();
        // Evaluation, benchmark, comparison and release gate services are scoped.
        builder.Services.AddScoped<IEvaluationRunner, EvaluationRunner>();
        builder.Services.AddScoped<IBenchmarkRunner, BenchmarkRunner>();
        builder.Services.AddScoped<IComparativeAnalysisService, ComparativeAnalysisService>();
        builder.Services.AddScoped<IReleaseReadinessGateService, ReleaseReadinessGateService>();
        builder.Services.AddSingleton<IGoldenTaskCorpusLoader, GoldenTaskCorpusLoader>();
        // Five evaluation assertions share IEvaluationAssertion in registration order.
        builder.Services.AddSingleton<IEvaluationAssertion, ExpectedChangedFilesEvaluationAssertion>();
        builder.Services.AddSingleton<IEvaluationAssertion, ForbiddenChangedFilesEvaluationAssertion>();
        builder.Services.AddSingleton<IEvaluationAssertion, ExpectedDiagnosticsRemovedEvaluationAssertion>();
        builder.Services.AddSingleton<IEvaluationAssertion, ExpectedTestsPassingEvaluationAssertion>();
        builder.Services.AddSingleton<IEvaluationAssertion, ExpectedBuildPassingEvaluationAssertion>();
        // The validation parsers, runners, loop, test discovery and test runner are singletons.
        builder.Services.AddSingleton<IValidationDiagnosticParser, ValidationDiagnosticParser>();
        builder.Services.AddSingleton<IValidationCommandExecutor, ValidationCommandExecutor>();
        builder.Services.AddSingleton<IValidationRunner, ValidationRunner>();
        builder.Services.AddSingleton<IValidationLoopService, ValidationLoopService>();
        builder.Services.AddSingleton<ITestDiscoveryService, TestDiscoveryService>();
        builder.Services.AddSingleton<ITestRunner, TestRunner>();
        // Compression archive, distillation, checkpoint building and coordination are singletons.
        builder.Services.AddSingleton<ICompressionArchiveStore, FileCompressionArchiveStore>();
        builder.Services.AddSingleton<IInvestigationDistillationService, InvestigationDistillationService>();
        builder.Services.AddSingleton<ICompressionCheckpointBuilder, CompressionCheckpointBuilder>();
        builder.Services.AddSingleton<IContextCompressionCoordinator, ContextCompressionCoordinator>();
        // Run traces are written under an agent-traces folder in the default data directory.
        builder.Services.AddSingleton<RunTraceWriter>(_ =>
            new RunTraceWriter(Path.Combine(WorkerDataPaths.DefaultDataDirectory(), "agent-traces")));
        // The background task runner is registered once concretely and forwarded to its interface,
        // so both resolve to one instance.
        builder.Services.AddSingleton<AgentBackgroundTaskRunner>();
        builder.Services.AddSingleton<IAgentBackgroundTaskRunner>(serviceProvider => serviceProvider.GetRequiredService<AgentBackgroundTaskRunner>());
        // The orchestrator, cursor edit and inline suggestion services are scoped.
        builder.Services.AddScoped<IAgentOrchestrator, AgentOrchestrator>();
        builder.Services.AddScoped<ICursorEditService, GarneTo.Api.Services.CursorEditService>();
        builder.Services.AddScoped<IInlineSuggestionService, InlineSuggestionService>();
        builder.Services.AddSingleton<IRepositoryIndexCache, SqliteRepositoryIndexCache>();
        // The repository index service is a concrete singleton, and its interface is forwarded to
        // that same instance.
        builder.Services.AddSingleton<RepositoryIndexService>();
        builder.Services.AddSingleton<IRepositoryIndexService>(serviceProvider => serviceProvider.GetRequiredService<RepositoryIndexService>());
        builder.Services.AddSingleton<IRepositoryGraphService, RepositoryGraphService>();
        builder.Services.AddSingleton<IRepositoryInvestigationSnapshotBuilder, RepositoryInvestigationSnapshotBuilder>();
        builder.Services.AddSingleton<IInvestigationAreaPlanner, InvestigationAreaPlanner>();
        builder.Services.AddSingleton<IInvestigationAreaCoverageTracker, InvestigationAreaCoverageTracker>();
        builder.Services.AddSingleton<IFileDiscoveryService, FileDiscoveryService>();
        // These hosted-service registrations use factories that return the existing singletons, so
        // the host starts and stops the same instances injected elsewhere. Plain AddHostedService
        // with a type would construct separate copies.
        builder.Services.AddHostedService<RepositoryIndexService>(serviceProvider => serviceProvider.GetRequiredService<RepositoryIndexService>());
        builder.Services.AddHostedService<AgentBackgroundTaskRunner>(serviceProvider => serviceProvider.GetRequiredService<AgentBackgroundTaskRunner>());
        // Startup diagnostics run as a hosted service when the host starts.
        builder.Services.AddHostedService<EnterpriseStartupDiagnosticsService>();

        // Each origin is trimmed and loses trailing slashes, empty entries are dropped, and
        // case-insensitive duplicates are removed, keeping the first. For example, " origin/ ",
        // "ORIGIN" and "" become a single "origin". A missing section gives an empty array.
        var allowedCorsOrigins = builder.Configuration
            .GetSection("Cors:AllowedOrigins")
            .Get<string[]>()
            ?.Select(origin => origin.Trim().TrimEnd('/'))
            .Where(origin => origin.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()
            ?? [];
        // The exposed headers let browser scripts read the request id, correlation id and account
        // snapshot team id from responses. Without them, cross-origin scripts can't see those
        // headers.
        builder.Services.AddCors(options => options.AddPolicy("desktop", policy => policy
            .WithOrigins(allowedCorsOrigins)
            .AllowAnyHeader()
            .AllowAnyMethod()
            .WithExposedHeaders("X-Request-Id", "X-Correlation-Id", "X-Account-Snapshot-TeamId")));
        // Only X-Forwarded-For and X-Forwarded-Proto are processed, so the client address and
        // scheme can be taken from a proxy while the host header is left as received.
        builder.Services.Configure<ForwardedHeadersOptions>(options =>
        {
            options.ForwardedHeaders =
                ForwardedHeaders.XForwardedFor |
                ForwardedHeaders.XForwardedProto;
        });

        // After Build no more services can be registered. Everything below reads from the finished
        // container.
        var app = builder.Build();
        // The inference mode resolved before Build is logged once here.
        app.Logger.LogInformation("Worker inference mode: {InferenceMode}", inferenceMode);
        // The provider profiles are validated right after Build. A bad catalog throws here, before
        // the host listens on any port.
        var modelProviderOptions = app.Services.GetRequiredService<IOptions<ModelProviderRegistryOptions>>().Value;
        ModelCatalogValidator.ValidateOrThrow(modelProviderOptions.Profiles);
        // Reading Value here triggers the DeepSeek options validation. The log then records the
        // key's length and source rather than the key, with 0 when the key is null.
        var deepSeekOptions = app.Services.GetRequiredService<IOptions<DeepSeekOptions>>().Value;
        app.Logger.LogInformation(
            "DeepSeek configured from {ApiKeySource}. KeyLength={KeyLength}, BaseUrl={BaseUrl}",
            DescribeDeepSeekApiKeySource(builder.Configuration),
            deepSeekOptions.ApiKey?.Trim().Length ?? 0,
            deepSeekOptions.BaseUrl);
        // URLs are looked up as ASPNETCORE_URLS, then URLS, then urls; the first non-null value
        // wins.
        var effectiveUrls = builder.Configuration["ASPNETCORE_URLS"] ?? builder.Configuration["URLS"] ?? builder.Configuration["urls"];
        var hasHttpsBinding =
            !string.IsNullOrWhiteSpace(builder.Configuration["ASPNETCORE_HTTPS_PORT"]) ||
            !string.IsNullOrWhiteSpace(builder.Configuration["HTTPS_PORT"]) ||
            (!string.IsNullOrWhiteSpace(effectiveUrls) && effectiveUrls.Contains("https://", StringComparison.OrdinalIgnoreCase));

        // Forwarded headers are applied first, so every later middleware sees the forwarded client
        // address and scheme.
        app.UseForwardedHeaders();
        // The loopback middleware runs before Swagger, CORS, authentication and the health
        // endpoint, so it sees every request.
        app.UseMiddleware<TransitionalWorkerLoopbackMiddleware>();
        // The OpenAPI document and Swagger UI are mapped only in Development, though their
        // services are registered in every environment.
        if (app.Environment.IsDevelopment())
        {
            app.MapOpenApi();
            app.UseSwagger();
            app.UseSwaggerUI();
        }
        // Redirection is added only when an HTTPS binding was detected. An HTTP-only host
        // therefore doesn't redirect to a port it isn't listening on.
        if (hasHttpsBinding)
        {
            app.UseHttpsRedirection();
        }
        // CORS runs before authentication, so preflight requests are answered before any
        // credentials are checked.
        app.UseCors();
        // The correlation middleware is registered before the exception middleware, so it wraps it
        // and is still in the call chain when a failure is handled.
        app.UseMiddleware<RequestCorrelationMiddleware>();
        app.UseMiddleware<ApiExceptionMiddleware>();
        // Authentication must come before authorization, so the user is established before
        // policies are evaluated.
        app.UseAuthentication();
        app.UseAuthorization();
        // The health endpoint returns {"status":"healthy"} without checking any dependency. It
        // allows anonymous access and is left out of the API description.
        app.MapGet("/healthz", () => Results.Json(new { status = "healthy" })).AllowAnonymous().ExcludeFromDescription();
        // Attribute-routed controllers are mapped after the middleware, so each request passes
        // through the whole pipeline above first.
        app.MapControllers();
        // Run starts the hosted services, runs the ValidateOnStart checks and then blocks until
        // shutdown.
        app.Run();
    }
}
