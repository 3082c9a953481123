/*
 * Tests of the control service. One test starts the real executable in console mode and stops it
 * with a signal; the others go through Pilote to call the read and order routes. They check
 * process ordering, duplication and deletion, how secrets are stored encrypted and never returned,
 * configuration import and export, settings validation, clearing errors and journal retention.
 * Results are read back both from the routes and from MagasinConfig on disk, so each order is
 * checked for its saved effect as well as its live one.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using FendeZo.Commun;
using FendeZo.Service;

namespace FendeZo.Tests;

/// <summary>Le service démarré et piloté : la console, les routes du pilotage et leurs règles.</summary>
public class ServiceTests
{
    /// <summary>
    /// Starts the built service DLL through dotnet with stdout and stderr redirected. Pointing
    /// XDG_CONFIG_HOME and XDG_DATA_HOME at donnees keeps the configuration and journals inside the
    /// test folder, under FendeZo/Config and FendeZo/Journaux as the asserts expect.
    /// </summary>
    private static Process Lancer(string donnees, params string[] arguments)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FendeZo.Service.dll"));
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        info.Environment["XDG_CONFIG_HOME"] = donnees;
        info.Environment["XDG_DATA_HOME"] = donnees;
        return Process.Start(info)!;
    }

    [Fact]
    public async Task Console_demarre_ecrit_le_journal_en_direct_et_s_arrete_sur_ctrl_c()
    {
        var donnees = Banc.Dossier();
        var port = Banc.PortLibre();
        using var service = Lancer(donnees, "--console", "--port", port.ToString());
        var sortie = new StringBuilder();
        service.OutputDataReceived += (_, e) => { lock (sortie) sortie.AppendLine(e.Data); };
        service.BeginOutputReadLine();
        // Output lines are appended on the reader's thread and read on the waiting one, hence the
        // lock on the same builder in both places.
        await Banc.Attendre(() => { lock (sortie) return sortie.ToString().Contains($"démarré — pilotage sur 127.0.0.1:{port}"); });

        var ping = JsonDocument.Parse(await new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/api/v1/ping")).RootElement;
        Assert.Contains("Mover", ping.GetProperty("software").GetString());
        // The port given on the command line is expected to be saved in pilotage.json.
        Assert.Contains($"\"port\": {port}", File.ReadAllText(Path.Combine(donnees, "FendeZo", "Config", "pilotage.json")));

        // kill -INT sends SIGINT, the same signal as Ctrl+C, so this relies on a Unix kill
        // command. A clean stop exits with code 0 and writes the stop line last in the day's
        // journal.
        Process.Start("kill", $"-INT {service.Id}").WaitForExit();
        Assert.True(service.WaitForExit(30_000));
        Assert.Equal(0, service.ExitCode);
        var journal = Directory.GetFiles(Path.Combine(donnees, "FendeZo", "Journaux"), "fendezo-*.log").Single();
        Assert.EndsWith("FendeZo Mover arrêté.", File.ReadAllText(journal).TrimEnd());

        // Port 0 is refused at startup: the process ends with exit code 2 and explains why on
        // standard error.
        using var refus = Lancer(donnees, "--console", "--port", "0");
        Assert.True(refus.WaitForExit(30_000));
        Assert.Equal(2, refus.ExitCode);
        Assert.Contains("Port invalide", refus.StandardError.ReadToEnd());
    }

    [Fact]
    public async Task Routes_de_lecture_rendent_l_etat_la_config_l_export_et_les_erreurs()
    {
        using var pilote = new Pilote();
        var destination = Banc.Dossier();
        // The process has only a name, a destination and an SFTP source. Because no PlayOut
        // address is given, it falls into the error state checked below.
        var id = (await pilote.Ordre("process/enregistrer", new ReglagesProcess
        {
            Nom = "Antenne", Destination = new AccesRepertoire { Chemin = destination },
            Sources = { new AccesRepertoire { Type = "sftp", Serveur = "nas", Identifiant = "u", NouveauMotDePasse = "mdp" } },
        })).Id!;

        var ping = await pilote.Get<ReponsePing>("ping");
        Assert.Equal(MoteurMover.Version, ping.Version);
        Assert.Equal(Environment.MachineName, ping.Machine);

        // Sans adresse de PlayOut, le process passe en erreur : l'état, le journal et les erreurs le disent.
        await Banc.Attendre(() => pilote.Moteur.Journal.EtatErreurs().total > 0);
        var etat = await pilote.Get<EtatMover>("etat?journal=0");
        Assert.Equal(Dossiers.Racine, etat.DossierDonnees);
        var process = Assert.Single(etat.Process);
        Assert.Equal(("Antenne", EtatsProcess.Erreur), (process.Nom, process.Etat));
        Assert.Contains(etat.Journal, l => l.Texte.Contains("démarré"));
        Assert.Contains("non renseignée", etat.DerniereErreur!.Texte);
        // The errors route must include at least one line tied to this process id.
        Assert.Contains(await pilote.Get<List<LigneJournal>>("erreurs"), l => l.ProcessId == id);

        var config = await pilote.Get<ConfigPourFenetre>("config");
        var export = await pilote.Get<DocumentConfiguration>("export");
        Assert.Equal(DocumentConfiguration.FormatAttendu, export.Format);
        // Both the window's config and the export must say that a password is set, without
        // carrying its encrypted value.
        foreach (var reglages in new[] { config.Process.Single(), export.Process.Single() })
        {
            Assert.True(reglages.Sources[0].MotDePasseDefini);
            Assert.Null(reglages.Sources[0].MotDePasseChiffre);
        }
        var inconnu = await pilote.Ordre("process/inconnu", new OrdreId());
        Assert.StartsWith("Ordre inconnu", inconnu.Message);
    }

    [Fact]
    public async Task Ordres_sur_les_process_changent_le_service_et_sa_configuration()
    {
        using var pilote = new Pilote();
        var a = (await pilote.Ordre("process/enregistrer", new ReglagesProcess { Nom = "A" })).Id!;
        // Duplicating gives a new id and the name suffixed with (copie).
        var b = (await pilote.Ordre("process/dupliquer", new OrdreId { Id = a })).Id!;
        Assert.NotEqual(a, b);
        Assert.Equal("A (copie)", (await pilote.Reglages(b)).Nom);

        // The order list may name unknown ids, which are ignored. a is not listed and ends up
        // after b, both in the live state and in the saved configuration.
        Assert.True((await pilote.Ordre("process/ordre", new OrdreOrdre { Ids = { b, "inconnu" } })).Ok);
        Assert.Equal(new[] { b, a }, (await pilote.Get<EtatMover>("etat")).Process.Select(p => p.Id));
        Assert.Equal(new[] { b, a }, MagasinConfig.Charger().Process.Select(p => p.Id));

        Assert.True((await pilote.Ordre("process/scanner", new OrdreId { Id = a })).Ok);
        Assert.True((await pilote.Ordre("process/purge", new OrdrePurge { Id = a, Active = true })).Ok);
        Assert.True((await pilote.Ordre("process/copies", new OrdreCopies { Id = a, Active = false })).Ok);
        // 12.25 Mo/s is stored and reported as 12.3, and the journal shows it with a decimal
        // comma.
        Assert.True((await pilote.Ordre("process/debit", new OrdreDebit { Id = a, MoParSeconde = 12.25 })).Ok);
        var reglages = MagasinConfig.Charger().Process.Single(p => p.Id == a);
        // The saved settings and the live state list their flags in a different order in these
        // tuples, so the two expected values look swapped but agree.
        Assert.Equal((true, false, 12.3), (reglages.PurgeActive, reglages.CopiesActives, reglages.DebitMaxMoParSeconde));
        var etat = await pilote.Etat(a);
        Assert.Equal((false, true, 12.3), (etat.CopiesActives, etat.PurgeActive, etat.DebitMaxMoParSeconde));
        Assert.Contains((await pilote.Get<EtatMover>("etat")).Journal, l => l.ProcessId == a && l.Texte.Contains("12,3 Mo/s"));

        // Un ordre qui n'arrive pas en JSON (un formulaire) est refusé et reste sans effet : b est gardé plus bas.
        using (var formulaire = await new HttpClient().PostAsync($"http://127.0.0.1:{pilote.Port}/api/v1/process/supprimer",
                   new StringContent($"{{\"id\":\"{b}\"}}", Encoding.UTF8, "text/plain")))
            Assert.Equal(403, (int)formulaire.StatusCode);

        // An empty registry is written so that deleting the process has a registry file to set
        // aside. It is expected to be renamed with a .supprime- suffix rather than kept under its
        // own name.
        File.WriteAllText(Path.Combine(Dossiers.Copies, a + ".json"), "[]");
        Assert.True((await pilote.Ordre("process/supprimer", new OrdreId { Id = a })).Ok);
        Assert.Equal(new[] { b }, MagasinConfig.Charger().Process.Select(p => p.Id));
        Assert.Single(Directory.GetFiles(Dossiers.Copies, a + ".json.supprime-*"));
        // Once a process is deleted, every order naming it fails, including a purge order.
        foreach (var route in new[] { "process/scanner", "process/dupliquer", "process/supprimer" })
            Assert.False((await pilote.Ordre(route, new OrdreId { Id = a })).Ok);
        Assert.False((await pilote.Ordre("process/purge", new OrdrePurge { Id = a })).Ok);
    }

    [Fact]
    public async Task Secrets_gardes_effaces_remplaces_et_chiffres_apres_redemarrage()
    {
        string id, acces;
        // The first service instance saves the settings. A second one started with garderConfig
        // reads them back from disk.
        using (var pilote = new Pilote())
        {
            // Secrets travel only in NouvelleCleApi and NouveauMotDePasse, and the saved file must
            // hold them encrypted.
            var reglages = new ReglagesProcess { Nom = "P", NouvelleCleApi = "cle-1" };
            reglages.Sources.Add(new AccesRepertoire { Type = "ftp", Serveur = "nas", NouveauMotDePasse = "mdp-1" });
            id = (await pilote.Ordre("process/enregistrer", reglages)).Id!;
            acces = reglages.Sources[0].Id;

            // La fenêtre renvoie les réglages sans secret : null garde ce qui est enregistré.
            var relu = await pilote.Reglages(id);
            Assert.True(relu.CleApiDefinie && relu.Sources[0].MotDePasseDefini);
            relu.Nom = "P2";
            // Only the password is replaced. The key field comes back null from the route, and
            // null keeps the stored key.
            relu.Sources[0].NouveauMotDePasse = "mdp-2";
            Assert.True((await pilote.Ordre("process/enregistrer", relu)).Ok);
        }

        // The raw file text must show neither secret in plain form; the fragment mdp- covers both
        // the old and the new password.
        var texte = File.ReadAllText(MagasinConfig.Chemin);
        Assert.DoesNotContain("cle-1", texte);
        Assert.DoesNotContain("mdp-", texte);
        using (var pilote = new Pilote(garderConfig: true))
        {
            var stocke = MagasinConfig.Charger().Process.Single();
            Assert.Equal(("P2", "cle-1", "mdp-2"),
                (stocke.Nom, Secrets.Dechiffrer(stocke.CleApiChiffree), Secrets.Dechiffrer(stocke.Sources[0].MotDePasseChiffre)));

            var relu = await pilote.Reglages(id);
            // An empty new key, unlike a null one, is expected to erase the stored key, while the
            // untouched source password stays defined.
            relu.NouvelleCleApi = "";
            Assert.True((await pilote.Ordre("process/enregistrer", relu)).Ok);
            stocke = MagasinConfig.Charger().Process.Single();
            Assert.Equal((false, null, true), (stocke.CleApiDefinie, stocke.CleApiChiffree, stocke.Sources.Single(s => s.Id == acces).MotDePasseDefini));
        }
    }

    [Fact]
    public async Task Import_garde_les_secrets_connus_coupe_la_purge_et_compte_ceux_a_ressaisir()
    {
        using var pilote = new Pilote();
        // The known process is saved with a key, a password and an active purge.
        var connu = new ReglagesProcess { Nom = "Ici", PlayOutAdresse = "po1", NouvelleCleApi = "cle", PurgeActive = true };
        connu.Sources.Add(new AccesRepertoire { Type = "sftp", Serveur = "nas", Chemin = "/media", Identifiant = "u", NouveauMotDePasse = "mdp" });
        await pilote.Ordre("process/enregistrer", connu);

        var document = await pilote.Get<DocumentConfiguration>("export");
        // The clone gets a fresh id, so the service cannot match its secrets and they must be
        // typed again. Its other PlayOut address and server keep it distinct from the original.
        var autre = document.Process[0].Cloner();
        autre.Id = Guid.NewGuid().ToString("N");
        autre.PlayOutAdresse = "po2";
        autre.Sources[0].Serveur = "autre-nas";
        document.Process.Add(autre);
        document.JoursJournaux = 12;

        // A document whose Format differs from the expected one is rejected.
        Assert.False((await pilote.Ordre("import", new DocumentConfiguration { Format = "autre" })).Ok);
        var reponse = await pilote.Ordre("import", document);
        Assert.True(reponse.Ok, reponse.Message);
        Assert.Contains("2 process importé(s)", reponse.Message);
        // The count is 2 because the new process lacks both its API key and its source password,
        // while the known one keeps its own.
        Assert.Contains("2 mot(s) de passe ou clé(s) à ressaisir", reponse.Message);

        var config = MagasinConfig.Charger();
        Assert.Equal(12, config.JoursJournaux);
        // Import turns the purge off on every process, including the one saved with the purge on.
        Assert.All(config.Process, p => Assert.False(p.PurgeActive));
        Assert.Equal(("cle", "mdp"), (Secrets.Dechiffrer(config.Process[0].CleApiChiffree), Secrets.Dechiffrer(config.Process[0].Sources[0].MotDePasseChiffre)));
        Assert.Equal((false, false), (config.Process[1].CleApiDefinie, config.Process[1].Sources[0].MotDePasseDefini));
        Assert.Equal(2, (await pilote.Get<EtatMover>("etat")).Process.Count);
    }

    [Fact]
    public async Task Reglages_refuses_nom_vide_seuils_debit_et_conservation()
    {
        using var pilote = new Pilote();
        // None of these three refusals is saved: a blank name, equal high and low thresholds, and
        // a rate that is neither zero nor at least 1 Mo/s.
        Assert.False((await pilote.Ordre("process/enregistrer", new ReglagesProcess { Nom = " " })).Ok);
        Assert.False((await pilote.Ordre("process/enregistrer", new ReglagesProcess { SeuilHautPourcent = 70, SeuilBasPourcent = 70 })).Ok);
        Assert.False((await pilote.Ordre("process/enregistrer", new ReglagesProcess { DebitMaxMoParSeconde = 0.5 })).Ok);
        Assert.Empty(MagasinConfig.Charger().Process);

        var id = (await pilote.Ordre("process/enregistrer", new ReglagesProcess { DebitMaxMoParSeconde = 50 })).Id!;
        // 10,000.1 Mo/s is just above the allowed maximum, so the previous 50 Mo/s is kept.
        var refus = await pilote.Ordre("process/debit", new OrdreDebit { Id = id, MoParSeconde = 10_000.1 });
        Assert.Equal((false, "Débit maximum : 0 (illimité) ou entre 1 et 10 000 Mo/s."), (refus.Ok, refus.Message));
        Assert.Equal(50, MagasinConfig.Charger().Process.Single().DebitMaxMoParSeconde);

        // Zero days of journal retention is refused. 30 days is applied both to the running
        // journal and to the saved configuration.
        Assert.False((await pilote.Ordre("reglages", new OrdreReglages { JoursJournaux = 0 })).Ok);
        Assert.True((await pilote.Ordre("reglages", new OrdreReglages { JoursJournaux = 30 })).Ok);
        Assert.Equal((30, 30), (pilote.Moteur.Journal.JoursConservation, MagasinConfig.Charger().JoursJournaux));
    }

    [Fact]
    public async Task Erreurs_effacees_jusqu_a_un_numero()
    {
        using var pilote = new Pilote();
        // Two errors are logged directly on the engine's journal.
        pilote.Moteur.Journal.Mover("première", "erreur");
        pilote.Moteur.Journal.Mover("seconde", "erreur");
        var erreurs = await pilote.Get<List<LigneJournal>>("erreurs");
        // The errors route lists the newest first, so index 1 is the first error logged. Erasing
        // up to its number removes only that one.
        Assert.Equal(new[] { "seconde", "première" }, erreurs.Select(e => e.Texte));

        var reponse = await pilote.Ordre("erreurs/effacer", new OrdreEffacerErreurs { JusquA = erreurs[1].Numero });
        Assert.Equal("1 erreur(s) effacée(s).", reponse.Message);
        Assert.Equal("seconde", Assert.Single(await pilote.Get<List<LigneJournal>>("erreurs")).Texte);
    }

    [Fact]
    public async Task Journaux_plus_vieux_que_la_conservation_configuree_effaces_au_demarrage()
    {
        _ = Banc.Racine; // avant tout accès à Dossiers : les données vont dans le dossier d'essai
        Directory.CreateDirectory(Dossiers.Journaux);
        // Names follow fendezo-yyyy-MM-dd.log. With a 30-day retention, the file dated 31 days ago
        // should be deleted at startup and the one from 29 days ago should stay.
        var ancien = Path.Combine(Dossiers.Journaux, $"fendezo-{DateTime.Today.AddDays(-31):yyyy-MM-dd}.log");
        var recent = Path.Combine(Dossiers.Journaux, $"fendezo-{DateTime.Today.AddDays(-29):yyyy-MM-dd}.log");
        File.WriteAllText(ancien, "");
        File.WriteAllText(recent, "");
        // The configuration is saved before the service starts, and garderConfig keeps it, so the
        // retention setting is read at startup.
        MagasinConfig.Enregistrer(new ConfigMover { JoursJournaux = 30 });

        using var pilote = new Pilote(garderConfig: true);
        await Banc.Attendre(() => !File.Exists(ancien));
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public async Task Tester_un_dossier_local_en_ecriture_puis_un_acces_injoignable()
    {
        using var pilote = new Pilote();
        var dossier = Banc.Dossier();
        Directory.CreateDirectory(Path.Combine(dossier, "sous"));
        File.WriteAllText(Path.Combine(dossier, "a.mxf"), "x");

        // The write test must leave no trace: the folder still holds only its subfolder and its
        // file, and both are counted in the message.
        var reponse = await pilote.Ordre("tester", new OrdreTester { Acces = new AccesRepertoire { Chemin = dossier }, Ecriture = true });
        Assert.True(reponse.Ok, reponse.Message);
        Assert.Contains("1 dossier(s), 1 fichier(s)", reponse.Message);
        Assert.Equal(2, Directory.GetFileSystemEntries(dossier).Length);

        // Nothing listens on a free port, so the FTP connection fails. The browse error message
        // begins with the access description.
        var ferme = new AccesRepertoire { Type = "ftp", Serveur = "127.0.0.1", Port = Banc.PortLibre() };
        Assert.False((await pilote.Ordre("tester", new OrdreTester { Acces = ferme })).Ok);
        var parcours = await pilote.Post<ReponseParcourir>("parcourir", new OrdreParcourir { Acces = ferme, Chemin = "/" });
        Assert.False(parcours.Ok);
        Assert.StartsWith(ferme.Description(), parcours.Message);
    }
}
