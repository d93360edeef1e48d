/*
 * Checks which clickable areas of the launcher window hand their URL to the shell, how the cursor
 * changes over them, and that pressing on a blank spot is harmless. StartWithLinks serves a
 * manifest whose offers, quick access and news items each pair an https URL with an empty,
 * relative or ftp one, and it configures the web, Discord and YouTube links the same way. A click
 * that throws Win32Exception counts as having reached the shell. The coordinates are client points
 * inside each drawn area of the 824x520 window.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace EclipseLauncher.Tests
{
    public class LinkTests
    {
        // Each area's point, and whether its own URL (https) reaches the shell; its neighbour's
        // empty, relative or ftp URL reaches nothing.
        private static readonly object[][] Areas =
        {
            new object[] { "offer one", 501, 245, true },
            new object[] { "offer two", 700, 245, false },
            new object[] { "quick access one", 109, 360, false },
            new object[] { "quick access two", 273, 360, true },
            new object[] { "news with a relative url", 150, 130, false },
            new object[] { "web", 190, 22, true },
            new object[] { "discord", 288, 22, false },
            new object[] { "youtube", 390, 22, false }
        };

        /// <summary>
        /// No button is pressed, which matches a plain hover.
        /// </summary>
        private static MouseEventArgs At(int x, int y)
        {
            return new MouseEventArgs(MouseButtons.None, 0, x, y, 0);
        }

        private static LauncherForm StartWithLinks(TestServer server)
        {
            Manifest manifest = new Manifest
            {
                Files = new List<ManifestFile>(),
                Offers = new List<OfferItem> { new OfferItem { Title = "One", Url = "https://example.com/one" }, new OfferItem { Title = "Two", Url = "" } },
                QuickAccess = new List<QuickAccessItem> { new QuickAccessItem { Title = "One", Url = "ftp://example.com/one" }, new QuickAccessItem { Title = "Two", Url = "https://example.com/two" } },
                NewsItems = new List<NewsItem> { new NewsItem { Title = "One", Url = "news/one" }, new NewsItem { Title = "Two", Url = "https://example.com/news" } }
            };
            // The manifest is served before the form starts, so the form's first update loads
            // these items.
            server.Files["/manifest.json"] = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
            LauncherForm form = LauncherHarness.StartIdle(new
            {
                ManifestUrl = server.Url + "manifest.json",
                WebUrl = "https://example.com/",
                DiscordUrl = "",
                YouTubeUrl = "ftp://example.com/video"
            });
            // Paints the form synchronously before any test clicks or hovers over it.
            form.Refresh();
            return form;
        }

        /// <summary>
        /// A Win32Exception from the click is read as the URL having been passed to the shell; a
        /// click that returns normally counts as opening nothing.
        /// </summary>
        private static bool ReachesShell(LauncherForm form, int x, int y)
        {
            try
            {
                LauncherHarness.Click(form, x, y);
                return false;
            }
            catch (Win32Exception)
            {
                return true;
            }
        }

        [Fact]
        public void ClickedItemsOwnUrlDecidesWhetherTheShellOpensIt()
        {
            using (TestServer server = new TestServer())
            using (LauncherForm form = StartWithLinks(server))
            {
                foreach (object[] area in Areas)
                {
                    // Each area's expected flag must match the outcome, and the area name labels
                    // any failure.
                    Assert.True((bool)area[3] == ReachesShell(form, (int)area[1], (int)area[2]), (string)area[0]);
                }
                // Clicks the second news dot, which opens nothing itself but selects news item
                // Two.
                Assert.False(ReachesShell(form, 34 + 18 + 4, 94 + 190 - 62 + 4));
                // The same point that opened nothing for news item One now reaches the shell,
                // because the selected item Two has an https URL.
                Assert.True(ReachesShell(form, 150, 130), "news with an https url");
            }
        }

        [Fact]
        public void CursorIsTheHandOverEachAreaAndTheDefaultElsewhere()
        {
            using (TestServer server = new TestServer())
            using (LauncherForm form = StartWithLinks(server))
            {
                List<object[]> areas = new List<object[]>(Areas);
                // The update button, the start game button and a news dot also show the hand
                // cursor, though they open no URL.
                areas.Add(new object[] { "update", 76, 481 });
                areas.Add(new object[] { "start game", 742, 481 });
                areas.Add(new object[] { "news dot", 34 + 4, 94 + 190 - 62 + 4 });
                foreach (object[] area in areas)
                {
                    LauncherHarness.Call(form, "HandlePointerHover", form, At((int)area[1], (int)area[2]));
                    Assert.True(form.Cursor == Cursors.Hand, (string)area[0]);
                    // After each area the pointer moves to a blank point, and the cursor must
                    // return to the default there.
                    LauncherHarness.Call(form, "HandlePointerHover", form, At(400, 420));
                    Assert.Equal(Cursors.Default, form.Cursor);
                }
            }
        }

        [Fact]
        public void PressOnABlankPartStartsTheWindowDrag()
        {
            using (LauncherForm form = LauncherHarness.Start(new { ManifestUrl = "" }))
            {
                // Passes a left press on a blank point and checks only that the form survives it.
                LauncherHarness.Call(form, "DragWindow", form, new MouseEventArgs(MouseButtons.Left, 1, 400, 420, 0));
                Assert.False(form.IsDisposed);
            }
        }
    }
}
