using System.Text.Json;

namespace GarneTo.Api.Contracts;

/// <summary>The serializer settings contracts are written with (web defaults: camelCase names).</summary>
public static class JsonContracts
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web);
}
