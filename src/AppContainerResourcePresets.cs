using Azure.ResourceManager.AppContainers.Models;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Pre-configured <see cref="AppContainerResources"/> presets for use with Azure Container Apps jobs.
/// </summary>
[Obsolete("Please use ContainerJobSize instead.")]
static class AppContainerResourcePresets
{
	/// <summary>
	/// Tiny resources for lightweight housekeeping tasks that reconcile platform state rather than perform heavy work.
	/// 0.5 vCPU / 1 GiB
	/// </summary>
	internal static readonly AppContainerResources Smallest = new()
	{
		Cpu = 0.5,
		Memory = "1Gi",
	};

	/// <summary>
	/// Suitable for most workloads.
	/// 2 vCPU / 4 GiB
	/// </summary>
	internal static readonly AppContainerResources General = new()
	{
		Cpu = 2,
		Memory = "4Gi",
	};

	/// <summary>
	/// Maximum resources available without a GPU workload profile.
	/// 8 vCPU / 56 GiB
	/// </summary>
	internal static readonly AppContainerResources Gpu = new()
	{
		Cpu = 8,
		Memory = "56Gi",
	};
}
