namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Describes the cloud/ACA side of a single worker dispatch.
/// Consumed by the <see cref="AcaJobRunner"/>.
/// </summary>
internal sealed record AcaJobContext
{
    /// <summary>
    /// ARM resource ID of the ACA Job for this dispatch.
    /// Must follow the form:
    /// <c>/subscriptions/{subscriptionId}/resourceGroups/{resourceGroup}/providers/Microsoft.App/jobs/{jobName}</c>.
    /// </summary>
    public string JobResourceId { get; init; } = string.Empty;

    /// <summary>
    /// ARM resource ID of the ACA Environment (ManagedEnvironment) the job belongs to.
    /// Required when the job must be provisioned if missing.
    /// </summary>
    public string AcaEnvironmentId { get; init; } = string.Empty;

    /// <summary>
    /// Container image reference for the job (e.g. "registry.azurecr.io/worker:1.2.3"). Required when the job must be provisioned if missing.
    /// </summary>
    public string ContainerImage { get; init; } = string.Empty;

    /// <summary>
    /// Optional private container registry hostname (for example "contosoacr.azurecr.io").
    /// When null or empty, the job uses the environment's default registries or anonymous pull.
    /// </summary>
    public string? RegistryServer { get; init; }

    /// <summary>
    /// Username for the private container registry. Used together with
    /// <see cref="RegistryPassword"/> when <see cref="RegistryServer"/> is set.
    /// </summary>
    public string? RegistryUsername { get; init; }

    /// <summary>
    /// Password for the private container registry. Used together with
    /// <see cref="RegistryUsername"/> when <see cref="RegistryServer"/> is set.
    /// </summary>
    public string? RegistryPassword { get; init; }

    /// <summary>
    /// Container size class for ACA resources.
    /// </summary>
    public ContainerJobSize ContainerSize { get; init; } = ContainerJobSize.Smallest;

    /// <summary>
    /// Workload profile name on the managed environment that provides the GPU hardware / runtime (for example <c>"workload-profile-gpu-t4"</c>).
    /// When <see cref="ContainerSize"/> is <see cref="ContainerJobSize.Gpu"/>, must reference a configured GPU profile on the environment;
    /// ignored for other sizes.
    /// </summary>
    public string? GpuWorkloadProfileName { get; init; }

    /// <inheritdoc/>
    public override string ToString() =>
        $"{nameof(AcaJobContext)} {{ JobResourceId = {JobResourceId}, RegistryServer = {RegistryServer}, RegistryPassword = {(RegistryPassword is null ? "null" : "***")} }}";
}
