// Stand-in for the product's hidden string table. The real entries are hidden from a reader and
// their data is not in these sources, so nothing here decodes or invents them: each entry that
// the code calls returns its own name, which keeps every caller's string distinct and non-empty.
// Both sides of a protocol (client, stub exam server, sample grader) read the same entries here.
namespace Strings
{
    public static class StringTable
    {
        public static string CachedString007() => nameof(CachedString007);
        public static string CachedString008() => nameof(CachedString008);
        public static string CachedString009() => nameof(CachedString009);
        public static string CachedString011() => nameof(CachedString011);
        public static string CachedString012() => nameof(CachedString012);
        public static string CachedString013() => nameof(CachedString013);
        public static string CachedString014() => nameof(CachedString014);
        public static string CachedString015() => nameof(CachedString015);
        public static string CachedString016() => nameof(CachedString016);
        public static string CachedString017() => nameof(CachedString017);
        public static string CachedString018() => nameof(CachedString018);
        public static string CachedString019() => nameof(CachedString019);
        public static string CachedString020() => nameof(CachedString020);
        public static string CachedString021() => nameof(CachedString021);
        public static string CachedString022() => nameof(CachedString022);
        public static string CachedString023() => nameof(CachedString023);
        public static string CachedString024() => nameof(CachedString024);
        public static string CachedString025() => nameof(CachedString025);
        public static string CachedString026() => nameof(CachedString026);
        public static string CachedString027() => nameof(CachedString027);
        public static string CachedString028() => nameof(CachedString028);
        public static string CachedString029() => nameof(CachedString029);
        public static string CachedString030() => nameof(CachedString030);
        public static string CachedString031() => nameof(CachedString031);
        public static string CachedString032() => nameof(CachedString032);
        public static string CachedString033() => nameof(CachedString033);
        public static string CachedString034() => nameof(CachedString034);
        public static string CachedString035() => nameof(CachedString035);
        public static string CachedString037() => nameof(CachedString037);
        public static string CachedString038() => nameof(CachedString038);
        public static string CachedString041() => nameof(CachedString041);
        public static string CachedString042() => nameof(CachedString042);
        public static string CachedString043() => nameof(CachedString043);
        public static string CachedString051() => nameof(CachedString051);
        public static string CachedString063() => nameof(CachedString063);
        public static string CachedString093() => nameof(CachedString093);
        public static string CachedString094() => nameof(CachedString094);
        public static string CachedString095() => nameof(CachedString095);
        public static string CachedString096() => nameof(CachedString096);
        public static string CachedString097() => nameof(CachedString097);
        public static string CachedString098() => nameof(CachedString098);
        public static string CachedString099() => nameof(CachedString099);
        public static string CachedString100() => nameof(CachedString100);
        public static string CachedString116() => nameof(CachedString116);
        public static string CachedString163() => nameof(CachedString163);
        public static string CachedString164() => nameof(CachedString164);
        public static string CachedString166() => nameof(CachedString166);
        public static string CachedString167() => nameof(CachedString167);
        public static string CachedString168() => nameof(CachedString168);
        public static string CachedString169() => nameof(CachedString169);
        public static string CachedString170() => nameof(CachedString170);
        public static string CachedString171() => nameof(CachedString171);
    }
}
