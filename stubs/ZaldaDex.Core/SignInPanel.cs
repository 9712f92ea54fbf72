// Stand-in for the Core library's sign-in panel, which signs in through a browser: here an e-mail
// box with "sign in" and "create account", each handing the e-mail to signIn. signedIn is the real
// panel's return from the browser; with no browser the stand-in never calls it.
using Avalonia.Controls;
using Avalonia.Layout;

namespace ZaldaDex.Core;

public static class SignInPanel
{
  public static StackPanel Create(Account account, Func<bool, string, Task> signIn, Func<Task> signedIn)
  {
    var email = new TextBox { Watermark = L10n.L("email"), MinWidth = 280, HorizontalAlignment = HorizontalAlignment.Left };
    Button Make(string label, bool signUp)
    {
      var button = new Button { Content = L10n.L(label) };
      button.Click += async (_, _) =>
      {
        if (!string.IsNullOrWhiteSpace(email.Text)) await signIn(signUp, email.Text.Trim());
      };
      return button;
    }
    var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    buttons.Children.Add(Make("sign_in", false));
    buttons.Children.Add(Make("create_account", true));
    var panel = new StackPanel { Spacing = 8 };
    panel.Children.Add(email);
    panel.Children.Add(buttons);
    return panel;
  }
}
