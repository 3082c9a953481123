/*
 * Exposes an S3 bucket, or an S3-compatible endpoint, as a folder tree in which key prefixes
 * ending in "/" act as folders. Client builds an authenticated client from the access settings.
 * Ouvrir adds the bucket name and turns the configured path into a key prefix through Prefixe. The
 * instance then lists, sizes and opens objects by key. Read streams are wrapped in
 * FluxProprietaire so that disposing the stream also disposes the S3 response it came from.
 */
using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>Compartiment S3 : "dossiers" simulés par préfixes de clés, chemins en /.</summary>
internal sealed class StockageS3 : IStockage
{
    private readonly AmazonS3Client _client;
    private readonly string _compartiment;

    private StockageS3(AmazonS3Client client, string compartiment, string racine)
    {
        _client = client;
        _compartiment = compartiment;
        Racine = racine;
    }

    public string Racine { get; }

    /// <summary>Client seul, sans compartiment.</summary>
    public static AmazonS3Client Client(AccesRepertoire acces, string cleSecrete)
    {
        // The access key must not be blank or whitespace, and the secret must not be empty; either
        // failure surfaces as an IOException rather than an argument exception.
        if (string.IsNullOrWhiteSpace(acces.Identifiant) || string.IsNullOrEmpty(cleSecrete))
            throw new IOException("clé d'accès et clé secrète obligatoires");

        var config = new AmazonS3Config();
        var region = acces.Region.Trim();
        if (string.IsNullOrWhiteSpace(acces.Serveur))
        {
            // With no custom server, an empty region falls back to us-east-1.
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(region.Length > 0 ? region : "us-east-1");
        }
        else
        {
            // AWS compatible : point de terminaison + chemin-style forcé + région de signature.
            var serveur = acces.Serveur.Trim();
            config.ServiceURL = serveur.Contains("://") ? serveur : "https://" + serveur;
            // Path-style addressing puts the bucket in the URL path instead of the host name,
            // which is needed by endpoints that lack per-bucket DNS names.
            config.ForcePathStyle = true;
            if (region.Length > 0) config.AuthenticationRegion = region;
        }
        config.Timeout = TimeSpan.FromSeconds(60);
        return new AmazonS3Client(new BasicAWSCredentials(acces.Identifiant.Trim(), cleSecrete), config);
    }

    /// <summary>Racine attendue sous forme de préfixe : vide ou terminée par « / ».</summary>
    public static StockageS3 Ouvrir(AccesRepertoire acces, string cleSecrete)
    {
        if (string.IsNullOrWhiteSpace(acces.Compartiment))
            throw new IOException("compartiment non renseigné");
        // The stored root is normalised by Prefixe, so it is either empty or ends with "/".
        return new StockageS3(Client(acces, cleSecrete), acces.Compartiment.Trim(), Prefixe(acces.Chemin));
    }

    /// <summary>Racine (avec /, slash de fin tronqué) → préfixe de clé : vide ou terminé par "/".</summary>
    public static string Prefixe(string chemin)
    {
        // Backslashes become slashes and outer slashes are dropped, so " \a\b/ " gives "a/b/" and
        // "/" gives an empty prefix, which means the bucket root.
        var p = chemin.Trim().Replace('\\', '/').Trim('/');
        return p.Length == 0 ? string.Empty : p + "/";
    }

    public async Task<List<ElementStockage>> ListerAsync(string dossier, CancellationToken jeton)
    {
        var prefixe = Prefixe(dossier);
        var resultat = new List<ElementStockage>();
        var requete = new ListObjectsV2Request
        {
            BucketName = _compartiment,
            Prefix = prefixe,
            Delimiter = "/",
        };
        while (true)
        {
            ListObjectsV2Response reponse = await _client.ListObjectsV2Async(requete, jeton);
            foreach (var sousDossier in reponse.CommonPrefixes ?? [])
            {
                // With prefix "a/", the common prefix "a/b/" yields the name "b"; the full prefix
                // is kept as the element's path.
                var nom = sousDossier[prefixe.Length..].TrimEnd('/');
                if (nom.Length > 0) resultat.Add(new ElementStockage(nom, sousDossier, true, 0));
            }
            foreach (var objet in reponse.S3Objects ?? [])
            {
                // L'objet-dossier éventuel (clé = préfixe, ou terminée par /) est ignoré.
                if (objet.Key.Length <= prefixe.Length || objet.Key.EndsWith('/')) continue;
                // The name is the key relative to the listed folder, and the full key is kept as
                // the path.
                resultat.Add(new ElementStockage(objet.Key[prefixe.Length..],
                                                 objet.Key, false, objet.Size));
            }
            // Results are paged; the continuation token from each response requests the next page.
            if (!reponse.IsTruncated || string.IsNullOrEmpty(reponse.NextContinuationToken)) break;
            requete.ContinuationToken = reponse.NextContinuationToken;
        }
        return resultat;
    }

    public async Task<long> TailleAsync(string chemin, CancellationToken jeton)
    {
        try
        {
            var meta = await _client.GetObjectMetadataAsync(_compartiment, chemin, jeton);
            return meta.ContentLength;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // Only a 404 becomes FileNotFoundException; other S3 errors propagate unchanged.
            throw new FileNotFoundException("n'existe plus : " + chemin);
        }
    }

    /// <summary>La réponse est enveloppée : elle vit tant que le flux l'est.</summary>
    public async Task<Stream> OuvrirLectureAsync(string chemin, CancellationToken jeton)
    {
        GetObjectResponse reponse = await _client.GetObjectAsync(_compartiment, chemin, jeton);
        // The caller owns the returned stream; disposing it releases the response and its
        // connection.
        return new FluxProprietaire(reponse.ResponseStream, reponse);
    }

    public void Dispose()
    {
        // Exceptions raised while disposing the client are swallowed.
        try { _client.Dispose(); } catch { }
    }
}

/// <summary>Flux en lecture seule sur celui d'un propriétaire (la réponse S3) : refermé, il referme
/// le flux puis son propriétaire.</summary>
internal sealed class FluxProprietaire(Stream flux, IDisposable proprietaire) : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => flux.Length;
    /// <summary>
    /// Position can be read from the inner stream but cannot be set, because the stream is
    /// forward-only.
    /// </summary>
    public override long Position { get => flux.Position; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => flux.Read(buffer, offset, count);

    /// <summary>
    /// Async reads go straight to the inner stream; array-based async reads use the base Stream
    /// implementation.
    /// </summary>
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => flux.ReadAsync(buffer, cancellationToken);

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            flux.Dispose();
            // The inner stream is closed before its owning response is disposed.
            proprietaire.Dispose();
        }
        base.Dispose(disposing);
    }
}
