using System.IO;
using System.IO.Compression;
using Xunit;

namespace TormeVia.Tests
{
    // One test for each task of TormeVia, each a run of TormeVia.exe on a sample machine.
    public class JobTests
    {
        const string Target = "{3BB71F74-7173-4B0D-93F0-F8E29A845987}";
        const string Uninstall = "msiexec stand-in: /x " + Machine.Code + " /qn KEEP_SETTINGS=1";

        [Theory]
        [InlineData(Target, "")]
        [InlineData(Machine.Code, "6f1d2a3b-4c5d-4e6f-8a9b-0c1d2e3f4a5b")]
        [InlineData(null, "")]
        public void StopsWhenTheTargetIsInstalled(string installed, string argument)
        {
            using (var machine = new Machine())
            {
                if (installed == null)
                    Directory.Delete(machine.KeyFolder(Machine.ObbenixKey), true);
                else
                    machine.SetValue(Machine.ObbenixKey, "ProductCode", installed);
                string before = machine.Registry();

                var (exitCode, output) = machine.RunTormeVia(argument);

                Assert.Equal(0, exitCode);
                Assert.Contains($"ProductCode {(argument == "" ? Target : installed)} allready installed. Exit", output);
                Assert.DoesNotContain("msiexec stand-in", output);
                Assert.Equal(before, machine.Registry());
            }
        }

        [Fact]
        public void UninstallsAndKeepsTheRegistrationAndLogsTheSteps()
        {
            using (var machine = new Machine())
            {
                machine.SetValue(Machine.ObbenixKey, "ProductCode", "6f1d2a3b-4c5d-4e6f-8a9b-0c1d2e3f4a5b");
                File.WriteAllText(machine.LocalPackage, "cached package");

                var (exitCode, output) = machine.RunTormeVia();

                Assert.Equal(0, exitCode);
                Assert.Contains(Uninstall, output);
                Assert.DoesNotContain("/fvomus", output);
                Assert.False(Directory.Exists(machine.KeyFolder(Machine.UninstallKey)));
                var obbenix = machine.Values(Machine.ObbenixKey);
                Assert.Equal(Machine.Code, obbenix["ProductCode"]);
                Assert.Equal(Path.Combine(machine.Dir, "ObbenixData/"), obbenix["ObbenixData"]);
                Assert.Equal("1", machine.Values(Machine.ObbenixKey + @"\Obbenix Client")["Installed"]);
                string log = File.ReadAllText(Path.Combine(machine.Temp, "TormeVia.log"));
                Assert.Contains("| Start " + Path.Combine(machine.Dir, "windows/System32/msiexec.exe") + " /x " + Machine.Code, log);
                Assert.Contains("| === TormeVia finished ===", log);
            }
        }

        [Fact]
        public void RestoresTheMissingPackageFromTheSiteThenUninstalls()
        {
            using (var machine = new Machine())
            {
                machine.Serve();
                // An earlier run was cut off while unpacking and left a truncated setup.exe.
                string unpacked = Path.Combine(machine.Temp, "TormeVia", "24.1", "Obbenix Build 24.1.2.3 x64 Release Full");
                Directory.CreateDirectory(unpacked);
                File.WriteAllText(Path.Combine(unpacked, "setup.exe"), "");

                var (exitCode, output) = machine.RunTormeVia();

                Assert.Equal(0, exitCode);
                Assert.Contains("extracted by the setup.exe stand-in", File.ReadAllText(machine.LocalPackage));
                Assert.True(File.Exists(Path.Combine(machine.Dir, "Installer", "4f2a2.mst")));
                int repair = output.IndexOf("msiexec stand-in: /qn /fvomus Obbenix.msi REINSTALLMODE=vomus REINSTALL=ALL in " + unpacked);
                Assert.InRange(repair, 0, output.IndexOf(Uninstall));
                string list = File.ReadAllText(Path.Combine(machine.Temp, "TormeVia.json"));
                Assert.Contains("\"url\":\"24.1/Obbenix%20Build%2024.1.2.3%20x64%20Release%20Full.zip\"", list);
                Assert.DoesNotContain("ReadMe", list);
                Assert.False(Directory.Exists(machine.KeyFolder(Machine.UninstallKey)));
            }
        }

