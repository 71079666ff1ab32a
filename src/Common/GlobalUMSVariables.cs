using System.Text.RegularExpressions;

namespace UMS.Common
{
    public static class GlobalUMSVariables
    {
        private static readonly Regex Link = new Regex(@"https?://[^\s<>""]+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Wraps every http or https link in an anchor; the rest of the text is kept as it is.
        /// </summary>
        public static string ConvertLinksToHref(string text)
        {
            return Link.Replace(text, m => "<a href=\"" + m.Value + "\">" + m.Value + "</a>");
        }
    }
}
