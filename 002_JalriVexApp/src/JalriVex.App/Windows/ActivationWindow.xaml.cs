/*
 * A WPF dialog that activates this computer's licence in one of two ways: online, by sending the
 * typed key to LicenseService.ActivateAsync, or offline, by reading a chosen licence file and
 * passing its text to LicenseService.ActivateManually. The key box reformats itself on every
 * change through Brand.FormatKeyBody, and Brand.FormatKey puts the fixed prefix back on before the
 * key is sent. On success either path sets IsActivated and closes the window. On refusal or error
 * the window stays open and shows a message in the status line. Callers read IsActivated after the
 * dialog closes to learn the outcome.
 */
using Microsoft.Win32;
using JalriVex.App.Licensing;
using JalriVex.Core;
using JalriVex.Core.Licensing;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace JalriVex.App.Windows;

/// <summary>
/// Activates this computer: key typed here, or a licence file chosen from disk.
/// </summary>
public sealed class ActivationWindow : Window
{
  /// <summary>
  /// Stays false unless one of the two activation paths got a status whose Allows was true, so
  /// closing the window any other way leaves it false.
  /// </summary>
  public bool IsActivated { get; private set; }

  private readonly TextBox _key = Ui.Input("");
  private readonly Button _activate;
  private readonly TextBlock _status = Ui.Text("", 12, color: "danger");
  /// <summary>
  /// Set while the handler writes the reformatted text back, so the TextChanged raised by that
  /// write returns at once instead of reformatting again.
  /// </summary>
  private bool _formatting;

  public ActivationWindow(string reason)
  {
    _key.FontFamily = Ui.Mono;
    _key.FontSize = 16;
    _key.CharacterCasing = CharacterCasing.Upper;
    _status.TextWrapping = TextWrapping.Wrap;
    // As they type, lay the key out in its printed shape (JAJC-XXXXX-XXXXX-XXXXX).
    _key.TextChanged += (_, _) =>
    {
      if (_formatting) return;
      var formatted = Brand.FormatKeyBody(_key.Text);
      // Once the text already has its formatted shape nothing is written, which also ends the
      // cycle after the handler's own write.
      if (formatted == _key.Text) return;
      // Records whether the caret sat at the end before the text is replaced, so typing at the end
      // leaves the caret after any inserted dashes.
      var atEnd = _key.CaretIndex >= _key.Text.Length;
      _formatting = true;
      _key.Text = formatted;
      _key.CaretIndex = atEnd ? formatted.Length : Math.Min(_key.CaretIndex, formatted.Length);
      _formatting = false;
    };
    // An empty reason leaves the status line blank. A non-empty one appears in the danger colour
    // from the start.
    if (reason.Length > 0) _status.Text = reason;

    _activate = Ui.Button("ACTIVATE", async () => await ActivateAsync(),
      style: "PrimaryButton");
    // Pressing Enter in the key box runs the same activation as the button.
    _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await ActivateAsync(); };
    var buttons = Ui.HStack(8, _activate, Ui.Button("Close", this.Close, style: "FlatButton"));
    buttons.HorizontalAlignment = HorizontalAlignment.Right;

    var getKey = Ui.Button("GET A PRODUCT KEY", () => Open("https://keys.vendor.example"), style: "GhostButton");
    var off = Ui.Button("Activate offline…", ActivateOffline, style: "GhostButton");
    var deviceBox = Ui.Input(LicenseService.DeviceId);
    deviceBox.IsReadOnly = true;
    deviceBox.FontFamily = Ui.Mono;
    deviceBox.FontSize = 10.5;
    deviceBox.TextWrapping = TextWrapping.Wrap;

