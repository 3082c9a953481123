using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>
/// Le moteur du service : la configuration, un ProcessMover par process (dans l'ordre de la
/// configuration), le signal de vie des PlayOut et le serveur de pilotage. Les ordres de la
/// fenêtre arrivent ici. La liste des process en marche EST la configuration : chaque
/// enregistrement l'écrit telle qu'elle est, process par process.
/// </summary>
internal sealed class MoteurMover
{
    public static string Version { get; } = typeof(MoteurMover).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private readonly int? _portForce;
    private readonly object _verrou = new();
    private readonly List<ProcessMover> _process = new();
    private readonly CancellationTokenSource _arret = new();
    private SignauxDeVie _signaux = null!;
    private ServeurPilotage? _serveur;
    private Task? _boucleSignaux;
    private DateTime _demarrage;

    public MoteurMover(int? port) => _portForce = port;

    public JournalMover Journal { get; } = new();

    public void Demarrer()
    {
        _demarrage = DateTime.Now;
        Dossiers.Preparer();
        foreach (var ligne in Dossiers.ReprendreAncienEmplacement())
            Journal.Mover("ancien emplacement : " + ligne);
        var config = MagasinConfig.Charger();
        Journal.JoursConservation = config.JoursJournaux;
        Journal.Demarrer();

        // Un port forcé est écrit dans pilotage.json : l'installateur et la fenêtre le retrouvent.
        var port = _portForce ?? MagasinConfig.ChargerPilotage().Port;
        if (_portForce is not null)
            MagasinConfig.EnregistrerPilotage(new AccesPilotage { Port = port });

        _signaux = new SignauxDeVie(Journal);
        foreach (var reglages in config.Process)
            Lancer(Ajouter(reglages));
        _boucleSignaux = _signaux.BoucleAsync(Surveilles, _arret.Token);

        _serveur = new ServeurPilotage(this, port);
        _serveur.Demarrer();
        Journal.Mover($"FendeZo Mover {Version} démarré — pilotage sur 127.0.0.1:{port}, {config.Process.Count} process.");
    }

    public void Arreter()
    {
        _serveur?.Arreter();
        _arret.Cancel();
        Task.WhenAll(Tous().Select(p => p.ArreterAsync())).GetAwaiter().GetResult();
        try { _boucleSignaux?.Wait(TimeSpan.FromSeconds(5)); } catch { /* signal de vie déjà arrêté */ }
        Journal.Mover("FendeZo Mover arrêté.");
        Journal.Arreter();
    }

    public ReponsePing Ping() => new()
    {
        Software = "FendeZo Mover", Version = Version, Machine = Environment.MachineName, Heure = DateTime.Now,
    };

    public EtatMover Etat(long depuis)
    {
        var (nombre, derniere) = Journal.EtatErreurs();
        var etat = new EtatMover
        {
            Version = Version, Heure = DateTime.Now, Demarrage = _demarrage, Machine = Environment.MachineName,
            DossierDonnees = Dossiers.Racine, DerniereErreur = derniere, NombreErreurs = nombre,
            JoursJournaux = Journal.JoursConservation, Signaux = _signaux.Lire(), Journal = Journal.Depuis(depuis),
        };
        foreach (var process in Tous())
        {
            var (etatProcess, alertes) = process.Lire();
            etat.Process.Add(etatProcess);
            etat.Alertes.AddRange(alertes);
        }
        return etat;
    }

    public ConfigPourFenetre ConfigPourFenetre() => new()
    {
        JoursJournaux = Journal.JoursConservation,
        Process = Tous().Select(p => SansSecrets(p.Reglages)).ToList(),
    };

    public DocumentConfiguration Exporter() => new()
    {
        Version = Version, Date = DateTime.Now, Machine = Environment.MachineName,
        JoursJournaux = Journal.JoursConservation,
        Process = Tous().Select(p => SansSecrets(p.Reglages)).ToList(),
    };

    // --- Ordres sur les process -----------------------------------------------------------

