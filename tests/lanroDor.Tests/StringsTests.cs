/*
 * Climbs from the test's output folder to the first ancestor holding src/winMain.xaml.cs and
 * collects every literal key passed to GetStringFromResource. It then loads lanroDor.strings.xml
 * and checks that each key has a text and that each formatted text uses all its arguments.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using aldenoCore.Ext;
using aldenoCore.Util;
using Xunit;

namespace lanroDor.Tests
{
    /// <summary>
    /// The window's texts: every key that winMain looks up, and the arguments it formats them with.
    /// </summary>
    public class StringsTests
    {
        // the keys that winMain passes to string.Format, with the number of arguments it gives them
        private static readonly Dictionary<string, int> formattedKeys = new Dictionary<string, int>
        {
            { "UpdaterMainFormLblStepText", 2 },
            { "UpdaterMainFormUpdateIsAvailableText", 2 },
            { "UpdaterMainFormCurrentVersionGoodText", 1 },
            { "UpdaterMainFormServerErrorRestartMessageText", 1 },
            { "UpdaterMainFormUpdateReturnInfoMessageBoxText", 1 },
            { "UpdaterMainFormALDENOUpdatedVersionText", 1 }
        };

        [Fact]
        public void EveryKeyOfWinMainHasItsTextAndFormats()
        {
            var dir = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "winMain.xaml.cs")))
                dir = dir.Parent;
            var code = File.ReadAllText(Path.Combine(dir.FullName, "src", "winMain.xaml.cs"));
            var keys = Regex.Matches(code, @"GetStringFromResource\(""(\w+)""\)").Cast<Match>()
                .Select(m => m.Groups[1].Value).Distinct().ToList();

            BrandingUtil.LoadBrandedStringDictionary("lanroDor");

            // The count pins the key set, so adding or removing a lookup in winMain fails here
            // until this number changes.
            Assert.Equal(41, keys.Count);
            // A missing entry returns the key itself, so a text equal to its key means the table
            // lacks it.
            Assert.All(keys, key => Assert.NotEqual(key, StringExt.GetStringFromResource(key)));
            foreach (var formatted in formattedKeys)
            {
                // With 2 arguments this builds "<arg0>" and "<arg1>". A text without {1} lacks
                // "<arg1>" and fails; one with {2} throws FormatException.
                var args = Enumerable.Range(0, formatted.Value).Select(i => (object)("<arg" + i + ">")).ToArray();
                var text = string.Format(StringExt.GetStringFromResource(formatted.Key), args);
                Assert.All(args, arg => Assert.Contains((string)arg, text));
            }
        }
    }
}
