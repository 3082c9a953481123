using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>
/// Un process de FendeZo : un Quarato PlayOut + un répertoire vidéo.
/// Il est autonome : son propre scan, sa propre recherche de sources, sa propre surveillance du disque.
/// Plusieurs process tournent côte à côte sans se gêner (registre des copies séparé, dossiers propres).
/// </summary>
sealed class ProcessMover
{
    readonly CancellationTokenSource _arret = new();
    /// <summary>
    /// Capacity 1 merges requests: any number of DemanderScan calls made while a scan is pending
    /// wake the loop only once.
    /// </summary>
    readonly SemaphoreSlim _scanDemande = new(0, 1);
    /// <summary>
    /// Same for copies. One pending signal is enough because the copy loop drains the whole queue
    /// each time it wakes.
    /// </summary>
    readonly SemaphoreSlim _copieDemandee = new(0, 1);
    readonly object _verrou = new();
    // Un seul balayage de la destination à la fois : sinon deux purges peuvent se chevaucher,
    // compter les fichiers à libérer deux fois et sur-supprimer (vu avec plusieurs process).
    readonly SemaphoreSlim _verrouPurge = new(1, 1);

    /// <summary>
    /// The settings object is replaced whole, never modified in place. Methods copy it once into a
    /// local `r` so that a single scan or copy sees one consistent configuration.
    /// </summary>
    volatile ReglagesProcess _reglages;
    readonly JournalMover _journal;
    readonly SignauxDeVie _signaux;
    /// <summary>Fichiers protégés par les AUTRES process — appelé en dehors de notre verrou.</summary>
    readonly Func<ProcessMover, IEnumerable<string>> _protegesAilleurs;
    Task? _boucleScan;
    Task? _boucleCopie;
    CancellationTokenSource? _copieEnCours;

    // État, lu par l'interface.
    bool _playlistFraiche;
    bool? _presenceParPlayOut;
    List<ElementAttente> _attente = [];
    readonly HashSet<string> _echecs = new(StringComparer.OrdinalIgnoreCase);
    List<AlerteFichier> _alertes = [];
    HashSet<string> _proteges = new(StringComparer.OrdinalIgnoreCase);
    HashSet<string> _presentsSignales = new(StringComparer.OrdinalIgnoreCase);
    string? _erreur;
    string _message = "démarrage";
    string? _dernierResume;
    DateTime? _dernierScan, _prochainScan;
    string? _fichierEnCours, _phase = string.Empty;
    long _octets, _total;
    double _debit;
    bool _depassement;
    string? _messagePurge, _dernierEtatPurge;

    public ProcessMover(
        ReglagesProcess reglages,
        JournalMover journal,
        SignauxDeVie signaux,
        Func<ProcessMover, IEnumerable<string>> protegesAilleurs,
        RegistreCopies? registre = null)
    {
        _reglages = reglages;
        _journal = journal;
        _signaux = signaux;
        _protegesAilleurs = protegesAilleurs;
        // Each process gets its own registry keyed by its Id, so one process's purge only ever
        // counts and deletes its own copies.
        Registre = registre ?? new RegistreCopies(reglages.Id);
        if (Registre.RegistreIllisible)
            Alerte("registre des copies illisible, mis de côté : les fichiers copiés jusqu'ici ne seront plus purgés automatiquement");
    }

    public string Id => _reglages.Id;
    public ReglagesProcess Reglages => _reglages;
    public RegistreCopies Registre { get; }

    public void Demarrer()
    {
        var jeton = _arret.Token;
        _boucleScan = Task.Run(() => BoucleScanAsync(jeton));
        _boucleCopie = Task.Run(() => BoucleCopieAsync(jeton));
    }

    public async Task ArreterAsync()
    {
        _arret.Cancel();
        // Loops that were never started stay null and are left out, so stopping before Demarrer
        // does not wait on nothing.
        var taches = new[] { _boucleScan, _boucleCopie }.Where(t => t is not null).Cast<Task>().ToArray();
        // Waits at most 15 seconds. A copy or search that ignores cancellation must not block
        // shutdown, and what is still running is abandoned.
        try { await Task.WhenAll(taches).WaitAsync(TimeSpan.FromSeconds(15)); } catch { /* au mieux */ }
    }

    /// <summary>Prend la configuration du superviseur. Ce qui change est relu au prochain cycle ou scan.</summary>
    public void MettreAJour(ReglagesProcess reglages)
    {
        var avant = _reglages;
        _reglages = reglages;
        if (avant.CopiesActives && !reglages.CopiesActives)
            lock (_verrou) _copieEnCours?.CancelAsync();
        else if (!avant.CopiesActives && reglages.CopiesActives)
            DemanderCopie();
        DemanderScan();
    }

    public void DemanderScan()
    {
        // SemaphoreFullException means a scan is already requested, so this request is already
        // covered.
        try { _scanDemande.Release(); } catch (SemaphoreFullException) { }
    }

