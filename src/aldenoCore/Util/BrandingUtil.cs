using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace aldenoCore.Util
{
    /// <summary>
    /// Loads the string table of a program.
    /// </summary>
    public static class BrandingUtil
    {
        internal static Dictionary<string, string> Strings { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// Loads &lt;appName&gt;.strings.xml from the program's folder:
        /// &lt;strings&gt;&lt;string key="..."&gt;text&lt;/string&gt;...&lt;/strings&gt;.
        /// </summary>
        public static void LoadBrandedStringDictionary(string appName)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, appName + ".strings.xml");
            var strings = new Dictionary<string, string>();
            foreach (var element in XDocument.Load(path).Root.Elements("string"))
                strings[(string)element.Attribute("key")] = element.Value;
            Strings = strings;
        }
    }
}
