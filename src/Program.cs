/*
 * Runs as a console companion that opens an app service connection back to its own package and
 * carries out the single command each incoming message names. Main starts the connection setup,
 * then blocks on a shared event that a failed open, the service closing or a "Quit" request sets.
 * The commands start or stop one OpenVPN child process, held in a static field, and turn the IPv6
 * binding on or off for every network adapter through PowerShell. Starting OpenVPN finds a profile
 * file in the package's local state folder and installs a TAP adapter first if none matches.
 */
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using System;
using System.Threading;
using Windows.Foundation;
using System.Threading.Tasks;
using Windows.Foundation.Collections;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Launcher
{
    class Program
    {
        /// <summary>
        /// Assigned by ThreadProc and kept in a static so the connection and its event handlers
        /// stay alive for the process's lifetime.
        /// </summary>
        public static AppServiceConnection connection = null;

        /// <summary>
        /// Matched against each interface's Description, together with the interface type below,
        /// when checking for an installed adapter.
        /// </summary>
        private static string tapAdapterName = "TAP-Windows Adapter V9";

        private const NetworkInterfaceType PropVirtualInterfaceType = (NetworkInterfaceType)53;

        /// <summary>
        /// The single OpenVPN process shared by runOpenVPN and killProcess; null when none has been
        /// started or after a successful kill.
        /// </summary>
        private static Process openVpnProcess = null;

        static async Task Main(string[] args)
        {
            await Console.Out.WriteLineAsync("Starting thread");
            await Task.Run(ThreadProc);
            await Console.Out.WriteLineAsync("Waiting for exit");
            // Blocks until _exitEvent is set, which keeps the process alive to receive requests
            // after ThreadProc has returned.
            await WaitForExitAsync();
        }

        private static async Task WaitForExitAsync()
        {
            await Task.Run( () => {
                _exitEvent.Wait();
            });
        }

        /// <summary>
        /// Main's Task.Run returns once this reaches its first await, and Main then blocks on
        /// _exitEvent. As async void, an exception in OpenAsync is not seen by Main.
        /// </summary>
        private static async void ThreadProc()
        {
            connection = new AppServiceConnection();
            connection.AppServiceName = "CommunicationService";
            connection.PackageFamilyName = Windows.ApplicationModel.Package.Current.Id.FamilyName;
            connection.RequestReceived += Connection_RequestReceived;

            _ = await BackgroundExecutionManager.RequestAccessAsync();

            // Handlers are attached before the open so no request is missed; ServiceClosed is
            // attached only after a successful open, and a failed open releases Main at once.
            if (await connection.OpenAsync() != AppServiceConnectionStatus.Success)
            {
                _exitEvent.Set();
                return;
            }
            connection.ServiceClosed += Connection_ServiceClosed;
        }

        /// <summary>
        /// Set from three places (failed open, ServiceClosed, a "Quit" request); Main waits on it,
        /// and once set it stays set.
        /// </summary>
        private static ManualResetEventSlim _exitEvent = new ManualResetEventSlim(false);

        private static void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            _exitEvent.Set();
        }

        private static void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // Only the first key/value pair of the message is read; an empty message makes First
            // throw inside the handler.
            var data = args.Request.Message.First();
            string key = data.Key;
            string value = data.Value.ToString();

            Console.WriteLine($"{key} - {value}");

            if (key == "request")
            {
                // "Quit" stops OpenVPN and answers true whatever killProcess returned. The
                // response send is not awaited, so exit is signalled straight after starting it.
                if (value == "Quit")
                {
                    killProcess();
                    args.Request.SendResponseAsync(new ValueSet { { "response", true } }).Completed += delegate { };
                    _exitEvent.Set();
                    return;
                }

                // Each command handler reports success as a bool that is sent back under
                // "response"; an unknown value throws here, so no response is sent for it.
                bool response = value switch
                {
                    "Kill" => killProcess(),
                    "OpenVPN" => runOpenVPN(),
                    "Enable" => enableIpv6(),
                    "Disable" => disableIpv6(),
                    _ => throw new SwitchExpressionException(value),
                };

                Console.WriteLine($"RESPONSE {response}");

                args.Request.SendResponseAsync(new ValueSet { { "response", response } }).Completed += delegate { };
            }
        }

        private static bool killProcess()
        {
            try
            {
                // With no process, the null-conditional calls do nothing and the method still
                // returns true. If Kill throws, the method returns false and the field keeps its
                // reference.
                openVpnProcess?.Kill();
                openVpnProcess?.Dispose();
                openVpnProcess = null;
                return true;
            }
            catch (Exception ex)
            {

                return false;
            }
        }

        private static bool enableIpv6()
        {
            try
            {

                // Runs PowerShell to enable the ms_tcpip6 binding on every adapter that
                // Get-NetAdapter lists. It returns true as soon as the process starts; the
                // cmdlets' outcome and the exit code are never read.
                string command = "-Command \"Get-NetAdapter | foreach { Enable-NetAdapterBinding -InterfaceAlias $_.Name -ComponentID ms_tcpip6 }\"";

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = getPowershellPath();
                startInfo.Arguments = command;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.CreateNoWindow = true;

                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private static bool disableIpv6()
        {
            try
            {
                // Same as enableIpv6 but with Disable-NetAdapterBinding; true again means only
                // that PowerShell started.
                string command = "-Command \"Get-NetAdapter | foreach { Disable-NetAdapterBinding -InterfaceAlias $_.Name -ComponentID ms_tcpip6 }\"";

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = getPowershellPath();
                startInfo.Arguments = command;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.CreateNoWindow = true;

                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();

                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private static bool runOpenVPN()
        {
            try
            {
                // Stops any earlier OpenVPN so only one runs; errors here are ignored and the
                // launch is still attempted.
                openVpnProcess?.Kill();
                openVpnProcess = null;
            }
            catch (Exception ex)
            {
            }

            try
            {
                DirectoryInfo userLocal = new DirectoryInfo(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).FullName + "\\Local");
                DirectoryInfo packages = userLocal.GetDirectories().FirstOrDefault(x => x.FullName.ToLower().Contains("packages"));
                DirectoryInfo[] packageFolders = packages.GetDirectories();

                var appFolders = packageFolders.Where(x => x.FullName.Contains("SoldaZo")).ToList();
                // Of the package folders whose path contains the fixed marker, the one written
                // most recently is picked. Last throws when none match, which the catch turns into
                // false.
                var latestFolder = appFolders.OrderBy(x => x.LastWriteTime).Last();

                if (latestFolder == null)
                {
                    return false;
                }

                Console.WriteLine(latestFolder);

                var localState = $"{latestFolder}\\LocalState";
                DirectoryInfo localStateDir = new DirectoryInfo(localState);
                var localStateEntries = localStateDir.GetFileSystemInfos();
                // The profile must be named exactly "profile.ovpn" and sit directly in LocalState.
                var vpnFile = localStateEntries.FirstOrDefault(x => x.Name == "profile.ovpn");

                if (vpnFile == null)
                {
                    return false;
                }

                var currentPath = vpnFile.FullName;
                Console.WriteLine(currentPath);

                // The adapter is installed only when none is detected, and a failed install stops
                // the launch.
                if (!isTapAdapterInstalled())
                {
                    if (!createTapAdapter())
                    {
                        return false;
                    }
                }

                var architecturePrefix = getArchitecturePrefix();

                var cfgPath = "--config \"" + currentPath + "\"";
                // Opens OpenVPN's management interface on local port 1357. Passwords are requested
                // through it rather than on the console, and failed authentication is not retried
                // interactively.
                var managementParam = " --management 127.0.0.1 1357";
                var signalParam = " --management-signal";
                var passwordParam = " --management-query-passwords";
                var retryParam = " --auth-retry nointeract";
                var parameters = cfgPath + managementParam + signalParam + passwordParam + retryParam;

                // Relative path chosen by process architecture; with an unmatched architecture the
                // prefix is null, which interpolates as empty text.
                var openVpnPath = @$"OpenVPN\{architecturePrefix}\openvpn.exe";

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = openVpnPath;
                startInfo.Arguments = parameters;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = false;
                startInfo.Verb = "runas";
                startInfo.CreateNoWindow = true;

                openVpnProcess = new Process();
                openVpnProcess.StartInfo = startInfo;
                openVpnProcess.Start();

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Prints each redirected output line; Data is null at end of stream.
        /// </summary>
        private static void OutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            Console.WriteLine(outLine.Data);
        }

        private static string getPowershellPath()
        {
            // A fixed absolute path, used by both IPv6 commands.
            return @"C:\Windows\system32\WindowsPowerShell\v1.0\powershell.exe";
        }

        private static bool isTapAdapterInstalled() {
            try
            {
                // Both the interface type and the description must match. A failure while
                // enumerating interfaces counts as not installed, which leads to an install
                // attempt.
                return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.NetworkInterfaceType == PropVirtualInterfaceType && x.Description == tapAdapterName) != null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }

        private static bool createTapAdapter()
        {
            // Runs tapinstall from BaseDirectory\OpenVPN\<arch>, so the inf path driver\Win10 or
            // driver\Win11 resolves inside that folder. The call blocks until the installer exits,
            // and only exit code 0 counts as success. A start failure throws to runOpenVPN's
            // catch.
            var architecturePrefix = getArchitecturePrefix();
            var winVersion = getWinVersion();
            ProcessStartInfo startInfo;

            startInfo = new ProcessStartInfo();
            startInfo.FileName = @$"OpenVPN\{architecturePrefix}\tapinstall.exe";
            startInfo.Arguments = @$"install driver\{winVersion}\OemVista.inf tap0901";
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + @$"\OpenVPN\{architecturePrefix}";
            using Process proc = new Process { StartInfo = startInfo };
            proc.Start();

            proc.WaitForExit();

            return proc.ExitCode == 0;
        }

        private static string getArchitecturePrefix()
        {
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X86 => "x86",
                Architecture.X64 => "x64",
                Architecture.Arm64 => "arm64",
                _ => null
            };
        }

        private static string getWinVersion()
        {
            // Build numbers below 22000 pick the Win10 driver folder, e.g. 19045 gives "Win10" and
            // 22631 gives "Win11".
            var version = Environment.OSVersion.Version.Build;

            if (version < 22000)
            {
                // WIN10
                return "Win10";
            }
            else
            {
                // WIN11
                return "Win11";
            }
        }
    }
}
