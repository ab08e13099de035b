using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Options for the container job runner. Bound from configuration in each worker's host.
/// </summary>
public sealed record ContainerJobRunnerOptions : IValidatableObject
{
    /// <summary>
    /// Azure Container Registry server (login server only, no protocol). Required.
    /// </summary>
    [Required]
    public string RegistryServer { get; set; }

    /// <summary>
    /// Username for <see cref="RegistryServer"/> authentication. Required.
    /// </summary>
    [Required]
    public string RegistryUsername { get; set; }

    /// <summary>
    /// Password for <see cref="RegistryServer"/> authentication. Required.
    /// </summary>
    [Required]
    public string RegistryPassword { get; set; }

    /// <summary>
    /// Optional Azure Container Apps environment ARM resource ID.
    /// </summary>
    public string? AcaEnvironmentId { get; set; }

    /// <summary>
    /// Workload profile name applied to GPU container jobs. Defaults to
    /// <c>"Consumption-GPU-NC8as-T4"</c>.
    /// </summary>
    public string GpuWorkloadProfileName { get; set; } = "Consumption-GPU-NC8as-T4";

    /// <summary>
    /// Per-job debug-mode definitions consumed by the container entry point on worker start.
    /// Defaults empty.
    /// </summary>
    [ValidateEnumeratedItems]
    public IList<DebugJobDefinition> DebugJobs { get; set; } = new List<DebugJobDefinition>();

    /// <summary>
    /// Cross-child validation: <see cref="DebugJobDefinition.JobName"/> values must be unique
    /// (case-insensitive, OrdinalIgnoreCase) across <see cref="DebugJobs"/>.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (DebugJobs is null)
        {
            yield break;
        }

        // Duplicate JobName guard: case-insensitive ordinal comparison.
        IEnumerable<string> duplicateJobNames = DebugJobs
            .Where(static j => !string.IsNullOrWhiteSpace(j.JobName))
            .GroupBy(static j => j.JobName, StringComparer.OrdinalIgnoreCase)
            .Where(static g => g.Count() > 1)
            .Select(static g => g.Key);

        foreach (string name in duplicateJobNames)
        {
            yield return new ValidationResult($"Misconfigured: duplicate JobName '{name}' in {nameof(DebugJobs)}.");
        }
    }
}
