/*
 * Public entry point with two cancellable operations: one takes a debug request, the other a run
 * request.
 */
namespace Substantive.Infrastructure.ContainerJobRunner;

public interface IContainerJobRunnerFacade
{
    Task DebugAsync(ContainerJobDebugRequest request, CancellationToken cancellationToken = default);

    Task RunAsync(ContainerJobRunRequest request, CancellationToken cancellationToken = default);
}
