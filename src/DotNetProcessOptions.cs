using System.ComponentModel.DataAnnotations;

namespace Substantive.Infrastructure.ContainerJobRunner;

public class DotNetProcessOptions
{
    public const string Name = "DotNetProcess";

    [Required]
    public string AssemblyPath { get; init; } = null!;
}
