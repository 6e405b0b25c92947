// Stand-in for the disk storage check of the AspNetCore.HealthChecks.System package, which the
// package registry here does not serve. It holds only the members this library calls.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace HealthChecks.System;

/// <summary>
/// The drives to check, each with the free space it must keep.
/// </summary>
public class DiskStorageOptions
{
	internal Dictionary<string, long> Drives { get; } = [];

	public DiskStorageOptions AddDrive(string driveName, long minimumFreeMegabytes)
	{
		Drives[driveName] = minimumFreeMegabytes;
		return this;
	}
}

/// <summary>
/// Reports the registration's failure status when a drive has less free space than its minimum.
/// </summary>
public class DiskStorageHealthCheck(DiskStorageOptions options) : IHealthCheck
{
	/// <inheritdoc />
	public Task<HealthCheckResult> CheckHealthAsync(
		HealthCheckContext context,
		CancellationToken cancellationToken = default)
	{
		foreach (var (driveName, minimumFreeMegabytes) in options.Drives)
		{
			var freeMegabytes = new DriveInfo(driveName).AvailableFreeSpace / 1024 / 1024;
			if (freeMegabytes < minimumFreeMegabytes)
				return Task.FromResult(new HealthCheckResult(context.Registration.FailureStatus,
					$"Minimum configured megabytes for disk {driveName} is {minimumFreeMegabytes} but actual free space is {freeMegabytes} megabytes"));
		}
		return Task.FromResult(HealthCheckResult.Healthy());
	}
}

public static class DiskStorageHealthCheckBuilderExtensions
{
	public static IHealthChecksBuilder AddDiskStorageHealthCheck(
		this IHealthChecksBuilder builder,
		Action<DiskStorageOptions>? setup,
		string? name = null,
		HealthStatus? failureStatus = null,
		IEnumerable<string>? tags = null,
		TimeSpan? timeout = null)
	{
		var options = new DiskStorageOptions();
		setup?.Invoke(options);
		return builder.Add(new HealthCheckRegistration(name ?? "diskstorage",
			new DiskStorageHealthCheck(options), failureStatus, tags, timeout));
	}
}
