// Stand-in for the vendor's setup.exe inside each download zip, a host program that can't be had here.
// Called as setup.exe /s /x /b"<dir>" /L<language> /v"/qn", it extracts Obbenix.msi and <language>.mst
// into <dir>: plain files that name the stand-in, not a real package and transform.
using System;
using System.IO;
using System.Linq;

namespace TormeVia.Stubs
{
    class Setup
    {
        static int Main(string[] args)
        {
            Console.WriteLine($"setup stand-in: {string.Join(" ", args)}");
            string dir = args.Where(a => a.StartsWith("/b")).Select(a => a.Substring(2).Trim('"')).FirstOrDefault();
            string language = args.Where(a => a.StartsWith("/L")).Select(a => a.Substring(2)).FirstOrDefault();
            if (dir == null || language == null)
                return 1;
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Obbenix.msi"), "Obbenix.msi extracted by the setup.exe stand-in");
            File.WriteAllText(Path.Combine(dir, language + ".mst"), language + ".mst extracted by the setup.exe stand-in");
            return 0;
        }
    }
}
