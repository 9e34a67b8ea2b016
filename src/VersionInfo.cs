/*
 * A channel's version label and release notes, read from its version JSON.
 */
namespace AlraTec
{
    internal sealed class VersionInfo
    {
        public string Version;
        public string Notes;

        public static VersionInfo Parse(string text)
        {
            return Json.Parse<VersionInfo>(text);
        }
    }
}
