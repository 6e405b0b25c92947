/*
 * Writes a health report to the HTTP response as JSON, using serializer options that are built
 * once and then shared by every call. Property names are camelCased, nulls are omitted, enums such
 * as statuses are written as their names, characters in any Unicode range pass unescaped, and
 * properties typed as MethodBase are skipped.
 */
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Unicode;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Substantive.AspNetCore.HealthChecks;

public static class HealthReportResponseWriter
{
	private const string HealthCheckResponseContentType = "application/json; charset=utf-8";

	/// <summary>
	/// Lazy defers building the options until the first response and, by default, builds them only
	/// once even when several threads ask at the same time.
	/// </summary>
	private static readonly Lazy<JsonSerializerOptions> JsonSerializerOptions =
		new(CreateJsonSerializerOptions);

	public static async Task WriteDetailResponse(HttpContext httpContext, HealthReport healthReport)
	{
		if (healthReport != null)
		{
			httpContext.Response.ContentType = HealthCheckResponseContentType;
			// The request's abort token stops serialization if the client disconnects.
			await JsonSerializer
				.SerializeAsync(httpContext.Response.Body, healthReport, JsonSerializerOptions.Value, httpContext.RequestAborted)
				.ConfigureAwait(false);
		}
		else 
		{
			// A null report yields an empty body, and no content type is set.
			await httpContext.Response.WriteAsync(string.Empty, httpContext.RequestAborted).ConfigureAwait(false);
		}
	}

	private static JsonSerializerOptions CreateJsonSerializerOptions()
	{
		var options = new JsonSerializerOptions
		{
			AllowTrailingCommas = true,
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			// An exception's TargetSite (a MethodBase) cannot be serialized, so it is left out.
			TypeInfoResolver = AspNetCoreHealthCheckJsonContext.Default.WithAddedModifier(typeInfo =>
			{
				// The modifier runs for each type the context resolves, so MethodBase properties
				// are dropped from nested objects too.
				foreach (var property in typeInfo.Properties.Where(property => typeof(MethodBase).IsAssignableFrom(property.PropertyType)))
					property.ShouldSerialize = static (_, _) => false;
			})
		};
		options.Converters.Add(new JsonStringEnumConverter());

		return options;
	}
}
