/*
 * Builds a fixed-size, borderless modal box with a coloured side stripe, a title, the message and
 * one OK button. The static Show creates it, shows it and disposes it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lorritec.RichPresence.App;

/// <summary>
/// Small borderless message box whose accent colour follows its LorritecDialogKind.
/// </summary>
internal sealed class LorritecDialog : Form
{
    private LorritecDialog(LorritecDialogKind kind, string title, string message)
    {
        // Kinds not listed here, such as the Info kind used by the main window's info button, fall
        // to steel blue.
        var accent = kind switch
        {
            LorritecDialogKind.Success => Color.MediumSeaGreen,
            LorritecDialogKind.Danger => Color.IndianRed,
            LorritecDialogKind.Warning => Color.Goldenrod,
            LorritecDialogKind.InfoNeutral => Color.Gray,
            _ => Color.SteelBlue
        };

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(360, 160);
        BackColor = Color.FromArgb(24, 26, 32);
        ForeColor = Color.Gainsboro;
        Text = title;

        var okButton = new Button
        {
            Text = UiText.ButtonOk,
            DialogResult = DialogResult.OK,
            Bounds = new Rectangle(264, 118, 80, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = accent,
            ForeColor = Color.White
        };

        // This 6 px panel docked to the left edge is the accent stripe; the labels start at x = 20
        // so they clear it.
        Controls.Add(new Panel { Dock = DockStyle.Left, Width = 6, BackColor = accent });
        Controls.Add(new Label
        {
            Text = title,
            Bounds = new Rectangle(20, 14, 324, 22),
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = accent
        });
        Controls.Add(new Label { Text = message, Bounds = new Rectangle(20, 42, 324, 70) });
        Controls.Add(okButton);
        // Enter clicks OK, and the button's DialogResult ends the modal loop.
        AcceptButton = okButton;
    }

    public static void Show(IWin32Window owner, LorritecDialogKind kind, string title, string message)
    {
        // ShowDialog blocks until OK is pressed; the using then disposes the form and its
        // controls.
        using var dialog = new LorritecDialog(kind, title, message);
        dialog.ShowDialog(owner);
    }
}
