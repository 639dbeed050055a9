using System.Windows;
using System.Windows.Controls;
using JalriVex.Core;
using JalriVex.Core.Crypto;

namespace JalriVex.App.Dialogs;

/// <summary>
/// The lock password. Locking takes it twice, and with <c>optional</c> it may be left blank. Unlocking checks it
/// against the lock <c>eng</c> carries before the dialog closes, so a wrong one never reaches the caller.
/// </summary>
public sealed class PasswordDialog : Window
{
    public string Password { get; private set; } = "";

    public PasswordDialog(bool locking, Engagement eng, bool optional)
    {
        var pass = new PasswordBox { Style = Ui.S("Pass") };
        var again = new PasswordBox { Style = Ui.S("Pass") };
        TextBlock err = Ui.Text("", 12, color: "danger");

        Button ok = Ui.Button(locking ? "Lock" : "Unlock", () =>
        {
            string p = pass.Password;
            if (!locking && LegacyCrypto.HasLockPassword(eng))
            {
                if (!LegacyCrypto.VerifyPassword(p, eng)) { err.Text = "That is not the password this engagement was locked with."; pass.Clear(); pass.Focus(); return; }
            }
            else if (p.Length == 0 && !optional) { err.Text = "Enter the password."; return; }
            else if (locking && again.Password != p) { err.Text = "The two entries do not match."; again.Clear(); again.Focus(); return; }
            Password = p;
            DialogResult = true;
        }, "PrimaryButton");
        ok.IsDefault = true;
        var row = Ui.HStack(8, ok, Ui.Button("Cancel", () => DialogResult = false, "FlatButton"));
        row.HorizontalAlignment = HorizontalAlignment.Right;

        TextBlock note = Ui.Text(locking
            ? "A locked engagement takes no further changes. The password is asked for to unlock it, and every unlock is counted in the audit trail."
              + (optional ? " It may be left blank." : "")
            : $"{eng.Label} — enter the password it was locked with. The unlock is counted in the audit trail.", "MutedText");
        note.TextWrapping = TextWrapping.Wrap;

        Ui.MakeDialogShell(this, locking ? "Lock Engagement" : "Unlock Engagement", locking
            ? Ui.VStack(10, Ui.Text("Lock password", "HeadingText"), note,
                Ui.Text("Password", "MutedText"), pass, Ui.Text("Again", "MutedText"), again, err, row)
            : Ui.VStack(10, Ui.Text("Unlock", "HeadingText"), note,
                Ui.Text("Password", "MutedText"), pass, err, row), 420);
        Loaded += (_, _) => pass.Focus();
    }
}
