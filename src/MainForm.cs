/*
 * Runs the app's window and its refresh loop. A five-second timer calls RefreshAsync, which checks
 * in turn for a stored Bungie token, an allowed clan membership and a running destiny2 process,
 * then asks the profile service for a summary and pushes it to the Discord presence. Each check
 * that fails blanks the later status lines and clears the presence. The clan answer is cached in
 * _clanState and asked again only while it is Unknown or Unavailable. Timer ticks and control
 * events run on the UI thread and their awaits resume there, so the fields are shared without
 * locks; only the manifest prewarm runs on the thread pool.
 */
using Lorritec.RichPresence.App.Services;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Lorritec.RichPresence.App;

/// <summary>
/// The borderless main window: one status line per service, the Bungie account buttons and the
/// auto-start box. It creates the services and refreshes the presence every five seconds.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly AppStartupOptions _options;
    private readonly SecureTokenStoreService _tokenStore = new();
    private readonly BungieOAuthClientService _oauthClient = new();
    private readonly DestinyProfileService _profileService;
    private readonly DiscordPresenceService _discordService = new();
    /// <summary>
    /// This is a Windows Forms timer, so ticks are raised on the UI thread; ticks that land while a
    /// pass is still awaiting are dropped by _refreshing.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 5000 };

    private readonly Label _bungieLabel;
    private readonly Label _clanLabel;
    private readonly Label _discordLabel;
    private readonly Label _destinyLabel;
    private readonly Label _activityLabel;
    private readonly Label _hintLabel;
    private readonly Button _linkButton;
    private readonly CheckBox _autoStartBox;

    /// <summary>
    /// Unknown and Unavailable make the next pass ask the backend again; Allowed and Denied stay
    /// until Link or Unlink sets Unknown.
    /// </summary>
    private ClanAccessState _clanState = ClanAccessState.Unknown;
    /// <summary>
    /// Set on the first pass that sees the game and cleared when the game closes, so every summary
    /// request in one game session carries the same start time.
    /// </summary>
    private DateTimeOffset? _sessionStartedAtUtc;
    private bool _refreshing;
    /// <summary>
    /// Cursor position minus the window's top-left corner at mouse-down, in screen coordinates.
    /// </summary>
    private Point _dragOffset;

    public MainForm(AppStartupOptions options)
    {
        _options = options;
        // The profile service receives the same token store and OAuth client instances that Link
        // and Unlink use.
        _profileService = new DestinyProfileService(_tokenStore, _oauthClient);

        Text = UiText.AppTitle;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 300);
        BackColor = Color.FromArgb(18, 20, 26);
        ForeColor = Color.Gainsboro;
        WindowState = options.StartMinimized ? FormWindowState.Minimized : FormWindowState.Normal;
        // The form, the title, the hint and every status label get the drag handlers, because a
        // press on a label does not reach the form.
        MakeDraggable(this);

        MakeDraggable(AddLabel("Title", UiText.AppTitle, new Rectangle(16, 12, 330, 22), Color.White, FontStyle.Bold));
        // Glyph buttons are 28 px wide and sit 32 px apart from x = 356 along the top right; the
        // info button shows the assembly version.
        AddGlyphButton(WindowGlyph.Info, 356, (_, _) => LorritecDialog.Show(this, LorritecDialogKind.Info, UiText.AppTitle, $"{UiText.AppVersion} {typeof(MainForm).Assembly.GetName().Version}"));
        AddGlyphButton(WindowGlyph.Minimize, 388, (_, _) => WindowState = FormWindowState.Minimized);
        AddGlyphButton(WindowGlyph.Close, 420, (_, _) => Close());

        _bungieLabel = AddStatusLine(0, UiText.LabelBungie, "BungieStatus");
        _clanLabel = AddStatusLine(1, UiText.LabelClan, "ClanStatus");
        _discordLabel = AddStatusLine(2, UiText.LabelDiscord, "DiscordStatus");
        _destinyLabel = AddStatusLine(3, UiText.LabelDestiny, "DestinyStatus");
        _activityLabel = AddStatusLine(4, UiText.LabelActivity, "ActivityStatus");
        _hintLabel = AddLabel("Hint", "", new Rectangle(16, 190, 428, 34), Color.Goldenrod, FontStyle.Regular);
        MakeDraggable(_hintLabel);

        _linkButton = AddButton(UiText.ButtonLink, 16);
        _linkButton.Click += async (_, _) => await LinkAccountAsync();
        // The two action buttons split the row: Link spans 16 to 226, and Unlink starts at 234.
        AddButton(UiText.ButtonUnlink, 234).Click += async (_, _) => await UnlinkAccountAsync();

        _autoStartBox = new CheckBox { Text = UiText.AutoStart, Bounds = new Rectangle(16, 268, 250, 24) };
        // Raised whenever Checked changes, whether the user clicks the box or code assigns it.
        _autoStartBox.CheckedChanged += (_, _) =>
        {
            if (_autoStartBox.Checked)
            {
                WindowsStartupService.Enable();
            }
            else
            {
                WindowsStartupService.Disable();
            }
        };
        Controls.Add(_autoStartBox);

        // Each tick starts a refresh; RefreshAsync catches its own exceptions, so none escapes
        // this async handler.
        _refreshTimer.Tick += async (_, _) => await RefreshAsync();
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        AppDiagnosticsService.Write(UiText.LogStartupBegin);
        // The box starts unchecked, so this assignment raises CheckedChanged and calls
        // WindowsStartupService.Enable at every start.
        _autoStartBox.Checked = true;

        // The manifest prewarm runs on the thread pool and is not awaited, so the first refresh
        // does not wait for the tables to download.
        _ = Task.Run(async () =>
        {
            AppDiagnosticsService.Write(UiText.LogManifestPrewarmBegin);
            await _profileService.PrewarmManifestCacheAsync();
            AppDiagnosticsService.Write(UiText.LogManifestPrewarmDone);
        });

        // The first pass is awaited before the timer starts, so the first tick comes about five
        // seconds after that pass ends.
        await RefreshAsync();
        AppDiagnosticsService.Write(UiText.LogStartupDone);
        _refreshTimer.Start();

        if (_options.WasUpdated)
        {
            LorritecDialog.Show(this, LorritecDialogKind.Success, UiText.DialogUpdatedTitle, UiText.DialogUpdated);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping the timer first means no new pass starts after the Discord service is disposed.
        _refreshTimer.Stop();
        _discordService.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// One pass from the Bungie account to the Discord presence. A pass still running makes the
    /// next one a no-op.
    /// </summary>
    internal async Task RefreshAsync()
    {
        // A plain bool is enough because every caller runs on the UI thread. A refresh requested
        // by Link or Unlink in the middle of a pass is dropped as well, and its change shows on
        // the next tick.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            await RefreshCoreAsync();
        }
        catch (Exception ex)
        {
            // A failed pass is only logged; the labels keep whatever it last wrote, and the next
            // tick tries again.
            AppDiagnosticsService.Write($"REFRESH | FAILED | {ex.Message}");
        }
        finally
        {
            // Resetting the flag in finally means an exception cannot block refreshes for good.
            _refreshing = false;
        }
    }

    private async Task RefreshCoreAsync()
    {
        // With no stored token, the sign-in hint is shown and the pass stops; the clan state goes
        // back to Unknown, so a later sign-in forces a fresh clan check.
        if (_tokenStore.Load() is null)
        {
            _clanState = ClanAccessState.Unknown;
            _bungieLabel.Text = UiText.BungieNotConnected;
            _clanLabel.Text = UiText.Empty;
            _hintLabel.Text = UiText.HintBungieRequired;
            ShowPresenceBlocked(UiText.DiscordBungieRequired);
            return;
        }

        // Allowed and Denied skip the network call, so a known answer costs nothing on later
        // ticks.
        if (_clanState is ClanAccessState.Unknown or ClanAccessState.Unavailable)
        {
            await CheckClanAsync();
        }

        // Any state other than Allowed, including a check that just failed, keeps the presence
        // cleared.
        if (_clanState != ClanAccessState.Allowed)
        {
            ShowPresenceBlocked(UiText.DiscordClanCheck);
            return;
        }

        // The process is matched by name without the .exe extension.
        if (!IsProcessRunning("destiny2"))
        {
            _sessionStartedAtUtc = null;
            _hintLabel.Text = UiText.HintDestinyClosed;
            ShowPresenceBlocked(UiText.DiscordWaiting);
            // This is written after ShowPresenceBlocked, which blanks this label.
            _destinyLabel.Text = UiText.DestinyClosed;
            return;
        }

        _destinyLabel.Text = UiText.DestinyRunning;
        _sessionStartedAtUtc ??= DateTimeOffset.UtcNow;
        _discordService.Tick();
        _activityLabel.Text = UiText.ActivityUpdating;

        var result = await _profileService.GetProfileSummaryAsync(_sessionStartedAtUtc);
        // There are three outcomes. A full summary sets the profile presence, and a pending sync
        // sets a plain game-running presence. Any other failure changes only the activity label
        // and leaves the presence as it was.
        if (result.Success && result.Summary is not null)
        {
            _discordService.SetDestinyProfilePresence(result.Summary);
            _activityLabel.Text = result.Summary.Presence.ActivityLabel;
        }
        else if (result.SyncPending)
        {
            _discordService.SetDestinyRunningPresence();
            _activityLabel.Text = UiText.ActivitySync;
        }
        else
        {
            _activityLabel.Text = UiText.ActivityReadError;
        }

        // Both lines read IsConnected after the presence calls, so they show the connection state
        // the pass ended with.
        _discordLabel.Text = _discordService.IsConnected ? UiText.DiscordOnline : UiText.DiscordOffline;
        _hintLabel.Text = _discordService.IsConnected ? "" : UiText.HintDiscordClosed;
    }

    private async Task CheckClanAsync()
    {
        // The Checking state and its labels stay visible while the backend call is awaited.
        _clanState = ClanAccessState.Checking;
        _bungieLabel.Text = UiText.BungieRecoveringAccount;
        _clanLabel.Text = UiText.ClanChecking;
        _hintLabel.Text = UiText.HintClanChecking;

        var clan = await _profileService.CheckClanMembershipAsync();
        if (clan.Success)
        {
            _clanState = clan.IsMember ? ClanAccessState.Allowed : ClanAccessState.Denied;
            _bungieLabel.Text = clan.UserDisplayName ?? UiText.Empty;
            // ?? binds tighter than ?:, so a member with no clan name shows UiText.Empty, while a
            // non-member shows ClanDenied.
            _clanLabel.Text = clan.IsMember ? clan.ClanName ?? UiText.Empty : UiText.ClanDenied;
            _hintLabel.Text = clan.IsMember ? "" : UiText.HintClanDenied;
            return;
        }

        // A failed check is sorted by reloading the token. If the store is now empty, the session
        // is reported as expired and the state returns to Unknown, so the next pass shows the
        // not-connected lines. Otherwise Unavailable makes the next pass retry.
        var storeCleared = _tokenStore.Load() is null;
        _clanState = storeCleared ? ClanAccessState.Unknown : ClanAccessState.Unavailable;
        _bungieLabel.Text = storeCleared ? UiText.BungieSessionExpired : UiText.BungieError;
        _clanLabel.Text = UiText.ClanUnavailable;
        _hintLabel.Text = UiText.HintClanUnavailable;
    }

    /// <summary>
    /// Every blocked branch shares this method: it writes the Discord line, blanks the Destiny and
    /// activity lines and clears the presence. The Bungie and clan lines are left to the caller.
    /// </summary>
    private void ShowPresenceBlocked(string discordText)
    {
        _discordLabel.Text = discordText;
        _destinyLabel.Text = UiText.Empty;
        _activityLabel.Text = UiText.Empty;
        _discordService.ClearPresence();
    }

    private async Task LinkAccountAsync()
    {
        // The button is disabled while SignInAsync waits, up to its five-minute timeout, so a
        // second click cannot start another listener on the same redirect prefix.
        _linkButton.Enabled = false;
        var result = await _oauthClient.SignInAsync();
        if (result.Success && result.Token is not null)
        {
            // Saving the new token and resetting the clan state to Unknown makes the refresh below
            // check membership for the new account. On failure, any stored token is left as it
            // was.
            _tokenStore.Save(result.Token);
            _clanState = ClanAccessState.Unknown;
        }

        _linkButton.Enabled = true;
        // The dialog is modal, so the refresh runs only after the user closes it.
        LorritecDialog.Show(this, result.Success ? LorritecDialogKind.Success : LorritecDialogKind.Danger, UiText.DialogSignInTitle, result.Message);
        await RefreshAsync();
    }

    private async Task UnlinkAccountAsync()
    {
        // Clearing the store sends the refresh below into the no-token branch, which resets the
        // status lines.
        _tokenStore.Clear();
        _discordService.ClearPresence();
        _clanState = ClanAccessState.Unknown;
        await RefreshAsync();
    }

    private static bool IsProcessRunning(string name)
    {
        // Each returned Process holds a handle, so all of them are disposed; the array length is
        // still valid afterwards.
        var processes = Process.GetProcessesByName(name);
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }

    private Label AddStatusLine(int row, string caption, string name)
    {
        // Rows are 26 px apart from y = 50: row 4 gives top 154, and the hint label starts below
        // at 190.
        var top = 50 + row * 26;
        MakeDraggable(AddLabel(name + "Caption", caption, new Rectangle(16, top, 120, 22), Color.Gray, FontStyle.Regular));
        var value = AddLabel(name, UiText.Empty, new Rectangle(140, top, 304, 22), Color.White, FontStyle.Bold);
        MakeDraggable(value);
        return value;
    }

    private Label AddLabel(string name, string text, Rectangle bounds, Color color, FontStyle style)
    {
        // new Font(Font, style) derives from the form's font, so labels differ only in weight.
        var label = new Label { Name = name, Text = text, Bounds = bounds, ForeColor = color, Font = new Font(Font, style) };
        Controls.Add(label);
        return label;
    }

    private Button AddButton(string text, int left)
    {
        var button = new Button
        {
            Text = text,
            Bounds = new Rectangle(left, 232, 210, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(40, 44, 56)
        };
        Controls.Add(button);
        return button;
    }

    private void AddGlyphButton(WindowGlyph glyph, int left, EventHandler onClick)
    {
        var button = new Button { Bounds = new Rectangle(left, 8, 28, 24), FlatStyle = FlatStyle.Flat, TabStop = false };
        button.FlatAppearance.BorderSize = 0;
        button.Click += onClick;
        button.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.Gainsboro, 1.6f);
            // Glyphs are drawn around the button's centre; for 28 × 24 that centre is (14, 12).
            var x = button.Width / 2;
            var y = button.Height / 2;
            switch (glyph)
            {
                case WindowGlyph.Info:
                    // The info glyph is a 14 px circle with a short stem below the centre and a
                    // one-pixel dot above it.
                    e.Graphics.DrawEllipse(pen, x - 7, y - 7, 14, 14);
                    e.Graphics.DrawLine(pen, x, y - 1, x, y + 4);
                    e.Graphics.DrawLine(pen, x, y - 4, x, y - 3);
                    break;
                case WindowGlyph.Minimize:
                    e.Graphics.DrawLine(pen, x - 5, y + 3, x + 5, y + 3);
                    break;
                case WindowGlyph.Close:
                    e.Graphics.DrawLine(pen, x - 5, y - 5, x + 5, y + 5);
                    e.Graphics.DrawLine(pen, x - 5, y + 5, x + 5, y - 5);
                    break;
            }
        };
        Controls.Add(button);
    }

    /// <summary>
    /// The window has no title bar, so it is moved by dragging its body.
    /// </summary>
    private void MakeDraggable(Control control)
    {
        // Cursor.Position is in screen coordinates, so one offset serves every control. For
        // example, window Left 100 and cursor X 130 give an offset of 30, and a cursor later at
        // 200 moves Left to 170.
        control.MouseDown += (_, _) => _dragOffset = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top);
        control.MouseMove += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                Location = new Point(Cursor.Position.X - _dragOffset.X, Cursor.Position.Y - _dragOffset.Y);
            }
        };
    }
}
