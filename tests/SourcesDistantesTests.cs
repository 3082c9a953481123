/*
 * Tests against real FTP, FTPS, SFTP and S3 servers whose settings come from a JSON file.
 * SourceDistante creates a fresh folder or bucket for each test and drops files into it, either
 * directly on disk for folder servers or through the S3 client. The tests then run a copy, a
 * connection test or a browse through the service and check the journal lines and listings. Creer
 * must run before Deposer, and each test builds its own source so that runs do not collide.
 */
using System.Text.Json;
using Amazon.S3.Model;
using FendeZo.Commun;
using FendeZo.Doublures;
using FendeZo.Service;

namespace FendeZo.Tests;

/// <summary>
/// Une source neuve sur un des serveurs que démarre tests/serveurs/demarrer.sh (réglages dans son serveurs.json,
/// ou le fichier que nomme FENDEZO_SERVEURS) : un dossier neuf, ou un compartiment neuf pour S3.
/// </summary>
internal sealed record SourceDistante(AccesRepertoire Acces, string? Local)
{
    /// <summary>
    /// The file is read once, when the type is first used: the one named by FENDEZO_SERVEURS, or
    /// else the default path. Each top-level property is a server kind holding its settings.
    /// </summary>
    private static readonly JsonElement Serveurs = JsonDocument.Parse(File.ReadAllText(
        Environment.GetEnvironmentVariable("FENDEZO_SERVEURS") ?? "/tmp/fendezo-serveurs/serveurs.json")).RootElement;

    /// <summary>
    /// Returns any setting as text, numbers included, which is why the port is parsed afterwards.
    /// </summary>
    public static string Reglage(string serveur, string champ) => Serveurs.GetProperty(serveur).GetProperty(champ).ToString();

    /// <param name="genre">ftp, ftps, sftp, sftp-cle (SFTP par clé privée) ou s3.</param>
    public static async Task<SourceDistante> Creer(string genre)
    {
        // sftp-cle uses sftp as its server key, and the other kinds use their own name.
        var serveur = genre.Split('-')[0];
        // An eight-character random name keeps each test's folder or bucket apart.
        var nom = "essai-" + Guid.NewGuid().ToString("N")[..8];
        var acces = new AccesRepertoire
        {
            Type = serveur, Identifiant = Reglage(serveur, "identifiant"), NouveauMotDePasse = Reglage(serveur, "motDePasse"),
            CertificatNonVerifie = true,
        };
        // For S3 the random name becomes a new bucket. There is no local folder, so Local stays
        // null and Deposer goes through the S3 client.
        if (serveur == TypesAcces.S3)
        {
            (acces.Serveur, acces.Compartiment) = (Reglage("s3", "serveur"), nom);
            using var client = StockageS3.Client(acces, acces.NouveauMotDePasse);
            await client.PutBucketAsync(nom);
            return new SourceDistante(acces, null);
        }
        (acces.Serveur, acces.Port) = ("127.0.0.1", int.Parse(Reglage(serveur, "port")));
        // Key login uses another user and the private key from the settings, with no password.
        if (genre == "sftp-cle")
            (acces.Identifiant, acces.ClePrivee, acces.NouveauMotDePasse) = (Reglage("sftp", "identifiantCle"), Reglage("sftp", "clePrivee"), null);
        // The folder is created directly under the server's root on this machine, so files can be
        // dropped without going through the protocol.
        var local = Directory.CreateDirectory(Path.Combine(Reglage(serveur, "racine"), nom)).FullName;
        // FTP montre sa racine comme « / » ; SFTP montre les chemins du système.
        acces.Chemin = serveur == TypesAcces.Sftp ? local : "/" + nom;
        return new SourceDistante(acces, local);
    }

