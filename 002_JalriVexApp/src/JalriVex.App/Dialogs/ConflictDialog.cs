using System.Windows;
using System.Windows.Controls;
using JalriVex.Core.Sync;

namespace JalriVex.App.Dialogs;

/// <summary>
/// The fields another PC changed differently at the same time as this one. The merge kept this PC's value in
/// each; the other side's is shown beside it so it can be typed back where it was the right one.
/// </summary>
public sealed class ConflictDialog : Window
{
    public ConflictDialog(IReadOnlyList<SharedState.Conflict> conflicts)
    {
        var list = new StackPanel();
        foreach (var c in conflicts)
        {
            list.Children.Add(Ui.Text($"{c.Cell.Table} · {c.Cell.Pk.Replace('\x1F', '/')} · {c.Cell.Column}", 12, true));
            list.Children.Add(Value("Kept — yours", c.Mine));
            list.Children.Add(Value("Not taken — " + c.Device, c.Theirs));
            list.Children.Add(Ui.Rule("border", 6, 6));
        }

        TextBlock intro = Ui.Text($"{conflicts.Count} field(s) were changed here and on " +
            string.Join(", ", conflicts.Select(c => c.Device).Distinct()) + " to different values since the last save. " +
            "Your value was kept in each; check the other side's below and enter it again where it was the right one.", "MutedText");
        intro.TextWrapping = TextWrapping.Wrap;
        Button close = Ui.Button("CLOSE", Close, "PrimaryButton");
        close.HorizontalAlignment = HorizontalAlignment.Right;

        Ui.MakeDialogShell(this, "Sync Conflicts", Ui.VStack(10, Ui.Text("Changed in two places", "HeadingText"), intro, list, close), 620);
    }

    private static UIElement Value(string caption, string? value)
    {
        string shown = value is null ? "(removed)" : value.Length == 0 ? "(blank)" : value.Length > 400 ? value[..400] + "…" : value;
        TextBlock v = Ui.Text(shown, 12);
        v.FontFamily = Ui.Mono;
        v.TextWrapping = TextWrapping.Wrap;
        return Ui.VStack(2, Ui.Text(caption, 11, color: "muted"), v);
    }
}
