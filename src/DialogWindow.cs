using Avalonia.Controls;

namespace ZaldaDex.Expenses;

/// <summary>How a dialog box ended.</summary>
public enum DialogResult { None, Primary, Secondary }

/// <summary>A page that can fetch its data again.</summary>
public interface IReloadable
{
    /// <summary>
    /// Called to fetch fresh data and rebuild what the page shows.
    /// </summary>
    void Reload();
}
