/*
 * Runs an example web app with a SQLite context, the health-check host bound from the
 * HealthChecksHost section, and a startup check tagged ready.
 */
using Microsoft.EntityFrameworkCore;
using Substantive.AspNetCore.HealthChecks;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDbContext<ExampleDbContext>(options =>
	options.UseSqlite(builder.Configuration.GetConnectionString("Example") ?? "Data Source=example.db"));
builder.Services.AddHealthChecksHost(options => builder.Configuration.GetSection("HealthChecksHost").Bind(options));
builder.Services.AddSingleton<StartupHealthCheck>();
builder.Services.AddHealthChecks().AddCheck<StartupHealthCheck>("startup", tags: ["ready"]);

var app = builder.Build();
// ApplicationStarted fires once the host is running; the startup check reads this same singleton
// instance, so readiness turns healthy only from then on.
app.Lifetime.ApplicationStarted.Register(() => app.Services.GetRequiredService<StartupHealthCheck>().StartupCompleted = true);
app.MapHealthCheckEndpoints();
app.Run();

public class ExampleDbContext(DbContextOptions<ExampleDbContext> options) : DbContext(options);
