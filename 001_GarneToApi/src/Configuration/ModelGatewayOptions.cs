namespace GarneTo.Api.Configuration;

/// <summary>
/// Options the investigation loop may be handed for the managed model gateway; it reads none of
/// them yet.
/// </summary>
public sealed class ModelGatewayOptions
{
}
