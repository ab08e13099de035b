using System.Collections.Generic;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Request to run a container-based job execution method.
/// </summary>
public sealed record ContainerJobRunRequest
{
  /// <summary>
  /// Gets the logical container job name used for diagnostics and logging.
  /// </summary>
  public required string ContainerJobName { get; init; }

  /// <summary>
  /// Gets the container image reference to execute.
  /// </summary>
  public required string ContainerImage { get; init; }

  /// <summary>
  /// Gets the JSON payload forwarded to the container process.
  /// </summary>
  public required JobPayload Payload { get; init; }

  /// <summary>
  /// Gets the runtime resource profile to request from ACA.
  /// Defaults to <see cref="ContainerJobSize.Smallest"/>.
  /// </summary>
  public ContainerJobSize ContainerSize { get; init; } = ContainerJobSize.Smallest;

  /// <summary>
  /// Gets environment variables injected into the container process.
  /// </summary>
  public IReadOnlyDictionary<string, string>? EnvironmentVariables { get; init; } = null;

  /// <summary>
  /// Gets additional command-line arguments appended after the standard job arguments.
  /// </summary>
  public IReadOnlyList<string>? Arguments { get; init; } = null;
}
