using DiscordRPC;

namespace DraveLix.Wpf;

/// <summary>Shows the selected game and what the launcher is doing as the player's Discord presence.</summary>
internal sealed class DiscordPresenceService : IDisposable
{
    /// <summary>
    /// The launcher's application in Discord's developer portal; a placeholder until it is registered.
    /// </summary>
    private const string ApplicationId = "1300000000000000000";
    private DiscordRpcClient? _client;
    private bool _enabled = true;
    private string _game = "";
    private string _state = "";

    /// <summary>
    /// Turning it off clears the presence; turning it on sends the current one again.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        if (enabled)
            Publish();
        else
            _client?.ClearPresence();
    }

    public void Initialize()
    {
        if (_client is not null)
            return;
        _client = new DiscordRpcClient(ApplicationId);
        _client.Initialize();
    }

    public void SetGame(string game)
    {
        _game = game;
        Publish();
    }

    public void SetState(string state)
    {
        _state = state;
        Publish();
    }

    /// <summary>While disabled nothing is sent; the values are kept for when it is turned on.</summary>
    private void Publish()
    {
        if (_enabled)
            _client?.SetPresence(new RichPresence { Details = _game, State = _state });
    }

    public void Dispose()
    {
        _client?.Dispose();
        _client = null;
    }
}
