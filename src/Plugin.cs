/*
 * Runs once when BepInEx loads the plugin. It finds a folder with a fixed name in or near the
 * plugin's own directory, moves every file from a nested subfolder up into that folder, and then
 * writes the voice files embedded in the assembly into a voices folder beneath it. Awake stores
 * the logger in the shared static Log before any other method runs. Run then calls the move step
 * and the extraction step in that order. Each step has its own try block, so a failure in one
 * still lets the other run.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;

namespace TTSCompanyFix
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]

    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "syrinia.0ttscompanyfix";

        public const string PluginName = "0TTSCompanyFix";

        public const string PluginVersion = "1.2.0";



        private const string TargetFolderName = "SyriNia-TTSCompanyFix";

        private const string SubFolderName = "mirimex-lab-TTSCompanyFix";

        private const string VoicesFolderName = "TTS-Company-Voices";

        /// <summary>
        /// Only manifest resources whose names start with this prefix are treated as voice files.
        /// The rest of the name becomes the output file name.
        /// </summary>
        private const string EmbeddedVoicesPrefix = "Voices.";



        /// <summary>
        /// Every static method logs through this field, so it must be set in Awake before Run is
        /// called.
        /// </summary>
        internal static ManualLogSource Log;



        private void Awake()
        {
            Log = Logger;
            // A catch-all here stops any exception from escaping Awake. Errors from the folder
            // search also land here.
            try
            {
                Run();
            }
            catch (Exception ex)
            {
                Log.LogError("0TTSCompanyFix failed: " + ex);
            }
        }

        private static void Run()
        {
            string dllPath = Assembly.GetExecutingAssembly().Location;
            string dllDir = Path.GetDirectoryName(dllPath);

            // A null result means no matching folder was found at any level. In that case nothing
            // is moved or written.
            string targetDir = FindAncestor(dllDir, TargetFolderName);
            if (targetDir == null)
            {
                Log.LogWarning("Could not find '" + TargetFolderName + "' in or above '" + dllDir + "'.");
                return;
            }

            try
            {
                MoveSubfolderContents(dllPath, targetDir);
            }
            catch (Exception ex)
            {
                Log.LogError("Moving files failed: " + ex);
            }

            try
            {
                ExtractEmbeddedVoices(targetDir);
            }
            catch (Exception ex)
            {
                Log.LogError("Extracting voice files failed: " + ex);
            }
        }

        private static void MoveSubfolderContents(string dllPath, string targetDir)
        {
            string subDir = Path.Combine(targetDir, SubFolderName);
            if (!Directory.Exists(subDir))
            {
                Log.LogWarning("Subfolder '" + SubFolderName + "' not found in '" + targetDir + "'.");
                return;
            }

            int moved = 0;
            int failed = 0;

            foreach (string src in Directory.GetFiles(subDir, "*", SearchOption.AllDirectories))
            {
                // The plugin's own DLL is skipped when it sits inside the subfolder, so the
                // assembly that is running stays where it was loaded from.
                if (string.Equals(src, dllPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // This keeps the nested structure one level up. For example, subDir "C:\A\sub" and
                // src "C:\A\sub\x\y.ogg" give "x\y.ogg", so dest is "C:\A\x\y.ogg".
                string relative = src.Substring(subDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string dest = Path.Combine(targetDir, relative);

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));

                    // File.Move throws when the destination exists, so an existing file is deleted
                    // first. The moved file then replaces it.
                    if (File.Exists(dest))
                    {
                        File.Delete(dest);
                    }

                    File.Move(src, dest);
                    moved++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.LogWarning("Could not move '" + relative + "': " + ex.Message);
                }
            }

            Log.LogInfo("Moved " + moved + " file(s) from '" + SubFolderName + "' into '" + TargetFolderName + "'" +
                        (failed > 0 ? " (" + failed + " failed)." : "."));
        }

        private static void ExtractEmbeddedVoices(string targetDir)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string voicesDir = Path.Combine(targetDir, VoicesFolderName);

            int written = 0;
            int skipped = 0;
            int failed = 0;

            foreach (string fullName in assembly.GetManifestResourceNames())
            {
                if (!fullName.StartsWith(EmbeddedVoicesPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // Only the text after the prefix is kept, so "Voices.alpha.wav" becomes
                // "alpha.wav". All files go directly into voicesDir.
                string fileName = Path.GetFileName(fullName.Substring(EmbeddedVoicesPrefix.Length));
                if (string.IsNullOrEmpty(fileName))
                {
                    continue;
                }

                string dest = Path.Combine(voicesDir, fileName);

                try
                {
                    Directory.CreateDirectory(voicesDir);

                    using (Stream stream = assembly.GetManifestResourceStream(fullName))
                    {
                        if (stream == null)
                        {
                            throw new IOException("Embedded resource could not be opened.");
                        }

                        // A destination file of the same length counts as already present. Its
                        // contents are not compared.
                        if (File.Exists(dest) && new FileInfo(dest).Length == stream.Length)
                        {
                            skipped++;
                            continue;
                        }

                        if (File.Exists(dest))
                        {
                            // Resetting the attributes clears flags such as read-only, which would
                            // otherwise make the overwrite below fail.
                            File.SetAttributes(dest, FileAttributes.Normal);
                        }

                        // FileMode.Create truncates an existing file before the resource bytes are
                        // copied in.
                        using (FileStream output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            stream.CopyTo(output);
                        }
                    }

                    // This line is reached only after a real write, because the skip path exits
                    // through continue.
                    written++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.LogWarning("Could not write '" + fileName + "' to '" + VoicesFolderName + "': " + ex.Message);
                }
            }

            Log.LogInfo("'" + VoicesFolderName + "': " + written + " written, " + skipped + " already present" +
                        (failed > 0 ? ", " + failed + " failed." : "."));
        }

        /// <summary>
        /// At each level, this checks the current directory's own name, then the names of its
        /// direct children, then moves up to the parent. It returns the first match, or null once
        /// the root is passed. For example, starting at "C:\G\BepInEx\plugins\X", it checks X and
        /// X's children, then plugins and its children, and so on.
        /// </summary>
        private static string FindAncestor(string startDir, string folderName)
        {
            string current = startDir;
            while (!string.IsNullOrEmpty(current))
            {
                // Trailing separators are trimmed because Path.GetFileName returns an empty string
                // for a path that ends in one.
                if (string.Equals(Path.GetFileName(current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), folderName, StringComparison.OrdinalIgnoreCase))
                {
                    return current;
                }

                foreach (string child in Directory.GetDirectories(current))
                {
                    if (string.Equals(Path.GetFileName(child), folderName, StringComparison.OrdinalIgnoreCase))
                    {
                        return child;
                    }
                }

                DirectoryInfo parent = Directory.GetParent(current);
                if (parent == null)
                {
                    break;
                }

                current = parent.FullName;
            }

            return null;
        }
    }
}
