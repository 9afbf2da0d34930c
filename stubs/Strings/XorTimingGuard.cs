// Stand-in for the product's guard that loads the mask and the encrypted data behind the hidden
// strings. That data is not in these sources and is not to be decoded, so both methods load
// nothing; the string table stand-in needs no mask.
namespace Strings
{
    public static class XorTimingGuard
    {
        public static void LoadMask()
        {
        }

        public static void LoadEncryptedData()
        {
        }
    }
}
