using CustomerPortal.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Messages;

/// <summary>
/// The portal with CM.com, DeepL and the DNS check pointed at the stand-in program that tests/run.sh
/// starts on 127.0.0.1:5090 (DNS on 5053), whose data folder is $STUB_DATA.
/// </summary>
public sealed class MessagesPortal : PortalFactory
{
    public static string StubData => Environment.GetEnvironmentVariable("STUB_DATA")
        ?? throw new InvalidOperationException("Run the tests with tests/run.sh: it starts the stand-in and sets STUB_DATA.");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("CmCom:BaseUrl", "http://127.0.0.1:5090/");
        builder.UseSetting("DeepL:BaseUrl", "http://127.0.0.1:5090/");
        builder.UseSetting("DnsCheck:PublicServers:0", "127.0.0.1:5053");
    }

    /// <summary>Writes a file of the stand-in's data folder.</summary>
    public static void Stub(string path, string content)
    {
        var file = Path.Combine(StubData, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    public async Task<T> DbAsync<T>(Func<AppDbContext, IServiceProvider, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<AppDbContext>(), scope.ServiceProvider);
    }

    /// <summary>An active client with an advisor, the way the companies part stores one.</summary>
    public Task<Guid> ClientAsync(string name = "Bakkerij De Vries BV") => DbAsync(async (db, _) =>
    {
        var manager = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Anna Adviseur", Email = "anna@office.test", IsActive = true };
        var customer = new Customer
        {
            Id = Guid.NewGuid(), CustomerKey = "K-" + Random.Shared.Next(1000, 9999), DisplayName = name,
            Status = CustomerStatus.Active, AccountManagerId = manager.Id, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow,
        };
        db.AccountManagers.Add(manager);
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        return customer.Id;
    });
}
