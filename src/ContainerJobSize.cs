/*
 * Lists three container job sizes, numbered 0 to 2 in declaration order.
 */
namespace Substantive.Infrastructure.ContainerJobRunner;

public enum ContainerJobSize
{
    Smallest,
    General,
    Gpu
}
