// Stand-in for the licence check of the maker's common library (Arc.Common.Licensing), which is
// not part of this repository. It holds no keys and no settings: the advanced version is always
// refused.
namespace Arc.Common.Licensing
{
    public static class LicensingManager
    {
        /// <summary>
        /// Always false: this stand-in grants no licence.
        /// </summary>
        public static bool IsAdvancedVersion()
        {
            return false;
        }
    }
}
