// Example for the two libraries: stores a UI language in an agent config file, loads it back,
// resolves it and prints the settings app's option lists in that language.
// Usage: SettingsExample.exe CONFIG_PATH LANGUAGE   (LANGUAGE: en or de)
using System.Globalization;
using EldeZa.PrintAgent;
using EldeZa.PrintAgent.Settings;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: SettingsExample CONFIG_PATH en|de");
    return 1;
}

AgentConfigDocument.SaveUiLanguage(args[0], args[1]);
var saved = AgentConfigDocument.Load(args[0]).UiLanguage;
var localizer = new SettingsLocalizer(SettingsLocalizer.ResolveLanguage(saved, CultureInfo.CurrentUICulture));
Console.WriteLine("Language: " + localizer.Language);

void Print(string labelKey, LocalizedOption[] options)
{
    Console.WriteLine(localizer[labelKey] + ":");
    foreach (var option in options)
        Console.WriteLine($"  {option.Value} = {option}");
}

Print("Labels.RenderingMode", SettingsOptionCatalog.Rendering(localizer));
Print("Labels.LayoutMode", SettingsOptionCatalog.StyledLayout(localizer));
Print("Language.Label", SettingsOptionCatalog.Languages(localizer));
return 0;
