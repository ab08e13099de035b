using System.ComponentModel.DataAnnotations;

namespace Substantive.Infrastructure.ContainerJobRunner;

public class LocalContainerOptions
{
    public const string Name = "LocalContainerOptions";

    [Required]
    public string DockerfilePath { get; init; } = null!;

    [Required]
    public string BuildContext { get; init; } = "..";

    public bool NoCache { get; init; }
}
