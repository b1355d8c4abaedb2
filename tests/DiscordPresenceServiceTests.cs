using DraveLix.Stubs;
using DraveLix.Wpf;
using Xunit;

namespace DraveLix.Tests;

public sealed class DiscordPresenceServiceTests : IDisposable
{
    private readonly DiscordIpcStandIn _discord;
    private readonly DiscordPresenceService _presence = new();

    public DiscordPresenceServiceTests()
    {
        var runtimeDirectory = TestEnvironment.NewDirectory();
        _discord = new DiscordIpcStandIn(runtimeDirectory);
        // The DiscordRichPresence package looks for discord-ipc-0 there on Linux.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtimeDirectory);
    }

    public void Dispose()
    {
        _presence.Dispose();
        _discord.Dispose();
    }

    [Fact]
    public async Task PresenceCarriesTheGameAndTheState()
    {
        _presence.SetEnabled(true);
        _presence.Initialize();
        _presence.SetGame("Saint Seiya Online - Oblarex");
        _presence.SetState("Verificando arquivos");

        // Two activities, one from SetGame and one from SetState; SetEnabled(true) before
        // Initialize sends nothing. The last carries both values.
        var activity = (await _discord.WaitForActivitiesAsync(2))[^1]!;

        Assert.Equal("Saint Seiya Online - Oblarex", (string?)activity["details"]);
        Assert.Equal("Verificando arquivos", (string?)activity["state"]);
    }

    [Fact]
    public async Task DisablingClearsThePresenceUntilItIsEnabledAgain()
    {
        _presence.Initialize();
        _presence.SetGame("Aura Kingdom Oblarex");
        await _discord.WaitForActivitiesAsync(1);

        _presence.SetEnabled(false);
        _presence.SetState("Baixando atualização");
        _presence.SetEnabled(true);

        // Commands go out in order, so a state sent while disabled would stand between the two.
        var activities = await _discord.WaitForActivitiesAsync(3);
        // The cleared presence from SetEnabled(false); the SetState made while disabled sends
        // nothing.
        Assert.Null(activities[1]);
        Assert.Equal("Baixando atualização", (string?)activities[2]!["state"]);
        Assert.Equal("Aura Kingdom Oblarex", (string?)activities[2]!["details"]);
        // Gives a late extra activity time to arrive before the count is checked.
        await Task.Delay(300);
        Assert.Equal(3, _discord.Activities.Count);
    }
}
