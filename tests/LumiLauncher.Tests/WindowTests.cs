using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LumiLauncher.Tests
{
    // These need a display: the README's test command runs them under xvfb-run.
    public class WindowTests
    {
        [Fact]
        public void ScreenshotWritesAPngTheSizeOfTheWindow()
        {
            using (var lab = new Lab())
            using (var form = new LauncherForm(true))
            {
                var r = lab.Run(null, "--screenshot", "fresh.png", "fresh");
                Assert.True((bool)r["ok"], Lab.Error(r));
                using (var png = Image.FromFile(Path.Combine(lab.Root, "fresh.png")))
                    Assert.Equal(form.Size, png.Size);
            }
        }

        static IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        // The buttons a user can press in each situation.
        static string[] Pressable(Release latest, string error, InstalledApp lumi, bool lumiRunning, bool busy, string skipped, string goBack)
        {
            using (var form = new LauncherForm(true))
            {
                form.SetDemo(latest, error, lumi, lumiRunning, null, false, "", 0.5, busy, skipped, goBack);
                form.Show();
                return All(form).OfType<Button>().Where(b => b.Visible && b.Enabled).Select(b => b.Text).ToArray();
            }
        }

        [Fact]
        public void EachStateOffersOnlyWhatItAllows()
        {
            var release = new Release { Version = "1.0.0-beta.5", Windows = new WindowsInstaller { Size = 160L << 20 } };
            var old = new InstalledApp { Version = "1.0.0-beta.4", Exe = "Lumi.exe" };
            var current = new InstalledApp { Version = "1.0.0-beta.5", Exe = "Lumi.exe" };
            Assert.Equal(new[] { "Install", "Skip this version" }, Pressable(release, null, null, false, false, null, null));
            Assert.Equal(new[] { "Update to 1.0.0-beta.5", "Skip this version", "Open Lumi" }, Pressable(release, null, old, false, false, null, null));
            Assert.Equal(new[] { "Cancel" }, Pressable(release, null, old, false, true, null, null));
            Assert.Equal(new[] { "Go back to 1.0.0-beta.3", "Open Lumi" }, Pressable(release, null, old, false, false, "1.0.0-beta.5", "1.0.0-beta.3"));
            Assert.Equal(new[] { "Update to 1.0.0-beta.5", "Skip this version", "Open Lumi" }, Pressable(release, null, old, false, false, "1.0.0-beta.4", null));
            Assert.Equal(new[] { "Open Lumi" }, Pressable(release, null, current, false, false, null, null));
            Assert.Empty(Pressable(release, null, old, true, false, null, null).Where(t => t == "Open Lumi"));
            Assert.Equal(new[] { "Open Lumi" }, Pressable(null, "the update server answered 404", old, false, false, null, null));
            release.LauncherMin = "9.0.0";
            Assert.Equal(new[] { "Open Lumi" }, Pressable(release, null, old, false, false, null, null));
        }
    }
}
