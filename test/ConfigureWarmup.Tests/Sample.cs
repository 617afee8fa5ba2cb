using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ConfigureWarmup.Tests
{
    /// <summary>
    /// A temp working folder with a copy of the sample configuration, where the programs run as users run them
    /// </summary>
    public sealed class Sample : IDisposable
    {
        /// <summary>
        /// Found once for all tests by climbing from the build output to the first folder that
        /// holds stubs/dism.
        /// </summary>
        private static readonly string Stubs = FindStubs();
        private Process _iis;

        public Sample(Func<string, string> edit = null)
        {
            Folder = Directory.CreateTempSubdirectory("ConfigureWarmup.").FullName;
            var config = File.ReadAllText(Path.Combine(Stubs, "config", "applicationHost.config"));
            File.WriteAllText(ConfigFile, edit != null ? edit(config) : config);
        }

        public string Folder { get; private set; }

        public string ConfigFile
        {
            get { return Path.Combine(Folder, "applicationHost.config"); }
        }

        public string Config
        {
            get { return File.ReadAllText(ConfigFile); }
        }

        /// <summary>
        /// Starts a program built beside the tests, with this sample's configuration and stubs/ on PATH
        /// </summary>
        public Process Start(string program, params string[] args)
        {
            // Runs under the dotnet host named by DOTNET_HOST_PATH when it is set, otherwise under
            // whatever "dotnet" resolves to.
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            // Points the program at this sample's copy and keeps its temp files inside Folder, so
            // Dispose removes them. Stubs come first on PATH so they shadow real tools of the same
            // name.
            info.Environment["IIS_CONFIG_DIR"] = Folder;
            info.Environment["TMPDIR"] = Folder;
            info.Environment["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(info);
        }

        /// <summary>
        /// Runs ConfigureWarmup to its end: its exit code and all that it printed
        /// </summary>
        public (int, string) Run(params string[] args)
        {
            using (var p = Start("ConfigureWarmup", args))
            {
                p.StandardInput.Close();
                // Stderr drains in the background while stdout is read, so a full stderr pipe
                // cannot block the child. The result is stdout followed by stderr, not
                // interleaved.
                var errors = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd() + errors.Result;
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        /// <summary>
        /// Starts the IIS stand-in, which serves until the sample is disposed
        /// </summary>
        public void StartIis()
        {
            _iis = Start("W3svc");
            _iis.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            if (_iis != null)
            {
                // Its input is closed and its exit awaited before the folder it works in is
                // deleted.
                _iis.StandardInput.Close();
                _iis.WaitForExit();
            }

            Directory.Delete(Folder, true);
        }

        private static string FindStubs()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "dism")))
            {
                folder = folder.Parent;
            }

            return Path.Combine(folder.FullName, "stubs");
        }
    }
}
