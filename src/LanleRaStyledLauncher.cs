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
