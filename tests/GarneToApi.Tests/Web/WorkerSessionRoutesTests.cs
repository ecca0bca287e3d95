/*
 * Calls WorkerSessionController directly to check how it takes a cloud session token and a
 * provider key and how it reports status back. Status is serialized to JSON and read again, so the
 * test checks the property names the command line reads.
 */
using System.Text.Json;
using GarneTo.Api.Controllers.Worker;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Contracts.Worker;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Xunit;

namespace GarneToApi.Tests.Web;

public sealed class WorkerSessionRoutesTests
{
    /// <summary>
    /// The cloud gateway is turned on. The two null arguments are dependencies this test never
    /// reaches, and the provider store is passed by name.
    /// </summary>
    private static WorkerSessionController Controller(IWorkerCloudAccessTokenStore tokens, IWorkerByokCredentialStore providers) =>
        new(tokens, Microsoft.Extensions.Options.Options.Create(new CloudGatewayOptions { Enabled = true }), null!, null!, providerCredentials: providers)
        {
            ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() }
        };

    /// <summary>
    /// Each action result is converted to an ObjectResult and its Value is cast to the response
    /// type under test.
    /// </summary>
    private static T Body<T>(IConvertToActionResult result) => (T)((ObjectResult)result.Convert()).Value!;

    [Fact]
    public void Session_token_and_provider_keys_answer_in_the_shared_contract_the_command_line_reads()
    {
        var tokens = new InMemoryWorkerCloudAccessTokenStore(TimeProvider.System);
        var controller = Controller(tokens, new InMemoryWorkerByokCredentialStore());

        // A token that expired a minute ago is refused with BadRequest, and afterwards the status
        // still reports no token available.
        Assert.IsType<BadRequestObjectResult>(controller.SetToken(new WorkerSessionTokenRequest("token", DateTimeOffset.UtcNow.AddMinutes(-1))).Result);
        Assert.False(Body<WorkerSessionStatusResponse>(controller.GetTokenStatus()).Available);

        var expires = DateTimeOffset.UtcNow.AddMinutes(10);
        Assert.True(Body<WorkerSessionTokenResponse>(controller.SetToken(new WorkerSessionTokenRequest("token", expires))).Accepted);
        // The provider id is sent with surrounding spaces, and the response is expected to give it
        // back trimmed to "deepseek".
        var key = Body<WorkerProviderCredentialResponse>(controller.SetProviderCredential(new WorkerProviderCredentialRequest(" deepseek ", "sk-test", true)));
        // Serializing and parsing again lets the assertions below use the JSON names, such as
        // "available" and "providerIds", rather than the C# property names.
        var status = JsonDocument.Parse(JsonSerializer.Serialize(Body<WorkerSessionStatusResponse>(controller.GetTokenStatus()))).RootElement;

        Assert.Equal((true, "deepseek", true), (key.Accepted, key.ProviderId, key.Configured));
        Assert.True(status.GetProperty("available").GetBoolean());
        Assert.Equal(expires, status.GetProperty("expiresAtUtc").GetDateTimeOffset());
        Assert.Equal("deepseek", status.GetProperty("providerIds")[0].GetString());
        // With only one key stored, that provider is also expected to be reported as the active
        // one.
        Assert.Equal("deepseek", status.GetProperty("activeProviderId").GetString());
    }
}
