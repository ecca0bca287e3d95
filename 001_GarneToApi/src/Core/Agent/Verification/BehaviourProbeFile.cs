/*
 * Holds a probe file as a path paired with its text content.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed record BehaviourProbeFile(string Path, string Content);
