/*
 * Exercises the server program's console commands against a running test portal. It covers
 * argument recognition, the status dashboard and help text written to StringWriters, and the exit
 * codes of the two-factor reset and admin-network commands. In these checks, exit code 0 means
 * success and 1 means refusal.
 */
using CustomerPortal.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Operations;

public class ServerCommandsTests
{
    [Theory]
    [InlineData("status")]
    [InlineData("help")]
    [InlineData("admin-networks off")]
    [InlineData("reset-two-factor someone@example.com")]
    public void The_server_commands_are_recognised(string command)
    {
        Assert.True(ServerCommands.IsCommand(command.Split(' ')));
        // The command name alone is not recognised when the command needs an argument, such as the
        // address for a two-factor reset.
        Assert.False(ServerCommands.IsCommand(["reset-two-factor"]));
    }

    [Fact]
    public async Task Status_once_shows_the_dashboard_and_help_lists_the_commands()
    {
        await using var factory = new PortalFactory();
        // Reading Server starts the test host, so its services are built before the commands use
        // them.
        _ = factory.Server;
        var status = new StringWriter();
        var help = new StringWriter();

        // --once with interactive set to false lets StatusAsync return 0 after writing to the
        // given writer.
        Assert.Equal(0, await ServerCommands.StatusAsync(factory.Services, ["status", "--once"], TextReader.Null, status, interactive: false));
        Assert.Equal(0, await ServerCommands.StatusAsync(factory.Services, ["help"], TextReader.Null, help, interactive: false));

        Assert.Contains(Environment.MachineName, status.ToString());
        Assert.Contains("reset-two-factor", help.ToString());
    }

    [Fact]
    public async Task Reset_two_factor_refuses_an_unknown_address_and_admin_networks_needs_an_administrator()
    {
        await using var factory = new PortalFactory();
        _ = factory.Server;
        var output = new StringWriter();
        var error = new StringWriter();

        // An address with no matching user makes the reset return 1.
        Assert.Equal(1, await ServerCommands.RunAsync(factory.Services, ["reset-two-factor", "nobody@example.com"]));
        await using var scope = factory.Services.CreateAsyncScope();
        // elevated: false stands for a process without administrator rights and is refused with 1.
        // elevated: true succeeds and reports that the setting is already off.
        Assert.Equal(1, await ServerCommands.AdminNetworksOffAsync(scope.ServiceProvider, output, error, elevated: false));
        Assert.Equal(0, await ServerCommands.AdminNetworksOffAsync(scope.ServiceProvider, output, error, elevated: true));
        Assert.Contains("already off", output.ToString());
    }
}
