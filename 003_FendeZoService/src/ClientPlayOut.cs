/*
 * Queries a PlayOut machine's HTTP API through one shared HttpClient. It offers a ping, the
 * upcoming playlist over a bounded number of minutes, and the declared media folders. Each call
 * builds its URL with Base, sets its own deadline through a token linked to the caller's, and
 * sends X-Api-Key only when a key is given. JSON fields are read leniently, so missing or mistyped
 * values fall back to defaults. Playlist and folder errors mostly surface as
 * InvalidOperationException, with the error body summarised by MessageErreur.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace FendeZo.Service;

/// <summary>
/// Appels de l'API HTTP du PlayOut : ping, playlist à venir, dossiers de médias.
/// Aucun message d'erreur ne contient la clé API.
/// </summary>
internal static class ClientPlayOut
{
    /// <summary>
    /// Fourteen days in minutes: 14 × 24 × 60 = 20,160, the ceiling for any playlist horizon.
    /// </summary>
    public const int HorizonMaxMinutes = 20_160; // 14 jours

    private static readonly HttpClient Http;

    static ClientPlayOut()
    {
        // The client-wide timeout is disabled, so each method's linked CancellationTokenSource
        // sets the real deadline. Pooled connections are reopened after one minute, and any system
        // proxy is bypassed.
        Http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
            UseProxy = false,
        }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        Http.MaxResponseContentBufferSize = 64 * 1024 * 1024;
    }

    public static async Task<ReponsePingPlayOut> PingAsync(string adresse, int port, CancellationToken jeton)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        // Fires after 4 s or on caller cancellation, whichever comes first; here neither is
        // translated into a message.
        delai.CancelAfter(TimeSpan.FromSeconds(4));
        using var reponse = await Http.GetAsync(Base(adresse, port) + "/api/v1/ping", delai.Token);
        var texte = await reponse.Content.ReadAsStringAsync(delai.Token);
        if (!reponse.IsSuccessStatusCode)
            throw new InvalidOperationException($"réponse HTTP {(int)reponse.StatusCode}");
        using var doc = JsonDocument.Parse(texte);
        var racine = doc.RootElement;
        // Missing or wrongly typed fields give status 0 and empty texts; the machine name is
        // trimmed.
        var statut = racine.TryGetProperty("status", out var s) && s.TryGetInt32(out var v) ? v : 0;
        var texteStatut = racine.TryGetProperty("statusText", out var st)
            && st.ValueKind == JsonValueKind.String ? st.GetString() ?? "" : "";
        var version = racine.TryGetProperty("version", out var lv)
            && lv.ValueKind == JsonValueKind.String ? lv.GetString() ?? "" : "";
        var machine = racine.TryGetProperty("machine", out var m)
            && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
        return new ReponsePingPlayOut(statut, texteStatut, version, machine.Trim());
    }

    public static async Task<PlaylistLue> LirePlaylistAsync(string adresse, int port, string? cle, int minutes, CancellationToken jeton)
    {
        // Keeps the horizon between 1 and 20,160 minutes: 0 becomes 1, and 30,000 becomes 20,160.
        minutes = Math.Clamp(minutes, 1, HorizonMaxMinutes);
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(TimeSpan.FromSeconds(30));
        using var requete = new HttpRequestMessage(HttpMethod.Get, $"{Base(adresse, port)}/api/v1/playlist?minutes={minutes}");
        // The key is added without header validation and is never copied into any exception
        // message below.
        if (!string.IsNullOrEmpty(cle)) requete.Headers.TryAddWithoutValidation("X-Api-Key", cle);
        HttpResponseMessage reponse;
        // A cancellation while the caller's token is still live can only come from the 30 s timer,
        // so it is reported as a timeout. A caller cancellation propagates unchanged.
        try { reponse = await Http.SendAsync(requete, delai.Token); }
        catch (OperationCanceledException) when (!jeton.IsCancellationRequested)
        { throw new InvalidOperationException("pas de réponse en 30 s"); }
        catch (HttpRequestException ex)
        { throw new InvalidOperationException("injoignable — " + ex.Message); }
        using (reponse)
        {
            var texte = await reponse.Content.ReadAsStringAsync(delai.Token);
            // 401 is tested before the generic status check, so a rejected key gets its own
            // message naming the PlayOut's API tab.
            if (reponse.StatusCode == HttpStatusCode.Unauthorized)
                throw new InvalidOperationException("clé API refusée par le PlayOut (onglet « API & Remote control »)");
            if (!reponse.IsSuccessStatusCode)
                throw new InvalidOperationException($"réponse HTTP {(int)reponse.StatusCode} — {MessageErreur(texte)}");
            return Lire(texte);
        }
    }

    /// <summary>Tout est optionnel sauf <c>lines</c>. Les heures sont converties dans l'heure
    /// locale du poste ; un item qui n'est pas un objet est ignoré sans invalider la playlist.</summary>
    private static PlaylistLue Lire(string texte)
    {
        using var doc = JsonDocument.Parse(texte);
        var racine = doc.RootElement;
        if (!racine.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("réponse sans tableau « lines »");
        var items = new List<LignePlaylist>();
        var rang = 0;
        var presenceLue = false;
        foreach (var e in lines.EnumerateArray())
        {
            // Incremented before the object check, so ranks keep positions in the source array: in
            // [object, 5, object] the kept lines get ranks 1 and 3.
            rang++;
            if (e.ValueKind != JsonValueKind.Object) continue;
            DateTime? debut = null;
            // A missing or unparseable plannedStart leaves the start null; an offset in the text
            // is honoured, then converted to local time.
            if (Texte(e, "plannedStart") is { Length: > 0 } d
                && DateTimeOffset.TryParse(d, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dto))
                debut = dto.LocalDateTime;
            bool? presence = null;
            // A mediaPresent property of any kind marks the playlist as reporting presence, even
            // when its value is neither true nor false and the line's presence stays null.
            if (e.TryGetProperty("mediaPresent", out var mp))
            {
                presenceLue = true;
                if (mp.ValueKind == JsonValueKind.True) presence = true;
                else if (mp.ValueKind == JsonValueKind.False) presence = false;
            }
            items.Add(new LignePlaylist(
                rang,
                Texte(e, "state") ?? "idle",
                Texte(e, "title") ?? "",
                Texte(e, "media") ?? "",
                debut,
                presence,
                Texte(e, "mediaPath")));
        }
        // The flag is null for an empty playlist; otherwise it is true when at least one line
        // carried mediaPresent.
        return new PlaylistLue(items, items.Count == 0 ? null : presenceLue);
    }

    /// <summary>Dossiers de médias déclarés par le PlayOut, avec le nom de sa machine.
    /// <c>null</c> sur 404 : le poste ne connaît pas cet appel.</summary>
    public static async Task<(string Machine, List<RepertoirePlayOut> Repertoires)?> LireRepertoiresAsync(string adresse, int port, string? cle, CancellationToken jeton)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(TimeSpan.FromSeconds(15));
        using var requete = new HttpRequestMessage(HttpMethod.Get, Base(adresse, port) + "/api/v1/mediadirs");
        if (!string.IsNullOrEmpty(cle)) requete.Headers.TryAddWithoutValidation("X-Api-Key", cle);
        HttpResponseMessage reponse;
        try { reponse = await Http.SendAsync(requete, delai.Token); }
        catch (HttpRequestException ex)
        { throw new InvalidOperationException("PlayOut injoignable — " + ex.Message); }
        using (reponse)
        {
            var texte = await reponse.Content.ReadAsStringAsync(delai.Token);
            // 404 is tested before 401, so a PlayOut without this endpoint returns null whatever
            // the key.
            if (reponse.StatusCode == HttpStatusCode.NotFound) return null;
            if (reponse.StatusCode == HttpStatusCode.Unauthorized)
                throw new InvalidOperationException("clé API refusée par le PlayOut");
            if (!reponse.IsSuccessStatusCode)
                throw new InvalidOperationException($"réponse HTTP {(int)reponse.StatusCode} — {MessageErreur(texte)}");
            using var doc = JsonDocument.Parse(texte);
            var racine = doc.RootElement;
            var machine = Texte(racine, "machine") ?? string.Empty;
            var liste = new List<RepertoirePlayOut>();
            // A missing directories array yields an empty list. Non-object entries and blank paths
            // are skipped, and a missing name becomes empty.
            if (racine.TryGetProperty("directories", out var dirs) && dirs.ValueKind == JsonValueKind.Array)
                foreach (var e in dirs.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object) continue;
                    var chemin = Texte(e, "path");
                    if (!string.IsNullOrWhiteSpace(chemin))
                        liste.Add(new RepertoirePlayOut(chemin, Texte(e, "name") ?? string.Empty));
                }
            return (machine, liste);
        }
    }

    private static string? Texte(JsonElement e, string nom)
        => e.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string Base(string adresse, int port)
    {
        var hote = adresse.Trim();
        // A trimmed host containing colons and no leading bracket is treated as an IPv6 literal
        // and bracketed, so the port separator stays unambiguous.
        if (hote.Contains(':') && !hote.StartsWith('[')) hote = "[" + hote + "]";
        return $"http://{hote}:{port}";
    }

    private static string MessageErreur(string texte)
    {
        try
        {
            using var doc = JsonDocument.Parse(texte);
            // Returns error.message from a JSON error body. Any parse failure, non-object root or
            // non-string message is swallowed, and the raw text is used instead, cut to 200
            // characters.
            if (doc.RootElement.TryGetProperty("error", out var e)
                && e.TryGetProperty("message", out var m))
                return m.GetString() ?? string.Empty;
        }
        catch { }
        return texte.Length <= 200 ? texte : texte[..200];
    }
}