    void DemanderCopie()
    {
        try { _copieDemandee.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Fichiers dont le nom figure dans la fenêtre de la playlist de CE process.</summary>
    public List<string> Proteges()
    {
        lock (_verrou) return _proteges.ToList();
    }

    static string Preparer(AccesRepertoire acces) =>
        AccesSmb.Preparer(acces, Secrets.Dechiffrer(acces.MotDePasseChiffre));

    /// <summary>
    /// Keeps only the last path segment, whether the separators are slashes or backslashes. For
    /// example " D:/clips\a.mxf " gives "a.mxf". Files are matched by bare name in every folder.
    /// </summary>
    public static string NomFichier(string media) =>
        media.Trim().Replace('/', '\\').Split('\\').Last().Trim();

    /// <summary>
    /// For example "\\srv\Video/" gives "\\srv\video". Trailing separators and letter case no
    /// longer make two paths differ.
    /// </summary>
    public static string NormaliserChemin(string chemin) =>
        chemin.Trim().Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();

    /// <summary>
    /// The key is "motif|fichier". The same file under two reasons gives two distinct alerts, and
    /// the key is split on the first '|' when an alert is lifted.
    /// </summary>
    static string AlerteCle(AlerteFichier a) => a.Motif + "|" + a.Fichier;

    // --- Journal du process : chaîne avec son nom, pour tout ce qui n'entre pas dans l'état -

    void Info(string texte) => _journal.Info(_reglages.Nom, _reglages.Id, texte);
    void Alerte(string texte) => _journal.Alerte(_reglages.Nom, _reglages.Id, texte);
    void Erreur(string texte) => _journal.Erreur(_reglages.Nom, _reglages.Id, texte);

    // Anti-rafale pour les causes qui se rejouent à chaque scan ou chaque copie (conflit avec
    // un autre PC, disque plein…) : l'incident est gardé dans l'état, personne ne le retape.
    readonly Dictionary<string, DateTime> _signalements = [];

    void AlerteRepetee(string texte) => Repete(texte, alerte: true);

    /// <summary>
    /// Signale un trouble qui se rejoue à chaque scan ou chaque copie (répertoire vidéo injoignable…) :
    /// même texte une fois toutes les dix minutes au plus, l'incident restant gardé dans l'état.
    /// </summary>
    void Repete(string texte, bool alerte)
    {
        lock (_verrou)
        {
            var maintenant = DateTime.Now;
            // The same text is swallowed if it was logged less than 10 minutes ago. It is logged
            // again at 10:00, not at 9:59.
            if (_signalements.TryGetValue(texte, out var dernier) && maintenant - dernier < TimeSpan.FromMinutes(10)) return;
            _signalements[texte] = maintenant;
            // Entries older than an hour are dropped, so the dictionary does not grow with every
            // distinct message seen since startup.
            foreach (var cle in _signalements.Where(kv => maintenant - kv.Value > TimeSpan.FromHours(1)).Select(kv => kv.Key).ToList())
                _signalements.Remove(cle);
        }
        if (alerte) Alerte(texte); else Info(texte);
    }

    void PasserEnErreur(string message)
    {
        bool nouveau;
        // The error state is always updated, but it goes to the log only when the message differs
        // from the current one. A fault that repeats every scan is written once.
        lock (_verrou) { nouveau = _erreur != message; _erreur = message; }
        if (nouveau) Erreur(message);
    }

    void SortirDErreur()
    {
        string? precedente;
        lock (_verrou) { precedente = _erreur; _erreur = null; }
        // "rétabli" is logged only if there really was an error, not on every successful scan.
        if (precedente is not null) Info("fonctionnement rétabli");
    }

    // --- Balayage planifié --------------------------------------------------------------

    async Task BoucleScanAsync(CancellationToken jeton)
    {
        while (!jeton.IsCancellationRequested)
        {
            try { await ScannerAsync(jeton); }
            catch (OperationCanceledException) when (jeton.IsCancellationRequested) { break; }
            catch (Exception erreur) { PasserEnErreur("scan interrompu : " + erreur.Message); }

            // La purge suit le scan : les deux voient la même playlist.
            try { await PurgerAsync(jeton); }
            catch (OperationCanceledException) when (jeton.IsCancellationRequested) { break; }
            catch (Exception erreur) { Erreur("purge interrompue : " + erreur.Message); }

            // The interval is held between 5 seconds and 1 hour. A zero or absurd setting can
            // neither spin the loop nor stall it.
            var attente = TimeSpan.FromSeconds(Math.Clamp(_reglages.IntervalleScanSecondes, 5, 3600));
            lock (_verrou) _prochainScan = DateTime.Now + attente;
            // Wakes on the timeout or on DemanderScan, whichever comes first. That is how a
            // configuration change takes effect without waiting out the interval.
            try { await _scanDemande.WaitAsync(attente, jeton); }
            catch (OperationCanceledException) { break; }
        }
    }

    async Task ScannerAsync(CancellationToken jeton)
    {
        var r = _reglages;
        if (string.IsNullOrWhiteSpace(r.PlayOutAdresse))
        {
            PasserEnErreur("adresse du Quarato PlayOut non renseignée");
            // Marking the playlist stale here is what suspends the purge: protections can no
            // longer be known.
            lock (_verrou) { _playlistFraiche = false; _dernierScan = DateTime.Now; }
            return;
        }

        PlaylistLue playlist;
        try
        {
            playlist = await ClientPlayOut.LirePlaylistAsync(
                r.PlayOutAdresse, r.PlayOutPort, Secrets.Dechiffrer(r.CleApiChiffree), r.HorizonMinutes, jeton);
        }
        catch (Exception erreur) when (!jeton.IsCancellationRequested)
        {
            var cause = $"playlist illisible sur {r.PlayOutAdresse}:{r.PlayOutPort} — {erreur.Message}";
            _signaux.SignalerPlaylist(r.PlayOutAdresse, r.PlayOutPort, r.Id, cause);
            PasserEnErreur(cause);
            lock (_verrou) { _playlistFraiche = false; _dernierScan = DateTime.Now; }
            return;
        }
        _signaux.SignalerPlaylist(r.PlayOutAdresse, r.PlayOutPort, r.Id, null);
        var lignes = playlist.Lignes;

        // Présence des fichiers. Avec un PlayOut récent il la dit lui-même, fichier par fichier, sur
        // les répertoires vidéo QU'IL utilise. Avec un plus ancien, on la juge comme avant, par la
        // destination et les réglages à la main.
        bool parPlayOut;
        bool? avant;
        lock (_verrou)
        {
            avant = _presenceParPlayOut;
            // If this playlist does not say whether presence is reported, the last known answer is
            // kept, and false if there has never been one. A single response without the field
            // does not flip the mode.
            parPlayOut = playlist.AvecPresence ?? avant ?? false;
            _presenceParPlayOut = playlist.AvecPresence ?? avant;
        }
        // The mode switch is logged only when the PlayOut actually answered and the answer
        // changed, so it is not logged every scan.
        if (playlist.AvecPresence.HasValue && playlist.AvecPresence != avant)
        {
            if (playlist.AvecPresence == true)
                Info("présence des fichiers : c'est le PlayOut qui fait foi (il dit lui-même s'il voit chaque fichier).");
            else
                Alerte("Quarato PlayOut antérieur à v0.22.785 : il ne dit pas s'il voit les fichiers. Présence jugée par le Mover, d'après la destination et ses « Répertoires vidéo du PlayOut ».");
        }

        // Fichiers dont l'horizon a besoin, dans l'ordre de passage (les doublons ne comptent qu'une fois).
        var necessaires = new List<(LignePlaylist Ligne, string Nom)>();
        var vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ligne in lignes)
        {
            // Empty entries and URLs (containing "://") are live or remote sources, not files to
            // copy.
            if (string.IsNullOrWhiteSpace(ligne.Media) || ligne.Media.Contains("://", StringComparison.Ordinal)) continue;
            var nom = NomFichier(ligne.Media);
            // Duplicates are dropped case-insensitively. Only the first occurrence, the earliest
            // to air, is kept, so a file is searched and copied once.
            if (nom.Length == 0 || !vus.Add(nom)) continue;
            necessaires.Add((ligne, nom));
        }

        var destination = r.Destination;
        string? erreurSmb = Preparer(destination);
        if (erreurSmb is null && !Directory.Exists(destination.Chemin)) erreurSmb = "introuvable ou inaccessible";
        if (erreurSmb is not null)
        {
            AccesSmb.Oublier(destination.Chemin);
            PasserEnErreur($"destination {destination.Chemin} : {erreurSmb}");
            // Even with the destination unreachable, the playlist was read. Publishing the
            // protected names and marking it fresh still lets the purge protect correctly.
            lock (_verrou) { _proteges = vus; _playlistFraiche = true; _dernierScan = DateTime.Now; }
            return;
        }

        // Présents en bas niveau — la destination, plus chaque répertoire vidéo du PlayOut que CE process
        // déclare quand le PlayOut ne dit pas lui-même ce qu'il voit. Un répertoire vidéo
        // injoignable se signale ; la destination pas — elle a sa propre alerte.
        var repertoires = new List<string> { destination.Chemin };
        // Extra video folders are only probed when the PlayOut does not report presence itself.
        // Otherwise its answer is the only one that counts.
        foreach (var repertoire in r.RepertoiresVideo.Where(v => !parPlayOut && !string.IsNullOrWhiteSpace(v.Chemin)))
        {
            var erreur = Preparer(repertoire);
            if (erreur is null) repertoires.Add(repertoire.Chemin);
            else AlerteRepetee($"répertoire vidéo {repertoire.Chemin} : {erreur}");
        }
        string? Present(string nom) => repertoires
            .Select(d => Path.Combine(d, nom)).FirstOrDefault(File.Exists);

        var presents = new List<string>();
        var manquants = new List<(LignePlaylist Ligne, string Nom)>();
        var nonVus = new List<AlerteFichier>();     // trouvé par le Mover, jamais vu par le PlayOut
        foreach (var n in necessaires)
        {
            jeton.ThrowIfCancellationRequested();
            // A line whose MediaPresent is null falls through to the file check below, even in
            // PlayOut mode.
            if (parPlayOut && n.Ligne.MediaPresent is { } vu)
            {
                var local = Path.Combine(destination.Chemin, n.Nom);
                if (vu) presents.Add(n.Nom);
                else if (File.Exists(local)) nonVus.Add(new AlerteFichier
                {
                    ProcessId = r.Id, NomProcess = r.Nom, Fichier = n.Nom, Ligne = n.Ligne.Rang, Titre = n.Ligne.Titre,
                    HeurePassage = n.Ligne.DepartPrevu,
                    Motif = "non-vu",
                    Detail = local,
                });
                else manquants.Add(n);
                continue;
            }
            // Repasser à chaque scan est nécessaire : le Mover peut recevoir le fichier n'importe quand.
            if (Present(n.Nom) is not null) presents.Add(n.Nom);
            else manquants.Add(n);
        }

        // Les manquants sont cherchés dans les sources du process.
        var trouves = manquants.Count == 0
            ? new ResultatRecherche()
            : await ChercheurSources.ChercherAsync(r.Sources, r.ProfondeurScan,
                manquants.Select(m => m.Nom).ToHashSet(StringComparer.OrdinalIgnoreCase), jeton);
        // Source errors go through the throttle because they come back on every scan.
        foreach (var erreur in trouves.Erreurs) AlerteRepetee(erreur);

        var attente = new List<ElementAttente>();
        var alertes = new List<AlerteFichier>();
        foreach (var (ligne, nom) in manquants)
        {
            // Among several copies in the sources, the first one returned is taken. The duplicate
            // notice calls it the shallowest.
            if (trouves.Trouves.TryGetValue(nom, out var exemplaires) && exemplaires.Count > 0)
            {
                // Déjà sur l'antenne : on ne copie pas sous les pieds du PlayOut (bascule cassée),
                // il repassera au scan suivant et sera copié alors.
                if (ligne.Etat != "onair")
                    attente.Add(new ElementAttente
                    {
                        Nom = nom, Rang = ligne.Rang, Titre = ligne.Titre, Depart = ligne.DepartPrevu,
                        Trouve = exemplaires[0],
                        AutresExemplaires = exemplaires.Skip(1).Select(e => e.Chemin).ToList(),
                    });
            }
            else
                alertes.Add(new AlerteFichier
                {
                    ProcessId = r.Id, NomProcess = r.Nom, Fichier = nom, Ligne = ligne.Rang, Titre = ligne.Titre,
                    HeurePassage = ligne.DepartPrevu,
                });
        }
        // Counted before the "not seen" alerts are appended, so the summary reports them
        // separately.
        var nbAbsents = alertes.Count;
        alertes.AddRange(nonVus);

        HashSet<string> anciennesAlertes, anciensPresents;
        bool nonVusAvant;
        lock (_verrou)
        {
            anciennesAlertes = _alertes.Select(AlerteCle).ToHashSet(StringComparer.OrdinalIgnoreCase);
            nonVusAvant = _alertes.Any(a => a.Motif == "non-vu");
            anciensPresents = _presentsSignales;
        }

        // Destination vue aveuglément : le PlayOut ne voit pas des fichiers que le Mover voit dans
        // la destination. Rien n'est réparable ici ; seulement signalé, une fois.
        // Le cas « présent mais injoignable » reste l'alerte ordinaire ci-dessous.
        if (nonVus.Count > 0 && !nonVusAvant)
            Erreur($"DESTINATION NON VUE PAR LE PLAYOUT : {destination.Chemin} — vérifier que c'est un de ses répertoires vidéo " +
                   $"(fenêtre du process : « Répertoires vidéo du PlayOut »). {nonVus.Count} fichier(s) présent(s) pour le Mover " +
                   "mais absents pour le PlayOut ; pas de nouvelle copie.");

        // Only alerts that are new since the previous scan are logged. Ongoing ones stay visible
        // in the state without repeating.
        foreach (var a in alertes.Where(a => !anciennesAlertes.Contains(AlerteCle(a))))
        {
            if (a.Motif == "non-vu")
                Erreur($"NON VU PAR LE PLAYOUT : {a.Fichier} — ligne {a.Ligne} « {a.Titre} ». " +
                       $"Le Mover le voit ({a.Detail}), le PlayOut non. Pas de nouvelle copie.");
            else
                Alerte($"INTROUVABLE : {a.Fichier} — ligne {a.Ligne} « {a.Titre} », " +
                       $"passage {Format.Heure(a.HeurePassage)}. Aucune copie ; la playlist gérera l'absence.");
        }
        var nouvellesAlertes = alertes.Select(AlerteCle).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fichiersEnAlerte = alertes.Select(a => a.Fichier).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An old key whose file is still alerted under another reason is a reason change, not a
        // resolution.
        foreach (var f in anciennesAlertes.Where(f => !nouvellesAlertes.Contains(f)))
        {
            var nom = f.Split('|', 2)[1];
            Info(!fichiersEnAlerte.Contains(nom)
                 ? $"alerte levée : {nom} ({(f.StartsWith("non-vu") ? "le PlayOut le voit, ou" : "trouvé, présent ou")} sorti de l'horizon)"
                 : $"alerte changée : {nom} (motif différent, voir la ligne ci-dessus)");
        }
        if (nonVusAvant && nonVus.Count == 0)
            Info("destination de nouveau vue par le PlayOut : plus aucun fichier « non vu ».");

        // Chemin où le PlayOut lit les présents, quand il le donne.
        var chemins = necessaires.Where(n => n.Ligne.MediaPath is not null)
            .ToDictionary(n => n.Nom, n => n.Ligne.MediaPath!, StringComparer.OrdinalIgnoreCase);
        // "Already present" is logged once per file, on its first appearance in the present set.
        foreach (var present in presents.Where(p => !anciensPresents.Contains(p)))
        {
            Info(chemins.TryGetValue(present, out var chemin)
                 ? $"déjà présent : {present} (le PlayOut le lit dans {chemin})"
                 : $"déjà présent : {present}");
        }
        var resume = $"scan : {necessaires.Count} fichier(s) dans l'horizon de {r.HorizonMinutes} min — " +
            $"{presents.Count} présent(s){(parPlayOut ? " selon le PlayOut" : "")}, {attente.Count} à copier, {nbAbsents} introuvable(s)" +
            (nonVus.Count > 0 ? $", {nonVus.Count} NON VU(S) PAR LE PLAYOUT" : "");

        bool resumeChange;
        lock (_verrou)
        {
            _attente = attente;
            _alertes = alertes;
            _proteges = vus;
            _presentsSignales = presents.ToHashSet(StringComparer.OrdinalIgnoreCase);
            _playlistFraiche = true;
            // Failures are forgotten at every scan, so each failed file gets exactly one new
            // attempt per scan and not a tight retry loop.
            _echecs.Clear();      // nouvel essai à chaque scan
            _dernierScan = DateTime.Now;
            _message = resume;
            // Un scan à la minute rejoue souvent les mêmes faits : le résumé ne va au journal que s'il change.
            resumeChange = resume != _dernierResume;
            _dernierResume = resume;
        }
        if (resumeChange) Info(resume);
        SortirDErreur();

        foreach (var retire in Registre.RetirerDisparus())
            Info($"retiré du registre des copies : {retire.Nom} (absent de la destination, supprimé à la main ?)");

        // The copy loop is only woken when there is work.
        if (attente.Count > 0) DemanderCopie();
    }

    // --- Copie, un fichier à la fois ----------------------------------------------------

    async Task BoucleCopieAsync(CancellationToken jeton)
    {
        while (!jeton.IsCancellationRequested)
        {
            try { await _copieDemandee.WaitAsync(jeton); }
            catch (OperationCanceledException) { break; }

            var copies = 0;
            // CopiesActives is read again before each file, so pausing takes effect between files
            // as well as during one.
            while (!jeton.IsCancellationRequested && _reglages.CopiesActives)
            {
                var element = Prendre();
                if (element is null) break;

                using var copie = CancellationTokenSource.CreateLinkedTokenSource(jeton);
                lock (_verrou)
                {
                    // Checked again under the lock that MettreAJour uses for cancelling. If the
                    // pause came after Prendre, the item goes back at the head of the queue so its
                    // place in line is kept.
                    if (!_reglages.CopiesActives) { _attente.Insert(0, element); break; }
                    _copieEnCours = copie;
                }
                try
                {
                    if (await CopierAsync(element, copie.Token)) copies++;
                }
                catch (OperationCanceledException) when (jeton.IsCancellationRequested) { return; }
                catch (OperationCanceledException) when (copie.IsCancellationRequested)
                {
                    Alerte($"copie interrompue : {element.Nom} — copies mises en pause par l'opérateur. " +
                           "Fichier provisoire supprimé ; reprise à la réactivation.");
                }
                catch (Exception erreur)
                {
                    Erreur($"copie échouée : {element.Nom} — {erreur.Message}. Nouvel essai au prochain scan.");
                    // Excluded until the next scan, which clears _echecs. Without this, Prendre
                    // would hand back the same file at once.
                    lock (_verrou) _echecs.Add(element.Nom);
                }
                finally
                {
                    lock (_verrou) { _copieEnCours = null; _fichierEnCours = null; _phase = string.Empty; _octets = _total = 0; _debit = 0; }
                }
            }

            // Purge après des copies : elles ont pu faire passer le seuil haut.
            if (copies > 0)
                try { await PurgerAsync(jeton); }
                catch (OperationCanceledException) when (jeton.IsCancellationRequested) { break; }
                catch (Exception erreur) { Erreur("purge interrompue : " + erreur.Message); }
        }
    }

    ElementAttente? Prendre()
    {
        lock (_verrou)
        {
            // The first item in queue order that has not failed this round. Failed items stay in
            // the list but are skipped.
            var rang = _attente.FindIndex(e => !_echecs.Contains(e.Nom));
            if (rang < 0) return null;
            var element = _attente[rang];
            _attente.RemoveAt(rang);
            return element;
        }
    }

    async Task<bool> CopierAsync(ElementAttente element, CancellationToken jeton)
    {
        var r = _reglages;
        var destination = r.Destination;
        var erreurDestination = Preparer(destination);
        if (erreurDestination is not null) throw new IOException($"destination {destination.Chemin} : {erreurDestination}");

        // Déjà dans la destination, ou dans un répertoire vidéo du PlayOut quand il ne dit pas
        // lui-même ce qu'il voit : rien à copier.
        bool presenceParPlayOut;
        lock (_verrou) presenceParPlayOut = (_presenceParPlayOut == true);

        var dossiers = new List<string> { destination.Chemin };
        if (!presenceParPlayOut)
            dossiers.AddRange(r.RepertoiresVideo.Where(v => !string.IsNullOrWhiteSpace(v.Chemin)).Select(v => v.Chemin));
        // Returns false, not true: nothing was added, so this does not count toward the purge
        // after copies.
        if (dossiers.Any(d => File.Exists(Path.Combine(d, element.Nom)))) return false;

        // Fichier provisoire récent : un autre process copie déjà ce fichier vers la même destination.
        var finale = Path.Combine(destination.Chemin, element.Nom);
        var provisoire = new FileInfo(finale + CopieurFichier.ExtensionProvisoire);
        // A temporary file written less than 10 minutes ago is taken as a copy in progress. An
        // older one counts as a leftover and does not block.
        if (provisoire.Exists && DateTime.UtcNow - provisoire.LastWriteTimeUtc < TimeSpan.FromMinutes(10))
        {
            Repete($"{element.Nom} : copie déjà en cours vers la destination par un autre process, revu au prochain scan", alerte: false);
            // Parked until the next scan so the loop does not keep finding the same busy file.
            lock (_verrou) _echecs.Add(element.Nom);
            return false;
        }

        // Connexion à la source, fermée à la fin.
        var source = element.Trouve.Source;
        IStockage stockage;
        try { stockage = await FabriqueStockage.OuvrirAsync(source, FabriqueStockage.MotDePasse(source), jeton); }
        catch (OperationCanceledException) when (jeton.IsCancellationRequested) { throw; }
        catch (Exception erreur) { throw new IOException($"source {source.Description()} : {erreur.Message}", erreur); }

        using (stockage)
        {
            await stockage.TailleAsync(element.Trouve.Chemin, jeton);
            lock (_verrou)
            {
                _fichierEnCours = element.Nom; _octets = 0; _total = element.Trouve.Taille; _debit = 0; _phase = "copie";
            }

            Info($"trouvé : {element.Nom} dans {source.Description()} (profondeur {element.Trouve.Profondeur}) — {element.Trouve.Chemin}");
            if (element.AutresExemplaires.Count > 0)
            {
                var liste = string.Join(" ; ", element.AutresExemplaires.Take(3)) +
                            (element.AutresExemplaires.Count > 3 ? " ; …" : "");
                Alerte($"doublon : {element.Nom} existe {element.AutresExemplaires.Count + 1} fois dans les sources. " +
                       $"Copié : le premier trouvé (le moins profond). Autres : {liste}");
            }

            var debit = r.DebitMaxMoParSeconde > 0 ? ", débit limité à " + LimitesDebit.Texte(r.DebitMaxMoParSeconde) : string.Empty;
            Info($"copie : {element.Nom} ({Format.Taille(element.Trouve.Taille)}) — " +
                $"ligne {element.Rang}, départ prévu {Format.Heure(element.Depart)}{debit}");

            var resultat = await CopieurFichier.CopierAsync(stockage, element.Trouve.Chemin, finale,
                r.Verification == "empreinte",
                (faits, total, vitesse, phase) =>
                {
                    // The progress callback only writes under the lock, because Lire reads these
                    // fields from another thread.
                    lock (_verrou) { _octets = faits; _total = total; _debit = vitesse; _phase = phase; }
                },
                () => _reglages.DebitMaxMoParSeconde,
                jeton);

            if (resultat.Reussie)
            {
                // Only successful copies enter the registry. That registry is the sole input to
                // occupation and purge, so files placed by hand are never purged.
                Registre.Ajouter(new FichierCopie
                {
                    Nom = element.Nom, Chemin = finale, Taille = resultat.Octets,
                    DateCopie = DateTime.Now, Source = source.Description() + " — " + element.Trouve.Chemin,
                });
                Info($"copié : {element.Nom} — {Format.Taille(resultat.Octets)} en {Format.Duree(resultat.Duree)}, " +
                    $"{Format.Debit(resultat.DebitMoParSeconde)}. Vérification : {resultat.Message}.");
                return true;
            }
            if (resultat.DejaPresent) { Info($"{element.Nom} : {resultat.Message}"); return false; }
            if (resultat.EnCoursAilleurs)
            {
                Repete($"{element.Nom} : {resultat.Message}. Revu au prochain scan.", alerte: false);
                lock (_verrou) _echecs.Add(element.Nom);
                return false;
            }

            // Une erreur de réseau peut venir d'un montage SMB tombé en cours de copie : on l'oublie,
            // au prochain scan il sera recréé.
            AccesSmb.Oublier(destination.Chemin);
            if (source.Type == "smb") AccesSmb.Oublier(source.Chemin);
            Erreur($"copie échouée : {element.Nom} — {resultat.Message}. Fichier provisoire supprimé, nouvel essai au prochain scan.");
            lock (_verrou) _echecs.Add(element.Nom);
            return false;
        }
    }

    /// <summary>
    /// Balaie la destination des fichiers provisoires d'une copie interrompue (coupure, arrêt du service) :
    /// la reprise recommencera le fichier de zéro, le résidu ne sert à rien.
    /// </summary>
    public void NettoyerProvisoires()
    {
        var destination = _reglages.Destination;
        if (string.IsNullOrWhiteSpace(destination.Chemin)) return;
        try
        {
            if (Preparer(destination) is not null || !Directory.Exists(destination.Chemin)) return;
            // Every file with the temporary suffix is deleted, whatever its age, so this belongs
            // before the copies start.
            foreach (var fichier in Directory.EnumerateFiles(destination.Chemin, "*" + CopieurFichier.ExtensionProvisoire))
            {
                try
                {
                    File.Delete(fichier);
                    Info("fichier provisoire d'une copie interrompue supprimé : " + Path.GetFileName(fichier));
                }
                catch (Exception erreur) { Alerte($"fichier provisoire non supprimé : {Path.GetFileName(fichier)} — {erreur.Message}"); }
            }
        }
        catch (Exception erreur) { Alerte("nettoyage des fichiers provisoires impossible : " + erreur.Message); }
    }

    // --- Purge --------------------------------------------------------------------------

    async Task PurgerAsync(CancellationToken jeton)
    {
        // Zero timeout: if another purge of this process is running, this call returns at once
        // instead of queueing a second purge behind it.
        if (!await _verrouPurge.WaitAsync(0, jeton)) return;     // déjà en cours : on s'efface
        try
        {
            var r = _reglages;
            // Gigabytes are 1024³ bytes. For example 500 gives 536 870 912 000 bytes. Zero or less
            // means no purge at all.
            var volume = (long)(r.VolumeUtilisableGo * Format.Go);
            // Occupation is the size of registered copies, not the disk's real usage.
            var occupation = Registre.TailleTotale();
            if (volume <= 0) { EtatPurge(false, null, null); return; }

            // Truncated to bytes. With 100 Go, 90 % high and 80 % low: high = 96 636 764 160 and
            // low = 85 899 345 920. The purge starts above high and stops at or below low.
            var haut = (long)(volume * r.SeuilHautPourcent / 100.0);
            var bas = (long)(volume * r.SeuilBasPourcent / 100.0);
            if (occupation <= haut) { EtatPurge(false, null, "normal", $"remplissage {Remplissage(occupation)}, sous le seuil haut ({Format.Pourcent(r.SeuilHautPourcent)})"); return; }
            if (!r.PurgeActive)
            {
                EtatPurge(true, $"Seuil haut dépassé ({Remplissage(occupation)}) — purge coupée", "coupee",
                    $"SEUIL HAUT DÉPASSÉ : remplissage {Remplissage(occupation)} (seuil {Format.Pourcent(r.SeuilHautPourcent)}) — purge coupée, rien n'est supprimé", alerte: true);
                return;
            }

            // Protégés : la playlist de CE process + celles des AUTRES process. Sans ces dernières,
            // un process pourrait supprimer un fichier encore à l'antenne d'un autre. Si notre playlist
            // n'a pas pu être lue, la purge est suspendue : on ne sait plus ce qui est protégé.
            HashSet<string> proteges;
            bool playlistFraiche;
            lock (_verrou)
            {
                proteges = new HashSet<string>(_proteges, StringComparer.OrdinalIgnoreCase);
                playlistFraiche = _playlistFraiche;
            }
            if (!playlistFraiche)
            {
                EtatPurge(true, "Seuil haut dépassé — purge suspendue : playlist non lue", "suspendue",
                    "purge suspendue : la playlist du PlayOut n'a pas pu être lue, on ne sait plus ce qui est protégé",
                    alerte: true);
                return;
            }
            // Called after our lock is released. Another process locks its own state to answer, so
            // two processes purging at once never hold both locks.
            foreach (var protege in _protegesAilleurs(this)) proteges.Add(protege);

            // Le test « absent des sources » monte chaque partage possiblement non monté —
            // on le fait pour les seuls candidats, pas pour tout le registre.
            var candidats = Registre.Tous().Where(f => !proteges.Contains(f.Nom)).OrderBy(f => f.DateCopie).ToList();
            var trouves = candidats.Count == 0
                ? new ResultatRecherche()
                : await ChercheurSources.ChercherAsync(r.Sources, r.ProfondeurScan,
                    candidats.Select(c => c.Nom).ToHashSet(StringComparer.OrdinalIgnoreCase), jeton);
            foreach (var erreur in trouves.Erreurs) AlerteRepetee(erreur);

            var supprimes = 0;
            foreach (var fichier in candidats)
            {
                // Stops as soon as the low threshold is reached. The gap between the two
                // thresholds prevents purging again right after the next copy.
                if (occupation <= bas) break;
                jeton.ThrowIfCancellationRequested();
                // Only files the sources still hold are deleted, because they can be copied again.
                // The last remaining copy is kept.
                if (!trouves.Trouves.ContainsKey(fichier.Nom)) continue;            // absent des sources : gardé
                // Checked again against the live set, because a scan may have replaced _proteges
                // during the source search.
                lock (_verrou) { if (_proteges.Contains(fichier.Nom)) continue; }   // protégé pendant le balayage
                // A file already gone is only removed from the registry. Its size is subtracted
                // because it no longer takes space.
                if (!File.Exists(fichier.Chemin)) { Registre.Retirer(fichier.Chemin); occupation -= fichier.Taille; continue; }

                try
                {
                    File.Delete(fichier.Chemin);
                    Registre.Retirer(fichier.Chemin);
                    occupation -= fichier.Taille;
                    supprimes++;
                    Info($"purge : {fichier.Nom} supprimé — {Format.Taille(fichier.Taille)}, " +
                        $"copié le {fichier.DateCopie:dd/MM/yyyy HH:mm:ss}");
                }
                catch (Exception erreur) { AlerteRepetee($"purge : {fichier.Nom} non supprimé — {erreur.Message} (ouvert par le PlayOut ?)"); }
            }

            if (occupation > bas)
            {
                // Still above low. It is marked as overflow only if also above high, so a partial
                // purge below high is not flagged as an overflow.
                EtatPurge(occupation > haut, $"Seuil bas inatteignable ({Remplissage(occupation)}) — le reste est protégé", "inatteignable",
                    $"SEUIL BAS INATTEIGNABLE : remplissage {Remplissage(occupation)} après {supprimes} suppression(s). " +
                    "Le reste est protégé (playlist à venir, absent des sources, ou suppression impossible). Rien n'est forcé.", alerte: true);
            }
            else
            {
                Info($"purge terminée : {supprimes} fichier(s) supprimé(s), remplissage {Remplissage(occupation)} (seuil bas {Format.Pourcent(r.SeuilBasPourcent)})");
                EtatPurge(false, null, "normal");
            }
            // Occupation as a share of the usable volume. For example 90 GiB out of 100 GiB gives
            // 90 %.
            string Remplissage(long o) => Format.Pourcent(o * 100.0 / volume);
        }
        finally { _verrouPurge.Release(); }
    }

    /// <summary>
    /// Mémorise où en est la purge ; ne journalise qu'une fois par état, avec la ligne déjà
    /// formatée par l'appelant (qui connaît les octets et le pourcentage de ce moment).
    /// </summary>
    void EtatPurge(bool depassement, string? message, string? etat, string? ligne = null, bool alerte = false)
    {
        string? avant;
        lock (_verrou) { _depassement = depassement; _messagePurge = message; avant = _dernierEtatPurge; _dernierEtatPurge = etat; }
        // Logged only on a change of state. Returning to "normal" from nothing or from "normal"
        // stays silent. Calls with no line update the state without logging.
        if (etat == avant || ligne is null || (etat == "normal" && avant is null or "normal")) return;
        if (alerte) Alerte(ligne); else Info(ligne);
    }

    public (EtatProcess etat, List<AlerteFichier> alertes) Lire()
    {
        var r = _reglages;
        lock (_verrou)
        {
            // The "next file" shown skips failed items, the same way Prendre does.
            var suivant = _attente.FirstOrDefault(e => !_echecs.Contains(e.Nom));
            var etat = new EtatProcess
            {
                Id = r.Id, Nom = r.Nom,
                PlayOut = string.IsNullOrWhiteSpace(r.PlayOutAdresse) ? "(non renseigné)" : SignauxDeVie.Cle(r.PlayOutAdresse, r.PlayOutPort),
                Etat = _fichierEnCours is not null ? "copie" : _erreur is not null ? "erreur" : !r.CopiesActives ? "pause" : "attente",
                Message = _erreur ?? (_fichierEnCours is not null ? _phase : _message),
                FichierEnCours = _fichierEnCours, OctetsCopies = _octets, OctetsTotal = _total,
                DebitMoParSeconde = _debit, DebitMaxMoParSeconde = r.DebitMaxMoParSeconde,
                ProchainFichier = suivant?.Nom, ProchainDepart = suivant?.Depart, EnAttente = _attente.Count,
                Introuvables = _alertes.Count(a => a.Motif != "non-vu"), NonVus = _alertes.Count(a => a.Motif == "non-vu"),
                PresenceParPlayOut = _presenceParPlayOut == true,
                DernierScan = _dernierScan, ProchainScan = _prochainScan,
                OccupationOctets = Registre.TailleTotale(), VolumeOctets = (long)(r.VolumeUtilisableGo * Format.Go),
                SeuilHautPourcent = r.SeuilHautPourcent, SeuilBasPourcent = r.SeuilBasPourcent, PurgeActive = r.PurgeActive,
                CopiesActives = r.CopiesActives,
                Depassement = _depassement, MessagePurge = _messagePurge,
            };
            // A copy, so the caller can read it after the lock is released while scans replace the
            // list.
            return (etat, [.. _alertes]);
        }
    }
}
