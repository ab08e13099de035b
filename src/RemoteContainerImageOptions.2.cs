using System.ComponentModel.DataAnnotations;

namespace Substantive.Infrastructure.ContainerJobRunner;

public class RemoteContainerImageOptions: IValidatableObject
{
    public const string Name = "RemoteContainerImageOptions";

    [Required]
    public string ImageName { get; init; } = null!;

    public string? RegistryServer { get; init; }

    public string? RegistryUsername { get; init; }

    public string? RegistryPassword { get; init; }

    public bool EnableDebugPort { get; init; }

    public int DebugPort { get; init; } = 5005;

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if(this.RegistryServer is not null)
        {
            if(this.RegistryUsername is null)
            {
                yield return new ValidationResult("RegistryUsername is required when RegistryServer is set.", [nameof(this.RegistryUsername)]);
            }

            if(this.RegistryPassword is null)
            {
                yield return new ValidationResult("RegistryPassword is required when RegistryServer is set.", [nameof(this.RegistryPassword)]);
            }
        }
    }
}
