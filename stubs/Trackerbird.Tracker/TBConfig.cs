// Stand-in for the vendor's Trackerbird.Tracker library: the configuration that TBApp.Start needs.
namespace Trackerbird.Tracker
{
    public static class TBConfig
    {
        /// <summary>
        /// The folder that TB_Sent.txt, the stand-in for the collection server, is written to.
        /// </summary>
        internal static string FilePath = string.Empty;
        internal static bool Created = false;

        public static void SetFilePath(string path)
        {
            FilePath = path;
        }

        /// <summary>
        /// Refuses an empty URL or product ID; the other values are not used by the stand-in.
        /// </summary>
        public static GenericReturn CreateConfig(string url, string productId, string version, string text, bool flag)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(productId))
            {
                return GenericReturn.TB_INVALID_ARGUMENT;
            }
            Created = true;
            return GenericReturn.TB_SUCCESS;
        }
    }
}
