/*
 * Runs the built plug-in end to end: each test lays out a fresh temporary game folder, copies the
 * plug-in DLL under BepInEx/plugins, starts the example host as a separate dotnet process on that
 * folder, and then checks both the console output and the files left behind. Each test-class
 * instance gets its own random folder in game, and Dispose deletes it recursively. Tests call
 * PlaceDll before Start because the host only loads DLLs it finds under the plugins folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TTSCompanyFix.Tests
{
    // Each test starts the built plug-in from its own game folder through the example host.
    public class PluginTests : IDisposable
    {
        private const string TargetFolderName = "SyriNia-TTSCompanyFix";

        private const string SubFolderName = "mirimex-lab-TTSCompanyFix";

        /// <summary>
        /// Only a name is made here; the folder itself appears when PlaceDll or CreateDirectory
        /// first builds a path under it.
        /// </summary>
        private readonly string game = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            Directory.Delete(game, true);
        }

        private string Plugins(string folder)
        {
            return Path.Combine(game, "BepInEx", "plugins", folder);
        }

        private static void PlaceDll(string dir)
        {
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "0TTSCompanyFix.dll"), Path.Combine(dir, "0TTSCompanyFix.dll"));
        }

        private string Start()
        {
            // Output is redirected so that the plug-in's log lines, which the stub logger writes
            // to the console, come back as Start's result.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add(game);
            using (Process process = Process.Start(start))
            {
                // The whole stream is read before WaitForExit, so the child is never left blocked
                // on a full output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit, such as the host throwing while loading or awakening a plug-in,
                // fails the test here.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void MovesSubfolderFilesUpAndLeavesItsDll()
        {
            string target = Plugins(TargetFolderName);
            string sub = Path.Combine(target, SubFolderName);
            // The DLL sits in the subfolder beside a.txt and nested/b.txt; the two text files must
            // move up, the new a.txt replacing the old one, while the DLL stays.
            PlaceDll(sub);
            Directory.CreateDirectory(Path.Combine(sub, "nested"));
            File.WriteAllText(Path.Combine(sub, "a.txt"), "new");
            File.WriteAllText(Path.Combine(sub, "nested", "b.txt"), "b");
            File.WriteAllText(Path.Combine(target, "a.txt"), "old");

            Assert.Contains("Moved 2 file(s)", Start());
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "nested", "b.txt")));
            // Exactly one path remains under the subfolder: the DLL.
            Assert.Equal(new[] { Path.Combine(sub, "0TTSCompanyFix.dll") }, Directory.GetFiles(sub, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void WarnsAndWritesNothingWithoutPackageFolder()
        {
            PlaceDll(Plugins("Other"));

            Assert.Contains("Could not find '" + TargetFolderName + "'", Start());
            // The four entries are BepInEx, plugins, Other and the DLL, so the plug-in created
            // nothing.
            Assert.Equal(4, Directory.GetFileSystemEntries(game, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void WarnsWithoutSubfolderAndGoesOnToVoices()
        {
            PlaceDll(Plugins(TargetFolderName));

            string output = Start();
            Assert.Contains("Subfolder '" + SubFolderName + "' not found", output);
            // The voices line shows the plug-in still reaches its voice step without the
            // subfolder.
            Assert.Contains("'TTS-Company-Voices':", output);
        }

        [Fact]
        public void LoadsLibrariesBesideOtherPlugins()
        {
            PlaceDll(Plugins(TargetFolderName));
            Directory.CreateDirectory(Plugins("Other"));
            // The host loads these extra DLLs too, and the run must still succeed and reach the
            // voice step.
            foreach (string name in new[] { "xunit.core.dll", "xunit.abstractions.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Plugins("Other"), name));
            }

            Assert.Contains("'TTS-Company-Voices':", Start());
        }

        [Fact]
        public void WritesEmbeddedVoicesOnceAndReplacesOtherLengths()
        {
            PlaceDll(Plugins(TargetFolderName));
            string voices = Path.Combine(Plugins(TargetFolderName), "TTS-Company-Voices");
            string model = Path.Combine(voices, "placeholder-voice.onnx");
            string embedded = Path.Combine(AppContext.BaseDirectory, "Voices");

            Assert.Contains("2 written, 0 already present", Start());
            foreach (string name in new[] { "placeholder-voice.onnx", "placeholder-voice.onnx.json" })
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(embedded, name)), File.ReadAllBytes(Path.Combine(voices, name)));
            }

            // A second run finds both files with matching lengths and rewrites neither.
            Assert.Contains("0 written, 2 already present", Start());

            File.WriteAllText(model, "another length");
            // The model now differs in length and is read-only; the next run must still replace
            // it, while the unchanged json counts as present.
            File.SetAttributes(model, FileAttributes.ReadOnly);
            Assert.Contains("1 written, 1 already present", Start());
            Assert.Equal(File.ReadAllBytes(Path.Combine(embedded, "placeholder-voice.onnx")), File.ReadAllBytes(model));
        }
    }
}
