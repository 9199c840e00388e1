// Stand-in for Windows Installer (msiexec.exe), a host program that can't be had here.
// It installs, repairs and removes nothing: it prints its arguments and working folder,
// and exits 0, or with the number in MSIEXEC_EXITCODE where that is set.
using System;
using System.IO;

namespace TormeVia.Stubs
{
    class Msiexec
    {
        static int Main(string[] args)
        {
            Console.WriteLine($"msiexec stand-in: {string.Join(" ", args)} in {Directory.GetCurrentDirectory()}");
            return int.TryParse(Environment.GetEnvironmentVariable("MSIEXEC_EXITCODE"), out int code) ? code : 0;
        }
    }
}
