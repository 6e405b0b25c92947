using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Substantive.AspNetCore.HealthChecks.Tests;

/// <summary>
/// A host that makes the library's two calls on the test server, as a caller's app does. CPU and
/// memory thresholds start at 100, so a busy machine can't change what a test sees.
/// </summary>
internal static class TestApp
{
	public static async Task<WebApplication> StartAsync(
		Action<IServiceCollection>? configureServices = null,
		Action<HealthChecksHostOptions>? configureOptions = null)
	{
		var builder = WebApplication.CreateBuilder();
		builder.WebHost.UseTestServer();
		builder.Logging.ClearProviders();
		configureServices?.Invoke(builder.Services);
		builder.Services.AddHealthChecksHost(options =>
		{
			options.CPUUtilizationDegradedThreshold = options.CPUUtilizationUnhealthyThreshold = 100;
			options.MemoryDegradedThreshold = options.MemoryUnhealthyThreshold = 100;
			configureOptions?.Invoke(options);
		});
		var app = builder.Build();
		app.MapHealthCheckEndpoints();
		await app.StartAsync();
		return app;
	}

	/// <summary>The report's entries, by name.</summary>
	public static async Task<JsonElement> GetEntriesAsync(this WebApplication app, string path = "/health/readyz")
	{
		var response = await app.GetTestClient().GetAsync(path);
		return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("entries");
	}
}
