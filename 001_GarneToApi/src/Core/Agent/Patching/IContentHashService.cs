/*
 * Computes a hash string for text content.
 */
namespace GarneTo.Api.Core.Agent.Patching;

public interface IContentHashService
{
    string Compute(string content);
}
