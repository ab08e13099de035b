using System;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.AppContainers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Dependency injection registrations for the container job runner.
/// </summary>
public static class ContainerJobRunnerExtensions
{
  /// <summary>
  /// Registers options, execution-mode runners, and the facade service in DI.
  /// </summary>
  /// <param name="services">The service collection.</param>
  /// <param name="configureOptions">Optional override for <see cref="ContainerJobRunnerOptions"/>.</param>
  /// <returns>The same <paramref name="services"/> instance for chaining.</returns>
  public static IServiceCollection AddContainerJobRunner(this IServiceCollection services,
    Action<ContainerJobRunnerOptions>? configureOptions = null)
  {
    ArgumentNullException.ThrowIfNull(services);

    ContainerJobRunnerOptions options = new();
    configureOptions?.Invoke(options);

    services
      .AddOptionsWithValidateOnStart<ContainerJobRunnerOptions>()
      .Configure(options.ToAction())
      .ValidateDataAnnotations();

    services.AddTransient<DotNetProcessRunner>();
    services.AddTransient<LocalContainerRunner>();
    services.AddTransient<LocalContainerImageRunner>();
    services.AddTransient<RemoteContainerImageRunner>();

    services.TryAddSingleton(static _ => new ArmClient(new DefaultAzureCredential()));
    services.AddTransient<AcaJobRunner>();

    services.AddTransient<IContainerJobRunnerFacade, ContainerJobRunnerFacade>();

    return services;
  }

  /// <summary>
  /// Creates an action that copies the values of <paramref name="wrappedOptions"/> onto another options instance.
  /// </summary>
  /// <param name="wrappedOptions">The options whose values are copied.</param>
  /// <returns>The copy action, or <see langword="null"/> when <paramref name="wrappedOptions"/> is <see langword="null"/>.</returns>
  public static Action<ContainerJobRunnerOptions>? ToAction(this ContainerJobRunnerOptions? wrappedOptions)
  {
    if (wrappedOptions is null)
    {
      return null;
    }

    return options =>
    {
      options.AcaEnvironmentId = wrappedOptions.AcaEnvironmentId;
      options.RegistryServer = wrappedOptions.RegistryServer;
      options.RegistryUsername = wrappedOptions.RegistryUsername;
      options.RegistryPassword = wrappedOptions.RegistryPassword;
      options.GpuWorkloadProfileName = wrappedOptions.GpuWorkloadProfileName;
      options.DebugJobs = wrappedOptions.DebugJobs;
    };
  }
}
