namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>Process-local BYOK key custody: keys are held in memory per provider id, and the run-scoped provider binding supplies the key when none is stored. The raw value is never written to a configuration file.</summary>
public sealed class ByokCredentialAccessor : IByokCredentialAccessor
{
    private readonly System.Collections.Generic.Dictionary<string, string> _keys = new(StringComparer.OrdinalIgnoreCase);
    private string? _selected;
    /// <summary>
    /// An explicit Select wins over the run-scoped binding; the binding is consulted only when
    /// nothing is selected.
    /// </summary>
    public string? CurrentProviderId { get { var value = _selected; if (value is not null) return value; var binding = RunProviderBinding.Current; return binding?.ProviderId; } }
    /// <summary>
    /// Blank ids clear the selection so CurrentProviderId falls back to the binding.
    /// </summary>
    public void Select(string? providerId) => _selected = string.IsNullOrWhiteSpace(providerId) ? null : providerId.Trim();
    public void Set(string providerId, string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(providerId)) throw new ArgumentException("Provider id is required for a BYOK credential.", nameof(providerId));
        // A blank key removes the stored entry, which lets Get fall back to the binding's key
        // again.
        if (string.IsNullOrWhiteSpace(apiKey)) _keys.Remove(providerId.Trim());
        else _keys[providerId.Trim()] = apiKey.Trim();
    }
    public string? Get(string providerId)
    {
        // A stored key wins over the binding; the binding key is returned only when its provider
        // id matches ignoring case.
        if (string.IsNullOrWhiteSpace(providerId)) return null; if (_keys.TryGetValue(providerId.Trim(), out var stored)) return stored; var binding = RunProviderBinding.Current;
        return binding is not null && string.Equals(binding.ProviderId, providerId.Trim(), StringComparison.OrdinalIgnoreCase) ? binding.ApiKey : null;
    }
}
