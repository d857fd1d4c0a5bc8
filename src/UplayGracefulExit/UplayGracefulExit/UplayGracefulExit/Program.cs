/*
 * Watches a launcher process named upc and ends it, then optionally clears its saved login. Main
 * picks the path from the first argument: "forget_user" calls PerformUplayExit at once and then
 * edits settings.yaml and deletes user.dat. Any other input runs a polling loop that closes the
 * process's start window once the process goes idle, or forces an exit.
 * GetNumberOfSubsequentIntervalsInactive samples CPU time over one second and returns a count of
 * consecutive idle seconds, which callers pass back in on the next call. Every step is appended
 * through Log to a file in LogPath, which is resolved once when the class is first used.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UplayGracefulExit
{
    class Program
    {

        /// <summary>
        /// Returns a zero handle when no window of the class exists, so callers compare ToInt64()
        /// with 0.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        extern static IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Window message that asks a window to close as if its close button were clicked.
        /// </summary>
        static UInt32 WM_CLOSE = 0x10;

        /// <summary>
        /// Called only to log the failure code after PostMessage returns 0.
        /// </summary>
        [DllImport("kernel32.dll")]
        extern public static UInt32 GetLastError();

        /// <summary>
        /// Copies at most nMaxCount-1 characters plus a terminating null and returns the number of
        /// characters copied.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern Int32 GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpWindowText, Int32 nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern Int32 GetWindowTextLength(IntPtr hWnd);

        /// <summary>
        /// Queues the message without waiting for it to be handled, so a nonzero result means only
        /// that it was posted, not that the window closed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern int PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// Runs GetLogPath once during type initialization, so the directory exists before the
        /// first Log call.
        /// </summary>
        private static string LogPath = GetLogPath();

        /// <summary>
        /// Reads the log directory from a local-machine registry value, using the 64-bit view on a
        /// 64-bit OS so that a 32-bit build still sees the native keys. A missing key, a missing
        /// value or an empty string falls back to the ProgramData folder, and any exception while
        /// reading falls back to a second fixed folder. An exception from CreateDirectory is not
        /// caught and would make type initialization fail.
        /// </summary>
        public static string GetLogPath()
        {
            object logPathValue = null;
            String logPath = null;

            try
            {
                RegistryKey registry_key;
                if (Environment.Is64BitOperatingSystem)
                {
                    registry_key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    registry_key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }

                string sub_key = @"SOFTWARE\NVIDIA Corporation\Global\Nimbus";
                // Opened read-only; returns null when the key is absent, which the next check
                // handles.
                RegistryKey log_path_key = registry_key.OpenSubKey(sub_key, false);

                if (log_path_key != null)
                {
                    logPathValue = log_path_key.GetValue("OnboardingLogPath");
                }

                if (logPathValue != null )
                {
                    logPath = logPathValue.ToString();
                }

                if (String.IsNullOrEmpty(logPath))
                {
                    logPath = @"C:\ProgramData\NVIDIA Corporation\Onboarding";
                }
            }
            catch
            {
                logPath = @"C:\Asgard\logs\AutoOnboarder";
            }

            System.IO.Directory.CreateDirectory(logPath);
            return logPath;
        }


        /// <summary>
        /// Extends the caller's run by one if the first upc process used no CPU time during a
        /// one-second sleep. It resets the run to 0 if the process used any CPU time, and returns
        /// -1 if no upc process exists or it exited during the sleep. For example, passing 4 after
        /// an idle second returns 5. On an exception the value passed in is returned unchanged, and
        /// each call blocks about one second.
        /// </summary>
        public static int GetNumberOfSubsequentIntervalsInactive(int cpu_inactive_counter)
        {
            try
            {
                Process[] localByName = Process.GetProcessesByName("upc");

                if (localByName.Length == 0)
                {
                    Program.Log("upc.exe dropped");
                    return -1;
                }

                // When several processes share the name, only the first one returned is sampled.
                TimeSpan prev = localByName[0].TotalProcessorTime;

                Thread.Sleep(1000);

                if (!localByName[0].HasExited)
                {
                    // Refresh clears the cached process data so that TotalProcessorTime gives a
                    // new reading instead of the value taken before the sleep.
                    localByName[0].Refresh();
                    TimeSpan diff = localByName[0].TotalProcessorTime - prev;
                    if (diff.TotalMilliseconds == 0.0)
                        cpu_inactive_counter++;
                    else
                        cpu_inactive_counter = 0;
                }
                else
                {
                    return -1;
                }

                Program.Log("upc.exe idle for " + cpu_inactive_counter.ToString() + " sec");

            }
            catch (Exception ex)
            {
                // Errors go to the console rather than the log file.
                Console.WriteLine("Exception: " + ex.Message);
            }
            return cpu_inactive_counter;
        }

        /// <summary>
        /// Adds one to the text length for the terminating null so that GetWindowText does not cut
        /// off the last character, then trims the builder to the count actually copied.
        /// </summary>
        static string GetWindowCaption(IntPtr hWnd)
        {
            Int32 length = GetWindowTextLength(hWnd) + 1;
            StringBuilder sb = new StringBuilder(length);

            // Get the window text.
            length = GetWindowText(hWnd, sb, length);

            // Convert to string.
            return sb.ToString(0, length);
        }

        public static bool IsProcessRunning(string pname)
        {
            Process[] processes = Process.GetProcessesByName(pname);

            if (processes.Length == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Kills every process with the name; an exception from Kill stops the loop and passes to
        /// the caller.
        /// </summary>
        public static void KillProcessByName(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process process in processes)
            {
                process.Kill();
            }


        }

        /// <summary>
        /// Opens, appends one timestamped line and closes the file on each call, with ReadWrite
        /// sharing so other readers are not blocked. On IOException the line is lost, and the file
        /// is created empty if it does not exist.
        /// </summary>
        public static void Log(string log_string) {
            string filename = LogPath + "\\automated_exit.log";
            try
            {
                using (StreamWriter fstream = new StreamWriter(new FileStream(filename, 
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite)))
                {
                    fstream.WriteLine(System.DateTime.Now.ToShortDateString() + " (" + System.DateTime.Now.ToLongTimeString() + ") - " + log_string);
                }
            } catch(IOException) {
                if(!File.Exists(filename))
                    File.Create(filename).Dispose();
            }
        }

        /// <summary>
        /// Returns 0, or 6 only when the replacement leaves "remember: true" in settings.yaml.
        /// </summary>
        static int Main(string[] args)
        {
            int ret = 0;
            bool remember = true;


            Log("Uplay Graceful Termination (v1.12)");
            Log("LOG_PATH: " + LogPath);
            Log("USERPROFILE: " + Environment.GetEnvironmentVariable("USERPROFILE"));

            // Only an exact, case-sensitive first argument "forget_user" takes the immediate-exit
            // and login clean-up path.
            if( args.Length > 0 && ( args[0] == "forget_user" ) )
            {
                Log("FORGET UPLAY USER: YES");
                remember = false;
                PerformUplayExit();
            }
            else
            {
                Log("FORGET UPLAY USER: NO");
                Log("Uplay should exit on its own. Starting monitoring loop...");

                bool second_chance = false;
                int cpu_idle_secs = 0;

                // Each pass lasts at least one second because of the sampling call at the bottom.
                // The loop ends when no upc process remains, when sampling returns -1, or after a
                // forced exit.
                while(IsProcessRunning("upc"))
                {
                    Log("Uplay is running...");

                    // A forced exit happens on the pass after WM_CLOSE was posted successfully, or
                    // when the outer counter reaches exactly 10; nine idle seconds followed by one
                    // busy second reset it to 0.
                    if ( second_chance || ( cpu_idle_secs == 10 ) )
                    {
                        PerformUplayExit();
                        break;
                    }


                    if (FindWindow("uplay_start", null).ToInt64() != 0)
                    {
                        Log("uplay_start window detected");
                        Log("Checking if upc.exe is idle...");

                        // A separate counter keeps idle seconds measured while the window is open
                        // out of cpu_idle_secs.
                        int window_idle_secs = 0;

                        while (true)
                        {
                            if (FindWindow("uplay_start", null).ToInt64() == 0)
                            {
                                Log("uplay_start window disappeared");
                                break;
                            }

                            window_idle_secs = GetNumberOfSubsequentIntervalsInactive(window_idle_secs);

                            if(window_idle_secs == -1)
                                break;

                            // The counter rises by one per call, so it cannot skip past 5.
                            if (window_idle_secs == 5)
                            {
                                Log("upc.exe stayed idle for more than 5 seconds");
                                Log("Finding and closing uplay_start window...");

                                // Looked up again because the window may have closed since the
                                // last check.
                                IntPtr hWnd = FindWindow("uplay_start", null);

                                if (hWnd.ToInt64() == 0)
                                {
                                    Log("uplay_start window disappeared on its own");
                                    break;
                                }

                                Log("Closing uplay_start titled [" + GetWindowCaption(hWnd) + "] with WM_CLOSE message...");

                                if( PostMessage(hWnd, WM_CLOSE, 0, 0) != 0)
                                {
                                    Log("OK");
                                    // If the process is still running, the next outer pass forces
                                    // an exit instead of waiting again.
                                    second_chance = true;
                                }
                                else
                                {
                                    Log("Error: " + GetLastError());
                                }

                                // Leaves the inner loop whether or not posting succeeded; after a
                                // failed post the outer loop keeps sampling.
                                break;
                            }

                        }
                    }

                    cpu_idle_secs = GetNumberOfSubsequentIntervalsInactive(cpu_idle_secs);

                    if(cpu_idle_secs == -1)
                        break;
                }

                Log("Uplay quit!");
            }

            // Runs only on the forget_user path, after the process has been dealt with.
            if (!remember)
            {

                Log("Finding and disabling 'remember' option in the platform config file...");

                string settings_path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Ubisoft Game Launcher\\settings.yaml";

                Log("Ubisoft Game Launcher config path: " + settings_path );

                if (System.IO.File.Exists(settings_path))
                {

                    string text = System.IO.File.ReadAllText(settings_path);
                    if (text.Contains("remember: true"))
                    {
                        Log("'remember' option is enabled in the config file");

                        // With Multiline and the lookahead, only "remember: true" at the end of a
                        // line, optionally before a carriage return, is replaced. An occurrence
                        // followed by other text stays, fails the check below and yields 6 without
                        // writing the file.
                        text = new Regex("remember: true(?=\r?$)", RegexOptions.Multiline).Replace(text, "remember: false");

                        if (!text.Contains("remember: true"))
                        {
                            System.IO.File.WriteAllText(settings_path, text);
                            Log("Disabled the 'remember' option in the config file");
                        }
                        else
                        {
                            Log("Failed to disable the 'remember' option in the config file");
                            ret = 6;
                        }
                    }
                    else
                    {
                        Log("'remember' option doesn't exist in the config file");
                    }

                }
                else
                {
                    Log("Config file doesn't exist!");
                }


                Log("Finding and removing remembered user account...");

                settings_path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Ubisoft Game Launcher\\user.dat";

                Log("Ubisoft Game Launcher user file path: " + settings_path);

                if (System.IO.File.Exists(settings_path))
                {
                    File.Delete(settings_path);
                    Log("User file with remembered account was deleted");
                }
                else
                {
                    Log("User file with remembered account doen't exist!");
                }

            }

            Log("Complete!");

            return ret;
        }


        /// <summary>
        /// Posts WM_CLOSE to the start window if it exists, waits one second, then kills any upc
        /// processes still running. Nothing waits after the kill, so the "terminated" line is
        /// logged without confirming that the process exited.
        /// </summary>
        public static void PerformUplayExit()
        {
            if (IsProcessRunning("upc"))
            {
                Log("Terminating Uplay forcefully...");
                IntPtr hWnd = FindWindow("uplay_start", null);
                if (hWnd.ToInt64() != 0) { 
                    Log("Uplay login window detected. Closing with WM_CLOSE message...");
                    PostMessage(hWnd, WM_CLOSE, 0, 0);
                }

                Log("Checking if Uplay is still running...");
                Thread.Sleep(1000);
                if (IsProcessRunning("upc"))
                {
                    Log("Uplay is still running. Terminating upc.exe...");
                    KillProcessByName("upc");
                }

                Log("Uplay terminated.");
            }
            else
            {
                Log("Uplay is not running.");
            }
        }
    }
}
