/*
 * Builds a host with Host.CreateApplicationBuilder and AddContainerJobRunner, and installs itself
 * as the only logger provider and logger, so each log call lands in Events as an event id and a
 * formatted message. The registry settings and AcaEnvironmentId are set first and the test's
 * callback runs after them, so tests can override any of them. The host is built but not started;
 * tests that need startup call Host.StartAsync themselves.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Substantive.Infrastructure.ContainerJobRunner.Tests;

/// <summary>
/// A worker host as the library's users build one: AddContainerJobRunner on its services, with
/// the log events it writes recorded.
/// </summary>
sealed class TestHost : ILoggerProvider, ILogger
{
	public const string AcaEnvironmentId = "/subscriptions/00000000-0000-0000-0000-000000000001/resourceGroups/rg-jobs/providers/Microsoft.App/managedEnvironments/env-jobs";

	/// <summary>
	/// Appended to from whatever thread logs and read by waiting tests at the same time.
	/// </summary>
	public ConcurrentQueue<(int EventId, string Message)> Events { get; } = new();

	public IHost Host { get; }

	/// <summary>
	/// Resolved from the host's services on each access.
	/// </summary>
	public IContainerJobRunnerFacade Facade => this.Host.Services.GetRequiredService<IContainerJobRunnerFacade>();

	public TestHost(Action<ContainerJobRunnerOptions>? configure = null)
	{
		var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
		builder.Logging.ClearProviders().AddProvider(this);
		builder.Services.AddContainerJobRunner(options =>
		{
			options.RegistryServer = "registry.example";
			options.RegistryUsername = "registry-user";
			options.RegistryPassword = "registry-secret";
			options.AcaEnvironmentId = AcaEnvironmentId;
			configure?.Invoke(options);
		});
		this.Host = builder.Build();
	}

	/// <summary>
	/// Waits, bounded, until an event with <paramref name="eventId"/> is logged.
	/// </summary>
	public async Task WaitForEventAsync(int eventId)
	{
		// Polls every 50 ms and fails once 30,000 ms of delays have passed, which is 600 polls.
		// The failure lists every event id logged so far.
		for (var waited = 0; !this.Events.Any(e => e.EventId == eventId); waited += 50)
		{
			Assert.True(waited < 30_000, $"Event {eventId} was not logged; logged: {string.Join(", ", this.Events.Select(e => e.EventId))}");
			await Task.Delay(50);
		}
	}

	ILogger ILoggerProvider.CreateLogger(string categoryName) => this;

	void IDisposable.Dispose()
	{
	}

	IDisposable? ILogger.BeginScope<TState>(TState state) => null;

	/// <summary>
	/// The logger accepts every level.
	/// </summary>
	bool ILogger.IsEnabled(LogLevel logLevel) => true;

	void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
		this.Events.Enqueue((eventId.Id, formatter(state, exception)));
}
