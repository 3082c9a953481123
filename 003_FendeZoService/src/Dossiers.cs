namespace FendeZo.Service;

internal static class Dossiers
{
    private static string? _racine;

    /// <summary>Dossier « FendeZo » dans le profil du compte du service (%APPDATA%, repli sur
    /// %LOCALAPPDATA%), et non plus dans %ProgramData%, dont les autorisations par défaut laissent
    /// d'autres comptes du poste modifier la configuration.</summary>
    public static string Racine => _racine ??= Path.Combine(Profil(), "FendeZo");

    private static string Profil()
    {
        foreach (var special in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            var dossier = Environment.GetFolderPath(special);
            // A relative or blank path, which can come from an unprofiled service account, is
            // skipped to avoid writing beneath the working directory.
            if (!string.IsNullOrWhiteSpace(dossier) && Path.IsPathFullyQualified(dossier))
                return dossier;
        }
        // With no usable profile the service stops rather than falling back to a shared location.
        throw new InvalidOperationException("profil du compte du service introuvable (%APPDATA% vide)");
    }

    public static string Config => Path.Combine(Racine, "Config");
    public static string Copies => Path.Combine(Racine, "Copies");
    public static string Journaux => Path.Combine(Racine, "Journaux");

    public static void Preparer()
    {
        Directory.CreateDirectory(Config);
        Directory.CreateDirectory(Copies);
        Directory.CreateDirectory(Journaux);
    }

    /// <summary>Ancien emplacement (%ProgramData%) : tant que config.json n'existe pas dans le
    /// nouveau Config, les .json qui s'y trouvent sont repris ; un fichier déjà présent n'est
    /// jamais écrasé.</summary>
    private static string AncienneRacine => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FendeZo");

    public static List<string> ReprendreAncienEmplacement()
    {
        var lignes = new List<string>();
        // Migration runs only until config.json exists in the new Config, so it happens once and
        // later edits are never replaced by old files.
        if (File.Exists(Path.Combine(Config, "config.json"))) return lignes;
        foreach (var nom in new[] { "Config", "Copies" })
        {
            var ancien = Path.Combine(AncienneRacine, nom);
            try
            {
                if (!Directory.Exists(ancien)) continue;
                var n = 0;
                foreach (var f in Directory.GetFiles(ancien, "*.json"))
                {
                    // The target is computed from Racine directly, so the destination folders must
                    // already exist, as Preparer ensures.
                    var cible = Path.Combine(Racine, nom, Path.GetFileName(f));
                    if (File.Exists(cible)) continue;
                    File.Copy(f, cible);
                    n++;
                }
                if (n > 0) lignes.Add($"{n} fichier(s) repris de {ancien}");
            }
            catch (Exception ex)
            {
                // One folder's failure is reported and the loop goes on to the next folder.
                lignes.Add($"reprise de {ancien} impossible ({ex.Message}) — recréer les process, ou copier ce dossier à la main");
            }
        }
        return lignes;
    }
}
