/*
 * Serves the control API on loopback TCP. An accept loop caps concurrent connections at 16 and
 * hands each one to the thread pool. Each handler reads one request header, rejects Origin headers
 * and non-JSON posts, reads a body of at most 1 MiB, dispatches to MoteurMover by method and path,
 * and writes one JSON response. Demarrer must run before Arreter. Arreter cancels the shared token
 * and stops the listener, which ends the accept loop. The header and the body each get their own
 * timeout, linked to that token.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>
/// Pilotage du service par la fenêtre.
/// | HTTP/1.1 minimal, une requête par connexion : Connection: close, jamais de keep-alive.
/// | L'en-tête est lu par blocs dans un tampon ; ce qui dépasse la ligne vide est gardé comme
/// début du corps.
/// | Écoute sur la boucle locale seulement.
/// </summary>
internal sealed class ServeurPilotage
{
    private static readonly TimeSpan DelaiEntete = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DelaiCorps = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A header that fills 16 KiB without its blank line is dropped with no response.
    /// </summary>
    private const int TailleEnteteMax = 16_384;
    private const int TailleCorpsMax = 1_048_576;
    private const int ConnexionsMax = 16;

    private readonly MoteurMover _moteur;
    private readonly int _port;
    private TcpListener? _ecoute;
    private CancellationTokenSource? _arret;
    /// <summary>
    /// Count of connections in progress, changed only through Interlocked by the accept loop and
    /// the handler tasks.
    /// </summary>
    private int _connexions;

    public ServeurPilotage(MoteurMover moteur, int port)
    {
        _moteur = moteur;
        _port = port;
    }

    public void Demarrer()
    {
        _arret = new CancellationTokenSource();
        _ecoute = new TcpListener(IPAddress.Loopback, _port);
        _ecoute.Start();
        // Demarrer returns at once; the accept loop runs in the background until the token is
        // cancelled or an accept fails.
        _ = AccepterAsync(_ecoute, _arret.Token);
    }

    public void Arreter()
    {
        _arret?.Cancel();
        // Stopping the listener makes a pending accept throw, which breaks the loop.
        try { _ecoute?.Stop(); } catch { }
    }

    private async Task AccepterAsync(TcpListener ecoute, CancellationToken jeton)
    {
        while (!jeton.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await ecoute.AcceptTcpClientAsync(jeton);
            }
            catch
            {
                // Any accept failure, cancellation included, ends the loop for good on this
                // listener.
                break;
            }

            // Plafond de connexions simultanées : au-delà, la connexion est refermée aussitôt.
            if (Interlocked.Increment(ref _connexions) > ConnexionsMax)
            {
                Interlocked.Decrement(ref _connexions);
                try { client.Dispose(); } catch { }
                continue;
            }

            _ = Task.Run(async () =>
            {
                try { await TraiterAsync(client, jeton); }
                catch { /* une connexion abîmée ne doit pas coucher le service */ }
                finally
                {
                    // Decremented in finally, so the slot is freed even when the handler throws or
                    // times out.
                    Interlocked.Decrement(ref _connexions);
                    try { client.Dispose(); } catch { }
                }
            });
        }
    }

    private async Task TraiterAsync(TcpClient client, CancellationToken jeton)
    {
        // Nagle is turned off so the small response goes out without delay.
        client.NoDelay = true;
        NetworkStream flux = client.GetStream();

        // L'en-tête et le corps ont chacun leur délai.
        Requete? requete;
        // This source is cancelled on shutdown or after 10 seconds. It is disposed before the body
        // is read, so the header timeout no longer applies there. A timeout throws and ends the
        // connection with no response.
        using (CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(jeton))
        {
            delai.CancelAfter(DelaiEntete);
            requete = await LireEnteteAsync(flux, delai.Token);
        }
        // Null means end of stream, an oversized header, a malformed request line or a bad
        // Content-Length, and in each case nothing is sent back.
        if (requete is null)
            return;

        // Trailing slashes are removed and case is lowered, so "/API/v1/Ping/" becomes
        // "/api/v1/ping". Ping is answered for any method, before the checks below.
        string chemin = requete.Chemin.TrimEnd('/').ToLowerInvariant();
        if (chemin == "/api/v1/ping")
        {
            await RepondreAsync(flux, 200, _moteur.Ping(), jeton);
            return;
        }

        // Une page web ne pilote pas le service : son navigateur envoie Origin, et ne poste du JSON
        // qu'après une demande préalable (CORS) à laquelle ce serveur ne répond jamais.
        if (requete.Entetes.ContainsKey("Origin") || (requete.Methode == "POST"
            && !requete.Entetes.GetValueOrDefault("Content-Type", "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)))
        {
            await RepondreAsync(flux, 403, Erreur("Ordre refusé : le service ne se pilote qu'en JSON, et pas depuis une page web."), jeton);
            return;
        }

        string corps = string.Empty;
        if (requete.LongueurCorps > 0)
        {
            // An oversized Content-Length is refused before any body buffer is allocated.
            if (requete.LongueurCorps > TailleCorpsMax)
            {
                await RepondreAsync(flux, 413, Erreur("Requête trop volumineuse (1 Mo au plus)."), jeton);
                return;
            }
            using CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
            delai.CancelAfter(DelaiCorps);

            byte[] octets = new byte[requete.LongueurCorps];
            // Bytes read with the header are copied first; Math.Min drops any beyond
            // Content-Length. With Content-Length 100 and 40 bytes already read, 40 are copied and
            // exactly 60 more are read.
            int debut = Math.Min(requete.DebutCorps.Length, octets.Length);
            Array.Copy(requete.DebutCorps, octets, debut);
            if (debut < octets.Length)
                await flux.ReadExactlyAsync(octets.AsMemory(debut), delai.Token);
            corps = Encoding.UTF8.GetString(octets);
        }

        int statut;
        object reponse;
        try
        {
            (statut, reponse) = await ExecuterAsync(requete.Methode, chemin, requete.Parametres, corps);
        }
        catch (JsonException ex)
        {
            reponse = Erreur("JSON illisible : " + ex.Message);
            statut = 400;
        }
        catch (Exception ex)
        {
            _moteur.Journal.Mover($"pilotage : erreur interne sur {requete.Methode} {chemin} — {ex.Message}", "erreur");
            reponse = Erreur("Erreur interne : " + ex.Message);
            statut = 500;
        }
        await RepondreAsync(flux, statut, reponse, jeton);
    }

    private async Task<(int statut, object reponse)> ExecuterAsync(
        string methode, string chemin, Dictionary<string, string> parametres, string corps)
    {
        if (methode == "GET")
        {
            switch (chemin)
            {
                case "/api/v1/etat":
                    // "?journal=42" gives 42. A missing or non-numeric value gives 0.
                    long depuis = parametres.TryGetValue("journal", out string? valeur)
                        && long.TryParse(valeur, out long n) ? n : 0;
                    return (200, _moteur.Etat(depuis));
                case "/api/v1/config":
                    return (200, _moteur.ConfigPourFenetre());
                case "/api/v1/export":
                    return (200, _moteur.Exporter());
                case "/api/v1/erreurs":
                    return (200, _moteur.Journal.Erreurs());
            }
        }
        else if (methode == "POST")
        {
            switch (chemin)
            {
                case "/api/v1/process/enregistrer":
                    return Rendre(_moteur.EnregistrerProcess(Lire<ReglagesProcess>(corps)));
                case "/api/v1/process/dupliquer":
                    return Rendre(_moteur.Dupliquer(Lire<OrdreId>(corps).Id));
                case "/api/v1/process/supprimer":
                    return Rendre(await _moteur.SupprimerAsync(Lire<OrdreId>(corps).Id));
                case "/api/v1/process/ordre":
                    // A null Ids list becomes an empty list.
                    return Rendre(_moteur.Ordonner(Lire<OrdreOrdre>(corps).Ids ?? new List<string>()));
                case "/api/v1/process/scanner":
                    return Rendre(_moteur.Scanner(Lire<OrdreId>(corps).Id));
                case "/api/v1/process/purge":
                    OrdrePurge purge = Lire<OrdrePurge>(corps);
                    return Rendre(_moteur.Purge(purge.Id, purge.Active));
                case "/api/v1/process/copies":
                    OrdreCopies copies = Lire<OrdreCopies>(corps);
                    return Rendre(_moteur.Copies(copies.Id, copies.Active));
                case "/api/v1/process/debit":
                    OrdreDebit debit = Lire<OrdreDebit>(corps);
                    return Rendre(_moteur.Debit(debit.Id, debit.MoParSeconde));
                case "/api/v1/erreurs/effacer":
                    int retires = _moteur.Journal.EffacerErreurs(Lire<OrdreEffacerErreurs>(corps).JusquA);
                    _moteur.Journal.Mover($"liste des erreurs effacée par l'opérateur ({retires} erreur(s)).", "info");
                    return (200, new ReponseSimple { Ok = true, Message = $"{retires} erreur(s) effacée(s)." });
                case "/api/v1/import":
                    return Rendre(await _moteur.ImporterAsync(Lire<DocumentConfiguration>(corps)));
                case "/api/v1/reglages":
                    return Rendre(_moteur.Reglages(Lire<OrdreReglages>(corps)));
                case "/api/v1/tester":
                    OrdreTester ordre = Lire<OrdreTester>(corps);
                    return Rendre(await Task.Run(() => _moteur.TesterAccesAsync(ordre)));
                case "/api/v1/parcourir":
                    // These two handlers return their results directly with 200 rather than
                    // through Rendre.
                    return (200, await _moteur.ParcourirAsync(Lire<OrdreParcourir>(corps)));
                case "/api/v1/repertoires-playout":
                    return (200, await _moteur.RepertoiresPlayOutAsync(Lire<OrdreRepertoiresPlayOut>(corps)));
                case "/api/v1/tester-playout":
                    return Rendre(await _moteur.TesterPlayOutAsync(Lire<OrdreTesterPlayOut>(corps)));
            }
        }
        // Reached for an unknown path, and for any method other than GET or POST.
        return (404, Erreur($"Ordre inconnu : {methode} {chemin}."));
    }

    /// <summary>
    /// A ReponseSimple with Ok false becomes a 400, with the object itself as the body.
    /// </summary>
    private static (int, object) Rendre(ReponseSimple r) => (r.Ok ? 200 : 400, r);

    private static T Lire<T>(string corps) where T : class =>
        JsonSerializer.Deserialize<T>(corps, JsonMover.Options) ?? throw new JsonException("corps vide");

    private static ReponseSimple Erreur(string message) => new() { Ok = false, Message = message };

    private sealed class Requete
    {
        public string Methode = string.Empty;
        public string Chemin = string.Empty;
        public Dictionary<string, string> Parametres = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Entetes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Capped at int.MaxValue, and anything above 1 MiB is refused later anyway.
        /// </summary>
        public int LongueurCorps;
        /// <summary>
        /// Body bytes that arrived in the same reads as the header.
        /// </summary>
        public byte[] DebutCorps = Array.Empty<byte>();
    }

    /// <summary>
    /// Lit l'en-tête, les paramètres, puis les (éventuels) débuts du corps dans le tampon déjà
    /// chargé : le premier envoi fait souvent en-tête + corps court d'un coup.
    /// </summary>
    private static async Task<Requete?> LireEnteteAsync(NetworkStream flux, CancellationToken jeton)
    {
        byte[] tampon = new byte[TailleEnteteMax];
        int lus = 0;
        int debut = -1;
        while (debut < 0)
        {
            if (lus == tampon.Length)
                return null; // en-tête démesuré, on coupe
            int n = await flux.ReadAsync(tampon.AsMemory(lus), jeton);
            if (n == 0)
                return null;
            lus += n;
            // Each pass searches the whole region read so far, so a terminator split across two
            // reads is still found. debut is the index where the blank line starts.
            debut = tampon.AsSpan(0, lus).IndexOf("\r\n\r\n"u8);
        }

        // A request line such as "POST /api/v1/tester HTTP/1.1" gives the method POST and the
        // target "/api/v1/tester".
        string[] lignes = Encoding.UTF8.GetString(tampon, 0, debut).Split("\r\n");
        string[] premiere = lignes[0].Split(' ');
        if (premiere.Length < 2)
            return null;

        Requete requete = new() { Methode = premiere[0].ToUpperInvariant() };
        string brut = premiere[1];
        int interro = brut.IndexOf('?');
        requete.Chemin = interro < 0 ? brut : brut[..interro];
        if (interro >= 0)
        {
            // "journal=42&x" gives journal "42" and x as an empty string. A plus sign becomes a
            // space only in values, and a repeated key keeps its last value.
            foreach (string paire in brut[(interro + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int egal = paire.IndexOf('=');
                string cle = Uri.UnescapeDataString(egal < 0 ? paire : paire[..egal]);
                string val = egal < 0 ? string.Empty : Uri.UnescapeDataString(paire[(egal + 1)..].Replace('+', ' '));
                requete.Parametres[cle] = val;
            }
        }

        foreach (string ligne in lignes.Skip(1))
        {
            // The header name ends at the first colon. Lines with no colon, or with a colon first,
            // are ignored, and a repeated header keeps its last value.
            int deux = ligne.IndexOf(':');
            if (deux > 0)
                requete.Entetes[ligne[..deux].Trim()] = ligne[(deux + 1)..].Trim();
        }

        if (requete.Entetes.TryGetValue("Content-Length", out string? longueur))
        {
            // A non-numeric or negative length drops the request with no response.
            if (!long.TryParse(longueur, out long l) || l < 0)
                return null;
            requete.LongueurCorps = (int)Math.Min(l, int.MaxValue);
            // Bytes left after the four-byte terminator: with 300 bytes read and debut at 200,
            // restant is 96. Without Content-Length these bytes are discarded.
            int restant = lus - (debut + 4);
            if (restant > 0)
                requete.DebutCorps = tampon.AsSpan(debut + 4, restant).ToArray();
        }
        return requete;
    }

    private static async Task RepondreAsync(NetworkStream flux, int statut, object? corps, CancellationToken jeton)
    {
        // The body is serialized first so Content-Length is its exact byte count.
        byte[] contenu = Encoding.UTF8.GetBytes(JsonMover.Ecrire(corps));
        // Une requête par connexion : Connection: close.
        string entete =
            $"HTTP/1.1 {statut} {Raison(statut)}\r\n" +
            "Content-Type: application/json; charset=utf-8\r\n" +
            $"Content-Length: {contenu.Length}\r\n" +
            "Connection: close\r\n\r\n";
        await flux.WriteAsync(Encoding.ASCII.GetBytes(entete), jeton);
        await flux.WriteAsync(contenu, jeton);
        await flux.FlushAsync(jeton);
    }

    /// <summary>
    /// Any code not listed, such as 500, is labelled Internal Server Error.
    /// </summary>
    private static string Raison(int statut) => statut switch
    {
        200 => "OK",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        413 => "Payload Too Large",
        _ => "Internal Server Error",
    };
}
