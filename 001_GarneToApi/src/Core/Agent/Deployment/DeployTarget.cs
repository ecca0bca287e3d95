/*
 * Deployment platforms and tools a deploy can target; Unknown is the zero default.
 */
namespace GarneTo.Api.Core.Agent.Deployment;

public enum DeployTarget
{
    Unknown,
    Docker,
    Compose,
    Kubernetes,
    Helm,
    Fly,
    Vercel,
    Netlify,
    Heroku,
    Serverless,
    Terraform,
    Pulumi,
    Railway,
}