    public async Task Deposer(string relatif, byte[] contenu)
    {
        // A null Local marks an S3 source. The upload password is read from the server settings
        // rather than from Acces.
        if (Local is null)
        {
            using var client = StockageS3.Client(Acces, Reglage("s3", "motDePasse"));
            await client.PutObjectAsync(new PutObjectRequest { BucketName = Acces.Compartiment, Key = relatif, InputStream = new MemoryStream(contenu) });
            return;
        }
        var chemin = Path.Combine(Local, relatif);
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        File.WriteAllBytes(chemin, contenu);
    }
}

/// <summary>Recherche, copie, essai et parcours sur de vrais serveurs FTP, FTPS, SFTP et S3.</summary>
public class SourcesDistantesTests
{
    /// <summary>
    /// 200,000 bytes of a repeating pattern, compared byte for byte after each copy.
    /// </summary>
    private static readonly byte[] Contenu = Enumerable.Range(0, 200_000).Select(i => (byte)(i % 251)).ToArray();

    [Theory]
    [InlineData("ftp")]
    [InlineData("ftps")]
    [InlineData("sftp")]
    [InlineData("sftp-cle")]
    [InlineData("s3")]
    public async Task Copie_un_media_trouve_dans_un_sous_dossier_de_la_source(string genre)
    {
        var source = await SourceDistante.Creer(genre);
        await source.Deposer("sub/r.mxf", Contenu);
        var destination = Banc.Dossier();
        var (playlist, port) = Banc.Antenne("Direct;live.mxf;00:01:00", "Film;r.mxf;00:10:00");
        using var playOut = new PlayOut(port, playlist, new[] { destination });
        using var pilote = new Pilote();
        var reglages = Banc.Process(port, destination);
        reglages.Sources.Add(source.Acces);
        // A depth of 1 lets the scan reach sub/r.mxf.
        reglages.ProfondeurScan = 1;
        await pilote.Ordre("process/enregistrer", reglages);

        var etat = await pilote.Attendre(e => e.Journal.Any(l => l.Texte.StartsWith("copié : r.mxf")));
        Assert.Equal(Contenu, File.ReadAllBytes(Path.Combine(destination, "r.mxf")));
        Assert.Contains(etat.Journal, l => l.Texte.StartsWith($"trouvé : r.mxf dans {source.Acces.Description()} (profondeur 1)"));
        // Copies from these sources are checked on size only, as the end of the journal line
        // shows.
        Assert.Contains(etat.Journal, l => l.Texte.StartsWith("copié : r.mxf") && l.Texte.EndsWith("Vérification : taille vérifiée."));
    }

    [Theory]
    [InlineData("ftp")]
    [InlineData("ftps")]
    [InlineData("sftp")]
    public async Task Tester_puis_parcourir_depuis_la_racine(string genre)
    {
        var source = await SourceDistante.Creer(genre);
        await source.Deposer("a/x.mxf", Contenu);
        await source.Deposer("b.mxf", Contenu);
        using var pilote = new Pilote();

        var essai = await pilote.Ordre("tester", new OrdreTester { Acces = source.Acces });
        Assert.True(essai.Ok, essai.Message);
        Assert.EndsWith("accessible — 1 dossier(s), 1 fichier(s).", essai.Message);

        async Task<ReponseParcourir> Parcourir(string chemin) =>
            await pilote.Post<ReponseParcourir>("parcourir", new OrdreParcourir { Acces = source.Acces, Chemin = chemin });
        // The root holds only folders and has a null parent.
        var racine = await Parcourir("/");
        Assert.Null(racine.Parent);
        Assert.All(racine.Elements, e => Assert.Equal(GenresElement.Dossier, e.Genre));

        var chemin = source.Acces.Chemin;
        var dossier = await Parcourir(chemin);
        // The expected parent is the path up to its last slash, or / when that part is empty. The
        // FTP path /essai-… therefore gives /, while an SFTP path gives its real parent folder.
        Assert.Equal((chemin, chemin[..chemin.LastIndexOf('/')] is "" ? "/" : chemin[..chemin.LastIndexOf('/')], 1),
            (dossier.Chemin, dossier.Parent, dossier.NombreFichiers));
        var sousDossier = Assert.Single(dossier.Elements);
        Assert.Equal(("a", chemin + "/a"), (sousDossier.Nom, sousDossier.Chemin));
        var dedans = await Parcourir(sousDossier.Chemin);
        Assert.Equal((chemin, 1), (dedans.Parent, dedans.NombreFichiers));
    }

