using System.Windows.Forms;
namespace LumiLauncher
{
    public class LauncherForm : Form
    {
        public LauncherForm() : this(false) { }
        public LauncherForm(bool demo) { }
        public void SetDemo(Release latest, string error, InstalledApp lumi, bool lumiRunning, string ollamaExe, bool ollamaRunning, string status, double progress, bool busy, string skipped, string goBack) { }
    }
}
