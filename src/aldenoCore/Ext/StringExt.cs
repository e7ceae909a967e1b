using aldenoCore.Util;

namespace aldenoCore.Ext
{
    /// <summary>
    /// The program's texts and string helpers.
    /// </summary>
    public static class StringExt
    {
        /// <summary>
        /// The loaded text for the key, or the key itself where the string table lacks it.
        /// </summary>
        public static string GetStringFromResource(string key)
        {
            string text;
            return BrandingUtil.Strings.TryGetValue(key, out text) ? text : key;
        }

        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
