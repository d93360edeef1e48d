/*
 * Data shapes that JavaScriptSerializer fills from launcher.json, the remote manifest and the
 * verify cache file, plus the built-in defaults used when those leave values out.
 * LauncherConfig.Normalize replaces missing strings and empty lists so the form can read them
 * without null checks. The CreateDefault factories supply the default news, offer and quick access
 * entries.
 */
using System.Collections.Generic;

namespace EclipseLauncher
{
    /// <summary>
    /// Mirrors launcher.json. Properties missing from the JSON stay null or zero until Normalize
    /// runs.
    /// </summary>
    public sealed class LauncherConfig
    {
        public string WindowTitle { get; set; }
        public string BaseUrl { get; set; }
        public string ManifestUrl { get; set; }
        public string WebUrl { get; set; }
        public string DiscordUrl { get; set; }
        public string YouTubeUrl { get; set; }
        public string VoteHopzoneUrl { get; set; }
        public string VoteTopL2Url { get; set; }
        public string VoteLabel1 { get; set; }
        public string VoteLabel2 { get; set; }
        public string GameExecutable { get; set; }
        public string GameServerHost { get; set; }
        public int GameServerPort { get; set; }
        public bool CloseLauncherOnPlay { get; set; }
        public List<OfferItem> Offers { get; set; }
        public List<QuickAccessItem> QuickAccess { get; set; }
        public List<NewsItem> NewsItems { get; set; }

        /// <summary>
        /// The default is an empty config passed through Normalize, so defaults and loaded files
        /// follow the same rules.
        /// </summary>
        public static LauncherConfig Default()
        {
            var cfg = new LauncherConfig();
            cfg.Normalize();
            return cfg;
        }

        /// <summary>
        /// Null strings become empty strings or built-in values, and a port of zero or less becomes
        /// 2106. Null or empty lists get default items: two offers, two quick access entries and
        /// three news items. A list that already has items is kept even if every item in it is
        /// invalid.
        /// </summary>
        public void Normalize()
        {
            WindowTitle = WindowTitle ?? "LanleRa";
            BaseUrl = BaseUrl ?? "";
            ManifestUrl = ManifestUrl ?? "";
            WebUrl = WebUrl ?? "";
            DiscordUrl = DiscordUrl ?? "";
            YouTubeUrl = YouTubeUrl ?? "";
            VoteHopzoneUrl = VoteHopzoneUrl ?? "";
            VoteTopL2Url = VoteTopL2Url ?? "";
            VoteLabel1 = VoteLabel1 ?? "Hopzone\nVote";
            VoteLabel2 = VoteLabel2 ?? "TopL2\nVote";
            // The default executable path is relative to the launcher folder; the form resolves it
            // with LocalPath.
            GameExecutable = GameExecutable ?? "System\\L2.exe";
            GameServerHost = GameServerHost ?? "";
            if (GameServerPort <= 0)
            {
                GameServerPort = 2106;
            }
            if (Offers == null || Offers.Count == 0)
            {
                Offers = new List<OfferItem>
                {
                    OfferItem.CreateDefault(0),
                    OfferItem.CreateDefault(1)
                };
            }
            if (QuickAccess == null || QuickAccess.Count == 0)
            {
                QuickAccess = new List<QuickAccessItem>
                {
                    QuickAccessItem.CreateDefault(0),
                    QuickAccessItem.CreateDefault(1)
                };
            }
            if (NewsItems == null || NewsItems.Count == 0)
            {
                NewsItems = new List<NewsItem>
                {
                    NewsItem.CreateDefault(0),
                    NewsItem.CreateDefault(1),
                    NewsItem.CreateDefault(2)
                };
            }
        }
    }

