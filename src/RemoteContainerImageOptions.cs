/*
 * Holds the settings for launching a worker container: the image reference, an optional debug port
 * (off by default, port 4025), and optional private registry server, username and password.
 * ImageName carries a DataAnnotations Required attribute. The record also implements
 * IValidatableObject: when RegistryServer is set, RegistryUsername and RegistryPassword are
 * required too. ToString prints the image and registry server. It shows the password only as
 * "***" when set or "null" when not, and leaves out the username and debug settings.
 */
using System.ComponentModel.DataAnnotations;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Options controlling how the client spawns the docker container.
/// </summary>
public sealed record RemoteContainerImageOptions : IValidatableObject
{
    /// <summary>
    /// Name of this sub-block.
    /// </summary>
    public const string Name = "RemoteContainerImageOptions";

    /// <summary>
    /// Container image to run (e.g., "image-name:tag").
    /// Required, but can be left blank if it's injected by other configuration.
    /// </summary>
    [Required(ErrorMessage = $"Misconfigured: {nameof(ImageName)} is required for {nameof(RemoteContainerImageOptions)}.")]
    public string ImageName { get; set; } = null!;

    /// <summary>
    /// Enable a debug port on the container (mapped to <see cref="DebugPort"/>).
    /// </summary>
    public bool EnableDebugPort { get; set; } = false;

    /// <summary>
    /// Debug port inside the container
    /// </summary>
    public int DebugPort { get; set; } = 4025;

    /// <summary>
    /// Optional private container registry hostname (for example "contosoacr.azurecr.io").
    /// When null or empty, the worker uses the default container runtime registry discovery.
    /// </summary>
    public string? RegistryServer { get; set; }

    /// <summary>
    /// Username for the private container registry. Used together with <see cref="RegistryPassword"/> when <see cref="RegistryServer"/> is set.
    /// </summary>
    public string? RegistryUsername { get; set; }

    /// <summary>
    /// Password or access token for the private container registry.
    /// When set together with <see cref="RegistryServer"/>, passed to the container runtime via
    /// <c>REGISTRY_PASSWORD</c> so Docker can <c>pull</c>/<c>export</c> the image.
    /// </summary>
    public string? RegistryPassword { get; set; }

    /// <inheritdoc/>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // When a registry server is set, its username and password are required too.
        if (RegistryServer is not null)
        {
            if (RegistryUsername is null)
            {
                yield return new ValidationResult("RegistryUsername is required when RegistryServer is set.", [nameof(RegistryUsername)]);
            }

            if (RegistryPassword is null)
            {
                yield return new ValidationResult("RegistryPassword is required when RegistryServer is set.", [nameof(RegistryPassword)]);
            }
        }
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"{nameof(RemoteContainerImageOptions)} {{ ImageName = {ImageName}, RegistryServer = {RegistryServer}, RegistryPassword = {(RegistryPassword is null ? "null" : "***")} }}";
}
