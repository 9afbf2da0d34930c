/*
 * Holds two static string settings, both read from the string table.
 */
using Strings;

namespace ExamClient
{
    internal static class ArchiveSettings
    {
        public static string PasswordZip = StringTable.CachedString099();
        public static string RedundantFolder = StringTable.CachedString100();
    }
}
