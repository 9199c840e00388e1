/*
 * Reads the Obbenix registration from the 32-bit HKLM view and the Windows Installer per-machine
 * product data. When the installed product code differs from the target code and an uninstall
 * entry exists, it uninstalls that product through msiexec without UI. If the cached package
 * recorded as LocalPackage is missing, it first downloads the setup archive for the installed
 * version and extracts the MSI and the language transform with setup.exe. It copies them to the
 * cached locations and runs an msiexec repair. Main fills one ObbenixRegistryInfo that later steps
 * read, and CreateRegistry writes it back at the end. The exit code is msiexec's uninstall result,
 * 0 for an early exit, or -1 on an exception.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TormeVia
{
    class Program
    {
        /// <summary>
        /// Shared by every Log call in the per-user temp folder; each run appends to it and nothing
        /// here truncates it.
        /// </summary>
        private static string LogFile = Path.Combine(Path.GetTempPath(), "TormeVia.log");
        // Product code of the target version; a single command-line argument overrides it.
        private static string TargetProductCode = "{3BB71F74-7173-4B0D-93F0-F8E29A845987}";

        /// <summary>
        /// TORMEVIA_URL overrides the default. Keep the trailing slash: item URLs are combined with
        /// new Uri(root, relative), and a root without it loses its last path segment.
        /// </summary>
        private static readonly string URL = Environment.GetEnvironmentVariable("TORMEVIA_URL") ?? "https://downloads.example/content/downloads/Software/Financial_Accounting/";

        /// <summary>
        /// Opened only through OpenLm32, so on 64-bit Windows it resolves in the 32-bit
        /// (WOW6432Node) view. It is read at start and rewritten by CreateRegistry at the end.
        /// </summary>
        private const string ObbenixKey = @"SOFTWARE\Obbenix Software\Obbenix";
        /// <summary>
        /// The braced product code is appended as the subkey name. That subkey's presence decides
        /// whether anything is done, and it is deleted after a successful uninstall.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// {0} takes the packed code from TransformGuid, not the braced GUID. S-1-5-18 is the
        /// LocalSystem SID under which Windows Installer records per-machine products.
        /// </summary>
        private const string InstallPropertiesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\{0}\InstallProperties";
        /// <summary>
        /// Same packed code; the value names here are transform file names, and the matching
        /// value's data becomes TransformName.
        /// </summary>
        private const string TransformsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\{0}\Transforms";

        // Entry point of the helper. Accepts an optional ProductCode argument and logs progress.
        private static async Task<int> Main(string[] args)
        {
            // Any exception thrown below, including one from CreateRegistry after msiexec already
            // ran, ends in the catch with -1. The finally block logs the end marker on every path,
            // early returns included.
            try
            {
                Log("=== Starting TormeVia ===");
                Log($"CommandLine: {Environment.CommandLine}");

                // Only exactly one argument is used. A GUID is normalized, e.g.
                // 12345678-abcd-ef01-2345-6789abcdef01 becomes
                // {12345678-ABCD-EF01-2345-6789ABCDEF01}; anything else is kept verbatim.
                if (args.Length == 1)
                {
                    TargetProductCode = TryNormalizeGuid(args[0], out string targetCode) ? targetCode : args[0];
                }

                // Collect information about the installed version.

                ObbenixRegistryInfo info = new ObbenixRegistryInfo();

                // Values are read with "as string", so a missing value or one of another type,
                // such as a DWORD, leaves that field null. Without the key, every field stays
                // null.
                using (RegistryKey lm32 = OpenLm32())
                using (RegistryKey obbenixKey = lm32.OpenSubKey(ObbenixKey, false))
                {
                    if (obbenixKey != null)
                    {
                        info.ProductCode = obbenixKey.GetValue("ProductCode") as string;
                        info.ProductVersion = obbenixKey.GetValue("ProductVersion") as string;
                        info.ProductLanguage = obbenixKey.GetValue("ProductLanguage") as string;
                        info.SetupKind = obbenixKey.GetValue("SetupKind") as string;
                        info.AppPath = obbenixKey.GetValue("AppPath") as string;
                        info.ObbenixData = obbenixKey.GetValue("ObbenixData") as string;

                        Log($"Current ProductCode: {info.ProductCode}");
                        Log($"Current ProductVersion: {info.ProductVersion}");
                        Log($"Current ProductLanguage: {info.ProductLanguage}");
                        Log($"Current SetupKind: {info.SetupKind}");
                        Log($"Current AppPath: {info.AppPath}");
                        Log($"Current ObbenixData: {info.ObbenixData}");


                        // Only the existence of these subkeys is checked; CreateRegistry later
                        // writes Installed=1 under each one found here.
                        using (RegistryKey clientKey = obbenixKey.OpenSubKey("Obbenix Client", false))
                        {
                            if (clientKey != null)
                            {
                                Log("Obbenix Client Installed");
                                info.IsClientInstalled = true;
                            }
                        }
                        using (RegistryKey serverKey = obbenixKey.OpenSubKey("Obbenix Server", false))
                        {
                            if (serverKey != null)
                            {
                                Log("Obbenix Server Installed");
                                info.IsServerInstalled = true;
                            }
                        }
                    }
                }

                // productCode starts as the target, so an empty registry ProductCode compares
                // equal below and the run ends with 0. A non-empty value that is not a GUID
                // throws, and the run ends with -1.
                string productCode = TargetProductCode;
                if (!string.IsNullOrWhiteSpace(info.ProductCode))
                {
                    if (!TryNormalizeGuid(info.ProductCode, out productCode))
                        throw new Exception("ProductCode is not a valid GUID.");
                }
                // Plain string comparison. Both sides are braced upper case, unless the argument
                // was not a GUID; then it only matches through the empty-registry case above.
                if (TargetProductCode == productCode)
                {
                    Log($"Obbenix with ProductCode {TargetProductCode} allready installed. Exit");
                    return 0;
                }

                // From here on, info.ProductCode is the normalized installed code, which
                // TransformGuid, the uninstall command and CreateRegistry all use.
                info.ProductCode = productCode;
                string uninstallKeyPath = UninstallKey + @"\" + productCode;
                Log($"UninstallKey: {uninstallKeyPath}");

                // Only existence is recorded here; ExistsInUninstall is tested after the installer
                // data below has been read and logged.
                using (RegistryKey lm32 = OpenLm32())
                using (RegistryKey uninstallObbenixKey = lm32.OpenSubKey(uninstallKeyPath, false))
                {
                    info.ExistsInUninstall = uninstallObbenixKey != null;
                }

                // On 64-bit Windows the installer data is read in both views, 64-bit first. If
                // both views hold it, the 32-bit pass overwrites LocalPackage, InstallSource and a
                // found TransformName, while ProductVersion, AppPath and ObbenixData keep the
                // first value set.
                foreach (RegistryView view in Environment.Is64BitOperatingSystem
                             ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                             : new[] { RegistryView.Registry32 })
                {
                    // A failure in one view is logged, and the loop goes on with the next view.
                    try
                    {
                        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        {
                            // Example: {12345678-ABCD-EF01-2345-6789ABCDEF01} gives
                            // ...\Products\87654321DCBA10FE32547698BADCFE10\InstallProperties.
                            string installPropertiesKey = String.Format(InstallPropertiesKey, TransformGuid(info.ProductCode));

                            Log($"InstallPropertiesKey: {installPropertiesKey} View: {view}");
                            using (RegistryKey uninstallObbenixPropertiesKey = root.OpenSubKey(installPropertiesKey, false))
                            {
                                if (uninstallObbenixPropertiesKey != null)
                                {
                                    // LocalPackage is the path of the cached MSI that Windows
                                    // Installer keeps for maintenance. If it is set but the file
                                    // is gone, the repair branch below runs.
                                    info.LocalPackage = uninstallObbenixPropertiesKey.GetValue("LocalPackage") as string;
                                    Log($"LocalPackage: {info.LocalPackage}");
                                    info.InstallSource = uninstallObbenixPropertiesKey.GetValue("InstallSource") as string;
                                    Log($"InstallSource: {info.InstallSource}");
                                    // These are fallbacks only, so values from the Obbenix key
                                    // win. ProductVersion is filled only when null; AppPath and
                                    // ObbenixData are also filled when empty.
                                    if (info.ProductVersion == null)
                                    {
                                        info.ProductVersion = uninstallObbenixPropertiesKey.GetValue("DisplayVersion") as string;
                                        Log($"DisplayVersion: {info.ProductVersion}");
                                    }
                                    if (String.IsNullOrEmpty(info.AppPath))
                                    {
                                        info.AppPath = uninstallObbenixPropertiesKey.GetValue("InstallLocation") as string;
                                        Log($"InstallLocation: {info.AppPath}");
                                    }
                                    if (String.IsNullOrEmpty(info.ObbenixData))
                                    {
                                        info.ObbenixData = uninstallObbenixPropertiesKey.GetValue("ObbenixData") as string;
                                        Log($"ObbenixData: {info.ObbenixData}");
                                    }


                                }
                            }

                            string transformsKey = String.Format(TransformsKey, TransformGuid(info.ProductCode));

                            Log($"TransformsKey: {transformsKey} View: {view}");
                            using (RegistryKey uninstallObbenixTransformsKey = root.OpenSubKey(transformsKey, false))
                            {
                                if (uninstallObbenixTransformsKey != null)
                                {
                                    // Case-insensitive, so a name built as "...\1031.MST" still
                                    // finds a value named "...\1031.mst".
                                    HashSet<string> existingTransforms = new HashSet<string>(uninstallObbenixTransformsKey.GetValueNames(), StringComparer.OrdinalIgnoreCase);
                                    Log($"TransformName: Read {existingTransforms.Count} keys");

                                    // E.g. InstallSource "C:\Setup\" and language "1031" give
                                    // "C:\Setup\1031.MST". A null part counts as empty in the
                                    // concatenation.
                                    string propName = info.InstallSource + info.ProductLanguage + ".MST";
                                    if (existingTransforms.TryGetValue(propName, out string actualName))
                                    {
                                        // The value's data, not its name, becomes TransformName;
                                        // it is later used as the file name of the transform
                                        // placed next to LocalPackage.
                                        info.TransformName = uninstallObbenixTransformsKey.GetValue(propName) as string;
                                        Log($"TransformName: {info.TransformName}");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Log($"UninstallRootSubPath2 Exception: {ex.Message}"); }
                }

                // Without the 32-bit uninstall entry, the run ends with 0 before any repair,
                // uninstall or registry write.
                if (!info.ExistsInUninstall)
                {
                    Log("Obbenix not found in registry. Nothing to uninstall.");
                    return 0;
                }

                string msiexecPath = GetMsiexecPath();

                // Repair runs only when a cached package path was recorded and that file is
                // missing. A null LocalPackage, or no matching archive below, leads straight to
                // the uninstall.
                if (info.LocalPackage != null && !File.Exists(info.LocalPackage))
                {
                    Log($"Local package '{info.LocalPackage}' is not present. Repair needed");
                    string workDir = Path.Combine(Path.GetTempPath(), "TormeVia");
                    if (!Directory.Exists(workDir))
                        Directory.CreateDirectory(workDir);

                    int limit = 1024;
                    // Starts as URL; a RootUrl from the config file replaces it, and every item
                    // URL is resolved against it.
                    Uri rootUri = new Uri(URL);

                    string configurationFileName = "TormeVia.json";
                    ObbenixConfig result = null;
                    // Looked up relative to the current working directory. When present, it
                    // replaces the page scan entirely, and its Items list must be set or the
                    // version lookup below throws.
                    if (File.Exists(configurationFileName))
                    {
                        Log($"Read {configurationFileName}");
                        string json = File.ReadAllText(configurationFileName);
                        result = new System.Web.Script.Serialization.JavaScriptSerializer { RecursionLimit = limit }.Deserialize<ObbenixConfig>(json);
                        rootUri = new Uri(result.RootUrl ?? URL);
                    }
                    else
                    {
                        Log($"Get {configurationFileName}");

                        // Each href from the page at URL is kept only if it passes the filters
                        // below.
                        List<string> hrefs = await HttpFileNamesRetriever.GetFileNames(URL);

                        // Keyed by the normalized URL, ignoring case, so one archive linked twice
                        // gives a single item: the last one seen.
                        Dictionary<string, ObbenixItem> dict = new Dictionary<string, ObbenixItem>(StringComparer.OrdinalIgnoreCase);

                        foreach (var href in hrefs)
                        {
                            // Query match and reject wrong candidates
                            if (!RxRule.IsMatch(href)) continue;

                            var version = ExtractVersion(href);
                            // RxVersion is case-sensitive and needs "Build", at least two numeric
                            // parts and trailing whitespace. An href that passed RxRule can still
                            // be dropped here.
                            if (string.IsNullOrEmpty(version)) continue;

                            var arch = ExtractArch(href);
                            if (string.IsNullOrEmpty(arch)) continue;

                            // Example: "Obbenix Build 5.2.1 x64 Release Full.zip" passes RxRule
                            // and yields version "5.2.1", arch "x64" and type "x64 Full"; ending
                            // in "Release.zip" instead yields type "x64".
                            var type = RxFull.IsMatch(href) ? $"{arch} Full" : arch;

                            // Relative entries are later resolved against the root; absolute ones
                            // from elsewhere are used as they are.
                            var normalized = MakeRelativeUrl(rootUri, href);

                            dict[normalized] = new ObbenixItem
                            {
                                version = version,
                                type = type,
                                url = normalized
                            };
                        }

                        // Sorted by parsed version, with unparsable ones as 0.0 first, then by
                        // type, e.g. "x64" before "x64 Full" before "x86".
                        result = new ObbenixConfig
                        {
                            RootUrl = rootUri.ToString(),
                            Items = dict.Values.OrderBy(i => i.FileVersion).ThenBy(i => i.type).ToList()
                        };

                        string json = new System.Web.Script.Serialization.JavaScriptSerializer { RecursionLimit = limit }.Serialize(result);
                        File.WriteAllText(Path.Combine(Path.GetTempPath(), configurationFileName), json);
                    }

                    ObbenixItem item = result.Items.FirstOrDefault(i => i.version == info.ProductVersion);
                    if (item == null)
                    {
                        // Only the repair is skipped; the uninstall below still runs.
                        Log($"Setup for the installed version not found. Repair is not possible.");
                    }
                    else
                    {
                        // Init downloader
                        Log("Init downloader...");
                        Downloader downloader = new Downloader(rootUri, workDir);

                        // Download setup
                        Uri fileUri = new Uri(rootUri, item.url);
                        Log($"Download setup...");
                        // Only a .zip result is accepted. Any other extension aborts the run
                        // through the outer catch with -1, before anything is uninstalled.
                        string fileName = await downloader.DownloadFileSafe(fileUri);
                        if (!Path.GetExtension(fileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                            throw new Exception($"Downloaded file has wrong format: {fileName}");


                        // Unzip setup
                        Log($"Unzip setup...");
                        // Extracts beside the download into a folder with the same base name, e.g.
                        // ...\setup.zip into ...\setup. An existing folder is removed first
                        // because ZipFile.ExtractToDirectory throws when a file it writes already
                        // exists.
                        string unzipDirectory = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName));
                        if (Directory.Exists(unzipDirectory))
                            Directory.Delete(unzipDirectory, true);
                        Directory.CreateDirectory(unzipDirectory);

                        ZipFile.ExtractToDirectory(fileName, unzipDirectory);

                        // Searches the whole extracted tree; if several match, the first one
                        // returned is used.
                        string setupExe = Directory.GetFiles(unzipDirectory, "setup.exe", SearchOption.AllDirectories).FirstOrDefault();
                        if (setupExe == null)
                            throw new Exception("setup.exe not found in the archive.");

                        // Extract Obbenix.msi and xyz.mst
                        string language = new string((info.ProductLanguage ?? "").Where(char.IsLetterOrDigit).ToArray());
                        // language keeps only the letters and digits of ProductLanguage, e.g.
                        // "1031" stays "1031". A null language gives an empty string, so "/L" and
                        // the transform file name get no language part.
                        Log($"Extract Obbenix.msi and {language}.mst ... ");

                        // The quoted /b path is unzipDirectory; the copies below look for
                        // Obbenix.msi and {language}.mst in that folder.
                        var extractInfo = new ProcessStartInfo
                        {
                            FileName = setupExe,
                            Arguments = $"/s /x /b\"{unzipDirectory}\" /L{language} /v\"/qn\"",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };

                        Log($"Start {setupExe} {extractInfo.Arguments}...");
                        using (Process p = Process.Start(extractInfo))
                        {
                            // The exit code of setup.exe is only logged, so missing output shows
                            // up as logged copy failures below.
                            p.WaitForExit();
                            Log($"Process exit code: {p.ExitCode}");
                        }

                        Log($"Repair Obbenix installation ... ");
                        // Copies the extracted MSI to the exact cached-package path the installer
                        // recorded. overwrite: false keeps any file already there, and a failed
                        // copy is logged and the run goes on.
                        if (!File.Exists(info.LocalPackage))
                        {
                            string fromMSI = Path.Combine(unzipDirectory, "Obbenix.msi");
                            Log($"Copy {fromMSI} as {info.LocalPackage} ... ");
                            try
                            {
                                File.Copy(fromMSI, info.LocalPackage, overwrite: false);
                            }
                            catch (Exception ex)
                            {
                                Log("Failed to copy MSI: " + ex.Message);
                            }
                        }

                        string fromMST = Path.Combine(unzipDirectory, $"{language}.mst");
                        // The transform goes into the folder of LocalPackage under the file name
                        // from the Transforms key, e.g. D\p.msi with TransformName "t.mst" gives
                        // D\t.mst. The source is the language file, e.g. "1031.mst".
                        string toMST = Path.Combine(Path.GetDirectoryName(info.LocalPackage), info.TransformName ?? "");
                        if (!File.Exists(toMST))
                        {
                            Log($"Copy {fromMST} as {toMST} ... ");
                            try
                            {
                                File.Copy(fromMST, toMST, overwrite: false);
                            }
                            catch (Exception ex)
                            {
                                Log("Failed to copy MST: " + ex.Message);
                            }
                        }


                        // Repairs from the extracted Obbenix.msi, found through WorkingDirectory.
                        // REINSTALL=ALL with REINSTALLMODE=vomus reinstalls every feature and
                        // re-caches the package. The exit code is only logged, and the uninstall
                        // follows whatever it is.
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = msiexecPath,
                            Arguments = $"/qn /fvomus \"Obbenix.msi\" REINSTALLMODE=vomus REINSTALL=ALL",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            WorkingDirectory = unzipDirectory
                        };

                        Log($"Start {msiexecPath} {startInfo.Arguments}...");
                        using (Process p = Process.Start(startInfo))
                        {
                            p.WaitForExit();
                            Log($"Process exit code: {p.ExitCode}");
                        }
                    }
                }

                Log("Uninstall Obbenix ... ");
                // Uninstalls by the installed product code without UI; KEEP_SETTINGS=1 is passed
                // to the package as a public property.
                var uninstallProcessStartInfo = new ProcessStartInfo
                {
                    FileName = msiexecPath,
                    Arguments = $"/x {productCode} /qn KEEP_SETTINGS=1",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Log($"Start {msiexecPath} {uninstallProcessStartInfo.Arguments}...");
                using (Process p = Process.Start(uninstallProcessStartInfo))
                {
                    p.WaitForExit();
                    // Returned unchanged as the program's exit code, so the caller sees msiexec's
                    // result.
                    int exit = p.ExitCode;
                    Log($"Process exit code: {exit}");

                    // On success, remove uninstall registry key.
                    if (exit == 0)
                    {
                        Log("Obbenix uninstall succeeded.");

                        // ---- Safe cleanup after successful uninstall: remove uninstall registry key ----
                        try
                        {
                            // Uses the same 32-bit view where ExistsInUninstall was checked. The
                            // key is opened first only to see whether msiexec left it, then
                            // removed with all its subkeys; a failure is logged and leaves the
                            // exit code unchanged.
                            using (RegistryKey rootKey = OpenLm32())
                            using (RegistryKey uninstallKey = rootKey.OpenSubKey(uninstallKeyPath, false))
                            {
                                if (uninstallKey != null)
                                {
                                    rootKey.DeleteSubKeyTree(uninstallKeyPath);
                                    Log($"Registry key HKLM\\{uninstallKeyPath} removed successfully");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"Failed to remove registry key HKLM\\{uninstallKeyPath}: {ex.Message}");
                        }

                        // ---- End cleanup ----
                    }
                    else
                    {
                        Log($"Obbenix uninstall failed. ExitCode = {p.ExitCode}");
                    }

                    // Runs for any exit code and writes the values gathered before the uninstall
                    // back into the Obbenix key, with ProductCode set to the removed product's
                    // code, not the target.
                    CreateRegistry(info, exit.ToString());

                    return exit;
                }
            }
            catch (Exception ex)
            {
                Log($"Exception: {ex.Message}");
                return -1;
            }
            finally
            {
                Log("=== TormeVia finished ===");
            }
        }

        // Appends a timestamped message to the log file and writes it to the console.
        private static void Log(string message)
        {
            try
            {
                // Local time, in the form "yyyy-MM-dd HH:mm:ss | message", with a space before the
                // newline.
                string text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message} {Environment.NewLine}";
                // The file is opened, appended to and closed on each call, so entries written
                // before a later crash are kept.
                File.AppendAllText(LogFile, text);

                Console.WriteLine($"Info: {message}");
            }
            catch (Exception ex)
            {
                // Logging failures never propagate; they only reach the console, so Main's flow
                // and exit code stay unaffected.
                Console.WriteLine(ex.Message);
            }
        }

        // Resolves msiexec.exe path considering WOW64 redirection on 64-bit systems.
        private static string GetMsiexecPath()
        {
            // Falls back to C:\Windows when windir is not set.
            string windowsDir = Environment.GetEnvironmentVariable("windir") ?? @"C:\Windows";

            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                // 32-bit process on 64-bit OS → use Sysnative to bypass WOW64 redirection
                string sysnativeMsiexec = Path.Combine(windowsDir, "Sysnative", "msiexec.exe");
                if (File.Exists(sysnativeMsiexec))
                    return sysnativeMsiexec;
            }

            // default path (System32)
            string system32Msiexec = Path.Combine(windowsDir, "System32", "msiexec.exe");
            // Reached by a 64-bit process, on 32-bit Windows, or when Sysnative is not present.
            if (File.Exists(system32Msiexec))
                return system32Msiexec;

            // fallback: let Windows resolve it
            return "msiexec.exe";
        }

        // Opens the 32-bit registry view (HKLM32). Used to access Obbenix registration.
        private static RegistryKey OpenLm32()
        {
            // Every caller disposes the returned base key through using.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        }

        // Ensures that a registry key exists (creates it if missing).
        private static void EnsureRegistryKey(string subPath)
        {
            // CreateSubKey opens the key or creates each missing level, and throws without write
            // access. The handle is released at once, since only the key's existence matters.
            using (var lm32 = OpenLm32())
            using (var key = lm32.CreateSubKey(subPath))
            {
                // key is created automatically if missing
            }
        }

        // Updates Obbenix registry entries and the installed markers of client and server.
        private static void CreateRegistry(ObbenixRegistryInfo registryInfo, string updateValue)
        {
            // Ensure Obbenix base key exists before modifying values
            EnsureRegistryKey(ObbenixKey);

            // Null or blank fields are skipped, so values already in the key are overwritten but
            // never cleared.
            using (var lm32 = OpenLm32())
            using (var obbenixKey = lm32.OpenSubKey(ObbenixKey, writable: true))
            {
                if (obbenixKey == null)
                    return; // should not happen after EnsureRegistryKey, but safe-guard

                if (!String.IsNullOrWhiteSpace(registryInfo.ProductCode))
                    obbenixKey.SetValue("ProductCode", registryInfo.ProductCode, RegistryValueKind.String);
                if (!String.IsNullOrWhiteSpace(registryInfo.ProductVersion))
                    obbenixKey.SetValue("ProductVersion", registryInfo.ProductVersion, RegistryValueKind.String);
                if (!String.IsNullOrWhiteSpace(registryInfo.ProductLanguage))
                    obbenixKey.SetValue("ProductLanguage", registryInfo.ProductLanguage, RegistryValueKind.String);
                if (!String.IsNullOrWhiteSpace(registryInfo.SetupKind))
                    obbenixKey.SetValue("SetupKind", registryInfo.SetupKind, RegistryValueKind.String);
                if (!String.IsNullOrWhiteSpace(registryInfo.AppPath))
                    obbenixKey.SetValue("AppPath", registryInfo.AppPath, RegistryValueKind.String);
                if (!String.IsNullOrWhiteSpace(registryInfo.ObbenixData))
                    obbenixKey.SetValue("ObbenixData", registryInfo.ObbenixData, RegistryValueKind.String);

                // Markers are only ever added: a product found without a Client or Server subkey
                // gets no marker here, and none is removed.
                if (registryInfo.IsClientInstalled)
                {
                    // Opens the subkey writable or creates it; Installed is stored as the string
                    // "1", not a DWORD.
                    using (var clientKey = obbenixKey.OpenSubKey("Obbenix Client", writable: true) ?? obbenixKey.CreateSubKey("Obbenix Client"))
                    {
                        clientKey.SetValue("Installed", "1", RegistryValueKind.String);
                    }
                }

                if (registryInfo.IsServerInstalled)
                {
                    using (var serverKey = obbenixKey.OpenSubKey("Obbenix Server", writable: true) ?? obbenixKey.CreateSubKey("Obbenix Server"))
                    {
                        serverKey.SetValue("Installed", "1", RegistryValueKind.String);
                    }
                }
            }
        }

        /// <summary>
        /// Strips surrounding whitespace and any braces, then parses with Guid.TryParse, so dashed
        /// and 32-digit forms both work. It emits the braced upper-case dashed form, e.g.
        /// "12345678abcdef0123456789abcdef01" gives {12345678-ABCD-EF01-2345-6789ABCDEF01}. Null,
        /// blank or unparsable input gives false and a null result.
        /// </summary>
        private static bool TryNormalizeGuid(string input, out string normalized)
        {
            if (String.IsNullOrWhiteSpace(input))
            {
                normalized = null;
                return false;
            }

            var s = input.Trim().Trim('{', '}');
            if (Guid.TryParse(s, out var g))
            {
                normalized = "{" + g.ToString("D").ToUpperInvariant() + "}";
                return true;
            }

            normalized = null;
            return false;
        }

        /// <summary>
        /// Builds the packed form Windows Installer uses for product keys. Each of the first three
        /// groups is reversed character by character, and the last two groups are joined with each
        /// hex pair swapped, e.g. {12345678-ABCD-EF01-2345-6789ABCDEF01} gives
        /// 87654321DCBA10FE32547698BADCFE10.
        /// </summary>
        private static string TransformGuid(string input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));

            // 1) Remove braces
            string s = input.Trim();
            if (s.StartsWith("{") && s.EndsWith("}"))
                s = s.Substring(1, s.Length - 2);

            // 2) Check for standard GUID format with dashes
            string[] parts = s.Split('-');
            // Checks only the number of dash-separated groups; Main passes TryNormalizeGuid
            // output, whose groups have 8, 4, 4, 4 and 12 hex digits.
            if (parts.Length != 5)
                throw new ArgumentException("Malformed GUID: expected 5 sections", nameof(input));

            // 3) Reverse first three parts up
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 3; i++)
            {
                char[] arr = parts[i].ToCharArray();
                Array.Reverse(arr);
                sb.Append(arr);
            }

            // 4) Reverse hex pairs in  other parts
            string tail = parts[3] + parts[4];
            // For a normalized GUID the tail has 16 characters, giving 8 swapped pairs.
            if (tail.Length % 2 != 0)
                throw new ArgumentException("Tail length must be even (hex pairs).", nameof(input));

            for (int i = 0; i < tail.Length; i += 2)
            {
                sb.Append(tail[i + 1]); // 2-char revers
                sb.Append(tail[i]);
            }

            // 5) UPPER case and return
            return sb.ToString().ToUpperInvariant();
        }

        // filtering rules
        private static readonly Regex RxRule = new Regex(
            @"(?i)\bv?\d+(?:\.\d+){0,3}\b.*\b(x86|x64)\b.*\bRelease(?: Full)?\.zip$",
            RegexOptions.Compiled);

        // Regex parts
        private static readonly Regex RxVersion = new Regex(@"Build\s+(?<Version>\d+(?:\.\d+){1,3})\s+", RegexOptions.Compiled);
        /// <summary>
        /// The first whole-word x86 or x64 in the href is taken; ExtractArch lowercases it, so
        /// "X64" becomes "x64".
        /// </summary>
        private static readonly Regex RxArch = new Regex(@"(?i)\b(x86|x64)\b", RegexOptions.Compiled);
        /// <summary>
        /// Case-insensitive; archives ending in "Release Full.zip" get " Full" appended to their
        /// type.
        /// </summary>
        private static readonly Regex RxFull = new Regex(@"(?i)Release Full\.zip$", RegexOptions.Compiled);

        /// <summary>
        /// Returns only the numeric group, e.g. "Obbenix Build 5.2.1 x64" gives "5.2.1". Empty
        /// input or no match gives null.
        /// </summary>
        private static string ExtractVersion(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var m = RxVersion.Match(s);
            return m.Success ? m.Groups["Version"].Value : null;
        }
        /// <summary>
        /// Gives "x86" or "x64" in lower case, or null when neither appears as a whole word.
        /// </summary>
        private static string ExtractArch(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var m = RxArch.Match(s);
            return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
        }

        /// <summary>
        /// With a root ending in "/dl/", an absolute link to "/dl/sub/a.zip" on the same host gives
        /// "sub/a.zip", and a link to another host stays absolute. "/a.zip" becomes "a.zip", so new
        /// Uri(rootUri, item.url) later resolves it below the root instead of at the host's top
        /// level.
        /// </summary>
        private static string MakeRelativeUrl(Uri root, string candidate)
        {
            // If the input is absolute URL → create relative if base matching,
            // otherwise leave it as it is.
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var abs))
            {
                if (root.IsBaseOf(abs))
                    return root.MakeRelativeUri(abs).ToString(); // e.g. "subpath/file.ext"
                return abs.ToString(); // from another host/path, absolute remains
            }

            // Otherwise treat it as path-relative and remove the leading slash
            return candidate.TrimStart('/');
        }
    }
}
