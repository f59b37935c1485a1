/*
 * Runs either a window or a console-only batch install, depending on the first argument. With
 * "--install", RunSilent collects package paths and an optional root, then opens each package and
 * asks Installer whether to reject it. Each accepted package is installed under the default
 * profile, with one result line printed per package. Otherwise MainForm is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cymebex.XContent
{
    static class Program
    {
        // Attach to the parent process's console so silent-mode output is visible.
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// Opens the window by default.
        /// --install &lt;file or folder&gt;... [--root &lt;dir&gt;] installs silently from the command line.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Only the very first argument is checked for the flag.
            if (args.Length > 0 && args[0] == "--install")
                return RunSilent(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the first argument reaches the window; any others are dropped.
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
            return 0;
        }

        private static int RunSilent(string[] args)
        {
            AttachConsole(ATTACH_PARENT_PROCESS);

            string root = Installer.DefaultRoot;
            var targets = new List<string>();
            for (int i = 1; i < args.Length; i++)
            {
                // "--root" consumes the following argument, so a later "--root" overrides an
                // earlier one; a "--root" with nothing after it is treated as a target.
                if (args[i] == "--root" && i + 1 < args.Length)
                    root = args[++i];
                else
                    targets.Add(args[i]);
            }
            Console.WriteLine();

            if (targets.Count == 0)
            {
                Console.WriteLine("usage: InstallDLC.exe --install <file or folder>... [--root <dir>]");
                return 2;
            }

            int done = 0, failed = 0;
            foreach (string target in targets)
            {
                foreach (string path in Installer.FindPackages(target))
                {
                    try
                    {
                        using (var pkg = new StfsPackage(path))
                        {
                            string why = Installer.Rejection(pkg);
                            if (why != null)
                            {
                                Console.WriteLine("SKIP  {0}: {1}", Path.GetFileName(path), why);
                                // Leaving through continue still disposes the package; skipped
                                // packages count as neither done nor failed.
                                continue;
                            }
                            int count = Installer.Install(root, pkg, Installer.DefaultProfileXuid);
                            Console.WriteLine("OK    {0} [{1}] {2} files -> {3}",
                                Path.GetFileName(path), Installer.KindLabel(pkg), count,
                                Installer.PackageFolder(root, pkg, Installer.DefaultProfileXuid));
                            done++;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing package is reported and counted without stopping the rest of
                        // the batch.
                        Console.WriteLine("FAIL  {0}: {1}", Path.GetFileName(path), e.Message);
                        failed++;
                    }
                }
            }

            Console.WriteLine("{0} installed, {1} failed", done, failed);
            // Any failure gives 1; otherwise 0 if something installed, and 3 if nothing did, for
            // example when every package was skipped.
            return failed > 0 ? 1 : (done > 0 ? 0 : 3);
        }
    }
}
