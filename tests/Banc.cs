using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using FendeZo.Commun;
using FendeZo.Service;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendeZo.Tests;

/// <summary>
/// Banc d'essai : les données du service dans un dossier à part (XDG_CONFIG_HOME, lu avant tout
/// accès à Dossiers), des dossiers jetables, un port libre.
/// </summary>
internal static class Banc
{
    public static readonly string Racine = Directory.CreateTempSubdirectory("fendezo-essais-").FullName;

    static Banc()
    {
        foreach (var (variable, dossier) in new[] { ("XDG_CONFIG_HOME", "profil"), ("XDG_DATA_HOME", "donnees") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Racine, dossier)).FullName);
    }

    public static string Dossier() => Directory.CreateDirectory(Path.Combine(Racine, Guid.NewGuid().ToString("N")[..8])).FullName;

    public static int PortLibre()
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        return port;
    }

    /// <summary>Une playlist (« titre;média;durée » par ligne) et un port libre pour la doublure du PlayOut.</summary>
    public static (string Playlist, int Port) Antenne(params string[] lignes)
    {
        var playlist = Path.Combine(Dossier(), "playlist.txt");
        File.WriteAllLines(playlist, lignes);
        return (playlist, PortLibre());
    }

    /// <summary>Un process sur la doublure du PlayOut, scanné toutes les 5 s.</summary>
    public static ReglagesProcess Process(int port, string destination, params string[] sources) => new()
    {
        Nom = "Process " + port, PlayOutAdresse = "127.0.0.1", PlayOutPort = port, IntervalleScanSecondes = 5,
        Destination = new AccesRepertoire { Chemin = destination },
        Sources = sources.Select(s => new AccesRepertoire { Chemin = s }).ToList(),
    };

    public static async Task Attendre(Func<bool> condition, int secondes = 20)
    {
        for (var fin = DateTime.Now.AddSeconds(secondes); !condition(); await Task.Delay(100))
            if (DateTime.Now > fin) throw new TimeoutException("condition non atteinte en " + secondes + " s");
    }
}

/// <summary>Le moteur démarré comme Program le démarre, et piloté en HTTP comme la fenêtre le pilote.</summary>
internal sealed class Pilote : IDisposable
{
    private static readonly HttpClient Http = new();

    public Pilote(bool garderConfig = false)
    {
        var port = Banc.PortLibre();
        if (!garderConfig)
            foreach (var dossier in new[] { Dossiers.Config, Dossiers.Copies })
                if (Directory.Exists(dossier)) Directory.Delete(dossier, true);
        Moteur = new MoteurMover(port);
        Moteur.Demarrer();
        Port = MagasinConfig.ChargerPilotage().Port;  // le port forcé est écrit pour l'installateur et la fenêtre
    }

    public MoteurMover Moteur { get; }
    public int Port { get; }

    public async Task<T> Get<T>(string route) =>
        (await Http.GetFromJsonAsync<T>($"http://127.0.0.1:{Port}/api/v1/{route}", JsonMover.Options))!;

    public async Task<T> Post<T>(string route, object corps)
    {
        using var reponse = await Http.PostAsync($"http://127.0.0.1:{Port}/api/v1/{route}", new StringContent(JsonSerializer.Serialize(corps, corps.GetType(), JsonMover.Options), Encoding.UTF8, "application/json"));
        return (await reponse.Content.ReadFromJsonAsync<T>(JsonMover.Options))!;
    }

    public Task<ReponseSimple> Ordre(string route, object corps) => Post<ReponseSimple>(route, corps);

    public async Task<ReglagesProcess> Reglages(string id) => (await Get<ConfigPourFenetre>("config")).Process.Single(p => p.Id == id);

    public async Task<EtatProcess> Etat(string id) => (await Get<EtatMover>("etat")).Process.Single(p => p.Id == id);

    /// <summary>Attend qu'une relecture de l'état vérifie la condition ; rend cet état.</summary>
    public async Task<EtatMover> Attendre(Func<EtatMover, bool> condition, int secondes = 30)
    {
        for (var fin = DateTime.Now.AddSeconds(secondes); ; await Task.Delay(200))
        {
            var etat = await Get<EtatMover>("etat?journal=0");
            if (condition(etat)) return etat;
            if (DateTime.Now > fin)
                throw new TimeoutException("état non atteint ; journal :\n" + string.Join("\n", etat.Journal.Select(l => $"[{l.Process}] {l.Texte}")));
        }
    }

    public void Dispose() => Moteur.Arreter();
}