        [Fact]
        public void RestoresFromTheListInTheWorkingFolderWithoutACrawl()
        {
            using (var machine = new Machine())
            {
                string site = machine.Serve();
                machine.Url = "http://127.0.0.1:9/Financial_Accounting/";
                WriteList(machine, site, "24.1.2.3");

                var (exitCode, output) = machine.RunTormeVia();

                Assert.Equal(0, exitCode);
                Assert.Contains("Read TormeVia.json", output);
                Assert.Contains("extracted by the setup.exe stand-in", File.ReadAllText(machine.LocalPackage));
                Assert.False(File.Exists(Path.Combine(machine.Temp, "TormeVia.json")));
                Assert.Contains(Uninstall, output);
            }
        }

        internal static void WriteList(Machine machine, string rootUrl, string version)
            => File.WriteAllText(Path.Combine(machine.Work, "TormeVia.json"),
                $"{{\"RootUrl\":\"{rootUrl}\",\"Items\":[{{\"version\":\"{version}\",\"type\":\"x64 Full\",\"url\":\"{Machine.Zip.Replace(" ", "%20")}\"}}]}}");
    }

    // The error paths that the jobs rest on.
    public class ErrorPathTests
    {
        [Fact]
        public void AProductCodeThatIsNoGuidFails()
        {
            using (var machine = new Machine())
            {
                machine.SetValue(Machine.ObbenixKey, "ProductCode", "Obbenix 24");

                var (exitCode, output) = machine.RunTormeVia();

                Assert.Equal(255, exitCode);
                Assert.Contains("ProductCode is not a valid GUID.", output);
                Assert.DoesNotContain("msiexec stand-in", output);
            }
        }

        [Fact]
        public void WithoutAnUninstallKeyNothingIsUninstalled()
        {
            using (var machine = new Machine())
            {
                Directory.Delete(machine.KeyFolder(Machine.UninstallKey), true);

                var (exitCode, output) = machine.RunTormeVia();

                Assert.Equal(0, exitCode);
                Assert.Contains("Nothing to uninstall", output);
                Assert.DoesNotContain("msiexec stand-in", output);
            }
        }

        [Fact]
        public void AVersionMissingFromTheListStillUninstalls()
        {
            using (var machine = new Machine())
            {
                JobTests.WriteList(machine, machine.Url, "23.4.0.9");

                var (exitCode, output) = machine.RunTormeVia();

                Assert.Equal(0, exitCode);
                Assert.Contains("Repair is not possible", output);
                Assert.False(File.Exists(machine.LocalPackage));
                Assert.Contains("msiexec stand-in: /x " + Machine.Code, output);
            }
        }

        [Fact]
        public void AFailedDownloadStopsTheRun()
        {
            using (var machine = new Machine())
            {
                JobTests.WriteList(machine, machine.Serve(), "24.1.2.3");
                File.Delete(Path.Combine(machine.Site, Machine.Zip));

                var (exitCode, output) = machine.RunTormeVia();

                Assert.Equal(255, exitCode);
                Assert.Contains("Exception: 404", output);
                Assert.DoesNotContain("Unzip setup", output);
            }
        }

        [Fact]
        public void AFailedUninstallReturnsItsCodeAndKeepsTheUninstallKey()
        {
            using (var machine = new Machine())
            {
                File.WriteAllText(machine.LocalPackage, "cached package");

                var (exitCode, output) = machine.RunTormeVia(msiexecExitCode: "87");

                Assert.Equal(87, exitCode);
                Assert.Contains("Obbenix uninstall failed. ExitCode = 87", output);
                Assert.True(Directory.Exists(machine.KeyFolder(Machine.UninstallKey)));
                Assert.Equal(Path.Combine(machine.Dir, "ObbenixData/"), machine.Values(Machine.ObbenixKey)["ObbenixData"]);
            }
        }

        [Fact]
        public void AnArchiveWithoutSetupFails()
        {
            using (var machine = new Machine())
            {
                machine.Serve();
                string zip = Path.Combine(machine.Site, Machine.Zip);
                File.Delete(zip);
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    archive.CreateEntryFromFile(Path.Combine(machine.Site, "24.1", "ReadMe.txt"), "ReadMe.txt");

                var (exitCode, output) = machine.RunTormeVia();

                Assert.Equal(255, exitCode);
                Assert.Contains("setup.exe not found in the archive.", output);
                Assert.DoesNotContain("msiexec stand-in", output);
            }
        }
    }
}
