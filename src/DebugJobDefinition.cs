using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// One named debug-mode entry for the container entry point. Each entry declares one
/// sub-block (one of <see cref="DotNetProcess"/>, <see cref="LocalContainer"/>,
/// <see cref="LocalContainerImage"/>, or <see cref="RemoteContainerImage"/>) that determines
/// how the job named by <see cref="JobName"/> is run.
/// </summary>
public sealed record DebugJobDefinition : IValidatableObject
{
    /// <summary>
    /// The Azure Container App Job resource name this entry deploys to. Required.
    /// </summary>
    [Required(ErrorMessage = "Misconfigured: JobName is required.")]
    public string JobName { get; set; } = string.Empty;

    /// <summary>
    /// Sub-block for running the job directly as a <c>dotnet</c> subprocess.
    /// </summary>
    [ValidateObjectMembers]
    public DotNetProcessOptions? DotNetProcess { get; set; }

    /// <summary>
    /// Sub-block for building a Dockerfile and running it as a local container.
    /// </summary>
    [ValidateObjectMembers]
    public LocalContainerOptions? LocalContainer { get; set; }

    /// <summary>
    /// Sub-block for building a Dockerfile and pushing the image to the registry.
    /// </summary>
    [ValidateObjectMembers]
    public LocalContainerImageOptions? LocalContainerImage { get; set; }

    /// <summary>
    /// Sub-block for executing a prebuilt remote image without local image build steps.
    /// </summary>
    [ValidateObjectMembers]
    public RemoteContainerImageOptions? RemoteContainerImage { get; set; }

    /// <inheritdoc />
    /// <remarks>
    /// Empty by design: per-class binding is enough for the entry shape. Mode cardinality
    /// is not enforced by this method.
    /// </remarks>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        return [];
    }

    /// <inheritdoc />
    public override string ToString() => "DebugJobDefinition { JobName = " + JobName + " }";
}

/// <summary>
/// Configuration for spawning the job as a <c>dotnet &lt;AssemblyPath&gt;</c> subprocess.
/// </summary>
public sealed record DotNetProcessOptions
{
    /// <summary>
    /// Name of this sub-block.
    /// </summary>
    public const string Name = "DotNetProcess";

    /// <summary>
    /// Path (or command name resolvable on <c>PATH</c>) of the executable to invoke.
    /// Defaults to <c>"dotnet"</c>.
    /// </summary>
    public string ExecutablePath { get; set; } = "dotnet";

    /// <summary>
    /// Absolute or container-relative path to the assembly the process should run. Required.
    /// </summary>
    [Required(ErrorMessage = "Misconfigured: AssemblyPath is required for DotNetProcessOptions.")]
    public string AssemblyPath { get; set; } = null!;
}

/// <summary>
/// Configuration for building a local Dockerfile and running the resulting image as a
/// single container.
/// </summary>
public sealed record LocalContainerOptions
{
    /// <summary>
    /// Name of this sub-block.
    /// </summary>
    public const string Name = "LocalContainerOptions";

    /// <summary>
    /// Path to a <c>Dockerfile</c> on the host. Required.
    /// </summary>
    [Required(ErrorMessage = "Misconfigured: DockerfilePath is required for LocalContainerOptions.")]
    public string DockerfilePath { get; set; } = null!;

    /// <summary>
    /// Path to the build context directory. Required.
    /// </summary>
    [Required(ErrorMessage = "Misconfigured: BuildContext is required for LocalContainerOptions.")]
    public string BuildContext { get; set; } = null!;

    /// <summary>
    /// When <see langword="true"/>, the image is built without the build cache. Defaults to false.
    /// </summary>
    public bool NoCache { get; set; }

    /// <summary>
    /// When <see langword="true"/>, the debug port is exposed. Defaults to false.
    /// </summary>
    public bool EnableDebugPort { get; set; }

    /// <summary>
    /// Debug port. Defaults to 4025.
    /// </summary>
    public int DebugPort { get; set; } = 4025;
}

/// <summary>
/// Configuration for building a local Dockerfile, pushing the resulting image to
/// <see cref="ImageName"/> on the registry, and running it as an Azure Container App Job.
/// </summary>
public sealed record LocalContainerImageOptions
{
    /// <summary>
    /// Name of this sub-block.
    /// </summary>
    public const string Name = "LocalContainerImageOptions";

    /// <summary>
    /// Image name to push to the registry. Required (e.g. <c>"my-image:latest"</c>).
    /// </summary>
    [Required(ErrorMessage = "Misconfigured: ImageName is required for LocalContainerImageOptions.")]
    public string ImageName { get; set; } = null!;

    /// <summary>
    /// Path to a <c>Dockerfile</c> on the host.
    /// </summary>
    public string? DockerfilePath { get; set; }

    /// <summary>
    /// Path to the build context directory.
    /// </summary>
    public string? BuildContext { get; set; }

    /// <summary>
    /// When <see langword="true"/>, the job is configured for debug-port mapping.
    /// Defaults to false.
    /// </summary>
    public bool EnableDebugPort { get; set; }

    /// <summary>
    /// Container-side debug-adapter port. Defaults to 4025.
    /// </summary>
    public int DebugPort { get; set; } = 4025;
}
