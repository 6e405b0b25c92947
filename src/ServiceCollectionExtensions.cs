using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using HealthChecks.System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace Substantive.AspNetCore.HealthChecks;

public static class ServiceCollectionExtensions
{

	public static void AddHealthChecksHost(
		this IServiceCollection services,
		Action<HealthChecksHostOptions>? configureOptions = null)
	{
		ArgumentNullException.ThrowIfNull(services);

		// Options are built here as well as registered, because the drive and DbContext switches
		// must be known during registration, before any container exists.
		var healthChecksHostOptions = new HealthChecksHostOptions();
		configureOptions?.Invoke(healthChecksHostOptions);
		services
			.AddOptions<HealthChecksHostOptions>()
			.Configure(healthChecksHostOptions.ToAction())
			.ValidateOnStart();
		services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<HealthChecksHostOptions>, HealthChecksHostOptionsValidator>());
		services.AddLogging()
			.AddResourceMonitoring();
		services.AddHealthChecks()
			.AddCheck<LivenessHealthCheck>(
				"liveness",
				tags: ["liveness"], timeout: TimeSpan.FromSeconds(3)
			)
			.AddCheck<CpuHealthCheck>(
				"cpu",
				tags: ["readiness", "cpu"],
				timeout: TimeSpan.FromSeconds(3)
			)
			.AddCheck<MemoryHealthCheck>(
				"memory",
				tags: ["readiness", "memory"],
				timeout: TimeSpan.FromSeconds(3)
			);
		if (healthChecksHostOptions.EnableDriveHealthCheck)
		{
			// Adds one check per drive name present on the machine running registration, each named
			// after its drive so the names stay distinct. Drives that are not ready or have no size,
			// such as pseudo file systems, get none, as they can never have free space.
			foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.IsReady && drive.TotalSize > 0).DistinctBy(drive => drive.Name))
				services
					.AddHealthChecks()
					.AddDiskStorageHealthCheck(option => option.AddDrive(drive.Name,
							healthChecksHostOptions.MinimumDiskRemainingThresholdMB)
						, $"disk {drive.Name}"
						, tags: ["readiness", "storage"]
						, timeout: TimeSpan.FromSeconds(3));
		}
		if (healthChecksHostOptions.EnableDbContextHealthCheck)
		{
			// Only DbContexts registered before this call are found, so call this after
			// AddDbContext.
			foreach (var dbContextType in GetAllDbContextTypes(services))
			{
				var healthChecksBuilder = services
					.AddHealthChecks();
				// The upstream AddDbContextCheck<TContext> extension is generic and registers the
				// TContext-bound IHealthCheck. We have a runtime Type, so we resolve the matching
				// TContext overload via reflection and feed it our healthChecksBuilder.
				var addDbContextCheck = typeof(Microsoft.Extensions.DependencyInjection.EntityFrameworkCoreHealthChecksBuilderExtensions)
					.GetMethods(BindingFlags.Public | BindingFlags.Static)
					.FirstOrDefault(m => string.Equals(m.Name, nameof(Microsoft.Extensions.DependencyInjection.EntityFrameworkCoreHealthChecksBuilderExtensions.AddDbContextCheck), StringComparison.Ordinal)
						&& m.IsGenericMethod);
				// If no generic overload is found, this context gets no database check and no
				// error is raised.
				if (addDbContextCheck is null)
					continue;
				var closed = addDbContextCheck.MakeGenericMethod(dbContextType);
				// The argument array must match the parameter list of the overload found above, in
				// order and count. A change to that signature throws at invocation.
				closed.Invoke(null,
				[
					healthChecksBuilder,
					$"dbcontext:{dbContextType.Name}",
					null, // failureStatus
					new[] { "readiness", "db" }, // tags
					null // customTestQuery
				]);
			}
		}
	}

	/// <summary>
	/// Collects concrete DbContext types from descriptors whose service or implementation type
	/// derives from DbContext.
	/// </summary>
	private static IEnumerable<Type> GetAllDbContextTypes(IServiceCollection services)
	{
		var descriptors = services.Where(descriptor => typeof(Microsoft.EntityFrameworkCore.DbContext).IsAssignableFrom(descriptor.ServiceType)
			|| (descriptor.ImplementationType != null && descriptor.ImplementationType.IsSubclassOf(typeof(Microsoft.EntityFrameworkCore.DbContext))));
		var ret = new List<Type>();
		// A temporary provider, disposed on return, so that factory registrations can be run to
		// learn the type they produce.
		using var serviceProvider = services.BuildServiceProvider();
		foreach (var descriptor in descriptors)
		{
			if (descriptor.ImplementationFactory != null)
			{
				// Runs the factory once here, at registration time, and disposes what it made, as the
				// provider does not track it.
				var service = descriptor.ImplementationFactory(serviceProvider);
				ret.Add(service.GetType());
				(service as IDisposable)?.Dispose();
			}
			else if (descriptor.ImplementationType != null)
			{
				ret.Add(descriptor.ImplementationType);
			}
			else if (descriptor.ServiceType.IsSubclassOf(typeof(Microsoft.EntityFrameworkCore.DbContext))){
				ret.Add(descriptor.ServiceType);
			}
		}
		// A context registered under several descriptors yields only one check.
		return ret.Distinct();
	}

	[return: MaybeNull]
	public static Action<HealthChecksHostOptions>? ToAction([MaybeNull]this HealthChecksHostOptions wrappedOptions)
		=> wrappedOptions == null ? null
			: options =>
			{
				options.EnableDriveHealthCheck = wrappedOptions.EnableDriveHealthCheck;
				options.EnableDbContextHealthCheck = wrappedOptions.EnableDbContextHealthCheck;
				options.CPUUtilizationUnhealthyThreshold = wrappedOptions.CPUUtilizationUnhealthyThreshold;
				options.CPUUtilizationDegradedThreshold = wrappedOptions.CPUUtilizationDegradedThreshold;
				options.MemoryDegradedThreshold = wrappedOptions.MemoryDegradedThreshold;
				options.MemoryUnhealthyThreshold = wrappedOptions.MemoryUnhealthyThreshold;
				options.MinimumDiskRemainingThresholdMB = wrappedOptions.MinimumDiskRemainingThresholdMB ;
			};
}