    public sealed class OfferItem
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Discount { get; set; }
        public string Label { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Index 1 gives the second default; any other index, including 0 or a negative one, gives
        /// the first.
        /// </summary>
        public static OfferItem CreateDefault(int index)
        {
            if (index == 1)
            {
                return new OfferItem
                {
                    Title = "Eclipse Coins",
                    Subtitle = "Special bonus",
                    Discount = "-20% & more!",
                    Label = "SPECIAL OFFER",
                    Url = ""
                };
            }

            return new OfferItem
            {
                Title = "Starter Pack",
                Subtitle = "Only for new players!",
                Discount = "-30% off",
                Label = "LIMITED TIME",
                Url = ""
            };
        }
    }

    public sealed class QuickAccessItem
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Same index rule as OfferItem.CreateDefault.
        /// </summary>
        public static QuickAccessItem CreateDefault(int index)
        {
            if (index == 1)
            {
                return new QuickAccessItem
                {
                    Title = "Top L2 Vote",
                    Subtitle = "Earn rewards!",
                    Url = "https://top-l2.net/YOUR_SERVER_ID.vote"
                };
            }

            return new QuickAccessItem
            {
                Title = "Hopzone Vote",
                Subtitle = "Earn rewards!",
                Url = "https://hopzone.net/YOUR_SERVER_ID.vote"
            };
        }
    }

    /// <summary>
    /// Shape of the remote manifest. UpdateFiles requires Files; BaseUrl and the three display
    /// lists are optional.
    /// </summary>
    public sealed class Manifest
    {
        public string Version { get; set; }
        public string UpdateLabel { get; set; }
        public string BaseUrl { get; set; }
        public List<ManifestFile> Files { get; set; }
        public List<OfferItem> Offers { get; set; }
        public List<QuickAccessItem> QuickAccess { get; set; }
        public List<NewsItem> NewsItems { get; set; }
    }

    /// <summary>
    /// Carries the update label through ReportProgress, where the form recognises it by its type.
    /// </summary>
    public sealed class ManifestInfo
    {
        public string UpdateLabel { get; set; }
    }

    /// <summary>
    /// Root object of launcher.verify.json.
    /// </summary>
    public sealed class VerifyCacheDocument
    {
        public List<VerifyCacheEntry> Files { get; set; }
    }

    /// <summary>
    /// Records the hash a file had at a given size and UTC last-write time. A later check trusts it
    /// only if both still match and the manifest hash is the same. Path is stored with backslashes,
    /// while lookups use a lowercased key.
    /// </summary>
    public sealed class VerifyCacheEntry
    {
        public string Path { get; set; }
        public string Md5 { get; set; }
        public long Size { get; set; }
        public long LastWriteUtcTicks { get; set; }
    }

    /// <summary>
    /// Raised when a file cannot be opened, replaced or hashed because of an IO or access error,
    /// and the form shows a close-the-game message for it. The inner exception keeps the original
    /// error.
    /// </summary>
    public sealed class FileLockedForUpdateException : System.Exception
    {
        public FileLockedForUpdateException(string relative, System.Exception inner)
            : base("File is in use: " + relative, inner)
        {
        }
    }

    public sealed class NewsItem
    {
        public string Tag { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Index 1 and 2 give the second and third defaults; any other index gives the first.
        /// </summary>
        public static NewsItem CreateDefault(int index)
        {
            if (index == 1)
            {
                return new NewsItem
                {
                    Tag = "UPDATE",
                    Title = "Season 3: New Era",
                    Subtitle = "New armor sets, AI evolution\nand legendary upgrades.",
                    Url = ""
                };
            }

            if (index == 2)
            {
                return new NewsItem
                {
                    Tag = "EVENT",
                    Title = "Burning the Field",
                    Subtitle = "World boss, brutal loot and\nexclusive crystals.",
                    Url = ""
                };
            }

            return new NewsItem
            {
                Tag = "NEWS",
                Title = "Inflation x10",
                Subtitle = "More loot. More adventures.\nTrue Eclipse.",
                Url = ""
            };
        }
    }
}
