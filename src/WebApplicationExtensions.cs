using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;

namespace Substantive.AspNetCore.HealthChecks;

public static class WebApplicationExtensions
{
	public static WebApplication MapHealthCheckEndpoints(this WebApplication app)
	{
		// Matches "readiness" or "ready" tags, ignoring case, so checks added elsewhere with
		// either spelling are included.
		app.MapHealthChecks("health/readyz", new HealthCheckOptions
		{
			ResponseWriter = HealthReportResponseWriter.WriteDetailResponse,
			Predicate = (check) => check.Tags.Contains("readiness", new StringComparerOrdinalIgnoreCase())
				|| check.Tags.Contains("ready", new StringComparerOrdinalIgnoreCase()),
			AllowCachingResponses = false
		});
		app.MapHealthChecks("health/livez", new HealthCheckOptions
		{
			ResponseWriter = HealthReportResponseWriter.WriteDetailResponse,
			Predicate = (check) => check.Tags.Contains("liveness", new StringComparerOrdinalIgnoreCase())
				|| check.Tags.Contains("live", new StringComparerOrdinalIgnoreCase()),
			AllowCachingResponses = false
		});
		return app;
	}

	/// <summary>
	/// GetHashCode ignores case too, to stay consistent with Equals.
	/// </summary>
	private sealed class StringComparerOrdinalIgnoreCase: IEqualityComparer<string>
	{
		public bool Equals(string? x, string? y)
		{
			return x?.Equals(y, StringComparison.OrdinalIgnoreCase) ?? false;
		}

		public int GetHashCode(string obj)
		{
			return obj.GetHashCode(StringComparison.OrdinalIgnoreCase);
		}
	}
}
