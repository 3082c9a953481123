using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace FendeZo.Setup
{
    /// <summary>
    /// One progress log line, with its text and the brush used to colour it.
    /// </summary>
    public sealed class LigneJournal
    {
        public string Texte { get; set; }
        public Brush Couleur { get; set; }
    }

    /// <summary>
    /// Les fichiers à installer : un zip de la publication du service et de la fenêtre
    /// (FendeZo.Service.exe, FendeZo.exe et le reste), embarqué dans l'installateur ou posé à côté de lui.
    /// </summary>
    public sealed class Paquet
    {
        private const string NomZip = "FendeZo.zip";
        private readonly Func<Stream> _ouvrir;

        private Paquet(Func<Stream> ouvrir, string? dossier)
        {
            _ouvrir = ouvrir;
            Dossier = dossier;
            using var zip = Ouvrir();
            Fichiers = zip.Entries.Where(e => e.Name.Length > 0).Select(e => e.FullName.Replace('/', Path.DirectorySeparatorChar)).ToList();
            var service = zip.Entries.FirstOrDefault(e => e.FullName == "FendeZo.Service.dll")
                ?? throw new InvalidDataException("FendeZo.Service.dll absent du paquet");
            var copie = new MemoryStream();
            using (var flux = service.Open()) flux.CopyTo(copie);
            copie.Position = 0;
            Version = VersionAssemblage(copie);
        }

        /// <summary>La version du service empaqueté.</summary>
        public string Version { get; }

        /// <summary>Chemins relatifs des fichiers du paquet.</summary>
        public IReadOnlyList<string> Fichiers { get; }

        /// <summary>Publication autonome : le runtime .NET est dans le paquet.</summary>
        public bool RuntimeEmbarque => Fichiers.Contains("coreclr.dll", StringComparer.OrdinalIgnoreCase);

        /// <summary>Le dossier d'où vient le paquet ; null s'il est embarqué.</summary>
        public string? Dossier { get; }

        /// <summary>Le paquet embarqué, sinon FendeZo.zip à côté de l'installateur ; null (et où il a été cherché) sinon.</summary>
        public static Paquet? Trouver(out string ou)
        {
            var assemblage = typeof(Paquet).Assembly;
            var acote = Path.Combine(AppContext.BaseDirectory, NomZip);
            var embarque = assemblage.GetManifestResourceInfo(NomZip) is not null;
            ou = embarque ? "paquet embarqué dans l'installateur" : acote;
            try
            {
                if (embarque)
                    return new Paquet(() => assemblage.GetManifestResourceStream(NomZip)!, null);
                if (File.Exists(acote))
                    return new Paquet(() => File.OpenRead(acote), Path.GetDirectoryName(acote));
                ou = $"Aucun paquet : ni embarqué dans l'installateur, ni {acote}.";
            }
            catch (Exception ex) { ou = $"Paquet illisible ({ou}) : {ex.Message}"; }
            return null;
        }

        public static string VersionInstallateur() => typeof(Paquet).Assembly.GetName().Version?.ToString(3) ?? "?";

        /// <summary>La version d'un assemblage .NET (3 chiffres, comme le ping du service).</summary>
        internal static string VersionAssemblage(Stream flux)
        {
            using var pe = new PEReader(flux);
            return pe.GetMetadataReader().GetAssemblyDefinition().Version.ToString(3);
        }

        private ZipArchive Ouvrir() => new(_ouvrir(), ZipArchiveMode.Read);

        public void Extraire(string dossier, Action<int, int> avancement)
        {
            using var zip = Ouvrir();
            var fichiers = zip.Entries.Where(e => e.Name.Length > 0).ToList();
            for (var i = 0; i < fichiers.Count; i++)
            {
                var cible = Cible(dossier, fichiers[i].FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
                fichiers[i].ExtractToFile(cible, overwrite: true);
                avancement(i + 1, fichiers.Count);
            }
        }

        /// <summary>Le chemin d'un fichier du paquet dans le dossier d'installation ; refuse ce qui en sortirait.</summary>
        public static string Cible(string dossier, string fichier)
        {
            var racine = Path.GetFullPath(dossier).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var chemin = Path.GetFullPath(Path.Combine(racine, fichier));
            if (!chemin.StartsWith(racine, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"fichier hors du dossier d'installation refusé : {fichier}");
            return chemin;
        }
    }

    /// <summary>Le service FendeZo tel que Windows le connaît.</summary>
    public sealed class EtatService
    {
        public bool Installe { get; init; }

        /// <summary>Null : installé mais illisible, c'est-à-dire marqué pour suppression.</summary>
        public ServiceControllerStatus? Statut { get; init; }

        public bool Arrete => Statut == ServiceControllerStatus.Stopped;
        public bool EnMarche => Statut == ServiceControllerStatus.Running;
        public string? Exe { get; init; }
        public string? Dossier => Exe is null ? null : Path.GetDirectoryName(Exe);
        public string? VersionInstallee { get; init; }

        /// <summary>Le type de démarrage, en clair.</summary>
        public string? Demarrage { get; init; }
    }

    /// <summary>Le service Windows « FendeZo » (Program.NomService du service) : lecture, démarrage, arrêt, création, suppression.</summary>
    public static class ServiceWindows
    {
        private const string Nom = "FendeZo";

        /// <summary>Là où le service, sous le compte LocalSystem, range sa configuration et ses journaux (%APPDATA%\FendeZo).</summary>
        public static string DossierDonnees { get; } = Path.Combine(Environment.SystemDirectory, "config", "systemprofile", "AppData", "Roaming", "FendeZo");

        public static EtatService Lire()
        {
            using var cle = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Nom);
            if (cle is null)
                return new EtatService();

            var exe = Executable(Environment.ExpandEnvironmentVariables(cle.GetValue("ImagePath") as string ?? ""));
            var dll = exe is null ? null : Path.ChangeExtension(exe, ".dll");
            string? version = null;
            try { if (dll is not null && File.Exists(dll)) using (var flux = File.OpenRead(dll)) version = Paquet.VersionAssemblage(flux); }
            catch { /* version illisible : inconnue */ }

            return new EtatService
            {
                Installe = true,
                Statut = cle.GetValue("DeleteFlag") is 1 ? null : Statut(),
                Exe = exe,
                VersionInstallee = version,
                Demarrage = cle.GetValue("Start") switch
                {
                    2 => cle.GetValue("DelayedAutostart") is 1 ? "automatique (différé)" : "automatique",
                    3 => "manuel",
                    4 => "désactivé",
                    _ => null,
                },
            };
        }

        private static ServiceControllerStatus? Statut()
        {
            try
            {
                using var service = new ServiceController(Nom);
                return service.Status;
            }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>Le programme d'une ligne de commande de service : « "C:\…\x.exe" -a » ou « C:\…\x.exe -a ».</summary>
        private static string? Executable(string ligne)
        {
            ligne = ligne.Trim();
            if (ligne.StartsWith('"'))
                return ligne.IndexOf('"', 1) is var fin and > 0 ? ligne[1..fin] : null;
            var exe = ligne.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe < 0 ? (ligne.Length > 0 ? ligne : null) : ligne[..(exe + 4)];
        }

        /// <summary>Le port de pilotage du service : celui de son Config\pilotage.json, 8092 sinon.</summary>
        public static int PortPilotage()
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(DossierDonnees, "Config", "pilotage.json")));
                return document.RootElement.GetProperty("port").GetInt32();
            }
            catch { return 8092; }
        }

        public static void Demarrer(TimeSpan delai)
        {
            using var service = new ServiceController(Nom);
            if (service.Status is not (ServiceControllerStatus.Running or ServiceControllerStatus.StartPending))
                service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, delai);
        }

        public static void Arreter(TimeSpan delai)
        {
            using var service = new ServiceController(Nom);
            if (service.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
                service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, delai);
        }

        public static void Supprimer() => Sc("delete", Nom);

        /// <summary>Crée le service (démarrage automatique, compte LocalSystem) sur exe, ou y repointe celui qui existe.</summary>
        public static void CreerOuReconfigurer(string exe, Action<string> journal)
        {
            var ligne = "\"" + exe + "\"";
            if (Lire().Installe)
            {
                Sc("config", Nom, "binPath=", ligne, "start=", "auto");
                journal($"Service reconfiguré : {exe}, démarrage automatique.");
            }
            else
            {
                Sc("create", Nom, "binPath=", ligne, "start=", "auto", "obj=", "LocalSystem", "DisplayName=", "FendeZo");
                journal($"Service créé : {exe}, démarrage automatique, compte LocalSystem.");
            }
        }

        /// <summary>sc.exe, le gestionnaire de services de Windows ; sa sortie devient l'erreur s'il échoue.</summary>
        private static void Sc(params string[] arguments)
        {
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var sc = Process.Start(info)!;
            var sortie = sc.StandardOutput.ReadToEnd();
            sc.WaitForExit();
            if (sc.ExitCode != 0)
                throw new InvalidOperationException($"sc.exe {arguments[0]} : {sortie.Trim()} (code {sc.ExitCode})");
        }
    }
}
