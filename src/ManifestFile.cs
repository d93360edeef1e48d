/*
 * Holds one manifest entry: relative path, MD5, size and URL.
 */
namespace EclipseLauncher
{
    public sealed class ManifestFile
    {
        public string Path { get; set; }
        public string Md5 { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
    }
}
