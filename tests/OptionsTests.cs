/*
 * Checks that HealthChecksHostOptions are validated as the host starts, so bad thresholds make
 * StartAsync throw OptionsValidationException, and that valid options reach the container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Substantive.AspNetCore.HealthChecks.Tests;

public class OptionsTests
{
	[Fact]
	public async Task DegradedAboveUnhealthyFailsHostStartWithBothMessages()
	{
		// Both pairs have degraded above unhealthy; the single exception must carry both messages,
		// so validation reports every failure rather than only the first.
		var exception = await Assert.ThrowsAsync<OptionsValidationException>(() => TestApp.StartAsync(configureOptions: options =>
		{
			options.CPUUtilizationDegradedThreshold = 95;
			options.CPUUtilizationUnhealthyThreshold = 90;
			options.MemoryDegradedThreshold = 96;
			options.MemoryUnhealthyThreshold = 95;
		}));

		Assert.Contains("CPUUtilizationDegradedThreshold cannot be more than CPUUtilizationUnhealthyThreshold", exception.Message);
		Assert.Contains("MemoryDegradedThreshold value cannot more than MemoryUnhealthyThreshold", exception.Message);
	}

	[Fact]
	public async Task OutOfRangeValuesFailHostStart()
	{
		var exception = await Assert.ThrowsAsync<OptionsValidationException>(() => TestApp.StartAsync(configureOptions: options =>
		{
			// 150 lies beyond a percentage and -1 is below zero; each option's name must appear in
			// the message.
			options.MemoryUnhealthyThreshold = 150;
			options.MinimumDiskRemainingThresholdMB = -1;
		}));

		Assert.Contains("MemoryUnhealthyThreshold", exception.Message);
		Assert.Contains("MinimumDiskRemainingThresholdMB", exception.Message);
	}

	[Fact]
	public async Task EqualThresholdsStartAndEveryOptionReachesTheHost()
	{
		// Equal degraded and unhealthy thresholds are allowed; only degraded above unhealthy
		// fails.
		var expected = new HealthChecksHostOptions
		{
			EnableDriveHealthCheck = true,
			EnableDbContextHealthCheck = true,
			CPUUtilizationDegradedThreshold = 70,
			CPUUtilizationUnhealthyThreshold = 70,
			MemoryDegradedThreshold = 60,
			MemoryUnhealthyThreshold = 60,
			MinimumDiskRemainingThresholdMB = 7
		};

		// TestApp sets its thresholds to 100 before calling this action, so the copied values
		// override those defaults.
		await using var app = await TestApp.StartAsync(configureOptions: options => expected.ToAction()!(options));

		Assert.Equal(expected, app.Services.GetRequiredService<IOptions<HealthChecksHostOptions>>().Value);
	}
}
