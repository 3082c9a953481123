/*
 * Integration tests that register a process through the control API against a PlayOut double on a
 * local port. Each test then waits on the service's state until the journal, the alerts or the
 * process fields show the expected outcome. Banc supplies temporary folders, playlists and free
 * ports, and Pilote sends orders and polls the state. Each test covers one path: scanning the
 * playlist and copying missing media, limiting and pausing copies, judging presence, purging a
 * full destination, and following the PlayOut's life signal. Files on disk are checked only after
 * each wait has returned, so the wait must come first.
 */
using System.Text.Json;
using FendeZo.Commun;
using FendeZo.Doublures;
using FendeZo.Service;

namespace FendeZo.Tests;

/// <summary>Les process du service face à la doublure du PlayOut : scan, copie, présence, purge, signal de vie.</summary>
public class ProcessTests
{
    /// <summary>
    /// Builds the full path from the folder and a relative name, creates any intermediate folders
    /// such as sub for sub/b.mxf, writes the content and returns the path so tests can compare or
    /// delete the file later.
    /// </summary>
    private static string Fichier(string dossier, string nom, int taille)
    {
        var chemin = Path.Combine(dossier, nom);
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        // The bytes come from a fixed pattern derived from their index, so a copy can be compared
        // byte for byte with its source; a size of zero gives an empty file.
        File.WriteAllBytes(chemin, Enumerable.Range(0, taille).Select(i => (byte)(i * 7)).ToArray());
        return chemin;
    }

    /// <summary>
    /// True as soon as any journal line in the state contains the fragment anywhere in its text, so
    /// callers need not match a whole line.
    /// </summary>
    private static bool Journal(EtatMover etat, string texte) => etat.Journal.Any(l => l.Texte.Contains(texte));