    public ReponseSimple EnregistrerProcess(ReglagesProcess reglages)
    {
        if (string.IsNullOrWhiteSpace(reglages.Nom)) return Refus("Nom du process obligatoire.");
        if (LimitesDebit.Verifier(reglages.DebitMaxMoParSeconde) is { } refus) return Refus(refus);
        if (reglages.SeuilBasPourcent >= reglages.SeuilHautPourcent)
            return Refus("Purge : le seuil bas doit rester sous le seuil haut.");
        MagasinConfig.Normaliser(reglages);

        ProcessMover? nouveau = null;
        lock (_verrou)
        {
            var existant = Trouver(reglages.Id);
            // Un secret non ressaisi (null) reste celui déjà enregistré ; "" l'efface ; un texte le remplace.
            reglages.CleApiChiffree = Resoudre(reglages.NouvelleCleApi, existant?.Reglages.CleApiChiffree);
            reglages.CleApiDefinie = reglages.CleApiChiffree is not null;
            reglages.NouvelleCleApi = null;
            var anciens = existant is null ? [] : Acces(existant.Reglages).ToList();
            foreach (var acces in Acces(reglages))
            {
                acces.MotDePasseChiffre = Resoudre(acces.NouveauMotDePasse, anciens.FirstOrDefault(a => a.Id == acces.Id)?.MotDePasseChiffre);
                acces.MotDePasseDefini = acces.MotDePasseChiffre is not null;
                acces.NouveauMotDePasse = null;
            }

            if (existant is null)
            {
                Enregistrer(_process.Select(p => p.Reglages).Append(reglages));
                nouveau = Ajouter(reglages);
            }
            else
            {
                Enregistrer(_process.Select(p => p == existant ? reglages : p.Reglages));
                existant.MettreAJour(reglages);
            }
        }
        if (nouveau is not null) Lancer(nouveau);
        Journal.Info(reglages.Nom, reglages.Id, nouveau is null ? "réglages enregistrés par l'opérateur" : "process créé par l'opérateur");
        return Accepte("Process enregistré.", reglages.Id);
    }

    public ReponseSimple Dupliquer(string id)
    {
        ProcessMover copie;
        lock (_verrou)
        {
            if (Trouver(id) is not { } source) return Inconnu(id);
            var reglages = source.Reglages.Cloner();
            reglages.Id = Guid.NewGuid().ToString("N");
            reglages.Nom += " (copie)";
            Enregistrer(_process.Select(p => p.Reglages).Append(reglages));
            copie = Ajouter(reglages);
        }
        Lancer(copie);
        Journal.Info(copie.Reglages.Nom, copie.Id, "process dupliqué par l'opérateur");
        return Accepte($"Process dupliqué : « {copie.Reglages.Nom} ».", copie.Id);
    }

    public async Task<ReponseSimple> SupprimerAsync(string id)
    {
        ProcessMover? process;
        lock (_verrou)
        {
            if ((process = Trouver(id)) is null) return Inconnu(id);
            Enregistrer(_process.Where(p => p != process).Select(p => p.Reglages));
            _process.Remove(process);
        }
        await process.ArreterAsync();
        process.Registre.Archiver();
        Journal.Mover($"process « {process.Reglages.Nom} » supprimé par l'opérateur.");
        return Accepte("Process supprimé.", id);
    }

    public ReponseSimple Ordonner(List<string> ids)
    {
        lock (_verrou)
        {
            var ordre = ids.Select(Trouver).OfType<ProcessMover>().Distinct().ToList();
            ordre.AddRange(_process.Except(ordre));
            Enregistrer(ordre.Select(p => p.Reglages));
            _process.Clear();
            _process.AddRange(ordre);
        }
        Journal.Mover("ordre des process modifié par l'opérateur.");
        return Accepte("Ordre enregistré.");
    }

    public ReponseSimple Scanner(string id)
    {
        ProcessMover? process;
        lock (_verrou) process = Trouver(id);
        if (process is null) return Inconnu(id);
        process.DemanderScan();
        Journal.Info(process.Reglages.Nom, id, "scan demandé par l'opérateur");
        return Accepte("Scan demandé.", id);
    }

    public ReponseSimple Purge(string id, bool active) =>
        Changer(id, r => r.PurgeActive = active, active ? "purge activée par l'opérateur" : "purge coupée par l'opérateur");

    public ReponseSimple Copies(string id, bool active) =>
        Changer(id, r => r.CopiesActives = active, active ? "copies réactivées par l'opérateur" : "copies mises en pause par l'opérateur");

