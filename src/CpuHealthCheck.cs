/*
 * Reports CPU load as a health status by sampling utilization from the resource monitor and
 * comparing it with two configured thresholds, testing the unhealthy limit before the degraded
 * one.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Diagnostics.ResourceMonitoring;
using Microsoft.Extensions.Options;

namespace Substantive.AspNetCore.HealthChecks;

public class CpuHealthCheck(IResourceMonitor resourceMonitor, IOptions<HealthChecksHostOptions> healthChecksHostOptions) : IHealthCheck
{

	/// <inheritdoc />
	public Task<HealthCheckResult> CheckHealthAsync(
		HealthCheckContext context,
		CancellationToken cancellationToken = default)
	{
		var currentUsage = resourceMonitor.GetUtilization(TimeSpan.FromSeconds(3));
		// Both comparisons are strict, so usage exactly at a limit drops to the next lower status:
		// with unhealthy 90 and degraded 70, a reading of 90 gives Degraded and 70 gives Healthy.
		if (currentUsage.CpuUsedPercentage > healthChecksHostOptions.Value.CPUUtilizationUnhealthyThreshold)
			return Task.FromResult(
				HealthCheckResult.Unhealthy($"CPU utilization exceed {healthChecksHostOptions.Value.CPUUtilizationUnhealthyThreshold} %"));
		else if (currentUsage.CpuUsedPercentage > healthChecksHostOptions.Value.CPUUtilizationDegradedThreshold)
			return Task.FromResult(
				HealthCheckResult.Degraded($"CPU utilization exceed {healthChecksHostOptions.Value.CPUUtilizationDegradedThreshold} %"));

		return Task.FromResult(
			HealthCheckResult.Healthy());
	}
}
