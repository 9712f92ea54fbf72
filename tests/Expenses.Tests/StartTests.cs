using ZaldaDex.Expenses.Pages;
using static ZaldaDex.Expenses.Tests.Fixture;

namespace ZaldaDex.Expenses.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void SignedOutStartShowsTheSignedOutPage()
    {
        Wait(App.Account.SignOutAsync().ContinueWith(_ => true));
        var window = Open();
        Assert.Single(All<SignedOutPage>(window));
    }
}