    public ReponseSimple Debit(string id, double moParSeconde)
    {
        if (LimitesDebit.Verifier(moParSeconde) is { } refus) return Refus(refus);
        var debit = LimitesDebit.Arrondir(moParSeconde);
        return Changer(id, r => r.DebitMaxMoParSeconde = debit,
            "débit maximum réglé par l'opérateur : " + (debit > 0 ? LimitesDebit.Texte(debit) : "illimité"));
    }

    /// <summary>Un seul réglage change, sur une copie : enregistrée, puis passée au process.</summary>
    private ReponseSimple Changer(string id, Action<ReglagesProcess> changement, string texte)
    {
        lock (_verrou)
        {
            if (Trouver(id) is not { } process) return Inconnu(id);
            var reglages = process.Reglages.Cloner();
            changement(reglages);
            Enregistrer(_process.Select(p => p == process ? reglages : p.Reglages));
            process.MettreAJour(reglages);
            Journal.Info(reglages.Nom, id, texte);
        }
        return Accepte(texte, id);
    }

    public ReponseSimple Reglages(OrdreReglages ordre)
    {
        if (ordre.JoursJournaux < 1) return Refus("Conservation des journaux : un jour au moins.");
        lock (_verrou)
        {
            Enregistrer(_process.Select(p => p.Reglages), ordre.JoursJournaux);
            Journal.JoursConservation = ordre.JoursJournaux;
        }
        Journal.Mover($"journaux conservés {ordre.JoursJournaux} jour(s), réglé par l'opérateur.");
        return Accepte($"Journaux conservés {ordre.JoursJournaux} jour(s).");
    }

    /// <summary>
    /// Remplace toute la configuration. Le fichier n'a aucun secret : ceux déjà enregistrés ici
    /// sont repris pour la même cible (même PlayOut, même accès), les autres sont à ressaisir.
    /// </summary>
    public async Task<ReponseSimple> ImporterAsync(DocumentConfiguration document)
    {
        if (document.Format != DocumentConfiguration.FormatAttendu)
            return Refus("Ce fichier n'est pas une configuration FendeZo.");
        List<ProcessMover> anciens;
        lock (_verrou)
        {
            anciens = _process.ToList();
            _process.Clear();
        }
        await Task.WhenAll(anciens.Select(p => p.ArreterAsync()));

        var connus = anciens.Select(p => p.Reglages).ToList();
        var accesConnus = connus.SelectMany(Acces).Where(a => a.MotDePasseChiffre is not null).ToList();
        var aRessaisir = 0;
        var importes = document.Process ?? [];
        foreach (var reglages in importes)
        {
            MagasinConfig.Normaliser(reglages);
            reglages.PurgeActive = false;
            reglages.NouvelleCleApi = null;
            reglages.CleApiChiffree = connus.FirstOrDefault(c => c.CleApiChiffree is not null && c.PlayOutPort == reglages.PlayOutPort
                && string.Equals(c.PlayOutAdresse.Trim(), reglages.PlayOutAdresse.Trim(), StringComparison.OrdinalIgnoreCase))?.CleApiChiffree;
            if (reglages.CleApiDefinie && reglages.CleApiChiffree is null) aRessaisir++;
            reglages.CleApiDefinie = reglages.CleApiChiffree is not null;
            foreach (var acces in Acces(reglages))
            {
                acces.NouveauMotDePasse = null;
                acces.MotDePasseChiffre = accesConnus.FirstOrDefault(a => Cible(a) == Cible(acces))?.MotDePasseChiffre;
                if (acces.MotDePasseDefini && acces.MotDePasseChiffre is null) aRessaisir++;
                acces.MotDePasseDefini = acces.MotDePasseChiffre is not null;
            }
        }

        List<ProcessMover> nouveaux;
        lock (_verrou)
        {
            var jours = Math.Max(1, document.JoursJournaux);
            Enregistrer(importes, jours);
            Journal.JoursConservation = jours;
            nouveaux = importes.Select(Ajouter).ToList();
        }
        nouveaux.ForEach(Lancer);
        var message = $"{importes.Count} process importé(s) de {document.Machine}, purge coupée partout." +
            (aRessaisir > 0 ? $" {aRessaisir} mot(s) de passe ou clé(s) à ressaisir." : " Aucun secret à ressaisir.");
        Journal.Mover("configuration importée par l'opérateur : " + message);
        return Accepte(message);
    }

    // --- Essais et parcours pour la fenêtre des réglages ----------------------------------

