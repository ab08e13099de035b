/*
 * Lists four debug modes with fixed values 10 through 13, independent of their order.
 */
namespace Substantive.Infrastructure.ContainerJobRunner;

public enum DebugJobMode
{
    DotNetWorkerServiceProject = 10,
    LocalContainer = 11,
    LocalContainerImage = 12,
    RemoteContainerImage = 13

}
