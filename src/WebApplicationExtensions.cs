/*
 * Maps readiness and liveness endpoints that run only the checks whose tags match, compared
 * case-insensitively, and write results through HealthReportResponseWriter.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;

namespace Substantive.AspNetCore.HealthChecks;

public static class WebApplicationExtensions
{
	public static WebApplication MapHealthCheckEndpoints(this WebApplication app)
	{
		// Accepts both readiness and ready, so the cpu, memory, disk and dbcontext checks run
		// here, but the liveness check does not.
		app.MapHealthChecks("health/readyz", new HealthCheckOptions
		{
			ResponseWriter = HealthReportResponseWriter.WriteDetailResponse,
			Predicate = (check) => check.Tags.Contains("readiness", StringComparer.OrdinalIgnoreCase)
				|| check.Tags.Contains("ready", StringComparer.OrdinalIgnoreCase),
			AllowCachingResponses = false
		});
		app.MapHealthChecks("health/livez", new HealthCheckOptions
		{
			ResponseWriter = HealthReportResponseWriter.WriteDetailResponse,
			Predicate = (check) => check.Tags.Contains("liveness", StringComparer.OrdinalIgnoreCase)
				|| check.Tags.Contains("live", StringComparer.OrdinalIgnoreCase),
			AllowCachingResponses = false
		});
		// Returns the same app so that calls can be chained.
		return app;
	}
}
