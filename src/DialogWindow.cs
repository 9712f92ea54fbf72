/*
 * Builds a modal Avalonia window that shows a caller's control in a scroll viewer above a
 * right-aligned row of buttons. Each button's click handler records a DialogResult and closes the
 * window. ShowAsync waits for the window to close and returns the recorded value. Callers keep
 * references to their own body controls and read them after ShowAsync returns.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace ZaldaDex.Expenses;

/// <summary>The result a modal dialog returns: Primary/Secondary set it and
/// close the window, Close and the title-bar X leave it at Close.</summary>
public enum DialogResult { Close, Primary, Secondary }

public sealed class DialogWindow
{
  /// <summary>
  /// Built once in the constructor; ShowAsync, Hide and the button handlers all act on this one
  /// window.
  /// </summary>
  readonly Window window;
  readonly Button primaryButton;
  readonly ScrollViewer scroll;
  /// <summary>
  /// Starts at Close, the enum default, so closing by the Close button or the title bar returns
  /// Close.
  /// </summary>
  DialogResult result;

  /// <summary>height 0 = content-sized; a fixed height makes the window
  /// resizable and drops SizeToContent.</summary>
  public DialogWindow(string title, Control content, string primary,
                      string close, string? secondary = null,
                      double width = 520, double height = 0)
  {
    // With height 520×0 the window keeps width 520 and grows to fit its content; any positive
    // height fixes both dimensions and allows resizing.
    window = new Window { Title = title, Width = width,
      SizeToContent = height > 0 ? SizeToContent.Manual : SizeToContent.Height,
      WindowStartupLocation = WindowStartupLocation.CenterOwner,
      CanResize = height > 0 };
    if (height > 0) window.Height = height;

    var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
      HorizontalAlignment = HorizontalAlignment.Right,
      Margin = new Thickness(0, 16, 0, 0) };
    // A null label hides the primary button instead of showing an empty one.
    primaryButton = new Button { Content = primary, IsVisible = primary != null };
    primaryButton.Classes.Add("accent");
    primaryButton.Click += (_, _) => { result = DialogResult.Primary; window.Close(); };
    buttons.Children.Add(primaryButton);
    if (secondary != null)
    {
      var secondaryButton = new Button { Content = secondary };
      secondaryButton.Click += (_, _) => { result = DialogResult.Secondary; window.Close(); };
      buttons.Children.Add(secondaryButton);
    }
    var closeButton = new Button { Content = close };
    closeButton.Click += (_, _) => window.Close();
    buttons.Children.Add(closeButton);

    var dock = new DockPanel { Margin = new Thickness(24) };
    // The buttons are docked first so the scroll viewer, added last, fills the remaining space and
    // scrolls long bodies.
    DockPanel.SetDock(buttons, Dock.Bottom);
    dock.Children.Add(buttons);
    scroll = new ScrollViewer { Content = content };
    dock.Children.Add(scroll);
    window.Content = dock;
  }

  public bool IsPrimaryEnabled
  {
    get => primaryButton.IsEnabled;
    set => primaryButton.IsEnabled = value;
  }

  /// <summary>Drop the body controls once the caller has read them.</summary>
  public void Release() => scroll.Content = null;

  public void Hide() => window.Close();

  public async Task<DialogResult> ShowAsync(Window? owner)
  {
    await window.ShowDialog(owner);
    return result;
  }
}

public static class Dialogs
{
  /// <summary>
  /// True only when the button was clicked; Cancel or closing the window gives false.
  /// </summary>
  public static async Task<bool> ConfirmAsync(
    Window owner, string text, string button)
    => await new DialogWindow("", Ui.Body(text), button,
         Core.L10n.L("cancel"), width: 440).ShowAsync(owner) == DialogResult.Primary;
}
