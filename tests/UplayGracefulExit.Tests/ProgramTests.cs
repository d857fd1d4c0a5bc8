/*
 * Runs the built program under Mono against a temporary folder per test, and steers its registry,
 * data folder and window lookups there through environment variables. Each test seeds settings
 * files or starts the upc helper from stubs, then calls Run. Run writes the registry value naming
 * the log folder, starts the program, runs an optional action while it works, and waits up to 60
 * seconds. It returns the exit code and the log text. Tests check exit codes, the rewritten files
 * and the order of log lines found with IndexOf. Dispose kills any upc still alive and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace UplayGracefulExit.Tests
{
    // Starts the built exe under Mono with the stand-ins of stubs/, each test in its own folders.
    // One class, so the tests run one at a time: the program sees every upc on the machine.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Computed once for the class and shared by all tests; the exe path in Run and the helper
        /// path in StartUpc are both built from it.
        /// </summary>
        static readonly string Root = FindRoot();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
        /// removes it afterwards.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("uplay-exit-").FullName;
        Process upc;

        string Settings => Path.Combine(dir, @"xdg\Ubisoft Game Launcher\settings.yaml");
        string UserFile => Path.Combine(dir, @"xdg\Ubisoft Game Launcher\user.dat");
        string WindowDir => Path.Combine(dir, "windows");
        /// <summary>
        /// The helper's window shows up as this file: StartUpc waits for it to appear, and a test
        /// checks that it is gone to know the window was closed.
        /// </summary>
        string Window => Path.Combine(WindowDir, "uplay_start");

        static string FindRoot()
        {
            string root = AppContext.BaseDirectory;
            // Walks up one parent at a time from the test binary folder until it reaches the first
            // ancestor that holds stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            return root;
        }

        void StartUpc(params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(Root, "stubs", "upc"), args);
            // Both the helper and the program get the same WindowDir, so they see the same window
            // files.
            start.Environment["USER32_STUB_DIR"] = WindowDir;
            upc = Process.Start(start);
            // Only calls that pass a window title as the second argument wait for the window file;
            // SpinUntil gives false after 5 seconds and the assert fails.
            if (args.Length > 1)
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Window), 5000));
        }

        (int code, string log) Run(string mode = null, bool logPathInRegistry = true, Action whileRunning = null)
        {
            // Used only when no registry value is written. On a Unix host this string is not
            // rooted, so the log is read from beneath dir, which is the program's working
            // directory.
            string logFolder = @"C:\ProgramData\NVIDIA Corporation\Onboarding";
            if (logPathInRegistry)
            {
                logFolder = Path.Combine(dir, "logs");
                // Folder layout and values.xml in the form that Mono's registry reads below
                // MONO_REGISTRY_PATH.
                string key = Path.Combine(dir, "registry", "LocalMachine", "software", "nvidia corporation", "global", "nimbus");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"),
                    "<values><value name=\"OnboardingLogPath\" type=\"string\">" + logFolder + "</value></values>");
            }
            var start = new ProcessStartInfo("mono") { WorkingDirectory = dir };
            start.ArgumentList.Add(Path.Combine(Root, "src", "UplayGracefulExit", "UplayGracefulExit", "UplayGracefulExit", "bin", "Debug", "net48", "UplayGracefulExit.exe"));
            if (mode != null)
                start.ArgumentList.Add(mode);
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            start.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "xdg");
            start.Environment["USER32_STUB_DIR"] = WindowDir;
            // Native libraries the program loads are looked up in stubs first.
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
            using (Process program = Process.Start(start))
            {
                // Runs after the program has started and before the wait, so a test can change the
                // machine state while the program is monitoring.
                whileRunning?.Invoke();
                Assert.True(program.WaitForExit(60000));
                // ExitCode is read only after WaitForExit has returned true.
                return (program.ExitCode, File.ReadAllText(Path.Combine(dir, logFolder + @"\automated_exit.log")));
            }
        }

        public void Dispose()
        {
            if (upc != null)
            {
                if (!upc.HasExited)
                    upc.Kill();
                // Waits for the killed helper to exit before its handle is disposed and the folder
                // is deleted recursively.
                upc.WaitForExit();
                upc.Dispose();
            }
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The cases cover LF endings, CRLF endings and a file with no final newline; only the
        /// value is expected to change, and the line endings must stay the same.
        /// </summary>
        [Theory]
        [InlineData("language: en\nremember: true\nuser: someone\n", "language: en\nremember: false\nuser: someone\n")]
        [InlineData("language: en\r\nremember: true\r\n", "language: en\r\nremember: false\r\n")]
        [InlineData("language: en\nremember: true", "language: en\nremember: false")]
        public void ForgetUserDisablesRememberAndDeletesUserFile(string settings, string expected)
        {
            File.WriteAllText(Settings, settings);
            File.WriteAllText(UserFile, "account");

            var (code, log) = Run("forget_user");

            Assert.Equal(0, code);
            Assert.Equal(expected, File.ReadAllText(Settings));
            Assert.False(File.Exists(UserFile));
            Assert.EndsWith("Complete!", log.TrimEnd());
        }

        [Fact]
        public void ForgetUserExitsWith6WhenRememberCannotBeSwitchedOff()
        {
            // A trailing comment after the value makes the program exit with code 6 and leave the
            // file byte for byte unchanged.
            File.WriteAllText(Settings, "language: en\nremember: true # stay signed in\n");

            var (code, log) = Run("forget_user");

            Assert.Equal(6, code);
            Assert.Equal("language: en\nremember: true # stay signed in\n", File.ReadAllText(Settings));
            Assert.Contains("Failed to disable the 'remember' option", log);
        }

        [Fact]
        public void ForgetUserClosesLoginWindowAndKillsUplay()
        {
            StartUpc("0", "Uplay");

            var (code, log) = Run("forget_user");

            Assert.Equal(0, code);
            Assert.Contains("Uplay login window detected. Closing with WM_CLOSE message...", log);
            Assert.False(File.Exists(Window));
            Assert.Contains("Uplay terminated.", log);
            Assert.True(upc.WaitForExit(5000));
        }

        [Theory]
        [InlineData("close")]
        [InlineData("ignore-close")]
        public void MonitoringClosesIdleLoginWindowThenTerminatesUplay(string onClose)
        {
            // With close the helper's window closes when asked, and with ignore-close it does not;
            // either way the program must terminate the helper after five idle seconds.
            StartUpc("0", "Uplay login", onClose);

            var (code, log) = Run();

            Assert.Equal(0, code);
            int closing = log.IndexOf("Closing uplay_start titled [Uplay login] with WM_CLOSE message...");
            Assert.True(log.IndexOf("upc.exe idle for 5 sec") < closing);
            Assert.DoesNotContain("upc.exe idle for 6 sec", log);
            Assert.True(closing < log.IndexOf("Uplay terminated."));
            string[] lines = log.TrimEnd().Split('\n');
            Assert.EndsWith("- Uplay quit!", lines[lines.Length - 2]);
            Assert.EndsWith("- Complete!", lines[lines.Length - 1]);
            Assert.True(upc.WaitForExit(5000));
        }

        [Fact]
        public void MonitoringTerminatesUplayAfterTenIdleSeconds()
        {
            StartUpc("2");

            var (code, log) = Run();

            Assert.Contains("upc.exe idle for 0 sec", log);
            // The forced termination must come after the ten-second idle line and before any
            // eleven-second line.
            Assert.True(log.IndexOf("upc.exe idle for 10 sec") < log.IndexOf("Terminating Uplay forcefully..."));
            Assert.DoesNotContain("upc.exe idle for 11 sec", log);
            Assert.Contains("Uplay terminated.", log);
            Assert.True(upc.WaitForExit(5000));
        }

        [Fact]
        public void MonitoringWaitsForUplayToQuitOnItsOwn()
        {
            StartUpc("0");

            // Reads the log from the default folder. The action kills the helper after 2 seconds,
            // so the program sees it quit without terminating it.
            var (code, log) = Run(logPathInRegistry: false, whileRunning: () =>
            {
                Thread.Sleep(2000);
                upc.Kill();
            });

            Assert.Contains("Uplay is running...", log);
            Assert.Contains("Uplay quit!", log);
            Assert.DoesNotContain("Terminating", log);
        }
    }
}
