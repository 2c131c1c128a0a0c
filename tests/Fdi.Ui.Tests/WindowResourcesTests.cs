/*
 * Checks the localized resources of the default device window. It reads the source of
 * EddWindowBase.xaml.cs and collects the resource names quoted there. It requires exactly the
 * languages DE, EN, FR, JA, RU and ZH, and requires each embedded resource to have the same sorted
 * keys as English.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace Fdi.Ui.Tests
{
    public class WindowResourcesTests
    {
        [Fact]
        public void EveryResourceEddWindowBaseAsksForIsEmbeddedWithTheKeysOfEnglish()
        {
            // The source is found relative to this file's compile-time path, so the test needs the
            // source tree where it was built.
            string source = File.ReadAllText(Path.Combine(Path.GetDirectoryName(ThisFile()), "../../005_Services/src/Fdi.Ui/DefaultDeviceWindowFactory/EddWindowBase.xaml.cs"));
            string[] names = Regex.Matches(source, "\"(Fdi\\.Ui\\.Resources\\.Resources-[A-Z]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToArray();
            var assembly = typeof(UiEngine).Assembly;

            string[] Keys(string name)
            {
                // A name with no embedded resource gives a null stream, and the reader constructor
                // throws.
                using (var reader = new ResourceReader(assembly.GetManifestResourceStream(name + ".resources")))
                {
                    return reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).OrderBy(key => key).ToArray();
                }
            }

            // Split('-')[1] takes the language code, e.g. "EN" from
            // "Fdi.Ui.Resources.Resources-EN".
            Assert.Equal(new[] { "DE", "EN", "FR", "JA", "RU", "ZH" }, names.Select(name => name.Split('-')[1]).OrderBy(code => code));
            Assert.All(names, name => Assert.Equal(Keys("Fdi.Ui.Resources.Resources-EN"), Keys(name)));
        }

        private static string ThisFile([CallerFilePath] string path = null) => path;
    }
}
