using System.ComponentModel.DataAnnotations;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Declares the desired size of an Azure Container App Job replica.
/// </summary>
public record ContainerJobSizeOptions : IValidatableObject
{
    /// <summary>
    /// Smallest available compute option: 0.5 vCPU, 1 GiB memory, no workload profile.
    /// </summary>
    public static ContainerJobSizeOptions Smallest { get; } = new()
    {
        Cpu = 0.5,
        Memory = "1Gi"
    };

    /// <summary>
    /// General-purpose option: 2 vCPU, 4 GiB memory, no workload profile.
    /// </summary>
    public static ContainerJobSizeOptions General { get; } = new()
    {
        Cpu = 2,
        Memory = "4Gi"
    };

    /// <summary>
    /// GPU option: 8 vCPU, 56 GiB memory using the Consumption-GPU-NC8as-T4 workload profile.
    /// </summary>
    public static ContainerJobSizeOptions Gpu { get; } = new()
    {
        Cpu = 8,
        Memory = "56Gi",
        WorkloadProfile = "Consumption-GPU-NC8as-T4"
    };

    /// <summary>Gets or sets the CPU allocation in vCPUs. Defaults to 0.5.</summary>
    [Required]
    public double Cpu { get; set; } = 0.5;

    /// <summary>Gets or sets the memory allocation (e.g. "1Gi"). Defaults to "1Gi".</summary>
    [Required]
    public string Memory { get; set; } = "1Gi";

    /// <summary>Gets or sets an optional ephemeral storage size (e.g. "2Gi").</summary>
    public string? EphemeralStorage { get; set; }

    /// <summary>Gets or sets the name of the Azure workload profile to apply.</summary>
    public string? WorkloadProfile { get; set; }

    /// <inheritdoc />
    /// <remarks>
    /// Empty by design: no additional shape constraints are enforced here.
    /// </remarks>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        return [];
    }
}
