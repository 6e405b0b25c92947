using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Substantive.AspNetCore.HealthChecks
{
	[JsonSourceGenerationOptions(WriteIndented = false, IncludeFields = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
	[JsonSerializable(typeof(HealthReport))]
	[JsonSerializable(typeof(HealthReportEntry))]
	[JsonSerializable(typeof(HealthCheckResult))]
	[JsonSerializable(typeof(HealthStatus))]
	[JsonSerializable(typeof(IReadOnlyDictionary<string, HealthReportEntry>))]
	[JsonSerializable(typeof(Dictionary<string, HealthReportEntry>))]
	[JsonSerializable(typeof(Dictionary<string, object>))]
	[JsonSerializable(typeof(IReadOnlyDictionary<string, object>))]
	[JsonSerializable(typeof(IEnumerable<string>))]
	[JsonSerializable(typeof(TimeSpan))]
	[JsonSerializable(typeof(Exception))]
	[JsonSerializable(typeof(string))]
	[JsonSerializable(typeof(object))]
	internal partial class AspNetCoreHealthCheckJsonContext : JsonSerializerContext
	{
	}
}
