/*
 * Tracks the health of watched PlayOut instances. BoucleAsync runs TourAsync every five seconds.
 * Each round groups the watched processes by address and port, drops state for endpoints no longer
 * watched, and pings every endpoint in parallel. Both ping results and playlist reports go through
 * Mettre, which updates the shared per-endpoint Etat under _verrou and recomputes the colour with
 * Evaluer. Only when that colour changes does it write to the journal of each watching process.
 * Lire returns a snapshot sorted by endpoint key.
 */
using System.Net.Sockets;
using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>
/// Le signal de vie des Quarato PlayOut surveillés : un PING toutes les 5 s par adresse+port (plusieurs process peuvent
/// surveiller le même PlayOut), et une couleur par PlayOut.
/// Rouge : il ne répond plus, il répond Critique (un média manque à l'antenne) ou une playlist qui lui est remise a échoué.
/// Orange : il répond Alerte (un média manque dans les 5 prochaines lignes). Vert : il répond OK.
/// Seuls les changements de couleur s'écrivent, dans le journal de chaque process qui surveille ce PlayOut.
/// </summary>
internal sealed class SignauxDeVie
{
    private static readonly TimeSpan Periode = TimeSpan.FromSeconds(5);

    private readonly JournalMover _journal;
    /// <summary>
    /// The loop, the ping continuations and callers of SignalerPlaylist all share _etats, so every
    /// access to it goes through _verrou.
    /// </summary>
    private readonly Dictionary<string, Etat> _etats = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _verrou = new();

    public SignauxDeVie(JournalMover journal) => _journal = journal;

    /// <summary>
    /// Example: " Nas-01 " with port 7000 gives "nas-01:7000". Host names that differ only by case
    /// therefore share a single entry.
    /// </summary>
    public static string Cle(string adresse, int port) => $"{adresse.Trim().ToLowerInvariant()}:{port}";

