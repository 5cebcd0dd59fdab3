using System;
using System.IO;

namespace Evvefen.Strip.Core
{
    /// <summary>
    /// The link in the user's Startup folder that starts the application at Windows login.
    /// Links are read and written through the Windows Script Host shell object.
    /// </summary>
    public class Shortcut
    {
        private static readonly string StartupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        private static readonly string ShortcutPath = Path.Combine(StartupFolder, "Codebook.lnk");

        public bool Exists() => File.Exists(ShortcutPath);

        public void Delete() => File.Delete(ShortcutPath);

        /// <summary>
        /// A .dll target is replaced by the .exe beside it, which is what starts a .NET
        /// application.
        /// </summary>
        public void Create(string target, string arguments)
        {
            var executable = Path.ChangeExtension(target, ".exe");
            if (File.Exists(executable))
            {
                target = executable;
            }

            var link = Shell().CreateShortcut(ShortcutPath);
            link.TargetPath = target;
            link.Arguments = arguments;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.Save();
        }

        /// <summary>
        /// Deletes Startup links to this application's executable left by other versions or
        /// install locations, including the current link when it points elsewhere.
        /// </summary>
        public void DeleteOldShortcuts()
        {
            var shell = Shell();
            var executable = Environment.ProcessPath;
            foreach (var file in Directory.GetFiles(StartupFolder, "*.lnk"))
            {
                string target = shell.CreateShortcut(file).TargetPath;
                var sameProgram = string.Equals(Path.GetFileName(target), Path.GetFileName(executable), StringComparison.OrdinalIgnoreCase);
                var current = string.Equals(file, ShortcutPath, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(target, executable, StringComparison.OrdinalIgnoreCase);
                if (sameProgram && !current)
                {
                    File.Delete(file);
                }
            }
        }

        private static dynamic Shell() => Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
    }
}
