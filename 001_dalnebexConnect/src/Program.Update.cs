/*
 * Wires the self-update pipeline into the container and, at startup, hands a downloaded build to a
 * detached helper. The helper entry point recognizes the update-helper argument and runs the
 * helper with the job path; for any other command line it returns null and normal startup goes on.
 * Registration builds an environment from the process path and data root, a manifest client
 * factory and an executor over one named download client, a job store at the environment's job
 * path, the update service and a hosted recovery service. The handover reads that same job file,
 * copies the executable, records the staging details and starts the helper through the restart
 * coordinator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using dalnebex.Connect.Core;
using dalnebex.Connect.Update;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary><c>--update-helper &lt;job&gt;</c>: the detached helper that swaps in a staged build.</summary>
        internal static async Task<int?> RunUpdateHelperAsync(string[] args) =>
            args.Length > 0 && args[0] == UpdateHelper.Argument
                ? await UpdateHelper.RunAsync(args.Length > 1 ? args[1] : string.Empty)
                : null;

        /// <summary>
        /// binaryEmbeddedProject is always false here; the data root comes from configuration, and
        /// projectRoot is passed through as given, possibly null.
        /// </summary>
        internal static UpdateEnvironment CreateUpdateEnvironment(IConfiguration configuration, string? projectRoot) =>
            new(binaryEmbeddedProject: false, Environment.ProcessPath, PlatformPaths.ResolveDataRoot(configuration), projectRoot);

        /// <summary>Update status/apply, the executor that stages a verified build, and the recovery on start.</summary>
        private static void AddUpdates(IServiceCollection services, string? projectRoot)
        {
            // The manifest client and the executor's downloads share this one named client, so
            // settings for the Download name apply to both.
            services.AddHttpClient(UpdateHttpClients.Download);
            services.AddSingleton(sp => new UpdateOptions(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(sp => CreateUpdateEnvironment(sp.GetRequiredService<IConfiguration>(), projectRoot));
            services.AddSingleton(_ => ReleaseIdentity.FromAssembly(typeof(Program).Assembly));
            // Registered as a factory, so each call builds a new ManifestClient over a freshly
            // created HttpClient rather than one captured at startup.
            services.AddSingleton<Func<ManifestClient>>(sp => () => new ManifestClient(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(UpdateHttpClients.Download), sp.GetRequiredService<UpdateOptions>()));
            services.AddSingleton(sp => new UpdateJobStore(sp.GetRequiredService<ILogger<UpdateJobStore>>(), sp.GetRequiredService<UpdateEnvironment>().JobPath));
            services.AddSingleton<IAuthenticodeVerifier>(_ => new AuthenticodeVerifier());
            // The executor likewise takes a client factory and creates a client per use instead of
            // holding one.
            services.AddSingleton<IUpdateExecutor>(sp => new UpdateExecutor(sp.GetRequiredService<UpdateEnvironment>(), sp.GetRequiredService<UpdateJobStore>(),
                () => sp.GetRequiredService<IHttpClientFactory>().CreateClient(UpdateHttpClients.Download),
                sp.GetRequiredService<IAuthenticodeVerifier>(), sp.GetRequiredService<ILogger<UpdateExecutor>>()));
            services.AddSingleton(sp => new UpdateService(sp.GetRequiredService<UpdateEnvironment>(), sp.GetRequiredService<Func<ManifestClient>>(),
                sp.GetRequiredService<UpdateJobStore>(), sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<ConnectListener>(),
                sp.GetRequiredService<IUpdateExecutor>(), sp.GetRequiredService<ReleaseIdentity>(), sp.GetRequiredService<ILogger<UpdateService>>()));
            services.AddSingleton(sp => new UpdateRecovery(sp.GetRequiredService<UpdateEnvironment>(), sp.GetRequiredService<UpdateJobStore>(),
                sp.GetRequiredService<ReleaseIdentity>(), sp.GetRequiredService<ILogger<UpdateRecovery>>()));
            // Hosted, so recovery runs when the host starts; it needs both the recovery object and
            // the update service registered above.
            services.AddHostedService(sp => new UpdateRecoveryService(sp.GetRequiredService<UpdateRecovery>(), sp.GetRequiredService<UpdateService>(),
                sp.GetRequiredService<ILogger<UpdateRecoveryService>>()));
        }

        /// <summary>
        /// The executor leaves a verified build beside the executable ("the change begins when the program is
        /// started again"): on that start, a downloaded job is handed to the update helper, run from a copy of
        /// this executable, which waits for this process to exit, swaps the build in with a backup, restarts
        /// and checks health. True when the helper took over and this process should exit.
        /// </summary>
        internal static async Task<bool> HandOverStagedUpdateAsync(UpdateEnvironment environment, IRestartCoordinator coordinator, string[] args)
        {
            // Returns false, so this process simply continues, when the platform or the restart
            // coordinator cannot perform the swap or the process path is unknown.
            if (!environment.PlatformSupported || !coordinator.IsSupported || environment.ExePath is null)
                return false;
            // Reads the same job file the registered store uses, through the environment's job
            // path, without going through the container.
            var store = new UpdateJobStore(NullLogger<UpdateJobStore>.Instance, environment.JobPath);
            var job = await store.ReadAsync();
            // Only a Downloaded job whose artifact still exists on disk is handed over; no job,
            // any other state or a deleted artifact means normal startup.
            if (job is not { State: UpdateStates.Downloaded, ArtifactPath: { } staged } || !File.Exists(staged))
                return false;
            // The helper runs from a copy under the updates directory that keeps the executable's
            // file name, so the helper is not holding the file it replaces.
            var helperPath = Path.Combine(environment.UpdatesDirectory, "helper", Path.GetFileName(environment.ExePath));
            Directory.CreateDirectory(Path.GetDirectoryName(helperPath)!);
            // overwrite replaces any helper copy left by an earlier handover.
            File.Copy(environment.ExePath, helperPath, overwrite: true);
            using var self = Process.GetCurrentProcess();
            // The process id and start time together identify this process for the helper to wait
            // on; the arguments and working directory let it restart with the same command line.
            job = job.With(UpdateStates.Staging) with
            {
                StagedPath = staged, BackupPath = environment.ExePath + ".backup", HelperPath = helperPath,
                ParentProcessId = Environment.ProcessId, ParentStartedAtUtc = self.StartTime.ToUniversalTime(),
                Arguments = args, WorkingDirectory = Directory.GetCurrentDirectory(),
            };
            // Written before the helper starts, so the helper finds a Staging job with all these
            // paths when it reads the file.
            await store.WriteAsync(job);
            // The helper gets the update-helper argument and the job file path, the same shape
            // RunUpdateHelperAsync parses, and starts in the executable's directory.
            using var helper = coordinator.Start(new RestartRequest(helperPath, [UpdateHelper.Argument, store.FilePath], environment.ExeDirectory!));
            // A second write records the helper's process id, known only once it has started;
            // disposing the Process handle does not stop the helper.
            await store.WriteAsync(job with { HelperProcessId = helper.Id });
            return true;
        }
    }
}
