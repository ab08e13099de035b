using System.ComponentModel.DataAnnotations;

namespace Substantive.Infrastructure.ContainerJobRunner;

public class LocalContainerImageOptions
{
    public const string Name = "LocalContainerImageOptions";

    [Required]
    public string ImageName { get; init; } = null!;
}
