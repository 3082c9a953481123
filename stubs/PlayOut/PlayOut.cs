// Doublure du Quarato PlayOut : juste ce que lit ClientPlayOut (ping, playlist, mediadirs), calculé à
// chaque requête depuis ses entrées — un fichier de playlist (par ligne : titre;média;durée), ses
// dossiers de médias et une clé API facultative. Elle ne diffuse rien.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace FendeZo.Doublures;

public sealed class PlayOut : IDisposable
{
    private readonly HttpListener _ecoute = new();
    private readonly string _playlist;
    private readonly string[] _medias;
    private readonly string? _cle;
    private readonly bool _ancien;

    /// <param name="ancien">Un PlayOut antérieur à v0.22.785 : sans mediaPresent, sans mediadirs.</param>
    public PlayOut(int port, string playlist, IEnumerable<string> medias, string? cle = null, bool ancien = false)
    {
        _playlist = playlist;
        _medias = medias.ToArray();
        _cle = cle;
        _ancien = ancien;
        _ecoute.Prefixes.Add($"http://127.0.0.1:{port}/");
        _ecoute.Start();
        _ = Task.Run(BoucleAsync);
    }

    public string Version => _ancien ? "0.22.700" : "0.22.800";

    private async Task BoucleAsync()
    {
        while (_ecoute.IsListening)
        {
            HttpListenerContext contexte;
            try { contexte = await _ecoute.GetContextAsync(); }
            catch { break; }
            try { Repondre(contexte); }
            catch { contexte.Response.StatusCode = 500; }
            finally { contexte.Response.Close(); }
        }
    }

    private void Repondre(HttpListenerContext contexte)
    {
        var requete = contexte.Request;
        var cleOk = _cle is null || requete.Headers["X-Api-Key"] == _cle;
        var (statut, corps) = requete.Url!.AbsolutePath.TrimEnd('/') switch
        {
            "/api/v1/ping" => (200, Ping()),
            "/api/v1/playlist" when !cleOk => (401, Erreur("invalid API key")),
            "/api/v1/playlist" => (200, Playlist(int.TryParse(requete.QueryString["minutes"], out var m) ? m : 60)),
            "/api/v1/mediadirs" when _ancien => (404, Erreur("not found")),
            "/api/v1/mediadirs" when !cleOk => (401, Erreur("invalid API key")),
            "/api/v1/mediadirs" => (200, new
            {
                machine = Environment.MachineName,
                directories = _medias.Select(d => new { path = d, name = Path.GetFileName(d.TrimEnd('/', '\\')) }),
            }),
            _ => (404, Erreur("not found")),
        };
        var octets = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(corps));
        contexte.Response.StatusCode = statut;
        contexte.Response.ContentType = "application/json; charset=utf-8";
        contexte.Response.OutputStream.Write(octets);
    }

    private static object Erreur(string message) => new { error = new { message } };

    /// <summary>La playlist relue : la première ligne à l'antenne depuis maintenant, les suivantes à la file.</summary>
    private List<(string Titre, string Media, DateTimeOffset Depart, string? Chemin)> Lignes()
    {
        var lignes = new List<(string, string, DateTimeOffset, string?)>();
        var depart = DateTimeOffset.Now;
        foreach (var texte in File.ReadAllLines(_playlist))
        {
            var champs = texte.Split(';');
            if (champs.Length < 3) continue;
            var nom = champs[1].Trim().Replace('\\', '/').Split('/').Last();
            lignes.Add((champs[0].Trim(), champs[1].Trim(), depart, _medias.Select(d => Path.Combine(d, nom)).FirstOrDefault(File.Exists)));
            depart += TimeSpan.Parse(champs[2].Trim(), CultureInfo.InvariantCulture);
        }
        return lignes;
    }

    private object Ping()
    {
        var lignes = Lignes();
        var statut = lignes.Count > 0 && lignes[0].Chemin is null ? 2 : lignes.Skip(1).Take(5).Any(l => l.Chemin is null) ? 1 : 0;
        return new { status = statut, statusText = new[] { "OK", "Alert", "Critical" }[statut], version = Version, machine = Environment.MachineName };
    }

    private object Playlist(int minutes)
    {
        var limite = DateTimeOffset.Now.AddMinutes(minutes);
        return new
        {
            lines = Lignes().Where(l => l.Depart <= limite).Select((l, rang) =>
            {
                var ligne = new Dictionary<string, object?>
                {
                    ["title"] = l.Titre, ["media"] = l.Media, ["plannedStart"] = l.Depart.ToString("o"),
                    ["state"] = rang == 0 ? "onair" : "idle",
                };
                if (!_ancien)
                {
                    ligne["mediaPresent"] = l.Chemin is not null;
                    ligne["mediaPath"] = l.Chemin;
                }
                return ligne;
            }),
        };
    }

    public void Dispose() => _ecoute.Close();

    /// <summary>PlayOut --playlist fichier --medias dossier [--medias dossier…] [--port 8090] [--cle clé] [--ancien]</summary>
    public static int Main(string[] arguments)
    {
        string? Valeur(string nom) => arguments.SkipWhile(a => a != nom).Skip(1).FirstOrDefault();
        var medias = arguments.Select((a, i) => (a, i)).Where(x => x.a == "--medias" && x.i + 1 < arguments.Length).Select(x => arguments[x.i + 1]);
        if (Valeur("--playlist") is not { } playlist)
        {
            Console.Error.WriteLine("PlayOut --playlist fichier --medias dossier [--medias dossier…] [--port 8090] [--cle clé] [--ancien]");
            return 2;
        }
        var port = int.Parse(Valeur("--port") ?? "8090");
        using var playOut = new PlayOut(port, Path.GetFullPath(playlist), medias.Select(Path.GetFullPath), Valeur("--cle"), arguments.Contains("--ancien"));
        Console.WriteLine($"Doublure du Quarato PlayOut {playOut.Version} sur http://127.0.0.1:{port} — Ctrl+C pour arrêter.");
        var fin = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; fin.Set(); };
        fin.Wait();
        return 0;
    }
}
