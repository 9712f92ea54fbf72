using Avalonia.Controls;

namespace ZaldaDex.Expenses;

/// <summary>A page that can fetch its data again.</summary>
public interface IReloadable
{
    /// <summary>
    /// Called to fetch fresh data and rebuild what the page shows.
    /// </summary>
    void Reload();
}
