/*
 * Holds settings that switch drive and DbContext health checks on or off and set the CPU, memory
 * and free-disk thresholds. The settings are checked in two layers: Range attributes keep each
 * percentage within 0–100 and the disk minimum at or above 0, and Validate adds rules that compare
 * fields. The empty partial validator record is completed by the options validation source
 * generator.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Substantive.AspNetCore.HealthChecks
{
    [OptionsValidator]
    public partial record HealthChecksHostOptionsValidator : IValidateOptions<HealthChecksHostOptions>
    { }
    public record HealthChecksHostOptions : IValidatableObject
    {
        public bool EnableDriveHealthCheck { get; set; } = false;
        public bool EnableDbContextHealthCheck { get; set; } = false;
        [Range(0, 100, ErrorMessage = "CPUUtilizationDegradedThreshold must be between 0 - 100 %")]
        public long CPUUtilizationDegradedThreshold { get; set; } = 80;
        [Range(0, 100, ErrorMessage = "CPUUtilizationUnhealthyThreshold must be between 0 - 100 %")]
        public long CPUUtilizationUnhealthyThreshold { get; set; } = 90;
        [Range(0, 100, ErrorMessage = "MemoryDegradedThreshold must be between 0 - 100 %")]
        public long MemoryDegradedThreshold { get; set; } = 90;
        [Range(0, 100, ErrorMessage = "MemoryUnhealthyThreshold must be between 0 - 100 %")]
        public long MemoryUnhealthyThreshold { get; set; } = 95;
        [Range(0, long.MaxValue, ErrorMessage = "MinimumDiskRemainingThresholdMB must be equal or more than 0 MB.")]
        public long MinimumDiskRemainingThresholdMB { get; set; } = 500;


        /// <summary>
        /// Equal degraded and unhealthy thresholds pass, and only a degraded value strictly above
        /// its unhealthy value fails; for example, CPU 95 against 90 yields one error, while the
        /// memory defaults of 90 against 95 yield none.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (CPUUtilizationDegradedThreshold > CPUUtilizationUnhealthyThreshold)
            {
                yield return new ValidationResult("CPUUtilizationDegradedThreshold cannot be more than CPUUtilizationUnhealthyThreshold");
            }
            if (MemoryDegradedThreshold > MemoryUnhealthyThreshold)
            {
                yield return new ValidationResult("MemoryDegradedThreshold value cannot more than MemoryUnhealthyThreshold");
            }
        }
    }
}