    public async Task<ReponseSimple> TesterAccesAsync(OrdreTester ordre)
    {
        var acces = ordre.Acces;
        try
        {
            using var delai = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            using var stockage = await FabriqueStockage.OuvrirAsync(acces, MotDePasse(ordre.ProcessId, acces), delai.Token);
            var elements = await stockage.ListerAsync(stockage.Racine, delai.Token);
            var message = $"{acces.Description()} : accessible — {elements.Count(e => e.EstDossier)} dossier(s), " +
                $"{elements.Count(e => !e.EstDossier)} fichier(s).";
            if (ordre.Ecriture)
            {
                var essai = Path.Combine(stockage.Racine, $"fendezo-essai-{Guid.NewGuid():N}.tmp");
                await File.WriteAllTextAsync(essai, "FendeZo", delai.Token);
                File.Delete(essai);
                message += " Écriture et suppression vérifiées.";
            }
            return Accepte(message);
        }
        catch (Exception erreur)
        {
            return Refus($"{acces.Description()} : {erreur.Message}");
        }
    }

    public async Task<ReponseParcourir> ParcourirAsync(OrdreParcourir ordre)
    {
        var acces = ordre.Acces;
        var motDePasse = MotDePasse(ordre.ProcessId, acces);
        try
        {
            if (acces.Type == TypesAcces.Smb)
                return await Task.Run(() => ParcoursReseau.Parcourir(acces, motDePasse, ordre.Chemin));

            using var delai = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            if (acces.Type == TypesAcces.S3 && string.IsNullOrWhiteSpace(acces.Compartiment))
            {
                using var client = StockageS3.Client(acces, motDePasse);
                var compartiments = await client.ListBucketsAsync(delai.Token);
                return new ReponseParcourir
                {
                    Ok = true,
                    Elements = (compartiments.Buckets ?? []).OrderBy(b => b.BucketName, StringComparer.OrdinalIgnoreCase)
                        .Select(b => new ElementParcouru { Nom = b.BucketName, Chemin = b.BucketName, Genre = GenresElement.Compartiment })
                        .ToList(),
                };
            }

            // S3 : un préfixe (vide ou terminé par « / ») ; FTP et SFTP : un chemin absolu (« / » en haut).
            var s3 = acces.Type == TypesAcces.S3;
            var chemin = s3 ? StockageS3.Prefixe(ordre.Chemin) : StockageFtp.Normaliser(ordre.Chemin);
            using var stockage = await FabriqueStockage.OuvrirAsync(acces, motDePasse, delai.Token);
            var elements = await stockage.ListerAsync(chemin, delai.Token);
            var coupe = chemin.TrimEnd('/').LastIndexOf('/');
            return new ReponseParcourir
            {
                Ok = true,
                Chemin = chemin,
                Compartiment = acces.Compartiment.Trim(),
                Parent = chemin is "" or "/" ? null : s3 ? chemin[..(coupe + 1)] : coupe <= 0 ? "/" : chemin[..coupe],
                NombreFichiers = elements.Count(e => !e.EstDossier),
                Elements = elements.Where(e => e.EstDossier).OrderBy(e => e.Nom, StringComparer.OrdinalIgnoreCase)
                    .Select(e => new ElementParcouru { Nom = e.Nom, Chemin = e.Chemin, Genre = GenresElement.Dossier })
                    .ToList(),
            };
        }
        catch (Exception erreur)
        {
            return new ReponseParcourir { Ok = false, Message = $"{acces.Description()} : {erreur.Message}" };
        }
    }

    public async Task<ReponseRepertoiresPlayOut> RepertoiresPlayOutAsync(OrdreRepertoiresPlayOut ordre)
    {
        try
        {
            var lus = await ClientPlayOut.LireRepertoiresAsync(ordre.Adresse, ordre.Port, CleApi(ordre.ProcessId, ordre.NouvelleCleApi), CancellationToken.None);
            if (lus is not { } reponse)
                return new ReponseRepertoiresPlayOut
                {
                    Message = "Ce Quarato PlayOut ne donne pas ses répertoires vidéo (antérieur à v0.22.785) : saisissez-les à la main.",
                };
            return new ReponseRepertoiresPlayOut
            {
                Ok = true,
                Message = $"{reponse.Repertoires.Count} répertoire(s) vidéo sur {reponse.Machine}.",
                Machine = reponse.Machine,
                Repertoires = reponse.Repertoires.Select(r => new RepertoireVideoPlayOut { Chemin = r.Chemin, Nom = r.Nom }).ToList(),
            };
        }
        catch (Exception erreur)
        {
            return new ReponseRepertoiresPlayOut { Message = $"PlayOut {ordre.Adresse}:{ordre.Port} : {erreur.Message}" };
        }
    }

