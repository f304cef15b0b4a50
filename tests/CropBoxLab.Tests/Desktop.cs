/*
 * Shared helpers for the tests that need real tools or a real window. Test clips are made once by
 * ffmpeg into a temp folder and reused by name. Code that touches WinForms runs on a fresh STA
 * thread, and any exception it throws is rethrown on the test's thread. Reflection reads private
 * fields and calls non-public methods, so the tests can drive MainForm's controls and handlers
 * directly. Tool paths go into the saved settings before the form is built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TinyVideoCropperLab.Tests
{
    // Clips made with Debian's ffmpeg, and MainForm run as the program runs it, on one STA thread under Xvfb.
    internal static class Desktop
    {
        public const string Ffmpeg = "/usr/bin/ffmpeg";
        public const string Ffprobe = "/usr/bin/ffprobe";
        /// <summary>
        /// One folder under the temp path holds every generated clip and test output, so it is
        /// shared between runs and between test classes.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "CropBoxLabTests");
        /// <summary>
        /// Serialises Clip so two tests asking for the same name at once cannot both run ffmpeg on
        /// one path.
        /// </summary>
        private static readonly object ClipLock = new object();

        public static string TwoSeconds
        {
            // Two seconds of a 320x240, 25 fps test pattern with a sine tone, in yuv420p.
            get { return Clip("two.mp4", "-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine -t 2 -pix_fmt yuv420p"); }
        }

        public static string FourSeconds
        {
            get { return Clip("four.mp4", "-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine -t 4 -pix_fmt yuv420p"); }
        }

        /// <summary>
        /// Creates the clip only when the file is missing. A file left by an earlier run is
        /// returned as it is, so changing the arguments for an existing name has no effect until
        /// the folder is cleared.
        /// </summary>
        public static string Clip(string name, string arguments)
        {
            lock (ClipLock)
            {
                string path = Path.Combine(Folder, name);
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Folder);
                    // "-v error" limits ffmpeg's output to errors and "-y" overwrites. The path is
                    // quoted so that a temp folder with spaces still works.
                    ProcessStartInfo info = new ProcessStartInfo(Ffmpeg, "-v error -y " + arguments + " \"" + path + "\"");
                    info.UseShellExecute = false;
                    using (Process process = Process.Start(info))
                    {
                        process.WaitForExit();
                        // A failed encode fails whichever test first asked for the clip.
                        Assert.Equal(0, process.ExitCode);
                    }
                }
                return path;
            }
        }

        public static void WithForm(string videoPath, Action<MainForm> action)
        {
            // The settings are saved before the form exists, so MainForm reads these tool paths
            // when it opens the video passed on its command line.
            RegistrySettings settings = new RegistrySettings();
            settings.FfmpegPath = Ffmpeg;
            settings.FfprobePath = Ffprobe;
            settings.Save();
            OnUiThread(delegate
            {
                using (MainForm form = new MainForm(new string[] { videoPath }))
                {
                    form.Show();
                    // Processes the messages queued by Show before the test touches the controls.
                    Application.DoEvents();
                    action(form);
                }
            });
        }

        /// <summary>
        /// WinForms controls need an STA thread. The caller blocks on Join until the action ends,
        /// so the helper behaves like a plain synchronous call.
        /// </summary>
        public static void OnUiThread(ThreadStart action)
        {
            Exception failure = null;
            Thread thread = new Thread(delegate()
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace, so an
                // assertion that fails inside the delegate is reported as the test's own failure.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        public static T Get<T>(object owner, string field)
        {
            // Only instance fields that are not public and that the runtime type can see are
            // looked up. An unknown name makes GetField return null, and the call then throws.
            return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public static object Call(object owner, string method, params object[] args)
        {
            // GetMethod is looked up by name alone, so a method with overloads under that name
            // throws rather than picking one.
            return owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
        }

        public static void Drag(Control control, int fromX, int fromY, int toX, int toY)
        {
            // A drag is a press, a single move straight to the target and a release, all with the
            // left button. The click counts are 1, 0 and 1.
            Call(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, fromX, fromY, 0));
            Call(control, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, toX, toY, 0));
            Call(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, toX, toY, 0));
        }
    }

    /// <summary>
    /// Test classes in the "Desktop" collection run one after another and share a single
    /// UserSettingsGuard. The guard is created before the first of them and disposed after the
    /// last.
    /// </summary>
    [CollectionDefinition("Desktop")]
    public sealed class DesktopCollection : ICollectionFixture<UserSettingsGuard>
    {
    }

    // Loads the user's own settings before the desktop tests and saves them back afterwards.
    public sealed class UserSettingsGuard : IDisposable
    {
        /// <summary>
        /// Captured when the fixture is constructed, that is, before any desktop test saves
        /// settings of its own.
        /// </summary>
        private readonly RegistrySettings saved = RegistrySettings.Load();

        public void Dispose()
        {
            saved.Save();
        }
    }
}
