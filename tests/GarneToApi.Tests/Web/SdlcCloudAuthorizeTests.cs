/*
 * Runs SdlcCloudAuthorizeAttribute directly against a hand-built action context twice, with a fake
 * cloud authority that first allows and then refuses. The project service, the workspace service
 * and a cloud client wired to that fake are registered in the request's service provider, which is
 * where the attribute finds them. Each run records whether the wrapped action was invoked, and the
 * test compares that flag, the request body the authority received and the result set on the
 * context.
 */
using System.Net;
using System.Reflection;
using GarneTo.Api.Controllers.Worker;
using GarneTo.Api.Controllers.Worker.Sdlc;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Web;

/// <summary>
/// An action on a shared project is put to the cloud authority with the method's permission and the
/// route's stage before it runs; the authority's refusal answers instead of the action.
/// </summary>
public sealed class SdlcCloudAuthorizeTests : IDisposable
{
    /// <summary>
    /// Every test instance gets its own temporary root for projects and the workspace, and Dispose
    /// removes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("garneto-sdlc-auth-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task A_shared_project_action_asks_the_authority_for_its_permission_and_stage_and_stops_on_refusal()
    {
        // The project is created with a single stage, and that stage's key becomes the route's
        // stage value below.
        var projects = new SdlcProjectService(TimeProvider.System);
        var project = projects.Create(_root, new SdlcProjectRequest("Billing App", null, null, "Ana", DateTimeOffset.UtcNow.AddDays(30),
            [new SdlcStagePlan("Design", DateOnly.FromDateTime(DateTime.Today.AddDays(10)))])).Project;
        var stage = project.Stages[0].Key;
        // Giving the project a cloud project id is what the test relies on to make the attribute
        // consult the authority.
        projects.Change(_root, project.Slug, (p, _) => p.CloudProjectId = Guid.NewGuid());
        var workspaces = new TransitionalWorkerWorkspaceService();
        var workspaceId = workspaces.Open(_root).WorkspaceId;
        var tokens = new InMemoryWorkerCloudAccessTokenStore(TimeProvider.System);
        // The token expires an hour from now, so the cloud client has a current token when the
        // attribute asks.
        tokens.Set("token", DateTimeOffset.UtcNow.AddHours(1));
        var cloud = new Authority();
        // The client's HTTP comes from Authority acting as IHttpClientFactory, so its requests
        // reach Authority.SendAsync through that handler instead of going out to the BaseUrl
        // address.
        var services = new ServiceCollection()
            .AddSingleton<ITransitionalWorkerWorkspaceService>(workspaces)
            .AddSingleton(projects)
            .AddSingleton(new SdlcCloudClient(cloud, tokens, Options.Create(new CloudGatewayOptions { BaseUrl = "http://127.0.0.1:9" })))
            .BuildServiceProvider();

        // A fresh HttpContext and action context are built for every call, so the second run
        // cannot see the result or actor of the first.
        async Task<(ActionExecutingContext Context, bool Ran)> Run()
        {
            var http = new DefaultHttpContext { RequestServices = services };
            var route = new RouteData { Values = { ["slug"] = project.Slug, ["key"] = stage } };
            // The descriptor points at WorkerSdlcController.StageBrief, the method whose
            // permission the request body is expected to carry as "work".
            var action = new ControllerActionDescriptor
            {
                MethodInfo = typeof(WorkerSdlcController).GetMethod(nameof(WorkerSdlcController.StageBrief))!,
                ControllerTypeInfo = typeof(WorkerSdlcController).GetTypeInfo()
            };
            var context = new ActionExecutingContext(new ActionContext(http, route, action), [], new Dictionary<string, object?> { ["workspaceId"] = workspaceId }, null!);
            var ran = false;
            // The next delegate only sets the flag and returns a null executed context, so a true
            // flag means the attribute let the action through.
            await new SdlcCloudAuthorizeAttribute().OnActionExecutionAsync(context, () => { ran = true; return Task.FromResult<ActionExecutedContext>(null!); });
            return (context, ran);
        }

        cloud.Answer = (HttpStatusCode.OK, """{"userId":"6f1c1a52-3c55-4c43-9a43-6d0f8a3a2b11","name":"Bo Berg","role":"Member"}""");
        var allowed = await Run();
        Assert.True(allowed.Ran);
        Assert.Contains("\"action\":\"work\"", cloud.LastBody);
        Assert.Contains($"\"stage\":\"{stage}\"", cloud.LastBody);
        // Actor is expected to return the name from the authority's answer rather than the
        // fallback passed in.
        Assert.Equal("Bo Berg", SdlcCloudAuthorizeAttribute.Actor(allowed.Context.HttpContext, "someone else"));

        cloud.Answer = (HttpStatusCode.Forbidden, """{"detail":"A Viewer may not work in this project."}""");
        var refused = await Run();
        Assert.False(refused.Ran);
        // On refusal the attribute sets an ObjectResult with the 403 status code, and the action
        // does not run.
        Assert.Equal(403, ((ObjectResult)refused.Context.Result!).StatusCode);
    }

    /// <summary>
    /// One object is both the factory and the handler, so every client it hands out shares the same
    /// Answer and LastBody.
    /// </summary>
    private sealed class Authority : HttpMessageHandler, IHttpClientFactory
    {
        public (HttpStatusCode Status, string Body) Answer { get; set; }
        public string LastBody { get; private set; } = "";

        /// <summary>
        /// disposeHandler is false so disposing a client does not dispose this shared handler while
        /// later calls still need it.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request body is kept so the test can check the permission and stage the
            // attribute sent.
            LastBody = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(Answer.Status) { Content = new StringContent(Answer.Body) };
        }
    }
}
