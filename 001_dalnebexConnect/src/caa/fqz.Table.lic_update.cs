namespace caa
{
    internal partial class fqz
    {
        // Rn ("failed"), UE (Guid format), QD (":") and RJ ("/") are declared in fqz.Table.agents_ai.cs / fqz.Table.plc_a.cs.
        // Update service (repo/utils-dotnet/connect/Connect/Update/UpdateService.cs).
        public static string amL() => "idle";
        public static string bmO() => "available";
        public static string Uf() => "downloaded";
        public static string UG() => "succeeded";
        public static string Ug() => "rolled-back";
        public static string Ue() => "downloading";
        public static string Ud() => "no-write-permission";
        public static string Ui() => "update-in-progress";
        public static string UH() => "metadata-unavailable";
        public static string UJ() => "update-failed";
        public static string UF() => "http://127.0.0.1:";
        public static string Su() => "/health";
        public static string bmn() => "Update channel {Channel} publishes an unsigned manifest for {Semver}; the channel is ignored.";
        public static string bmN() => "Update channel {Channel} now offers {Offered} instead of the confirmed {Confirmed}; apply refused.";
        public static string bmo() => "The update operation failed unexpectedly.";
        public static string bmP() => "The failed update job could not be recorded.";

        // Customer delivery sync (dalnebex.Connect/Delivery/RepoSync.cs).
        public static string bzH() => "missing_key";
        public static string asI() => "active";
        public static string CCK() => "not_entitled";
        public static string CCN() => "confirmation_required";
        public static string CCe() => "authorization_changed";
        public static string CCI() => "The target repository and the data directory must not contain each other.";
        public static string CCi() => ".sync.lock";
        public static string CCJ() => "dalnebex-connect-sync";
        public static string CCj() => "The target directory is not empty and carries no sync manifest.";
        public static string CCk() => "staging";
        public static string CCL() => "merged";
        public static string aSf() => ".git";
        public static string BDP() => ".rv-sync";
        public static string CCl() => "A delivery repository contains a reserved sync entry.";
        public static string Qf() => "projects";
        public static string CCE() => "projects/";
        public static string CCM() => "Two delivery repositories provide the same entry.";
        public static string CCm() => "The requested project is not part of the delivery.";
        public static string tN() => "\n";
        public static string CCF() => "The target project changed after the preview was confirmed.";
        public static string BnN() => "client";
        public static string CCf() => "The delivery does not contain the local client build.";
        public static string CCG() => "after-journal";
        public static string CCg() => "after-backup";
        public static string CCH() => "after-copy";
        public static string CCh() => "before-manifest";
        public static string BDm() => dalnebex.Connect.Delivery.RepoSync.ManifestName;
        public static string BDn() => ".rv-sync-journal.json";
        public static string BDQ() => ".rv-sync-trash";
        public static string BDp() => "journals";
        public static string auY() => ".json";
        public static string BDJ() => "absent";
        public static string BDj() => "template.json";
        public static string BDK() => "A delivered project has no template.json.";
        public static string BDk() => "A delivered project's template.json is not a JSON object.";
        public static string BDL() => "A delivered project's template.json could not be read.";
        public static string BDl() => "version https://git-lfs.github.com/spec/v1";
        public static string BDM() => "A delivered file is an unresolved Git LFS pointer.";
        public static string BDN() => "The target's sync manifest is invalid.";
        public static string BDO() => "The target's sync journal is invalid.";
        public static string BDo() => "The target's sync journal does not match its authority record; recovery was refused.";
    }
}
