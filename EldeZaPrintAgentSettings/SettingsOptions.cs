/*
 * Builds the choice lists for settings, pairing each fixed stored value with a label looked up
 * through the localizer, so lists show translated text while code keeps the stable value.
 */
namespace EldeZa.PrintAgent.Settings;

public sealed record LocalizedOption(string Value, string Display)
{
    /// <summary>
    /// Returns Display so anything that renders the item through ToString shows the translated
    /// label.
    /// </summary>
    public override string ToString() => Display;
}

public static class SettingsOptionCatalog
{
    /// <summary>
    /// Each call builds a new array, so the labels follow whatever the localizer returns at that
    /// moment.
    /// </summary>
    public static LocalizedOption[] Rendering(SettingsLocalizer localizer) =>
    [
        new("styled_receipt", localizer["Options.Rendering.StyledReceipt"]),
        new("text", localizer["Options.Rendering.Text"])
    ];

    public static LocalizedOption[] StyledLayout(SettingsLocalizer localizer) =>
    [
        new("auto", localizer["Options.Layout.Auto"]),
        new("paper_width", localizer["Options.Layout.PaperWidth"]),
        new("printer_page_bounds", localizer["Options.Layout.PageBounds"])
    ];

    public static LocalizedOption[] Languages(SettingsLocalizer localizer) =>
    [
        new("en", localizer["Language.English"]),
        new("de", localizer["Language.German"])
    ];
}