    [Fact]
    public async Task S3_sans_compartiment_liste_les_compartiments_puis_les_prefixes()
    {
        var source = await SourceDistante.Creer("s3");
        await source.Deposer("a/sub/x.mxf", Contenu);
        await source.Deposer("a/y.mxf", Contenu);
        using var pilote = new Pilote();

        var compartiment = source.Acces.Compartiment;
        // Clearing the bucket for one request makes the browse list the buckets. It is set back
        // straight away because the same Acces is reused below.
        source.Acces.Compartiment = "";
        var compartiments = await pilote.Post<ReponseParcourir>("parcourir", new OrdreParcourir { Acces = source.Acces });
        source.Acces.Compartiment = compartiment;
        Assert.Contains(compartiments.Elements, e => e.Genre == GenresElement.Compartiment && e.Chemin == source.Acces.Compartiment);

        var racine = await pilote.Post<ReponseParcourir>("parcourir", new OrdreParcourir { Acces = source.Acces });
        // At the bucket root the path is empty, there is no parent, and the only element is the
        // prefix a/.
        Assert.Equal(("", (string?)null, 0, "a/"), (racine.Chemin, racine.Parent, racine.NombreFichiers, racine.Elements.Single().Chemin));
        var prefixe = await pilote.Post<ReponseParcourir>("parcourir", new OrdreParcourir { Acces = source.Acces, Chemin = "a/" });
        // Inside a/, the parent is the empty root path, one object is counted, and the only
        // sub-prefix is a/sub/.
        Assert.Equal((source.Acces.Compartiment, "", 1, "a/sub/"), (prefixe.Compartiment, prefixe.Parent, prefixe.NombreFichiers, prefixe.Elements.Single().Chemin));

        // With Chemin set to a, the test finds one sub-prefix and one object directly below it.
        source.Acces.Chemin = "a";
        var essai = await pilote.Ordre("tester", new OrdreTester { Acces = source.Acces });
        Assert.True(essai.Ok, essai.Message);
        Assert.EndsWith("accessible — 1 dossier(s), 1 fichier(s).", essai.Message);
    }

    [Theory]
    [InlineData("ftp", "530")]
    [InlineData("sftp", "Permission denied (password)")]
    [InlineData("sftp-cle", "Permission denied (publickey)")]
    public async Task Mauvais_mot_de_passe_ou_cle_refuse_avec_un_message_lisible(string genre, string cause)
    {
        var source = await SourceDistante.Creer(genre);
        // Key login gets a key the server does not know; the other kinds get a wrong password.
        if (genre == "sftp-cle") source.Acces.ClePrivee = SourceDistante.Reglage("sftp", "cleInconnue");
        else source.Acces.NouveauMotDePasse = "faux";
        using var pilote = new Pilote();

        var essai = await pilote.Ordre("tester", new OrdreTester { Acces = source.Acces });
        var parcours = await pilote.Post<ReponseParcourir>("parcourir", new OrdreParcourir { Acces = source.Acces, Chemin = "/" });
        // Both the test message and the browse message must start with the access description and
        // carry the server's own cause.
        foreach (var (ok, message) in new[] { (essai.Ok, essai.Message), (parcours.Ok, parcours.Message) })
        {
            Assert.False(ok);
            Assert.StartsWith(source.Acces.Description() + " : ", message);
            Assert.Contains(cause, message);
        }
    }
}
