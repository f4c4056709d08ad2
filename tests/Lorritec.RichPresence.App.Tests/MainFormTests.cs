/*
 * Checks how startup arguments become AppStartupOptions, with minimized first and updated second,
 * and what MainForm shows when no Bungie token is stored.
 */
using Lorritec.RichPresence.App.Services;
using Xunit;

namespace Lorritec.RichPresence.App.Tests;

public sealed class MainFormTests
{
    [Fact]
    public void StartupFlagsMatchWholeArgumentsInAnyCaseAndPosition()
    {
        Assert.Equal(new AppStartupOptions(true, false), AppStartupOptions.FromArgs(new[] { "extra", "--MINIMIZED" }));
        Assert.Equal(new AppStartupOptions(true, true), AppStartupOptions.FromArgs(new[] { "--Updated", "x", "--minimized" }));
        // Only whole flags count: "--minimized=1" and the single-dash "-updated" set nothing.
        Assert.Equal(new AppStartupOptions(false, false), AppStartupOptions.FromArgs(new[] { "--minimized=1", "-updated" }));
        Assert.Equal(new AppStartupOptions(false, false), AppStartupOptions.FromArgs(Array.Empty<string>()));
    }

    [Fact]
    public async Task RefreshWithoutAStoredTokenAsksToLinkTheAccount()
    {
        // Clears the real token store so that RefreshAsync finds no token.
        new SecureTokenStoreService().Clear();
        using var form = new MainForm(AppStartupOptions.FromArgs(Array.Empty<string>()));

        await form.RefreshAsync();

        Assert.Equal(UiText.BungieNotConnected, form.Controls["BungieStatus"].Text);
        Assert.Equal(UiText.HintBungieRequired, form.Controls["Hint"].Text);
        Assert.Equal(UiText.DiscordBungieRequired, form.Controls["DiscordStatus"].Text);
    }
}
