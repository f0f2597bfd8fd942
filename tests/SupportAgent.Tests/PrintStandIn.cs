using System;
using System.Collections.Generic;
using System.IO;

namespace SupportAgent.Tests
{
    /// <summary>
    /// A fresh copy of the PowerShell stand-in's sample state in a temporary folder, with
    /// SUPPORT_PRINT_STATE and SUPPORT_POWERSHELL pointing at it and at the launcher. The
    /// variables are process-wide: Dispose puts back every one set through it and removes the
    /// folder.
    /// </summary>
    internal sealed class PrintStandIn : IDisposable
    {
        /// <summary>The repo's root, the folder holding dotnet-tools.json above the test assembly.</summary>
        public static readonly string Root = FindRoot();

        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public PrintStandIn()
        {
            Folder = Path.Combine(Path.GetTempPath(), "stand-in-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Folder);
            State = Path.Combine(Folder, "state.json");
            File.Copy(Path.Combine(Root, "stubs", "powershell", "sample-state.json"), State);
            SetEnv("SUPPORT_PRINT_STATE", State);
            // The runner reads SUPPORT_POWERSHELL when it is made.
            SetEnv("SUPPORT_POWERSHELL", Launcher);
        }

        public static string Launcher => Path.Combine(Root, "stubs", "powershell", "powershell");

        public string Folder { get; }

        public string State { get; }

        public void SetEnv(string name, string value)
        {
            if (!_saved.ContainsKey(name)) _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, string> saved in _saved)
            {
                Environment.SetEnvironmentVariable(saved.Key, saved.Value);
            }
            Directory.Delete(Folder, true);
        }

        private static string FindRoot()
        {
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "dotnet-tools.json"))) return dir.FullName;
            }
            throw new InvalidOperationException("No dotnet-tools.json above the test assembly.");
        }
    }
}
