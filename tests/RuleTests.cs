// The rules that the jobs rest on: Api against the stand-in server, and Settings.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace CloudClip.Tests
{
    /// <summary>
    /// Each test points Settings.Root at a new temporary folder, so no test sees another's settings
    /// or received files.
    /// </summary>
    public class RuleTests
    {
        public RuleTests() { Settings.Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); }

        [Fact]
        public void ChunkedAndEmptyFilesComeBackEqual()
        {
            var api = new Api(JobTests.Account());
            // Two chunks: 4,000,000 bytes and one more.
            var large = new byte[4000001]; new Random(1).NextBytes(large);
            // The empty file in the same item must come back as an empty file.
            var item = JobTests.Upload(api, "files", large, new byte[0]);
            var paths = api.Download(item, delegate { });
            Assert.Equal(large, File.ReadAllBytes(paths[0]));
            Assert.Empty(File.ReadAllBytes(paths[1]));
        }

        [Fact]
        public void LatestSkipsTransfersAndSaysWhenThereIsNothing()
        {
            var api = new Api(JobTests.Account());
            // With no items, Latest throws a plain Exception carrying the no-items message.
            Assert.Equal("아직 복사한 항목이 없습니다.", Assert.Throws<Exception>(() => api.Latest()).Message);
            var text = JobTests.Upload(api, "text", Encoding.UTF8.GetBytes("a"));
            JobTests.Upload(api, "transfer", Encoding.UTF8.GetBytes("b"));
            // The transfer is newer, yet Latest returns the text item.
            Assert.Equal(text["id"], api.Latest()["id"]);
        }

        [Fact]
        public void ServerErrorsAndShortDownloadsReachTheUser()
        {
            string user = "u" + Guid.NewGuid().ToString("N"); var api = new Api(JobTests.Account(user));
            // Registering the same name again surfaces the server's 409 text as the exception
            // message.
            Assert.Equal("이미 사용 중인 아이디입니다.", Assert.Throws<Exception>(() => JobTests.Account(user)).Message);
            var item = JobTests.Upload(api, "text", Encoding.UTF8.GetBytes("short"));
            ((System.Collections.Generic.Dictionary<string, object>)Api.Array(item["files"])[0])["size"] = 6;
            Assert.Throws<IOException>(() => api.Download(item, delegate { }));
            // The received folder exists, but no partial item folder is left in it.
            Assert.Empty(Directory.GetDirectories(Path.Combine(Settings.Root, "received")));
        }

        [Fact]
        public void SettingsFallBackToDefaultsAndUnreadableTokensReadAsNone()
        {
            Assert.Equal(20, Settings.Load().LimitMB);
            Directory.CreateDirectory(Settings.Root); File.WriteAllText(Path.Combine(Settings.Root, "settings.json"), "{broken");
            // A settings file that isn't valid JSON is ignored, and the default server is used.
            Assert.Equal("https://clip.example", Settings.Load().Server);
            Assert.Equal("", new Settings { Token = "not base64" }.GetToken());
            // A string that isn't Base64 and 64 Base64-encoded bytes both read back as no token
            // instead of throwing.
            Assert.Equal("", new Settings { Token = Convert.ToBase64String(new byte[64]) }.GetToken());
        }

        [Fact]
        public void HotkeyTextParsing()
        {
            var parse = typeof(ClipApp).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, uint[]> keys = text =>
            {
                var args = new object[] { text, 0u, 0u };
                // Invoke writes Parse's out values into args[1] and args[2]. Its wrapper exception
                // is unwrapped so the assertions see the exception Parse threw.
                try { parse.Invoke(null, args); } catch (TargetInvocationException e) { throw e.InnerException; }
                return new[] { (uint)args[1], (uint)args[2] };
            };
            // Modifiers are Windows MOD_ bits (Ctrl 2, Shift 4), and the key is a virtual-key
            // code, with C being 0x43.
            Assert.Equal(new uint[] { 2 | 4, 0x43 }, keys("Ctrl+Shift+C"));
            // Spaces and letter case are ignored: Alt 1 with Win 8, and F9 as 0x78.
            Assert.Equal(new uint[] { 1 | 8, 0x78 }, keys(" alt + WIN + f9 "));
            // Each of these is refused: no modifier, no key, two keys, an unknown key name, and a
            // modifier used as the key.
            foreach (string bad in new[] { "C", "Ctrl+Shift", "Ctrl+C+D", "Ctrl+Nothing", "Ctrl+Control" })
                Assert.ThrowsAny<Exception>(() => keys(bad));
        }
    }
}
