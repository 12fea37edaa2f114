/*
 * Declares three no-result callbacks for pages: shown, hidden, model changed.
 */
namespace LanroZa.App.Views;

internal interface ISettingsPage
{
    void Shown();
    void Hidden();

    /// <summary>
    /// The property name is nullable, so implementations must accept null.
    /// </summary>
    void ModelChanged(string? property);
}
