using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace LumiLauncher.Tests
{
    public class RecoveryTests
    {
        static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        static void Tool(string dir, string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void BackupZipsTheFolderAndCountsAnUnreadableFileAsSkipped()
        {
            using (var lab = new Lab())
            {
                string data = Path.Combine(lab.Root, "data");
                Write(Path.Combine(data, "a.txt"), "a");
                Write(Path.Combine(data, "sub", "b.txt"), "b");
                Tool(data, "ln", "-s /nonexistent unreadable");
                var r = lab.Run(null, "--backup", data, "out");
                Assert.True((bool)r["ok"], Lab.Error(r));
                Assert.Equal(2, r["files"]);
                Assert.Equal(1, r["skipped"]);
                Assert.Equal(new[] { "data/a.txt", "data/sub/b.txt" }, ((IEnumerable)r["entries"]).Cast<string>().OrderBy(x => x));
            }
        }

        [Fact]
        public void ExportAndRestoreRoundTripOnlyWithTheRightPassphrase()
        {
            using (var lab = new Lab())
            {
                Write(Path.Combine(lab.Root, "data", "userData", "profile.json"), "{\"name\":\"Lumi\"}");
                Write(Path.Combine(lab.Root, "personal", "notes.txt"), "private");
                string lumi = Path.Combine(lab.Root, "Lumi");
                File.Copy("/bin/sleep", lumi);
                Tool(lab.Root, "chmod", "+x Lumi");
                using (var running = Process.Start(lumi, "60"))
                {
                    var refused = lab.Run("secret words", "--export-backup", "data", "personal", "backup.lumi");
                    running.Kill();
                    running.WaitForExit();
                    Assert.Equal("Close Lumi before exporting her private state.", refused["error"]);
                }

                var r = lab.Run("secret words", "--export-backup", "data", "personal", "backup.lumi");
                Assert.True((bool)r["ok"], Lab.Error(r));
                Assert.Equal(2, ((Dictionary<string, object>)r["receipt"])["files"]);
                Assert.True(File.Exists(Path.Combine(lab.Root, "backup.lumi")));

                r = lab.Run("wrong words", "--restore-backup", "backup.lumi", "wrong");
                Assert.False((bool)r["ok"]);
                Assert.Contains("passphrase is wrong", Lab.Error(r));
                Assert.False(Directory.Exists(Path.Combine(lab.Root, "wrong")));

                r = lab.Run("secret words", "--restore-backup", "backup.lumi", "back");
                Assert.True((bool)r["ok"], Lab.Error(r));
                Assert.Equal("{\"name\":\"Lumi\"}", File.ReadAllText(Path.Combine(lab.Root, "back", "data", "userData", "profile.json")));
                Assert.Equal("private", File.ReadAllText(Path.Combine(lab.Root, "back", "personal", "notes.txt")));
            }
        }

        static void KeepSetup(Lab lab)
        {
            lab.Publish("1.0.0", File.ReadAllBytes(Lab.Beside("lumi-setup.exe")), 2, "\"dataFormats\":[1],");
            Assert.True((bool)lab.Run(null, "--keep", lab.Serve(), "cache")["ok"]);
            Write(Path.Combine(lab.Root, ".config", "Lumi", "userData", "settings.json"), "{}");
            Write(Path.Combine(lab.LocalData, "Lumi", "userData", "chat.json"), "[]");
        }

        [Fact]
        public void RepairKeptBacksUpTheDataAndRunsTheKeptInstaller()
        {
            using (var lab = new Lab())
            {
                KeepSetup(lab);
                var r = lab.Run(null, "--repair-kept", "1.0.0");
                Assert.True((bool)r["ok"], Lab.Error(r));
                Assert.Equal(0, r["exitCode"]);
                string zip = Directory.GetFiles(Path.Combine(lab.Launcher, "backups")).Single();
                Assert.StartsWith("before-repair-1.0.0", Path.GetFileName(zip));
                Assert.Equal("1.0.0", lab.Run(null, "--status")["lumi"]);

                Assert.Contains("No verified installer for this version", Lab.Error(lab.Run(null, "--repair-kept", "0.9.0")));
            }
        }

        [Fact]
        public void RepairKeptRefusesADataFormatTheReleaseDoesNotDeclare()
        {
            using (var lab = new Lab())
            {
                KeepSetup(lab);
                Write(Path.Combine(lab.LocalData, "Lumi", "userData", "profile-format.json"), "{\"format\":2}");
                var r = lab.Run(null, "--repair-kept", "1.0.0");
                Assert.Contains("does not declare support for this data format", Lab.Error(r));
                Assert.False(Directory.Exists(Path.Combine(lab.Launcher, "backups")));
                Assert.Null(lab.Run(null, "--status")["lumi"]);
            }
        }

        [Fact]
        public void SignedByChecksTheSignersName()
        {
            using (var lab = new Lab())
            {
                File.Copy(Lab.Beside("lumi-setup.exe"), Path.Combine(lab.Root, "signed.exe"));
                File.Copy(Lab.Beside("lumi-setup.exe"), Path.Combine(lab.Root, "unsigned.exe"));
                Tool(lab.Root, "makecert", "-n \"CN=Lumi Labs\" -r -sv test.pvk test.cer");
                Tool(lab.Root, "cert2spc", "test.cer test.spc");
                Tool(lab.Root, "signcode", "-spc test.spc -v test.pvk signed.exe");
                Assert.Equal(true, lab.Run(null, "--signed-by", "signed.exe", "Lumi Labs")["signed"]);
                Assert.Equal(false, lab.Run(null, "--signed-by", "signed.exe", "Someone Else")["signed"]);
                Assert.Equal(false, lab.Run(null, "--signed-by", "unsigned.exe", "Lumi Labs")["signed"]);
            }
        }

        [Fact]
        public void StatusReportsTheComputerAsItIs()
        {
            using (var lab = new Lab())
            {
                var r = lab.Run(null, "--status");
                Assert.True((bool)r["ok"], Lab.Error(r));
                Assert.Null(r["lumi"]);
                Assert.Equal(false, r["lumiRunning"]);
                Assert.Equal(false, r["ollama"]);
                Assert.Equal(true, r["updateUrlSet"]);
                Write(Path.Combine(lab.LocalData, "Programs", "Ollama", "ollama.exe"), "");
                Assert.Equal(true, lab.Run(null, "--status")["ollama"]);
            }
        }
    }
}