    public async Task BoucleAsync(Func<IReadOnlyList<PlayOutSurveille>> surveilles, CancellationToken jeton)
    {
        while (!jeton.IsCancellationRequested)
        {
            try
            {
                // The watched list is read again on every round, so additions and removals take
                // effect from the next round.
                await TourAsync(surveilles(), jeton);
            }
            catch (OperationCanceledException) when (jeton.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // Any other failure is logged and the loop carries on. The delay still applies, so
                // a lasting fault is logged at most once per round.
                _journal.Mover("signal de vie : tour interrompu — " + exception.Message, "erreur");
            }

            try
            {
                await Task.Delay(Periode, jeton);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task TourAsync(IReadOnlyList<PlayOutSurveille> surveilles, CancellationToken jeton)
    {
        // Un PING par PlayOut réel : deux process surveillant la même machine n'ont qu'un signal de vie.
        var groupes = surveilles
            .Where(s => !string.IsNullOrWhiteSpace(s.Adresse))
            .GroupBy(s => Cle(s.Adresse, s.Port), StringComparer.OrdinalIgnoreCase)
            .ToList();

        lock (_verrou)
        {
            // Endpoints that have left the watched list are removed, and their recorded playlist
            // failures go with them.
            foreach (var cle in _etats.Keys.Where(k => groupes.All(g => !string.Equals(g.Key, k, StringComparison.OrdinalIgnoreCase))).ToList())
                _etats.Remove(cle);

            foreach (var groupe in groupes)
            {
                if (!_etats.TryGetValue(groupe.Key, out var etat))
                    _etats[groupe.Key] = etat = new Etat { Adresse = groupe.First().Adresse.Trim(), Port = groupe.First().Port };
                // The process list is replaced on every round, so Mettre notifies the processes
                // that are watching at that moment.
                etat.Process = groupe.ToList();

                // Les échecs de playlist des process qui ne surveillent plus ce PlayOut sont oubliés.
                foreach (var id in etat.EchecsPlaylist.Keys.Where(id => etat.Process.All(p => p.ProcessId != id)).ToList())
                    etat.EchecsPlaylist.Remove(id);
            }
        }

        // Les pings partent en parallèle : un PlayOut coupé ne retarde pas les autres.
        await Task.WhenAll(groupes.Select(async groupe =>
        {
            var premier = groupe.First();
            try
            {
                var reponse = await ClientPlayOut.PingAsync(premier.Adresse, premier.Port, jeton);
                // creer is false here, so if the entry was removed while the ping was running, the
                // result is discarded.
                Mettre(groupe.Key, e =>
                {
                    e.Repond = true;
                    e.Statut = reponse.Statut;
                    e.Version = reponse.Version;
                    // An empty machine name keeps the name already stored.
                    if (reponse.Machine.Length > 0) e.Machine = reponse.Machine;
                    e.Erreur = string.Empty;
                    e.DernierContact = DateTime.Now;
                });
            }
            catch (OperationCanceledException) when (jeton.IsCancellationRequested)
            {
                // Cancellation caused by shutdown passes through WhenAll up to BoucleAsync, which
                // then leaves its loop.
                throw;
            }
            catch (Exception exception)
            {
                // An OperationCanceledException that is not caused by shutdown is reported as a
                // ping that got no answer.
                var message = exception is OperationCanceledException ? "pas de réponse en 4 s" : exception.Message;
                Mettre(groupe.Key, e => { e.Repond = false; e.Erreur = message; });
            }
        }));
    }

    /// <summary>Le PlayOut a refusé ou n'a pas su charger une playlist : il passe rouge tant que l'échec tient ; un message nul l'efface.</summary>
    public void SignalerPlaylist(string adresse, int port, string processId, string message)
    {
        // Blank addresses are ignored. This call may create the entry, and until the next round
        // fills its process list, a colour change made here writes to no journal.
        if (string.IsNullOrWhiteSpace(adresse)) return;
        Mettre(Cle(adresse, port), e =>
        {
            // Failures are keyed by process id, so each process holds at most one message per
            // endpoint, and a new message replaces the old one.
            if (message == null) e.EchecsPlaylist.Remove(processId);
            else e.EchecsPlaylist[processId] = message;
        }, creer: true, adresse: adresse, port: port);
    }

    private void Mettre(string cle, Action<Etat> modifier, bool creer = false, string adresse = "", int port = 0)
    {
        string ancienne, nouvelle, raison;
        List<PlayOutSurveille> processDuGroupe;
        lock (_verrou)
        {
            if (!_etats.TryGetValue(cle, out var etat))
            {
                if (!creer) return;
                etat = _etats[cle] = new Etat { Adresse = adresse.Trim(), Port = port };
            }
            ancienne = etat.Couleur;
            modifier(etat);
            // Contacte is never set back to false, so once anything has been heard or reported,
            // the endpoint stays out of the first "inconnu" case.
            if (etat.Repond || etat.Erreur.Length > 0 || etat.EchecsPlaylist.Count > 0)
                etat.Contacte = true;
            (nouvelle, raison) = Evaluer(etat);
            etat.Couleur = nouvelle;
            // Chaque process qui surveille ce PlayOut reçoit le changement dans son journal.
            processDuGroupe = etat.Process.ToList();
        }

        // Journal lines are written outside the lock, from a copy of the process list. A change
        // back to "inconnu" writes nothing.
        if (ancienne == nouvelle) return;
        foreach (var process in processDuGroupe)
        {
            var message = "signal de vie du PlayOut " + cle + " : " + raison;
            if (nouvelle == "rouge") _journal.Erreur(process.NomProcess, process.ProcessId, "PERTE du " + message);
            else if (nouvelle == "orange") _journal.Alerte(process.NomProcess, process.ProcessId, message);
            else if (nouvelle == "vert") _journal.Info(process.NomProcess, process.ProcessId, ancienne == "inconnu" ? message : "RETOUR du " + message);
        }
    }

    /// <summary>
    /// The order of checks sets the priority. For example, a PlayOut that answers with Statut 1
    /// while a playlist failure is pending shows red with the failure message, not orange.
    /// </summary>
    private static (string Couleur, string Texte) Evaluer(Etat e)
    {
        if (!e.Contacte) return ("inconnu", "en attente du premier contact");
        if (!e.Repond && e.Erreur.Length > 0) return ("rouge", "ne répond plus (" + e.Erreur + ")");
        if (e.Repond && e.Statut >= 2) return ("rouge", "répond Critique (un média manque à l'antenne)");
        if (e.EchecsPlaylist.Count > 0) return ("rouge", e.EchecsPlaylist.Values.First());
        // This case is reached when no ping has been answered or has failed yet, for example when
        // a playlist failure was reported and then cleared before the first ping.
        if (!e.Repond) return ("inconnu", "en attente du premier contact");
        if (e.Statut == 1) return ("orange", "répond Alerte (un média manque dans les 5 prochaines lignes)");
        return ("vert", "répond OK" + (e.Version.Length > 0 ? " — Quarato PlayOut " + e.Version : ""));
    }

    /// <summary>
    /// Colours are recomputed from the current state rather than taken from Couleur. Critique
    /// matches the "répond Critique" red case.
    /// </summary>
    public List<EtatSignalDeVie> Lire()
    {
        lock (_verrou)
            return _etats.Select(kv =>
            {
                var (couleur, texte) = Evaluer(kv.Value);
                return new EtatSignalDeVie
                {
                    PlayOut = kv.Key,
                    Machine = kv.Value.Machine,
                    Couleur = couleur,
                    Texte = texte,
                    DernierContact = kv.Value.DernierContact,
                    Critique = kv.Value.Repond && kv.Value.Statut >= 2,
                    Process = kv.Value.Process.Select(p => p.NomProcess).ToList(),
                };
            }).OrderBy(s => s.PlayOut).ToList();
    }

    private sealed class Etat
    {
        public string Adresse = string.Empty;
        public int Port;
        public bool Contacte;
        public bool Repond;
        public int Statut;
        public string Version = string.Empty;
        public string Machine = string.Empty;
        public string Erreur = string.Empty;
        public readonly Dictionary<string, string> EchecsPlaylist = new();
        public DateTime? DernierContact;
        /// <summary>
        /// This is the colour last compared in Mettre. When TourAsync prunes Process or
        /// EchecsPlaylist, it does not refresh this value.
        /// </summary>
        public string Couleur = "inconnu";
        public List<PlayOutSurveille> Process = new();
    }
}