    Ui.MakeDialogShell(this, "Activate Just Audit", Ui.Scroll(Ui.VStack(10,
      Ui.Text("Activate this computer", "HeadingText"),
      Ui.Text("Enter the product key you received when you registered. It looks like JAJC-XXXXX-XXXXX-XXXXX; the dashes appear as you type.", "MutedText"),
      Ui.Text("This is the only time Just Audit uses the internet. Activation sends your product key and a code identifying this computer — nothing else. Your audit files, client names and working papers never leave this machine, and the app runs fully offline from here on.", "MutedText"),
      Ui.Text("Product key", "MutedText"),
      KeyRow(),
      _status,
      buttons,
      Ui.Rule("border", 10, 10),
      Ui.HStack(8, getKey, off),
      Ui.Text("Don't have a key? Register at keys.vendor.example to get one.", "MutedText"),
      Ui.Rule("border", 10, 6),
      Ui.Text("This computer's device ID (needed only for offline activation)", "MutedText"),
      deviceBox)), width: 560);

    // Turning off content sizing and fixing the height leaves any overflow to the scroll viewer.
    SizeToContent = SizeToContent.Manual;
    Height = 560;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    Loaded += (_, _) => _key.Focus();
  }

  /// What the user typed, overlaid on the fixed JAJC- prefix shown beside the box.
  private string TypedKey => Brand.FormatKey(_key.Text);

  /// The key box preceded by its fixed JAJC- prefix (matching the printed form).
  private FrameworkElement KeyRow()
  {
    var prefix = Ui.Text("JAJC -", 16, bold: true, color: "text");
    prefix.FontFamily = Ui.Mono;
    prefix.VerticalAlignment = VerticalAlignment.Center;
    var row = new DockPanel();
    DockPanel.SetDock(prefix, Dock.Left);
    prefix.Margin = new System.Windows.Thickness(0, 0, 8, 0);
    row.Children.Add(prefix);
    row.Children.Add(_key);   // fills the remaining width
    return row;
  }

  private async Task ActivateAsync()
  {
    // Only blank or whitespace input is rejected here. Any other checking of the key is left to
    // LicenseService.
    if (_key.Text.Trim().Length == 0) { _status.Text = "Enter your product key."; return; }
    // Disabling the button during the await stops repeated clicks. The finally block re-enables it
    // whether the call is accepted, refused or throws.
    _activate.IsEnabled = false; _activate.Content = "ACTIVATING…"; _status.Text = "";
    try
    {
      var status = await LicenseService.ActivateAsync(TypedKey);
      if (status.Allows)
      {
        IsActivated = true;
        // Payload may be null, and then the customer and date print as empty text.
        MessageBox.Show(this,
          $"Activated.\n\nLicensed to {status.Payload?.Customer}\n" +
          $"Valid until {status.Payload?.ExpiresOn:d MMM yyyy}.",
          "Just Audit", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
      }
      else _status.Text = status.Message;
    }
    catch (LicenseException ex) { _status.Text = ex.Message; }
    catch (Exception ex) { App.LogError(ex); _status.Text = "Activation failed: " + ex.Message; }
    finally { _activate.IsEnabled = true; _activate.Content = "ACTIVATE"; }
  }

  private void ActivateOffline()
  {
    var open = new OpenFileDialog
    {
      Title = "Choose the licence file you were sent",
      Filter = "Licence file (*.dat;*.txt)|*.dat;*.txt|All files (*.*)|*.*"
    };
    // Cancelling the dialog gives false or null, and both return here without changing the status
    // line.
    if (open.ShowDialog(this) != true) return;
    try
    {
      var text = File.ReadAllText(open.FileName);
      var status = LicenseService.ActivateManually(text);
      if (status.Allows)
      {
        IsActivated = true;
        MessageBox.Show(this, "Activated.", "Just Audit", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
      }
      else _status.Text = status.Message.Length > 0 ? status.Message : "That licence file is not valid for this computer.";
    }
    catch (Exception ex) { App.LogError(ex); _status.Text = "Could not read that file: " + ex.Message; }
  }

  private static void Open(string url)
  {
    // With UseShellExecute the address is handed to the shell so it opens in the default handler.
    // A failure is only logged, and the user sees nothing.
    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
    catch (Exception ex) { App.LogError(ex); }
  }
}
