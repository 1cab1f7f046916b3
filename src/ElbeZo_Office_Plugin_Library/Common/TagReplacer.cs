using System.Text.RegularExpressions;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>The rules of the AF tags that name the cells showing job fields.</summary>
    public static class TagReplacer
    {
        public static class AFTag
        {
            // AF.<controlId>.<fieldId>.<table>.<keyId>.<fieldName>.<dataType>
            private static readonly Regex _tag = new Regex(@"^AF\.\d+\.\d+\.[A-Za-z_]\w*\.\w+\.\w+\.\w+$");

            public static bool Test(string name)
            {
                return name != null && _tag.IsMatch(name);
            }
        }
    }
}
