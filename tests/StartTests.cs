/*
 * Checks the first start with an empty manifest URL: window size, a failed-update status, and both
 * buttons enabled again.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace EclipseLauncher.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensTheWindowAndReportsAFailedUpdate()
        {
            using (LauncherForm form = LauncherHarness.StartIdle(new { ManifestUrl = "" }))
            {
                Assert.Equal(new Size(824, 520), form.ClientSize);
                // An empty ManifestUrl cannot be downloaded, so the update is reported as failed.
                Assert.StartsWith("Update failed: ", LauncherHarness.Status(form));
                Assert.True(LauncherHarness.Field<Control>(form, "_playButton").Enabled);
                Assert.True(LauncherHarness.Field<Control>(form, "_updateButton").Enabled);
            }
        }
    }
}
