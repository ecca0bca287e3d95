/*
 * Turns a detected deploy target and a parsed operation into one fixed command line, or null when
 * that pairing has no command. Plan picks a per-platform method by target, and that method picks a
 * command by operation kind. Every command is built through Cmd, so its display text is always the
 * file name and arguments joined by a space. Only the Vercel and Serverless mappings read the
 * operation's environment; every other argument string is a constant. In this file every Build and
 * Status command is marked not outward.
 */
using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Deployment;

public static class DeployCommandPlanner
{
    /// <summary>
    /// Unknown and any other unlisted target fall to the discard arm and yield null, as does any
    /// operation kind the chosen platform method does not map, so a null result means there is no
    /// command to run.
    /// </summary>
    public static DeployCommand? Plan(DeployTarget target, DeployOperation op)
        => target switch
        {
            DeployTarget.Docker      => Docker(op),
            DeployTarget.Compose     => Compose(op),
            DeployTarget.Kubernetes  => Kubernetes(op),
            DeployTarget.Helm        => Helm(op),
            DeployTarget.Fly         => Fly(op),
            DeployTarget.Vercel      => Vercel(op),
            DeployTarget.Netlify     => Netlify(op),
            DeployTarget.Heroku      => Heroku(op),
            DeployTarget.Serverless  => Serverless(op),
            DeployTarget.Terraform   => Terraform(op),
            DeployTarget.Pulumi      => Pulumi(op),
            DeployTarget.Railway     => Railway(op),
            _ => null,
        };

    /// <summary>
    /// Display is the two parts joined by a space and trimmed, so ("fly", "status") shows as "fly
    /// status" and an empty args string leaves no trailing space.
    /// </summary>
    private static DeployCommand Cmd(string file, string args, bool outward)
        => new(file, args, (file + " " + args).Trim(), outward);

    /// <summary>
    /// Null or empty counts as safe because Serverless then omits the stage flag; otherwise only
    /// ASCII letters, digits, '-' and '_' pass, so "prod-eu_1" is accepted while "prod eu" or
    /// "prod;x" is rejected and Serverless returns null.
    /// </summary>
    private static bool IsSafeStage(string? stage)
        => string.IsNullOrEmpty(stage) || stage.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>
    /// Docker has no Deploy, Status or Rollback mapping, and both commands use the fixed tag
    /// app:latest.
    /// </summary>
    private static DeployCommand? Docker(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Build => Cmd("docker", "build -t app:latest .", outward: false),
        DeployOperationKind.Push  => Cmd("docker", "push app:latest", outward: true),
        _ => null,
    };

    private static DeployCommand? Compose(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Deploy   => Cmd("docker", "compose up -d --build", outward: true),
        DeployOperationKind.Build    => Cmd("docker", "compose build", outward: false),
        DeployOperationKind.Rollback => Cmd("docker", "compose down", outward: true),
        DeployOperationKind.Status   => Cmd("docker", "compose ps", outward: false),
        _ => null,
    };

    /// <summary>
    /// Rollback is listed explicitly but yields null, the same as the discard arm.
    /// </summary>
    private static DeployCommand? Kubernetes(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Deploy   => Cmd("kubectl", "apply -k .", outward: true),
        DeployOperationKind.Status   => Cmd("kubectl", "get all", outward: false),
        DeployOperationKind.Rollback => null,
        _ => null,
    };

    /// <summary>
    /// Helm maps only Status.
    /// </summary>
    private static DeployCommand? Helm(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Status => Cmd("helm", "list", outward: false),
        _ => null,
    };

    /// <summary>
    /// Rollback here only lists releases and is therefore marked not outward.
    /// </summary>
    private static DeployCommand? Fly(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Deploy   => Cmd("fly", "deploy", outward: true),
        DeployOperationKind.Status   => Cmd("fly", "status", outward: false),
        DeployOperationKind.Rollback => Cmd("fly", "releases", outward: false),
        _ => null,
    };

    /// <summary>
    /// The environment test is an exact, case-sensitive match on "production";
    /// DeployIntent.ParseEnv normalizes "prod" and "PROD" to that value, so "deploy to prod" yields
    /// "vercel --prod", while no environment or "staging" yields "vercel deploy".
    /// </summary>
    private static DeployCommand? Vercel(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Deploy   => Cmd("vercel", op.Environment == "production" ? "--prod" : "deploy", outward: true),
        DeployOperationKind.Status   => Cmd("vercel", "ls", outward: false),
        DeployOperationKind.Rollback => Cmd("vercel", "rollback", outward: true),
        _ => null,
    };

    private static DeployCommand? Netlify(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Deploy => Cmd("netlify", "deploy --prod", outward: true),
        DeployOperationKind.Status => Cmd("netlify", "status", outward: false),
        _ => null,
    };

    /// <summary>
    /// Deploy runs git rather than the heroku tool, pushing the current HEAD to the main branch of
    /// the remote named heroku.
    /// </summary>
    private static DeployCommand? Heroku(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Deploy   => Cmd("git", "push heroku HEAD:main", outward: true),
        DeployOperationKind.Status   => Cmd("heroku", "ps", outward: false),
        DeployOperationKind.Rollback => Cmd("heroku", "rollback", outward: true),
        _ => null,
    };

    /// <summary>
    /// Switch arms are tried in order, so the guarded Deploy arm must stay above the plain one; an
    /// unsafe stage therefore yields null before the stage is ever concatenated into the argument
    /// string.
    /// </summary>
    private static DeployCommand? Serverless(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Deploy when !IsSafeStage(op.Environment) => null,
        DeployOperationKind.Deploy => Cmd("npx", string.IsNullOrEmpty(op.Environment)
            ? "serverless deploy" : "serverless deploy --stage " + op.Environment, outward: true),
        DeployOperationKind.Rollback => Cmd("npx", "serverless rollback", outward: true),
        DeployOperationKind.Status   => Cmd("npx", "serverless info", outward: false),
        _ => null,
    };

    /// <summary>
    /// Status runs plan, which previews changes.
    /// </summary>
    private static DeployCommand? Terraform(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Deploy => Cmd("terraform", "apply", outward: true),
        DeployOperationKind.Status => Cmd("terraform", "plan", outward: false),
        DeployOperationKind.Rollback => null,
        _ => null,
    };

    private static DeployCommand? Pulumi(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Deploy => Cmd("pulumi", "up", outward: true),
        DeployOperationKind.Status => Cmd("pulumi", "stack", outward: false),
        _ => null,
    };

    private static DeployCommand? Railway(DeployOperation op) => op.Kind switch
    {
        DeployOperationKind.Deploy => Cmd("railway", "up", outward: true),
        DeployOperationKind.Status => Cmd("railway", "status", outward: false),
        _ => null,
    };
}
