/*
 * Drives the mapped health endpoints through the test server and checks which entries each
 * endpoint reports, the report's JSON content type and status code, how a thrown check exception
 * is written, what the writer does with a null report, and how the startup check changes once its
 * flag is set. Each test builds its own host through TestApp, with its own extra registrations.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Substantive.AspNetCore.HealthChecks.Tests;

public class EndpointTests
{
	[Fact]
	public async Task LivenessEndpointReportsOnlyLivenessChecks()
	{
		await using var app = await TestApp.StartAsync();

		var response = await app.GetTestClient().GetAsync("/health/livez");
		var entries = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("entries");

		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		Assert.Equal("application/json; charset=utf-8", response.Content.Headers.ContentType?.ToString());
		Assert.Equal("Healthy", entries.GetProperty("liveness").GetProperty("status").GetString());
		Assert.Equal("Application is alive.", entries.GetProperty("liveness").GetProperty("description").GetString());
		// The missing cpu entry shows the liveness endpoint leaves out the resource checks.
		Assert.False(entries.TryGetProperty("cpu", out _));
	}

	[Fact]
	public async Task ReadinessEndpointReportsReadinessChecksWhateverTheTagCase()
	{
		// The tag is written as Ready, yet the entry must appear on the readiness endpoint, so the
		// tag match has to ignore case.
		await using var app = await TestApp.StartAsync(services => services.AddHealthChecks()
			.AddCheck("caller", () => HealthCheckResult.Healthy(), tags: ["Ready"]));

		var entries = await app.GetEntriesAsync();

		Assert.True(entries.TryGetProperty("cpu", out _));
		Assert.True(entries.TryGetProperty("memory", out _));
		Assert.True(entries.TryGetProperty("caller", out _));
		// The liveness check stays off the readiness endpoint.
		Assert.False(entries.TryGetProperty("liveness", out _));
	}

	[Fact]
	public async Task ReportHoldsTheExceptionOfAFailedCheck()
	{
		await using var app = await TestApp.StartAsync(services => services.AddHealthChecks()
			.AddCheck("broken", () => throw new InvalidOperationException("bad ünï"), tags: ["readiness"]));

		var response = await app.GetTestClient().GetAsync("/health/readyz");
		var body = await response.Content.ReadAsStringAsync();

		Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
		Assert.Equal("application/json; charset=utf-8", response.Content.Headers.ContentType?.ToString());
		Assert.Contains("\"status\":\"Unhealthy\"", body);
		Assert.Contains("\"exception\":{", body);
		// The non-ASCII message must appear as written, not as escaped sequences.
		Assert.Contains("\"message\":\"bad ünï\"", body);
	}

	[Fact]
	public async Task NullReportWritesAnEmptyBody()
	{
		var httpContext = new DefaultHttpContext();
		httpContext.Response.Body = new MemoryStream();

		// The null report must leave the response untouched: no content type set and nothing
		// written.
		await HealthReportResponseWriter.WriteDetailResponse(httpContext, null!);

		Assert.Null(httpContext.Response.ContentType);
		Assert.Equal(0, httpContext.Response.Body.Length);
	}

	[Fact]
	public async Task StartupCheckIsUnhealthyUntilStartupCompletes()
	{
		await using var app = await TestApp.StartAsync(services => services
			.AddSingleton<StartupHealthCheck>()
			.AddHealthChecks().AddCheck<StartupHealthCheck>("startup", tags: ["ready"]));

		var before = (await app.GetEntriesAsync()).GetProperty("startup");
		// The flag is set between two requests on the same running host, so the check's result
		// changes without a restart.
		app.Services.GetRequiredService<StartupHealthCheck>().StartupCompleted = true;
		var after = (await app.GetEntriesAsync()).GetProperty("startup");

		Assert.Equal("Unhealthy", before.GetProperty("status").GetString());
		Assert.Equal("The startup tasks is still running.", before.GetProperty("description").GetString());
		Assert.Equal("Healthy", after.GetProperty("status").GetString());
	}
}
