/*
 * Feeds one fixed percentage through a fake resource monitor to CpuHealthCheck and
 * MemoryHealthCheck, then checks each status and description against degraded 80 and unhealthy 90.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Diagnostics.ResourceMonitoring;
using Microsoft.Extensions.Options;

namespace Substantive.AspNetCore.HealthChecks.Tests;

public class ResourceCheckTests
{
	/// <summary>Reports the given percentage as both CPU and memory use.</summary>
	private sealed class FixedResourceMonitor(ulong percentage) : IResourceMonitor
	{
		/// <summary>
		/// The window is ignored and CPU and memory share one value, so both checks always see the
		/// same usage.
		/// </summary>
		public ResourceUtilization GetUtilization(TimeSpan window)
			=> new(percentage, percentage, new SystemResources(1, 1, 100, 100));
	}

	/// <summary>
	/// Traces: 95 exceeds 90, giving Unhealthy naming 90; 90 is not above 90 but is above 80,
	/// giving Degraded naming 80; 80 exceeds neither, giving Healthy with no description.
	/// </summary>
	[Theory]
	[InlineData(95UL, HealthStatus.Unhealthy, "90")]
	[InlineData(90UL, HealthStatus.Degraded, "80")]
	[InlineData(80UL, HealthStatus.Healthy, null)]
	public async Task ChecksTierUsageStrictlyAboveEachThreshold(ulong usage, HealthStatus expected, string? threshold)
	{
		var options = Options.Create(new HealthChecksHostOptions
		{
			CPUUtilizationDegradedThreshold = 80,
			CPUUtilizationUnhealthyThreshold = 90,
			MemoryDegradedThreshold = 80,
			MemoryUnhealthyThreshold = 90
		});
		var monitor = new FixedResourceMonitor(usage);

		var cpu = await new CpuHealthCheck(monitor, options).CheckHealthAsync(new HealthCheckContext());
		var memory = await new MemoryHealthCheck(monitor, options).CheckHealthAsync(new HealthCheckContext());

		Assert.Equal(expected, cpu.Status);
		Assert.Equal(expected, memory.Status);
		Assert.Equal(threshold is null ? null : $"CPU utilization exceed {threshold} %", cpu.Description);
		Assert.Equal(threshold is null ? null : $"Memory usage exceed {threshold} %", memory.Description);
	}
}
