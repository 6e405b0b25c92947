/*
 * Reports memory use as a health status by sampling utilization from the resource monitor and
 * comparing it with two configured thresholds, testing the unhealthy limit before the degraded
 * one.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Diagnostics.ResourceMonitoring;
using Microsoft.Extensions.Options;

namespace Substantive.AspNetCore.HealthChecks;

public class MemoryHealthCheck(IResourceMonitor resourceMonitor, IOptions<HealthChecksHostOptions> healthChecksHostOptions) : IHealthCheck
{

	/// <inheritdoc />
	public Task<HealthCheckResult> CheckHealthAsync(
		HealthCheckContext context,
		CancellationToken cancellationToken = default)
	{
		var currentUsage = resourceMonitor.GetUtilization(TimeSpan.FromSeconds(3));
		// Both comparisons are strict: with unhealthy 85 and degraded 75, a reading of 85 gives
		// Degraded, 75 gives Healthy, and 86 gives Unhealthy.
		if (currentUsage.MemoryUsedPercentage > healthChecksHostOptions.Value.MemoryUnhealthyThreshold)
			return Task.FromResult(
				HealthCheckResult.Unhealthy($"Memory usage exceed {healthChecksHostOptions.Value.MemoryUnhealthyThreshold} %"));
		else if (currentUsage.MemoryUsedPercentage > healthChecksHostOptions.Value.MemoryDegradedThreshold)
			return Task.FromResult(
				HealthCheckResult.Degraded($"Memory usage exceed {healthChecksHostOptions.Value.MemoryDegradedThreshold} %"));
		return Task.FromResult(
			HealthCheckResult.Healthy());
	}
}
