/*
 * Unit checks of the path rules, the optional deleted-files list and the manifest text hash, with
 * no server or files involved.
 */
using Xunit;

namespace AlraTec
{
    public class RuleTests
    {
        [Fact]
        public void ProtectedPaths_AcceptOnlyPathsInsideTheInstall_AndProtectConfig()
        {
            Assert.True(ProtectedPaths.IsSafeRelative("data/maps/a.bin"));
            // Each is rejected by a different rule: empty, leading '/', '..', '.', double slash,
            // trailing slash, backslash, colon.
            foreach (string bad in new[] { "", "/etc/passwd", "data/../../x", "./a", "a//b", "a/", "data\\a", "C:a" })
                Assert.False(ProtectedPaths.IsSafeRelative(bad), bad);
            Assert.True(ProtectedPaths.IsProtected("Config/settings.ini"));
            // Only a config/ prefix at the start counts, in any letter case.
            Assert.False(ProtectedPaths.IsProtected("data/config/x"));
        }

        [Fact]
        public void DeletedList_IsEmptyWhenMissing_AndReadFromJson()
        {
            Assert.Empty(DeletedList.Parse(null));
            Assert.Equal(new[] { "data/old.bin" }, DeletedList.Parse("[\"data/old.bin\"]"));
        }

        [Fact]
        public void Manifest_HashFollowsItsText()
        {
            string text = "{\"files\": [{\"path\": \"a\", \"size\": 5, \"sha256\": \"ab\"}, {\"path\": \"b\", \"size\": 2, \"sha256\": \"cd\"}]}";
            var m = Manifest.Parse(text);
            Assert.Equal(7, m.TotalBytes);
            Assert.Empty(m.Deleted);
            Assert.Equal(m.Sha256, Manifest.Parse(text).Sha256);
            // TotalBytes is 5 + 2 = 7; changing one size rewrites the text and so the hash.
            Assert.NotEqual(m.Sha256, Manifest.Parse(text.Replace("\"size\": 2", "\"size\": 3")).Sha256);
        }
    }
}
