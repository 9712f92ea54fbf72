using Avalonia.Controls;
using ZaldaDex.Core;

namespace ZaldaDex.Expenses.Pages;

/// <summary>The door for people who never signed in.</summary>
public sealed class SignedOutPage : UserControl
{
    /// <summary>
    /// Signed-out users get the same account panel as the account page, under a title and short
    /// explanation.
    /// </summary>
    public SignedOutPage(MainWindow window)
    {
        Content = Ui.Page(Ui.Stack(12,
            Ui.Title(L10n.L("signed_out_title")),
            Ui.Body(L10n.L("signed_out_body")),
            AccountPage.Panel(window)));
    }
}
