internal partial class Program
{
    /// <summary>
    /// Names the configuration source that supplied DeepSeek:ApiKey (the last one that has it wins),
    /// never the key itself.
    /// </summary>
    private static string DescribeDeepSeekApiKeySource(IConfiguration configuration)
    {
        if (configuration is IConfigurationRoot root)
        {
            foreach (var provider in root.Providers.Reverse())
            {
                if (provider.TryGet("DeepSeek:ApiKey", out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    return provider.ToString() ?? provider.GetType().Name;
                }
            }
        }

        return "no source (DeepSeek:ApiKey is not set)";
    }
}
