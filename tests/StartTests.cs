/*
 * Checks that every translation key passed as a literal to Strings.T in the source folder yields
 * text in both languages, that the language setting is stored once beside other settings keys, and
 * that Options rebuilds restart arguments without the folder option.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace NordeVan
{
    public class StartTests
    {
        [Fact]
        public void EveryKeyTheCodeUsesHasBothLanguages()
        {
            // Here returns this file's compile-time path, so src is found beside the tests folder.
            string src = Path.Combine(Path.GetDirectoryName(Here()), "..", "src");
            string[] keys = Directory.GetFiles(src, "*.cs")
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "Strings\\.T\\(\"([^\"]+)\"").Cast<Match>())
                .Select(m => m.Groups[1].Value).Distinct().ToArray();
            // Two known keys prove that the scan reached the sources and the pattern matched.
            Assert.Contains("ask.admin", keys);
            Assert.Contains("upd.access", keys);
            bool ru = Strings.Ru;
            foreach (string key in keys)
            {
                Strings.Ru = true;
                // Four arguments are passed so keys with placeholders have values to fill them.
                string russian = Strings.T(key, 1, 2, 3, 4);
                Strings.Ru = false;
                Assert.False(string.IsNullOrWhiteSpace(russian), key);
                Assert.False(string.IsNullOrWhiteSpace(Strings.T(key, 1, 2, 3, 4)), key);
            }
            Strings.Ru = ru;
        }

        [Fact]
        public void LanguageChoiceSurvivesInSettingsBesideTheOtherKeys()
        {
            Home.Use();
            Settings.Set("url", "http://127.0.0.1:1");
            Settings.Set("lang", "en");
            Settings.Set("lang", "ru");
            Settings.Set("lang", "en");
            Assert.Equal("en", Settings.Get("lang"));
            Assert.Equal("http://127.0.0.1:1", Settings.Get("url"));
            Assert.Single(Settings.Read("settings.ini"), p => p.Key == "lang");
        }

        [Fact]
        public void RestartArgsLeaveOutDir()
        {
            Options o = new Options(new[] { "--full", "--dir", "/games/my game", "--x", "a b" });
            Assert.True(o.Full);
            Assert.Equal("/games/my game", o.Dir);
            // --dir and its value are dropped, and the value with a space is quoted again.
            Assert.Equal("--full --x \"a b\"", o.RestartArgs());
        }

        static string Here([CallerFilePath] string path = "")
        {
            return path;
        }
    }
}
