/*
 * Two small reflection helpers. LoadResourceAsString reads a text file embedded in this assembly,
 * and GetEnumDescription gives an enum value's Description attribute text, falling back to the
 * value's name.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace UMS.Data
{
    public static class Helper
    {
        /// <summary>
        /// Reads an embedded file, named relative to the root namespace, e.g. "Resources.Sql.News.GetNewsFeed.sql".
        /// </summary>
        public static string LoadResourceAsString(string name)
        {
            var assembly = typeof(Helper).Assembly;
            // The root namespace is prefixed, so "Resources.Sql.News.GetNewsFeed.sql" is looked up
            // as "UMS.Data.Resources.Sql.News.GetNewsFeed.sql"; a name that is not found gives a
            // null stream.
            using (var stream = assembly.GetManifestResourceStream("UMS.Data." + name))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Embedded resource not found", name);
                }
                // StreamReader detects a byte order mark and otherwise reads UTF-8.
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }

    public static class EnumHelper
    {
        public static string GetEnumDescription(System.Enum value)
        {
            // A value that is not a single named member, such as (UserTypes)5, has no field of
            // that name, so it falls back to ToString.
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}
