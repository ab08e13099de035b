using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Substantive.Infrastructure.ContainerJobRunner;

[OptionsValidator]
public partial record ContainerJobRunnerOptionsValidator
  : IValidateOptions<ContainerJobRunnerOptions>
{
}
