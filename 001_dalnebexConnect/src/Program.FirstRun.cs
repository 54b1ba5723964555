using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using dalnebex.Connect.Core;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>
        /// Before the host starts: when an OLDER portable copy is installed, offers to replace it with this one and
        /// hands over to it. Returns the exit code when the installed copy took over, null to go on with this one.
        /// </summary>
        internal static int? OfferInstallUpgrade(string[] args, TextWriter output, Func<string, bool> ask,
            string? currentExePath = null, Version? runningVersion = null, string? localAppData = null,
            Func<ProcessStartInfo, Process?>? start = null)
        {
            // Each optional parameter falls back to the real process, version and folders. A null
            // plan means nothing older is installed.
            var offer = InstallUpgradePlan.For(currentExePath ?? Environment.ProcessPath, runningVersion ?? typeof(Program).Assembly.GetName().Version,
                localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), InstalledVersionOf);
            // No plan or a "no" answer both continue with this copy.
            if (offer is null || !ask(InstallUpgradePlan.Question(offer)))
                return null;
            try
            {
                File.Copy(offer.RunningExePath, offer.InstallPath, overwrite: true);
                // Shortcuts are written through a Windows COM object, so elsewhere only the file
                // copy happens.
                if (OperatingSystem.IsWindows())
                    WriteShortcut(offer.ShortcutPath, offer.InstallPath, string.Empty, Path.GetDirectoryName(offer.InstallPath)!);
                var info = new ProcessStartInfo(offer.InstallPath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(offer.InstallPath)! };
                // The installed copy receives the same arguments this process got.
                foreach (var argument in args) info.ArgumentList.Add(argument);
                (start ?? Process.Start)(info)?.Dispose();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                output.WriteLine(InstallUpgradePlan.FailedText(offer, exception.Message));
                return null;
            }
            output.WriteLine(InstallUpgradePlan.ReplacedText(offer));
            // Exit code 0 tells the caller to stop, since the installed copy has taken over.
            return 0;
        }

        /// <summary>
        /// Once the server is up, on the first start only: the welcome lines, the Start-menu entry offer (Windows),
        /// then <c>FirstRunCompleted</c> is kept in the configuration.
        /// </summary>
        internal static async Task ShowFirstRunAsync(WebApplication app, TextWriter output, Func<string, bool> ask)
        {
            var store = app.Services.GetRequiredService<ConfigStore>();
            // The flag is set at the end, so every start until then shows the welcome again.
            if (store.Config.FirstRunCompleted)
                return;
            var offer = FirstRunOffer(app);
            output.WriteLine(FirstRunPlan.WelcomeText(offer));
            // The Start menu exists on Windows only.
            if (offer.ShouldOfferShortcut && OperatingSystem.IsWindows() && ask(FirstRunPlan.ShortcutQuestion(offer)))
            {
                // The target is chosen before the copy, so the shortcut points at the installed
                // path only when a copy is made.
                var target = offer.NeedsCopy ? offer.InstallPath : offer.CurrentExePath;
                if (offer.NeedsCopy)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(offer.InstallPath)!);
                    File.Copy(offer.CurrentExePath, offer.InstallPath, overwrite: true);
                }
                WriteShortcut(offer.ShortcutPath, target, FirstRunPlan.ShortcutArguments(offer), FirstRunPlan.ShortcutWorkingDirectory(offer));
                output.WriteLine(FirstRunPlan.CreatedText(offer));
            }
            // The flag is saved even when the shortcut is declined or not offered, so the question
            // is asked once. If the copy or the shortcut throws, the flag stays unset and the next
            // start asks again.
            await store.UpdateSettingsAsync(config => config.FirstRunCompleted = true);
        }

        /// <summary>The welcome of this start (also shown again from the tray's "Show welcome window").</summary>
        internal static FirstRunOffer FirstRunOffer(WebApplication app)
        {
            var web = app.Services.GetRequiredService<WebRuntimeInfo>();
            // A null process path is passed on as an empty string.
            return FirstRunPlan.For(Environment.ProcessPath ?? string.Empty,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), web.Layout.DataRoot, web.ViewerUrl, web.WorkspaceRoot);
        }

        /// <summary>A yes/no question on the console; no answer (no console input) is no.</summary>
        internal static bool AskOnConsole(string question)
        {
            // Without an interactive console, the answer is "no" without blocking on input.
            if (Console.IsInputRedirected || !Environment.UserInteractive)
                return false;
            Console.WriteLine(question);
            Console.Write("[y/N] ");
            // Any answer starting with y or Y counts as yes. End of input, where ReadLine returns
            // null, is no.
            return Console.ReadLine()?.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>The file version of an installed copy; null when there is none or it cannot be read.</summary>
        private static Version? InstalledVersionOf(string path)
        {
            if (!File.Exists(path))
                return null;
            try
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                return info.FileMajorPart + info.FileMinorPart + info.FileBuildPart + info.FilePrivatePart == 0 ? null
                    : new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>Writes a Windows .lnk through the shell's COM object.</summary>
        private static void WriteShortcut(string path, string target, string arguments, string workingDirectory)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Both callers reach this only on Windows, where the WScript.Shell ProgID is looked
            // up.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            var link = shell.CreateShortcut(path);
            link.TargetPath = target;
            link.Arguments = arguments;
            link.WorkingDirectory = workingDirectory;
            link.Save();
        }
    }
}
