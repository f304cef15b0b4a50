/*
 * Unpacks the ffmpeg and ffprobe executables embedded as manifest resources into a per-user local
 * application data folder named after the assembly version, so each build gets its own copy.
 * TryExtract checks that both resources exist and then runs ExtractIfNeeded for each one.
 * ExtractIfNeeded writes through a temporary file that is then moved into place.
 */
using System;
using System.IO;
using System.Reflection;

namespace TinyVideoCropperLab
{
    public static class EmbeddedTools
    {
        private const string FfmpegResourceName = "CropBoxLab.Resources.ffmpeg.exe";
        private const string FfprobeResourceName = "CropBoxLab.Resources.ffprobe.exe";

        public static bool TryExtract(out string ffmpegPath, out string ffprobePath, out string error)
        {
            ffmpegPath = string.Empty;
            ffprobePath = string.Empty;
            error = string.Empty;

            Assembly assembly = Assembly.GetExecutingAssembly();
            // Both resources must be present before anything is written; if either is missing, the
            // out paths stay empty and no folder is created.
            if (!HasResource(assembly, FfmpegResourceName) || !HasResource(assembly, FfprobeResourceName))
            {
                error = "Embedded FFmpeg resources were not found.";
                return false;
            }

            try
            {
                string root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CropBox Lab",
                    "tools",
                    assembly.GetName().Version.ToString());
                Directory.CreateDirectory(root);

                ffmpegPath = Path.Combine(root, "ffmpeg.exe");
                ffprobePath = Path.Combine(root, "ffprobe.exe");
                ExtractIfNeeded(assembly, FfmpegResourceName, ffmpegPath);
                ExtractIfNeeded(assembly, FfprobeResourceName, ffprobePath);
                // Success requires both files to exist after extraction, not just the absence of
                // an exception.
                return File.Exists(ffmpegPath) && File.Exists(ffprobePath);
            }
            catch (Exception ex)
            {
                error = "Unable to extract embedded FFmpeg tools: " + ex.Message;
                // Paths are cleared on failure, so a caller gets no paths from a failed
                // extraction.
                ffmpegPath = string.Empty;
                ffprobePath = string.Empty;
                return false;
            }
        }

        private static bool HasResource(Assembly assembly, string resourceName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                return stream != null;
            }
        }

        private static void ExtractIfNeeded(Assembly assembly, string resourceName, string targetPath)
        {
            using (Stream resource = assembly.GetManifestResourceStream(resourceName))
            {
                if (resource == null)
                {
                    throw new InvalidOperationException("Missing resource: " + resourceName);
                }

                // A file already at the target with the same byte length as the resource is reused
                // without being rewritten.
                if (File.Exists(targetPath))
                {
                    FileInfo existing = new FileInfo(targetPath);
                    if (existing.Length == resource.Length)
                    {
                        return;
                    }
                }

                // The copy goes to a .tmp sibling in 1 MB chunks, and only the finished copy
                // replaces the target, so an interrupted copy leaves no partial executable at the
                // final path.
                string tempPath = targetPath + ".tmp";
                using (FileStream output = File.Open(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[1048576];
                    int read;
                    while ((read = resource.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                    }
                }

                // File.Move throws if the destination exists, so the old file is deleted first.
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
                File.Move(tempPath, targetPath);
            }
        }
    }
}
