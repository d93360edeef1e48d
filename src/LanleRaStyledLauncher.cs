using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace EclipseLauncher
{
    public sealed class NewsItem
    {
        public string Tag { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Url { get; set; }
    }

    public sealed class OfferItem
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Discount { get; set; }
        public string Label { get; set; }
        public string Url { get; set; }
    }

    public sealed class QuickAccessItem
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// All members are public get/set properties with an implicit parameterless constructor. A
    /// record built from input that leaves a field out keeps null strings and a zero Size, so
    /// consumers must allow for a null Path or Md5.
    /// </summary>
    public sealed class VerifyCacheEntry
    {
        public string Path { get; set; }
        public string Md5 { get; set; }
        public long Size { get; set; }
        public long LastWriteUtcTicks { get; set; }
    }

    /// <summary>
    /// Same shape and defaults as VerifyCacheEntry; a missing Url stays null.
    /// </summary>
    public sealed class ManifestFile
    {
        public string Path { get; set; }
        public string Md5 { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
    }
}
