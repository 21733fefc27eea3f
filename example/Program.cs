/*
 * Starts the plug-in in the given folder, then prints every registered item's name and
 * description. When the plug-in registered a Risk Of Options page, it also prints each option with
 * its category, current value and button label. Rich-text tags are stripped and nested text is
 * indented; exit code 2 means no folder was given.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using WiderBlasts;

namespace Example
{
    /// <summary>
    /// Starts the plug-in in a game folder and prints what a player would see of it.
    /// Usage: Example &lt;game folder&gt; [--without-optional]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Example <game folder> [--without-optional]");
                return 2;
            }
            // One flag turns off both Risk Of Options and LookingGlass together; any other extra
            // arguments are ignored.
            bool optional = !args.Contains("--without-optional");
            Host.Start(args[0], optional, optional);

            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                Console.WriteLine();
                Console.WriteLine("Item: " + Plain(Language.GetString(item.nameToken)));
                Console.WriteLine(Indent(Plain(Language.GetString(item.descriptionToken))));
            }
            if (ModSettingsManager.pages.TryGetValue(WiderBlastsPlugin.PluginGUID, out ModPage page))
            {
                Console.WriteLine();
                Console.WriteLine("Risk Of Options page: " + page.name);
                Console.WriteLine(Indent(Plain(page.description)));
                foreach (BaseOption option in page.options)
                {
                    // Buttons carry no config entry, so they print no value.
                    string value = option.configEntry != null ? " = " + option.configEntry.BoxedValue : "";
                    string button = option is GenericButtonOption b ? " [" + Language.GetString(b.GetButtonLabelToken()) + "]" : "";
                    Console.WriteLine("  [" + option.category + "] " + Plain(option.Name) + value + button);
                    Console.WriteLine(Indent(Indent(Plain(option.Description))));
                }
            }
            return 0;
        }

        private static string Plain(string text)
        {
            // Removes anything between angle brackets, so "<style=x>30%</style>" prints as "30%".
            return Regex.Replace(text, "<[^>]*>", "");
        }

        private static string Indent(string text)
        {
            // Trailing whitespace is cut first so no indented blank line is left; "a\nb" becomes "
            // a\n  b".
            return "  " + text.TrimEnd().Replace("\n", "\n  ");
        }
    }
}
