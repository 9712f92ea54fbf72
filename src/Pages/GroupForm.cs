/*
 * Holds the name, kind and currency inputs for a group and wraps them in a Save/Cancel dialog. The
 * caller shows the dialog, then reads the trimmed and normalised values from Name, Kind and
 * Currency.
 */
using Avalonia.Controls;
using ZaldaDex.Core;
using ZaldaDex.Expenses.Data;

namespace ZaldaDex.Expenses.Pages;

/// <summary>Name, kind and currency of a group, asked for in one dialog.</summary>
public sealed class GroupForm
{
    private readonly TextBox name;
    private readonly ComboBox kind;
    private readonly AutoCompleteBox currency;

    public GroupForm(string initialName = "", string initialKind = "trip", string initialCurrency = "EUR",
        bool currencyLocked = false)
    {
        name = new TextBox { Watermark = L10n.L("group_name"), MaxLength = 80 };
        kind = new ComboBox { MinWidth = 200 };
        // The initial currency is merged into the suggestions, so a code missing from
        // Model.Currencies can still be picked again.
        currency = new AutoCompleteBox { MinWidth = 140, ItemsSource = Model.Currencies.Union([initialCurrency]).ToList(), MinimumPrefixLength = 0, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        name.Text = initialName;
        foreach (string k in Model.GroupKinds)
        {
            kind.Items.Add(new ComboBoxItem { Content = Model.KindIcon(k) + " " + L10n.L("kind_" + k), Tag = k });
        }
        // An unknown initial kind gives IndexOf −1, which Math.Max turns into 0, the first kind.
        kind.SelectedIndex = Math.Max(0, Array.IndexOf(Model.GroupKinds, initialKind));
        currency.Text = initialCurrency;
        // When locked, the currency box is disabled and Dialog adds a note saying so.
        currency.IsEnabled = !currencyLocked;
        Locked = currencyLocked;
    }

    private bool Locked { get; }

    public string Name => (name.Text ?? "").Trim();
    /// <summary>
    /// Falls back to "other" when nothing is selected.
    /// </summary>
    public string Kind => (kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "other";
    /// <summary>
    /// Null text becomes "EUR"; other text is trimmed and upper-cased, so " usd " gives "USD".
    /// </summary>
    public string Currency => (currency.Text ?? "EUR").Trim().ToUpperInvariant();

    /// <summary>
    /// Returns a content-sized 440-wide dialog. Any extra control is placed below the currency
    /// note.
    /// </summary>
    public DialogWindow Dialog(string title, Control? extra = null)
    {
        StackPanel body = Ui.Stack(12,
            Ui.Body(L10n.L("group_name"), true), name,
            Ui.Body(L10n.L("group_kind"), true), kind,
            Ui.Body(L10n.L("currency"), true), currency);
        if (Locked)
        {
            body.Children.Add(Ui.Body(L10n.L("currency_locked"), true));
        }
        if (extra is not null)
        {
            body.Children.Add(extra);
        }
        return new DialogWindow(title, body, L10n.L("save"), L10n.L("cancel"), null, 440, 0);
    }
}
