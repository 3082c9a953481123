/*
 * Turns each window action into an HTTP call to one service base address with a JSON reply, all
 * through one shared HttpClient. GET calls and the posts with a typed reply go through LireAsync,
 * which throws ErreurService on any failing status or an empty body. Plain orders go through
 * PostAsync, which throws only on 401 and otherwise hands back the service's ReponseSimple even
 * for other failing statuses, so the caller reads Ok and Message. Error text comes from MessageDe
 * on both paths.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using FendeZo.Commun;

namespace FendeZo.Wpf;

/// <summary>Une réponse que le service a refusée, avec son statut HTTP.</summary>
public sealed class ErreurService(int statut, string message) : Exception(message)
{
    public int Statut { get; } = statut;
}

/// <summary>
/// Le client de l'API du service. Tout ce que la fenêtre fait passe par ici.
/// </summary>
public sealed class ClientService
{
    /// <summary>
    /// Static, so every ClientService shares one handler and its connection pool whatever its
    /// address. A connection not made within 3 s fails fast, while a whole request may run for 60
    /// s.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        // Pas de proxy entre la fenêtre et le service, et un essai qui traîne
        // revient plutôt « injoignable ».
        ConnectTimeout = TimeSpan.FromSeconds(3),
        UseProxy = false
    })
    {
        // Les réponses peuvent sortir d'un parcours de milliers de dossiers
        Timeout = TimeSpan.FromSeconds(60)
    };

    readonly string _base;

    public ClientService(string adresse, int port)
    {
        string hote = adresse.Trim();
        // Un littéral IPv6 se met entre crochets, pour ne pas se mêler au port.
        if (hote.Contains(':') && !hote.StartsWith('['))
            hote = "[" + hote + "]";

        _base = $"http://{hote}:{port}";
    }

    public Task<EtatMover> EtatAsync(long journalDepuis) =>
        GetAsync<EtatMover>($"/api/v1/etat?journal={journalDepuis}");

    public Task<ConfigPourFenetre> ConfigAsync() =>
        GetAsync<ConfigPourFenetre>("/api/v1/config");

    /// <summary>
    /// Posts like PostAsync but reads the answer through LireAsync, so a failing status throws
    /// instead of coming back as a ReponseSimple.
    /// </summary>
    public async Task<ReponseRepertoiresPlayOut> RepertoiresPlayOutAsync(OrdreRepertoiresPlayOut o)
    {
        using HttpRequestMessage requete = new(HttpMethod.Post, _base + "/api/v1/repertoires-playout")
        {
            Content = new StringContent(JsonSerializer.Serialize(o, JsonMover.Options),
                                        Encoding.UTF8, "application/json")
        };
        using HttpResponseMessage reponse = await Http.SendAsync(requete);
        return await LireAsync<ReponseRepertoiresPlayOut>(reponse);
    }

    public Task<List<LigneJournal>> ErreursAsync() =>
        GetAsync<List<LigneJournal>>("/api/v1/erreurs");

    public Task<ReponseSimple> EffacerErreursAsync(long jusqua) =>
        PostAsync("/api/v1/erreurs/effacer", new OrdreEffacerErreurs { JusquA = jusqua });

    public Task<DocumentConfiguration> ExporterAsync() =>
        GetAsync<DocumentConfiguration>("/api/v1/export");

    public Task<ReponseSimple> ImporterAsync(DocumentConfiguration doc) =>
        PostAsync("/api/v1/import", doc);

    public async Task<ReponsePing> PingAsync()
    {
        using HttpResponseMessage reponse = await Http.GetAsync(_base + "/api/v1/ping");
        return await LireAsync<ReponsePing>(reponse);
    }

    public Task<ReponseSimple> EnregistrerAsync(ReglagesProcess p) => PostAsync("/api/v1/process/enregistrer", p);
    public Task<ReponseSimple> DupliquerAsync(string id)           => PostAsync("/api/v1/process/dupliquer", new OrdreId { Id = id });
    public Task<ReponseSimple> SupprimerAsync(string id)           => PostAsync("/api/v1/process/supprimer", new OrdreId { Id = id });
    public Task<ReponseSimple> OrdonnerAsync(List<string> ids)     => PostAsync("/api/v1/process/ordre", new OrdreOrdre { Ids = ids });
    public Task<ReponseSimple> ScannerAsync(string id)             => PostAsync("/api/v1/process/scanner", new OrdreId { Id = id });
    public Task<ReponseSimple> PurgeAsync(string id, bool active)  => PostAsync("/api/v1/process/purge", new OrdrePurge { Id = id, Active = active });
    public Task<ReponseSimple> CopiesAsync(string id, bool active) => PostAsync("/api/v1/process/copies", new OrdreCopies { Id = id, Active = active });
    public Task<ReponseSimple> DebitAsync(string id, double moParSeconde) => PostAsync("/api/v1/process/debit", new OrdreDebit { Id = id, MoParSeconde = moParSeconde });
    public Task<ReponseSimple> ReglagesAsync(int jours)                  => PostAsync("/api/v1/reglages", new OrdreReglages { JoursJournaux = jours });
    public Task<ReponseSimple> TesterAsync(OrdreTester o)                => PostAsync("/api/v1/tester", o);
    public Task<ReponseSimple> TesterPlayOutAsync(OrdreTesterPlayOut o) => PostAsync("/api/v1/tester-playout", o);

    /// <summary>
    /// Same path as RepertoiresPlayOutAsync: the reply is typed, and any failing status throws
    /// ErreurService.
    /// </summary>
    public async Task<ReponseParcourir> ParcourirAsync(OrdreParcourir o)
    {
        using HttpRequestMessage requete = new(HttpMethod.Post, _base + "/api/v1/parcourir")
        {
            Content = new StringContent(JsonSerializer.Serialize(o, JsonMover.Options),
                                        Encoding.UTF8, "application/json")
        };
        using HttpResponseMessage reponse = await Http.SendAsync(requete);
        return await LireAsync<ReponseParcourir>(reponse);
    }

    async Task<T> GetAsync<T>(string chemin)
    {
        using HttpRequestMessage requete = new(HttpMethod.Get, _base + chemin);
        using HttpResponseMessage reponse = await Http.SendAsync(requete);
        return await LireAsync<T>(reponse);
    }

    /// <summary>
    /// The body is serialized by its runtime type because the parameter is only object, so each
    /// order class sends its own properties.
    /// </summary>
    async Task<ReponseSimple> PostAsync(string chemin, object corps)
    {
        using HttpRequestMessage requete = new(HttpMethod.Post, _base + chemin)
        {
            Content = new StringContent(JsonSerializer.Serialize(corps, corps.GetType(), JsonMover.Options),
                                        Encoding.UTF8, "application/json")
        };
        using HttpResponseMessage reponse = await Http.SendAsync(requete);
        string texte = await reponse.Content.ReadAsStringAsync();

        // Only 401 throws here. Other failing statuses are still parsed as ReponseSimple, so the
        // service's own Ok and Message reach the caller. A body that is not JSON makes Deserialize
        // throw.
        if (reponse.StatusCode == HttpStatusCode.Unauthorized)
            throw new ErreurService(401, MessageDe(texte));

        var r = JsonSerializer.Deserialize<ReponseSimple>(texte, JsonMover.Options);
        // A body of JSON null becomes a failure that carries the status, for example "Réponse vide
        // (HTTP 500)."
        return r ?? new ReponseSimple { Ok = false, Message = $"Réponse vide (HTTP {(int)reponse.StatusCode})." };
    }

    /// <summary>
    /// Every typed read comes through here. It throws ErreurService with the status for any non-2xx
    /// answer, and also for a 2xx answer whose body deserializes to null.
    /// </summary>
    static async Task<T> LireAsync<T>(HttpResponseMessage reponse)
    {
        string texte = await reponse.Content.ReadAsStringAsync();

        if (!reponse.IsSuccessStatusCode)
            throw new ErreurService((int)reponse.StatusCode, MessageDe(texte));

        return JsonSerializer.Deserialize<T>(texte, JsonMover.Options)
            ?? throw new ErreurService((int)reponse.StatusCode, "Réponse vide du service.");
    }

    /// <summary>
    /// Prefers the Message of a ReponseSimple-shaped body. If parsing fails or that message is
    /// blank, it falls back to the raw text cut to 200 characters, so a 5000-character HTML error
    /// page shows only its first 200.
    /// </summary>
    static string MessageDe(string texte)
    {
        try
        {
            var e = JsonSerializer.Deserialize<ReponseSimple>(texte, JsonMover.Options);
            if (!string.IsNullOrWhiteSpace(e?.Message)) return e.Message!;
        }
        catch { }
        return texte.Length > 200 ? texte[..200] : texte;
    }
}
