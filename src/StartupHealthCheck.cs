/*
 * Reports Unhealthy until StartupCompleted is set to true and Healthy after that; setting it back
 * to false restores Unhealthy.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Substantive.AspNetCore.HealthChecks;

public class StartupHealthCheck: IHealthCheck
{
	/// <summary>
	/// Volatile, so a health check running on one thread sees a flag written on another.
	/// </summary>
	private volatile bool isReady;

	/// <summary> Whether startup tasks are completed.</summary>
	public bool StartupCompleted
	{
		get => isReady;
		set => isReady = value;
	}

	/// <inheritdoc />
	public Task<HealthCheckResult> CheckHealthAsync(
		HealthCheckContext context,
		CancellationToken cancellationToken = default)
	{
		return isReady
			? Task.FromResult(HealthCheckResult.Healthy("The startup tasks has completed."))
			: Task.FromResult(HealthCheckResult.Unhealthy("The startup tasks is still running."));
	}
}
