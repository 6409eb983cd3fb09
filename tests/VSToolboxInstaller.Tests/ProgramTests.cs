using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VSToolboxInstaller.Tests
{
    public class ProgramTests : IDisposable
    {
        private const string tab = "Measurement Studio";
        private const string assembly = "NationalInstruments.Vision.Common.dll";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own random folder,
        /// toolbox file and registry.
        /// </summary>
        private string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the registry directories that SetAssemblyFolder
            // created.
            Directory.Delete(folder, true);
        }

        private string ToolboxFile
        {
            get { return Path.Combine(folder, "toolbox.txt"); }
        }

        /// <summary>
        /// Runs the program as a user does, against the stand-ins, and returns its exit code.
        /// </summary>
        private int Run(string argument)
        {
            // The executable's path is quoted so that a base directory containing spaces still
            // arrives as one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VSToolboxInstaller.exe") + "\" " + argument);
            start.UseShellExecute = false;
            start.EnvironmentVariables["VSDTE"] = "VisualStudio.DTE, VisualStudio";
            start.EnvironmentVariables["VSTOOLBOX"] = ToolboxFile;
            // Mono's registry emulation keeps keys as directories under this path, so the program
            // reads only the keys a test writes there.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Gives the AssemblyFolders key the folder as its default value, where Mono keeps it.
        /// </summary>
        private void SetAssemblyFolder(string path)
        {
            string key = Path.Combine(folder, "registry", "LocalMachine", "software", "microsoft", ".netframework", "assemblyfolders", "nivisionassembly2005");
            Directory.CreateDirectory(key);
            // A value with an empty name is the key's default value.
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"\" type=\"string\">" + path + "</value></values>");
        }

        [Fact]
        public void MessageFilterRetriesOnlyWhileBusy()
        {
            IOleMessageFilter filter = new Program();
            // These are the standard COM message-filter codes: a busy rejection (2) is retried
            // after 200 ms, and an outright rejection (1) gives -1, which cancels the call.
            Assert.Equal(200, filter.RetryRejectedCall(IntPtr.Zero, 0, 2));
            Assert.Equal(-1, filter.RetryRejectedCall(IntPtr.Zero, 0, 1));
            Assert.Equal(0, filter.HandleInComingCall(0, IntPtr.Zero, 0, IntPtr.Zero));
            Assert.Equal(2, filter.MessagePending(IntPtr.Zero, 0, 0));
        }

        [Fact]
        public void InstallCreatesTheTabWithTheControlOnce()
        {
            string item = tab + "\tImageViewer\t" + Path.Combine(@"c:\Program Files\National Instruments\MeasurementStudioVS2005\DotNET\Assemblies\Current\", assembly);
            Assert.Equal(0, Run("-Install"));
            // The second run checks that neither the tab nor the item is added again.
            Assert.Equal(0, Run("-Install"));
            Assert.Equal(new[] { tab, item }, File.ReadAllLines(ToolboxFile));
        }

        [Fact]
        public void InstallTakesTheAssembliesFolderFromTheRegistry()
        {
            SetAssemblyFolder("/opt/vision");
            Run("-Install");
            Assert.Equal(new[] { tab, tab + "\tImageViewer\t" + Path.Combine("/opt/vision", assembly) }, File.ReadAllLines(ToolboxFile));
        }

        [Fact]
        public void UninstallRemovesTheControlAndKeepsTheTab()
        {
            // An uninstall with nothing installed still exits with 0 and leaves an unrelated tab
            // alone.
            File.WriteAllLines(ToolboxFile, new[] { "General" });
            Assert.Equal(0, Run("-UnInstall"));
            Assert.Equal(new[] { "General" }, File.ReadAllLines(ToolboxFile));
            Run("-Install");
            Run("-UnInstall");
            Assert.Equal(new[] { "General", tab }, File.ReadAllLines(ToolboxFile));
        }

        [Fact]
        public void UninstallLeavesTheControlToTheInstallerThatRegisteredIt()
        {
            Run("-Install");
            string[] installed = File.ReadAllLines(ToolboxFile);
            // The registry now gives a different folder, so the installed item's data no longer
            // matches what the uninstaller looks for.
            SetAssemblyFolder("/opt/vision");
            Run("-UnInstall");
            Assert.Equal(installed, File.ReadAllLines(ToolboxFile));
        }

        [Fact]
        public void NoArgumentOrAnUnknownOneChangesNothing()
        {
            Assert.Equal(0, Run(""));
            Assert.Equal(0, Run("-Repair"));
            // The toolbox file only appears once something writes to it, so its absence shows that
            // neither run added anything.
            Assert.False(File.Exists(ToolboxFile));
        }
    }
}