    public async Task<ReponseSimple> TesterPlayOutAsync(OrdreTesterPlayOut ordre)
    {
        try
        {
            var ping = await ClientPlayOut.PingAsync(ordre.Adresse, ordre.Port, CancellationToken.None);
            var playlist = await ClientPlayOut.LirePlaylistAsync(ordre.Adresse, ordre.Port,
                CleApi(ordre.ProcessId, ordre.NouvelleCleApi), 60, CancellationToken.None);
            return Accepte($"Quarato PlayOut {ping.Version} sur {ping.Machine} : {ping.TexteStatut} — " +
                $"{playlist.Lignes.Count} ligne(s) de playlist lue(s) pour l'heure à venir.");
        }
        catch (Exception erreur)
        {
            return Refus($"PlayOut {ordre.Adresse}:{ordre.Port} : {erreur.Message}");
        }
    }

    // --- Outils -----------------------------------------------------------------------------

    private List<ProcessMover> Tous()
    {
        lock (_verrou) return _process.ToList();
    }

    private ProcessMover? Trouver(string? id)
    {
        lock (_verrou) return _process.FirstOrDefault(p => p.Id == id);
    }

    private ProcessMover Ajouter(ReglagesProcess reglages)
    {
        var process = new ProcessMover(reglages, Journal, _signaux, ProtegesAilleurs);
        lock (_verrou) _process.Add(process);
        return process;
    }

    private static void Lancer(ProcessMover process)
    {
        process.NettoyerProvisoires();
        process.Demarrer();
    }

    /// <summary>Ce que protègent les AUTRES process ; appelé hors de notre verrou.</summary>
    private IEnumerable<string> ProtegesAilleurs(ProcessMover demandeur) =>
        Tous().Where(p => p != demandeur).SelectMany(p => p.Proteges());

    private IReadOnlyList<PlayOutSurveille> Surveilles() =>
        Tous().Select(p => p.Reglages).Select(r => new PlayOutSurveille(r.PlayOutAdresse, r.PlayOutPort, r.Id, r.Nom)).ToList();

    private void Enregistrer(IEnumerable<ReglagesProcess> process, int? jours = null) =>
        MagasinConfig.Enregistrer(new ConfigMover { JoursJournaux = jours ?? Journal.JoursConservation, Process = process.ToList() });

    private static IEnumerable<AccesRepertoire> Acces(ReglagesProcess r) => r.Sources.Concat(r.RepertoiresVideo).Append(r.Destination);

    private static string? Resoudre(string? nouveau, string? enregistre) => nouveau is null ? enregistre : Secrets.Chiffrer(nouveau);

    /// <summary>Le mot de passe en clair d'un accès en essai : celui saisi, sinon celui enregistré pour cet accès.</summary>
    private string MotDePasse(string? processId, AccesRepertoire acces) => acces.NouveauMotDePasse
        ?? Secrets.Dechiffrer(Trouver(processId) is { } p ? Acces(p.Reglages).FirstOrDefault(a => a.Id == acces.Id)?.MotDePasseChiffre : null)
        ?? string.Empty;

    private string? CleApi(string? processId, string? nouvelle) => nouvelle ?? Secrets.Dechiffrer(Trouver(processId)?.Reglages.CleApiChiffree);

    private static string Cible(AccesRepertoire a) =>
        string.Join("|", a.Type, a.Serveur.Trim(), a.Port, a.Chemin.Trim(), a.Compartiment.Trim(), a.Identifiant.Trim()).ToLowerInvariant();

    private static ReglagesProcess SansSecrets(ReglagesProcess reglages)
    {
        var copie = reglages.Cloner();
        copie.CleApiChiffree = null;
        foreach (var acces in Acces(copie)) acces.MotDePasseChiffre = null;
        return copie;
    }

    private static ReponseSimple Accepte(string message, string? id = null) => new() { Ok = true, Message = message, Id = id };
    private static ReponseSimple Refus(string message) => new() { Ok = false, Message = message };
    private static ReponseSimple Inconnu(string id) => Refus($"Process inconnu : {id}.");
}
