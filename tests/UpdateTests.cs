/*
 * Runs the launcher's file update against TestServer and checks the files on disk, the status text
 * and the requests it made. The constructor clears the Game folder and launcher.verify.json and
 * serves the two game files under /files/; Update points the manifest's BaseUrl there, serves the
 * manifest and waits until the form is idle. Tests cover downloads, manifest items, the verify
 * cache, resumed and re-fetched partial downloads, hash and path errors, and a locked target file.
 * Each test disposes the server through Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace EclipseLauncher.Tests
{
    public class UpdateTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();
        private readonly byte[] _ini = Encoding.UTF8.GetBytes("[Game]\nLanguage=English\n");
        /// <summary>
        /// About 20000 lines of text, large enough for a partial download of its first 1000 bytes
        /// to leave most of it to fetch.
        /// </summary>
        private readonly byte[] _map = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 20000).Select(i => "cell " + i + " stone water\n")));

        public UpdateTests()
        {
            if (Directory.Exists(Path.Combine(LauncherHarness.Root, "Game")))
            {
                Directory.Delete(Path.Combine(LauncherHarness.Root, "Game"), true);
            }
            File.Delete(Path.Combine(LauncherHarness.Root, "launcher.verify.json"));
            _server.Files["/files/Game/System/l2.ini"] = _ini;
            _server.Files["/files/Game/Maps/world.dat"] = _map;
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        private static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Lowercase hex without dashes, the form the manifest's Md5 field uses here.
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static ManifestFile Listed(string path, byte[] data)
        {
            // Url is left unset, so the launcher builds the file URL from BaseUrl and Path.
            return new ManifestFile { Path = path, Md5 = Md5(data), Size = data.Length };
        }

        private static string Local(string path)
        {
            return Path.Combine(LauncherHarness.Root, path);
        }

        private LauncherForm Update(Manifest manifest)
        {
            // With this BaseUrl, "Game/System/l2.ini" maps to the served path
            // /files/Game/System/l2.ini.
            manifest.BaseUrl = _server.Url + "files/";
            _server.Files["/manifest.json"] = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
            return LauncherHarness.StartIdle(new { ManifestUrl = _server.Url + "manifest.json" });
        }

        private Manifest BothFiles()
        {
            return new Manifest { Files = new List<ManifestFile> { Listed("Game/System/l2.ini", _ini), Listed("Game/Maps/world.dat", _map) } };
        }

        [Fact]
        public void UpdateDownloadsMissingFilesAndShowsTheManifestsItems()
        {
            Manifest manifest = BothFiles();
            // The item with an empty title must not reach the config; the others keep their order.
            manifest.NewsItems = new List<NewsItem> { new NewsItem { Title = "Patch notes" }, new NewsItem { Title = "" }, new NewsItem { Title = "Siege" } };
            manifest.Offers = new List<OfferItem> { new OfferItem { Title = "Hero Bundle" }, new OfferItem { Title = "Gold Chest" } };
            manifest.QuickAccess = new List<QuickAccessItem> { new QuickAccessItem { Title = "Forum" }, new QuickAccessItem { Title = "Wiki" } };
            using (LauncherForm form = Update(manifest))
            {
                Assert.Equal("All files are up to date", LauncherHarness.Status(form));
                Assert.Equal(_ini, File.ReadAllBytes(Local("Game/System/l2.ini")));
                Assert.Equal(_map, File.ReadAllBytes(Local("Game/Maps/world.dat")));
                LauncherConfig config = LauncherHarness.Field<LauncherConfig>(form, "_config");
                Assert.Equal(new[] { "Patch notes", "Siege" }, config.NewsItems.Select(n => n.Title));
                Assert.Equal(new[] { "Hero Bundle", "Gold Chest" }, config.Offers.Select(o => o.Title));
                Assert.Equal(new[] { "Forum", "Wiki" }, config.QuickAccess.Select(q => q.Title));
            }
        }

        [Fact]
        public void SecondUpdateTrustsTheVerifyCacheAndDownloadsNothing()
        {
            DateTime written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Directory.CreateDirectory(Local("Game/System"));
            Directory.CreateDirectory(Local("Game/Maps"));
            File.WriteAllBytes(Local("Game/System/l2.ini"), _ini);
            File.WriteAllBytes(Local("Game/Maps/world.dat"), _map);
            // The first update sees the real content and this write time.
            File.SetLastWriteTimeUtc(Local("Game/Maps/world.dat"), written);
            Update(BothFiles()).Dispose();
            // The content is replaced by zeros of the same length and given the same write time,
            // so only a re-hash could notice the change.
            File.WriteAllBytes(Local("Game/Maps/world.dat"), new byte[_map.Length]);
            File.SetLastWriteTimeUtc(Local("Game/Maps/world.dat"), written);
            _server.Requests.Clear();
            using (LauncherForm form = Update(BothFiles()))
            {
                Assert.Equal("All files are up to date", LauncherHarness.Status(form));
                // Only the manifest is requested, so the launcher trusted its record of the
                // earlier check and downloaded nothing.
                Assert.Equal(new[] { "/manifest.json" }, _server.Requests);
            }
        }

        [Fact]
        public void PartialDownloadIsResumedWithARangeRequest()
        {
            Directory.CreateDirectory(Local("Game/Maps"));
            // A leftover .download file with the first 1000 bytes, which the launcher must resume
            // from.
            File.WriteAllBytes(Local("Game/Maps/world.dat.download"), _map.Take(1000).ToArray());
            using (LauncherForm form = Update(BothFiles()))
            {
                Assert.Equal("All files are up to date", LauncherHarness.Status(form));
                // The resume asks for everything from byte 1000 on, and afterwards the .download
                // file is gone.
                Assert.Contains("/files/Game/Maps/world.dat bytes=1000-", _server.Requests);
                Assert.Equal(Md5(_map), Md5(File.ReadAllBytes(Local("Game/Maps/world.dat"))));
                Assert.False(File.Exists(Local("Game/Maps/world.dat.download")));
            }
        }

        [Fact]
        public void FullSizeDownloadWithAWrongHashIsDownloadedAnew()
        {
            Directory.CreateDirectory(Local("Game/Maps"));
            // A full-length .download file of zeros, whose hash cannot match the listing.
            File.WriteAllBytes(Local("Game/Maps/world.dat.download"), new byte[_map.Length]);
            using (LauncherForm form = Update(BothFiles()))
            {
                Assert.Equal("All files are up to date", LauncherHarness.Status(form));
                Assert.Equal(Md5(_map), Md5(File.ReadAllBytes(Local("Game/Maps/world.dat"))));
            }
        }

        [Fact]
        public void HashMismatchFailsAndMovesNothingIntoPlace()
        {
            // Lists the map's hash with the ini's size, so the served ini has the right size but
            // the wrong hash.
            Manifest manifest = new Manifest { Files = new List<ManifestFile> { Listed("Game/System/l2.ini", _map) } };
            manifest.Files[0].Size = _ini.Length;
            using (LauncherForm form = Update(manifest))
            {
                // The path in the message uses backslashes, and the file must not have been put in
                // place.
                Assert.Equal("Update failed: Hash mismatch: Game\\System\\l2.ini", LauncherHarness.Status(form));
                Assert.False(File.Exists(Local("Game/System/l2.ini")));
            }
        }

        [Fact]
        public void ManifestWithoutFilesOrWithAPathOutsideTheFolderFails()
        {
            // A manifest with no Files list is rejected as a whole.
            using (LauncherForm form = Update(new Manifest()))
            {
                Assert.Equal("Update failed: Invalid manifest", LauncherHarness.Status(form));
            }
            // A path that climbs out of the folder with ".." is rejected.
            using (LauncherForm form = Update(new Manifest { Files = new List<ManifestFile> { Listed("../Game/l2.ini", _ini) } }))
            {
                Assert.StartsWith("Update failed: Invalid file path", LauncherHarness.Status(form));
            }
        }

        [Fact]
        public void FileHeldOpenWhileReplacedAsksToCloseTheClient()
        {
            Directory.CreateDirectory(Local("Game/System"));
            File.WriteAllText(Local("Game/System/l2.ini"), "old");
            // FileShare.None keeps the old file locked for as long as the form runs its update.
            using (File.Open(Local("Game/System/l2.ini"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (LauncherForm form = Update(BothFiles()))
            {
                Assert.Equal("To update, close the open game client and try again.", LauncherHarness.Status(form));
            }
        }

        [Fact]
        public void ClickOnANewsDotShowsThatItem()
        {
            Manifest manifest = BothFiles();
            manifest.NewsItems = new List<NewsItem> { new NewsItem { Title = "One" }, new NewsItem { Title = "Two" }, new NewsItem { Title = "Three" } };
            using (LauncherForm form = Update(manifest))
            {
                form.Refresh();
                // Clicks the third news dot, 18 pixels per dot to the right of the first, and
                // expects index 2.
                LauncherHarness.Click(form, 34 + 18 * 2 + 4, 94 + 190 - 62 + 4);
                Assert.Equal(2, LauncherHarness.Field<int>(form, "_newsIndex"));
            }
        }
    }
}
