using Lorritec.RichPresence.App.Services;
using Xunit;

namespace Lorritec.RichPresence.App.Tests;

public sealed class MainFormTests
{
    [Fact]
    public async Task RefreshWithoutAStoredTokenAsksToLinkTheAccount()
    {
        new SecureTokenStoreService().Clear();
        using var form = new MainForm(AppStartupOptions.FromArgs(Array.Empty<string>()));

        await form.RefreshAsync();

        Assert.Equal(UiText.BungieNotConnected, form.Controls["BungieStatus"].Text);
        Assert.Equal(UiText.HintBungieRequired, form.Controls["Hint"].Text);
        Assert.Equal(UiText.DiscordBungieRequired, form.Controls["DiscordStatus"].Text);
    }
}
