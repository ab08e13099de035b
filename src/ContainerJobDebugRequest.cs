using System.Collections.Generic;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Request to prepare a debug launch command that targets a job plan.
/// </summary>
public sealed record ContainerJobDebugRequest
{
  /// <summary>
  /// Gets the logical job name used for diagnostics and logging.
  /// </summary>
  public required string JobName { get; init; }

  /// <summary>
  /// Gets the debug launch mode to prepare.
  /// </summary>
  public required DebugJobMode Mode { get; init; }

  /// <summary>
  /// Gets the JSON payload used to resolve the job plan.
  /// </summary>
  public required JobPayload Payload { get; init; }

  /// <summary>
  /// Gets environment variables injected into the debug launch command.
  /// </summary>
  public IReadOnlyDictionary<string, string>? EnvironmentVariables { get; init; } = null;

  /// <summary>
  /// Gets additional command-line arguments appended after the standard job arguments.
  /// </summary>
  public IReadOnlyList<string>? Arguments { get; init; } = null;
}