    [Fact]
    public async Task Copie_les_manquants_de_l_horizon_sauf_l_antenne_et_signale_les_introuvables()
    {
        var (source, destination) = (Banc.Dossier(), Banc.Dossier());
        Fichier(source, "a.mxf", 1000);
        var b = Fichier(source, "sub/b.mxf", 300_000);
        Fichier(source, "x/y/d.mxf", 1000);
        // Only b.mxf is expected to be copied. a.mxf is the first line and is left out as the one
        // on air. The Windows path of b is reduced to its file name. c.mxf exists nowhere, and
        // d.mxf sits two folders deep.
        var (playlist, port) = Banc.Antenne("Journal;a.mxf;00:00:20", @"Film;D:\clips\b.mxf;00:30:00", "Pub;c.mxf;00:01:00", "Météo;d.mxf;00:01:00");
        using var playOut = new PlayOut(port, playlist, new[] { Banc.Dossier() });
        using var pilote = new Pilote();
        var reglages = Banc.Process(port, destination, source);
        // With a scan depth of 1, sub/b.mxf is found but x/y/d.mxf is not, which is why d.mxf ends
        // among the not-found alerts alongside c.mxf.
        reglages.ProfondeurScan = 1;
        reglages.Verification = Verifications.Empreinte;
        var id = (await pilote.Ordre("process/enregistrer", reglages)).Id!;

        var etat = await pilote.Attendre(e => Journal(e, "copié : b.mxf"));
        Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(destination, "b.mxf")));
        Assert.Equal(new[] { "b.mxf" }, Directory.GetFiles(destination).Select(Path.GetFileName));
        Assert.True(Journal(etat, "Vérification : taille et empreinte SHA-256 vérifiées"));
        Assert.Equal(new[] { "c.mxf", "d.mxf" }, etat.Alertes.Where(a => a.Motif == MotifsAlerte.Introuvable).Select(a => a.Fichier).Order());
        // The copy registry is the JSON file named after the process id in Dossiers.Copies. It
        // must hold exactly one entry, with the full destination path and the 300,000-byte size.
        var registre = JsonSerializer.Deserialize<List<FichierCopie>>(File.ReadAllText(Path.Combine(Dossiers.Copies, id + ".json")), JsonMover.Options)!;
        Assert.Equal((Path.Combine(destination, "b.mxf"), 300_000L), (registre.Single().Chemin, registre.Single().Taille));
    }

    [Fact]
    public async Task Debit_limite_et_pause_des_copies_puis_reprise()
    {
        var (source, destination) = (Banc.Dossier(), Banc.Dossier());
        // Three mebibytes copied at a 1 Mo/s cap take several seconds, which is long enough to
        // observe the copy in progress and to pause it.
        Fichier(source, "e.mxf", 3 * 1024 * 1024);
        var (playlist, port) = Banc.Antenne("Direct;live.mxf;00:01:00", "Émission;e.mxf;00:10:00");
        using var playOut = new PlayOut(port, playlist, new[] { Banc.Dossier() });
        using var pilote = new Pilote();
        var reglages = Banc.Process(port, destination, source);
        reglages.DebitMaxMoParSeconde = 1;
        var id = (await pilote.Ordre("process/enregistrer", reglages)).Id!;

        // À 1 Mo/s, la copie dure : on la voit en cours, dans son fichier provisoire.
        await pilote.Attendre(e => e.Process[0].FichierEnCours == "e.mxf" && e.Process[0].OctetsCopies > 0);
        Assert.True(File.Exists(Path.Combine(destination, "e.mxf" + CopieurFichier.ExtensionProvisoire)));
        // An OrdreCopies with Active left at its default pauses copies. The running copy is
        // expected to be interrupted and its provisional file removed, leaving the destination
        // empty.
        Assert.True((await pilote.Ordre("process/copies", new OrdreCopies { Id = id })).Ok);
        await pilote.Attendre(e => Journal(e, "copie interrompue : e.mxf") && e.Process[0].Etat == EtatsProcess.Pause);
        Assert.Empty(Directory.GetFiles(destination));

        // An OrdreDebit without MoParSeconde sets the cap to zero, which the service reports as
        // unlimited. Copies are then resumed, so the full 3,145,728-byte file lands under its
        // final name.
        await pilote.Ordre("process/debit", new OrdreDebit { Id = id });
        await pilote.Ordre("process/copies", new OrdreCopies { Id = id, Active = true });
        await pilote.Attendre(e => Journal(e, "copié : e.mxf"));
        Assert.Equal(3 * 1024 * 1024, new FileInfo(Path.Combine(destination, "e.mxf")).Length);
    }

    [Fact]
    public async Task Presence_dite_par_le_PlayOut_ou_jugee_sur_la_destination_et_les_repertoires_video()
    {
        var (source, medias, video, destination) = (Banc.Dossier(), Banc.Dossier(), Banc.Dossier(), Banc.Dossier());
        Fichier(source, "b.mxf", 1000);
        Fichier(video, "v.mxf", 1000);
        // There are three playlist lines, the first one on air. v.mxf is present from the start in
        // a video folder, while b.mxf becomes present only after it has been copied into medias.
        var (playlist, port) = Banc.Antenne("Direct;live.mxf;00:01:00", "Film;b.mxf;00:10:00", "Clip;v.mxf;00:10:00");
        var portAncien = Banc.PortLibre();
        using var recent = new PlayOut(port, playlist, new[] { medias, video });
        // Both doubles share the same playlist and folders. The one built with ancien: true is
        // expected to report no presence and to refuse to list its folders.
        using var ancien = new PlayOut(portAncien, playlist, new[] { medias, video }, ancien: true);
        using var pilote = new Pilote();

        // Le PlayOut récent voit v.mxf dans ses répertoires, puis b.mxf une fois copié dans sa destination.
        var idRecent = (await pilote.Ordre("process/enregistrer", Banc.Process(port, medias, source))).Id!;
        // The wait retries until a scan counts two present files, which only happens once b.mxf
        // has been copied into medias.
        var etat = await pilote.Attendre(e => e.Process.Any(p => p.Message.StartsWith("scan : 3 fichier(s)") && p.Message.Contains("2 présent(s) selon le PlayOut")));
        Assert.True(etat.Process.Single(p => p.Id == idRecent).PresenceParPlayOut);
        Assert.Contains(etat.Journal, l => l.Texte == $"déjà présent : v.mxf (le PlayOut le lit dans {Path.Combine(video, "v.mxf")})");

        // L'ancien ne dit rien : la destination et les « répertoires vidéo du PlayOut » font foi.
        var reglages = Banc.Process(portAncien, destination, source);
        // For the older PlayOut the video folder must be declared in the settings, because
        // presence is then judged on the destination plus these folders. v.mxf is therefore never
        // copied.
        reglages.RepertoiresVideo.Add(new AccesRepertoire { Chemin = video });
        var idAncien = (await pilote.Ordre("process/enregistrer", reglages)).Id!;
        etat = await pilote.Attendre(e => e.Process.Any(p => p.Id == idAncien && p.Message.Contains("2 présent(s), 0 à copier")));
        Assert.False(etat.Process.Single(p => p.Id == idAncien).PresenceParPlayOut);
        Assert.True(Journal(etat, "antérieur à v0.22.785"));
        Assert.False(File.Exists(Path.Combine(destination, "v.mxf")));

        // The folders route also depends on the PlayOut. Against the older double it answers with
        // Ok false and a readable message.
        var repertoires = await pilote.Post<ReponseRepertoiresPlayOut>("repertoires-playout", new OrdreRepertoiresPlayOut { Adresse = "127.0.0.1", Port = portAncien });
        Assert.False(repertoires.Ok);
        Assert.Contains("ne donne pas ses répertoires", repertoires.Message);
    }

    [Fact]
    public async Task Purge_suspendue_coupee_puis_jusqu_au_seuil_bas_sans_toucher_aux_proteges()
    {
        var (source, medias, autre) = (Banc.Dossier(), Banc.Dossier(), Banc.Dossier());
        // There are two separate antennas: A's playlist holds f2 and B's holds f4, and each
        // PlayOut serves its own folder.
        var (playlist, port) = Banc.Antenne("Direct;f2.mxf;01:00:00");
        var (playlistB, portB) = Banc.Antenne("Autre;f4.mxf;01:00:00");
        using var playOut = new PlayOut(port, playlist, new[] { medias });
        using var playOutB = new PlayOut(portB, playlistB, new[] { autre });
        using var pilote = new Pilote();

        // Un autre process protège f4 : il doit avoir lu sa playlist avant la purge.
        var idB = (await pilote.Ordre("process/enregistrer", Banc.Process(portB, autre))).Id!;
        // Waiting for B's first scan makes sure f4 is already known as protected by the time A's
        // purge runs.
        await pilote.Attendre(e => e.Process.Single().DernierScan is not null);

        // Registre de A, du plus ancien au plus récent ; f3 n'est plus dans aucune source.
        var reglages = Banc.Process(Banc.PortLibre(), medias, source);
        // Six 200-byte files are written straight into the destination. Their copy times range
        // from 10 hours ago for f1 to 5 hours ago for f6, so f1 is the oldest and the first purge
        // candidate.
        var copies = new[] { "f1", "f2", "f3", "f4", "f5", "f6" }.Select((nom, i) => new FichierCopie
        {
            Nom = nom + ".mxf", Chemin = Fichier(medias, nom + ".mxf", 200), Taille = 200, DateCopie = DateTime.Now.AddHours(i - 10),
        }).ToList();
        // Every file except f3 is also placed in the source, so all of them except f3 could be
        // copied again after deletion.
        foreach (var copie in copies.Where(c => c.Nom != "f3.mxf")) File.Copy(copie.Chemin, Path.Combine(source, copie.Nom));
        // The registry is written before the process is registered, so the service starts from
        // these six entries.
        File.WriteAllText(Path.Combine(Dossiers.Copies, reglages.Id + ".json"), JsonSerializer.Serialize(copies, JsonMover.Options));
        // A usable volume of 1000 bytes is expressed in Go. The 1200 bytes on disk fill it to 120
        // %, above the 90 % high threshold.
        reglages.VolumeUtilisableGo = 1000 / Format.Go;
        (reglages.SeuilHautPourcent, reglages.SeuilBasPourcent, reglages.PurgeActive) = (90, 80, true);

        // PlayOut injoignable : on ne sait plus ce qui est protégé, la purge est suspendue.
        await pilote.Ordre("process/enregistrer", reglages);
        // The first save points at a free port where nothing answers. With no playlist, the
        // protected files are unknown and the purge is expected to report itself suspended.
        await pilote.Attendre(e => e.Process.Any(p => p.MessagePurge?.Contains("purge suspendue") == true));

        // Once the PlayOut answers but the purge is off, the overflow is still flagged and all six
        // files stay.
        reglages.PlayOutPort = port;
        reglages.PurgeActive = false;
        await pilote.Ordre("process/enregistrer", reglages);
        var etat = await pilote.Attendre(e => e.Process.Any(p => p.MessagePurge?.Contains("purge coupée") == true));
        Assert.True(etat.Process.Single(p => p.Id == reglages.Id).Depassement);
        Assert.Equal(6, Directory.GetFiles(medias).Length);

        // Reaching 80 % of 1000 bytes means removing 400 bytes, oldest first. f1 goes, f2 and f4
        // are protected by the playlists, f3 is kept because no source has it, and f5 goes,
        // leaving 800 bytes.
        await pilote.Ordre("process/purge", new OrdrePurge { Id = reglages.Id, Active = true });
        await pilote.Attendre(e => Journal(e, "purge terminée : 2 fichier(s) supprimé(s), remplissage 80 %"));
        Assert.Equal(new[] { "f2.mxf", "f3.mxf", "f4.mxf", "f6.mxf" }, Directory.GetFiles(medias).Select(Path.GetFileName).Order());

        // Un volume plus petit : seul f6 peut encore partir, le seuil bas reste hors d'atteinte.
        reglages = await pilote.Reglages(reglages.Id);
        (reglages.VolumeUtilisableGo, reglages.SeuilBasPourcent) = (800 / Format.Go, 50);
        await pilote.Ordre("process/enregistrer", reglages);
        // With 800 bytes usable and a 50 % low threshold the target is 400 bytes, but only f6 is
        // still removable. That leaves 600 bytes, 75 % of the volume, so the low threshold is
        // reported as unreachable.
        etat = await pilote.Attendre(e => e.Process.Any(p => p.MessagePurge?.StartsWith("Seuil bas inatteignable (75 %)") == true));
        Assert.Equal(new[] { "f2.mxf", "f3.mxf", "f4.mxf" }, Directory.GetFiles(medias).Select(Path.GetFileName).Order());
        Assert.Equal(600, etat.Process.Single(p => p.Id == reglages.Id).OccupationOctets);
        // B's process is still listed after A's settings have been saved again.
        Assert.Contains(idB, etat.Process.Select(p => p.Id));
    }

    [Fact]
    public async Task Signal_de_vie_suit_le_PlayOut_et_les_essais_du_PlayOut_repondent()
    {
        var medias = Banc.Dossier();
        Fichier(medias, "a.mxf", 10);
        var b = Fichier(medias, "b.mxf", 10);
        var (playlist, port) = Banc.Antenne("A;a.mxf;00:10:00", "B;b.mxf;00:10:00");
        // This double is not in a using block because the test disposes of it itself, to make the
        // PlayOut fall silent.
        var playOut = new PlayOut(port, playlist, new[] { medias }, cle: "k");
        using var pilote = new Pilote();

        // With the right API key the connection test must pass and report the double's version and
        // its two playlist lines. With a wrong key it must say that the key is refused.
        var essai = await pilote.Ordre("tester-playout", new OrdreTesterPlayOut { Adresse = "127.0.0.1", Port = port, NouvelleCleApi = "k" });
        Assert.True(essai.Ok, essai.Message);
        Assert.Contains("0.22.800", essai.Message);
        Assert.Contains("2 ligne(s)", essai.Message);
        essai = await pilote.Ordre("tester-playout", new OrdreTesterPlayOut { Adresse = "127.0.0.1", Port = port, NouvelleCleApi = "faux" });
        Assert.Contains("clé API refusée", essai.Message);
        var repertoires = await pilote.Post<ReponseRepertoiresPlayOut>("repertoires-playout", new OrdreRepertoiresPlayOut { Adresse = "127.0.0.1", Port = port, NouvelleCleApi = "k" });
        Assert.Equal(medias, repertoires.Repertoires.Single().Chemin);

        var reglages = Banc.Process(port, medias);
        reglages.NouvelleCleApi = "k";
        await pilote.Ordre("process/enregistrer", reglages);
        EtatSignalDeVie Signal(EtatMover e) => e.Signaux.SingleOrDefault() ?? new EtatSignalDeVie();
        // The signal turns green once both playlist media are found. Deleting b.mxf turns it
        // orange, and stopping the PlayOut turns it red.
        await pilote.Attendre(e => Signal(e).Couleur == CouleursSignal.Vert);

        File.Delete(b);
        await pilote.Attendre(e => Signal(e).Couleur == CouleursSignal.Orange);
        playOut.Dispose();
        await pilote.Attendre(e => Signal(e).Couleur == CouleursSignal.Rouge && Signal(e).Texte.StartsWith("ne répond plus"));

        // De retour, mais avec une autre clé : la playlist est refusée, le signal reste rouge.
        File.WriteAllText(b, "b");
        // A new double on the same port answers again, but with a different key, so the saved key
        // no longer matches even though b.mxf is back.
        using var autreCle = new PlayOut(port, playlist, new[] { medias }, cle: "k2");
        var etat = await pilote.Attendre(e => Signal(e).Texte.Contains("clé API refusée"));
        Assert.Equal(CouleursSignal.Rouge, Signal(etat).Couleur);
        Assert.True(Journal(etat, "PERTE du signal de vie"));
    }
}
