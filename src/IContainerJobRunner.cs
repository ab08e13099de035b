/*
 * Internal contract for a runner that starts a debug job from its definition, payload, environment
 * variables and arguments.
 */
namespace Substantive.Infrastructure.ContainerJobRunner;

internal interface IContainerJobRunner
{
    Task RunAsync(DebugJobDefinition definition, JobPayload payload, IReadOnlyDictionary<string, string> environmentVariables, IReadOnlyList<string> arguments, CancellationToken cancellationToken = default);
}
