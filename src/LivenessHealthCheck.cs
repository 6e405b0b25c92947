/*
 * Always reports Healthy with a fixed message, so any answer shows that the process is still
 * handling requests.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Substantive.AspNetCore.HealthChecks;

public class LivenessHealthCheck : IHealthCheck
{

	/// <inheritdoc />
	public Task<HealthCheckResult> CheckHealthAsync(
		HealthCheckContext context,
		CancellationToken cancellationToken = default)
	{
		return Task.FromResult(
			HealthCheckResult.Healthy("Application is alive."));
	}
}
