using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Substantive.AspNetCore.HealthChecks.Tests;

public class OptionalCheckTests
{
	public class RegisteredDbContext(DbContextOptions<RegisteredDbContext> options) : DbContext(options);

	public class FactoryDbContext(DbContextOptions<FactoryDbContext> options) : DbContext(options);

	private static string Status(System.Text.Json.JsonElement entries, string name)
		=> entries.GetProperty(name).GetProperty("status").GetString()!;

	[Fact]
	public async Task DbContextChecksFollowTheDatabase()
	{
		// Each run gets its own file, so runs don't share a database. It is deleted only after the
		// last request.
		var databasePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db");
		var connectionString = $"Data Source={databasePath}";
		await using var app = await TestApp.StartAsync(services => services
				.AddDbContext<RegisteredDbContext>(options => options.UseSqlite(connectionString))
				.AddScoped(_ => new FactoryDbContext(new DbContextOptionsBuilder<FactoryDbContext>().UseSqlite(connectionString).Options)),
			options => options.EnableDbContextHealthCheck = true);

		var before = await app.GetEntriesAsync();
		using (var scope = app.Services.CreateScope())
			scope.ServiceProvider.GetRequiredService<RegisteredDbContext>().Database.EnsureCreated();
		var after = await app.GetEntriesAsync();
		File.Delete(databasePath);

		// Before EnsureCreated both contexts report Unhealthy. After it, both turn Healthy because
		// they share one database file.
		Assert.Equal("Unhealthy", Status(before, "dbcontext:RegisteredDbContext"));
		Assert.Equal("Unhealthy", Status(before, "dbcontext:FactoryDbContext"));
		// The check is named "dbcontext:" plus the type name, and its tags come in this order.
		Assert.Equal(["readiness", "db"], before.GetProperty("dbcontext:RegisteredDbContext").GetProperty("tags").EnumerateArray().Select(tag => tag.GetString()));
		Assert.Equal("Healthy", Status(after, "dbcontext:RegisteredDbContext"));
		Assert.Equal("Healthy", Status(after, "dbcontext:FactoryDbContext"));
	}

	[Fact]
	public async Task DriveChecksCoverEachDriveOnceAndCompareFreeSpace()
	{
		await using var healthy = await TestApp.StartAsync(configureOptions: options =>
		{
			options.EnableDriveHealthCheck = true;
			// A threshold of 0 lets every drive pass. The second host uses long.MaxValue, which no
			// drive can meet.
			options.MinimumDiskRemainingThresholdMB = 0;
		});
		await using var full = await TestApp.StartAsync(configureOptions: options =>
		{
			options.EnableDriveHealthCheck = true;
			options.MinimumDiskRemainingThresholdMB = long.MaxValue;
		});

		var entries = await healthy.GetEntriesAsync();
		var fullRoot = (await full.GetEntriesAsync()).GetProperty("disk /");

		// There is one check per distinct drive that is ready and has a nonzero size. Pseudo file
		// systems such as /proc are left out. The test expects a root drive named "/".
		Assert.Equal(DriveInfo.GetDrives().Where(drive => drive.IsReady && drive.TotalSize > 0).Select(drive => $"disk {drive.Name}").Distinct().Order(),
			entries.EnumerateObject().Select(entry => entry.Name).Where(name => name.StartsWith("disk ")).Order());
		Assert.False(entries.TryGetProperty("disk /proc", out _));
		Assert.Equal("Healthy", Status(entries, "disk /"));
		Assert.Contains("storage", entries.GetProperty("disk /").GetProperty("tags").EnumerateArray().Select(tag => tag.GetString()));
		Assert.Equal("Unhealthy", fullRoot.GetProperty("status").GetString());
		Assert.Contains("/", fullRoot.GetProperty("description").GetString());
	}

	[Fact]
	public async Task SwitchesOffAddNoDriveOrDbContextChecks()
	{
		await using var app = await TestApp.StartAsync(services => services
			.AddDbContext<RegisteredDbContext>(options => options.UseSqlite("Data Source=unused.db")));

		var names = (await app.GetEntriesAsync()).EnumerateObject().Select(entry => entry.Name);

		// With both switches left off, no disk or dbcontext check is added, even when a DbContext
		// is registered.
		Assert.DoesNotContain(names, name => name.StartsWith("disk ") || name.StartsWith("dbcontext:"));
	}
}
