namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class TypeConversion
    {
        /// <summary>The text as a quoted SQL literal (quotes doubled), or NULL.</summary>
        public static string SqlConvertString(string value)
        {
            return value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
        }
    }
}
