/*
 * Two IStockage implementations read a remote directory, one over FTP/FTPS and one over SFTP, both
 * configured from an AccesRepertoire and a password. Each is built by a static opener that
 * connects first, so an instance starts with a connected client, and a client whose Connect throws
 * is disposed before the error is rethrown. Both expose Racine as the normalized access path, list
 * a folder, give a file size and open a read stream. The FTP variant replaces its client on the
 * call after a read stream was opened; the SFTP variant works synchronously and wraps its results
 * in completed tasks.
 */
using System.IO;
using FendeZo.Commun;
using FluentFTP;
using Renci.SshNet;

namespace FendeZo.Service;

/// <summary>
/// Le répertoire atteint en FTP/FTPS par FluentFTP (client asynchrone).
/// </summary>
internal sealed class StockageFtp : IStockage
{
    private AsyncFtpClient _client;
    private readonly AccesRepertoire _acces;
    private readonly string _motDePasse;
    /// <summary>
    /// Set by OuvrirLectureAsync and cleared by ClientAsync, so the operation after a stream was
    /// opened gets a new connection instead of the one serving that stream.
    /// </summary>
    private bool _fluxOuvert;

    private StockageFtp(AsyncFtpClient client, AccesRepertoire acces, string motDePasse)
    {
        _client = client;
        _acces = acces;
        _motDePasse = motDePasse;
        Racine = Normaliser(acces.Chemin);
    }

    public string Racine { get; }

    public static async Task<StockageFtp> OuvrirAsync(AccesRepertoire acces, string motDePasse, CancellationToken jeton)
        => new(await ConnecterAsync(acces, motDePasse, jeton), acces, motDePasse);

    /// <summary>
    /// La connexion repart à zéro dès qu'un flux de lecture a été ouvert sur elle.
    /// </summary>
    private async Task<AsyncFtpClient> ClientAsync(CancellationToken jeton)
    {
        // The flag is cleared only after the new Connect succeeds, so a failed reconnection leaves
        // it set and the next call tries again.
        if (!_fluxOuvert) return _client;
        try { _client.Dispose(); } catch { }
        _client = await ConnecterAsync(_acces, _motDePasse, jeton);
        _fluxOuvert = false;
        return _client;
    }

    private static async Task<AsyncFtpClient> ConnecterAsync(AccesRepertoire acces, string motDePasse, CancellationToken jeton)
    {
        if (string.IsNullOrWhiteSpace(acces.Serveur)) throw new IOException("serveur non renseigné");
        // Only the exact value "ftps" enables TLS; with Port 0 or less the type's default port is
        // used.
        var prive = acces.Type == "ftps";
        var port = acces.Port > 0 ? acces.Port : TypesAcces.PortParDefaut(acces.Type);
        var client = new AsyncFtpClient
        {
            Host = acces.Serveur.Trim(),
            Port = port,
            Credentials = string.IsNullOrWhiteSpace(acces.Identifiant)
                ? new System.Net.NetworkCredential("anonymous", "fendezo@")
                : new System.Net.NetworkCredential(acces.Identifiant.Trim(), motDePasse ?? string.Empty),
        };
        // Port 990 : TLS implicite ; sur un autre port, TLS explicite.
        client.Config.EncryptionMode = prive
            ? (port == 990 ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit)
            : FtpEncryptionMode.None;
        client.Config.ValidateAnyCertificate = acces.CertificatNonVerifie;
        // Timeouts are in milliseconds: 15 s to connect, 30 s per read.
        client.Config.ConnectTimeout = 15000;
        client.Config.ReadTimeout = 30000;
        try
        {
            await client.Connect(jeton);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        return client;
    }

    /// <summary>`batman/rushes` et `\batman\rushes` donnent le même chemin : `/batman/rushes`.</summary>
    public static string Normaliser(string chemin)
    {
        // Example: " batman\rushes\ " becomes "batman/rushes/", then "/batman/rushes/", then
        // "/batman/rushes"; an empty path ends as "/", which is kept because its length is 1.
        var s = chemin.Trim().Replace('\\', '/');
        if (!s.StartsWith('/')) s = "/" + s;
        return s.Length > 1 ? s.TrimEnd('/') : s;
    }

    public async Task<List<ElementStockage>> ListerAsync(string dossier, CancellationToken jeton)
    {
        var resultat = new List<ElementStockage>();
        foreach (var entree in await (await ClientAsync(jeton)).GetListing(dossier, jeton))
        {
            // Entries that are neither a directory nor a file are dropped, and directories are
            // reported with size 0.
            if (entree.Name == "." || entree.Name == "..") continue;
            if (entree.Type == FtpObjectType.Directory)
                resultat.Add(new ElementStockage(entree.Name, entree.FullName, true, 0));
            else if (entree.Type == FtpObjectType.File)
                resultat.Add(new ElementStockage(entree.Name, entree.FullName, false, entree.Size));
        }
        return resultat;
    }

    public async Task<long> TailleAsync(string chemin, CancellationToken jeton)
    {
        var client = await ClientAsync(jeton);
        var taille = await client.GetFileSize(chemin, -1L, jeton);
        // GetFileSize returns the given -1 when the server gives no size, which sends the code to
        // the object-info fallback.
        if (taille >= 0) return taille;
        // SIZE refusé : la taille vient des informations de l'objet
        var entree = await client.GetObjectInfo(chemin, token: jeton);
        if (entree == null) throw new FileNotFoundException("n'existe plus : " + chemin);
        return entree.Size;
    }

    public async Task<Stream> OuvrirLectureAsync(string chemin, CancellationToken jeton)
    {
        var client = await ClientAsync(jeton);
        // The flag is set before OpenRead, so even if opening fails the next operation reconnects.
        _fluxOuvert = true;
        // En binaire, depuis le début du fichier
        return await client.OpenRead(chemin, FtpDataType.Binary, 0, true, jeton);
    }

    public void Dispose()
    {
        // Errors while closing are ignored so disposal never throws.
        try { _client.Dispose(); } catch { }
    }
}

/// <summary>Le répertoire atteint en SFTP (SSH-2) par SSH.NET : login/password ou clé privée.</summary>
internal sealed class StockageSftp : IStockage
{
    private readonly SftpClient _client;

    private StockageSftp(SftpClient client, string racine)
    {
        _client = client;
        Racine = racine;
    }

    public string Racine { get; }

    public static StockageSftp Ouvrir(AccesRepertoire acces, string motDePasse)
    {
        if (string.IsNullOrWhiteSpace(acces.Serveur)) throw new IOException("serveur non renseigné");
        // Unlike FTP, SFTP has no anonymous fallback: an identifier is required.
        if (string.IsNullOrWhiteSpace(acces.Identifiant)) throw new IOException("identifiant non renseigné");
        var identifiant = acces.Identifiant.Trim();
        var port = acces.Port > 0 ? acces.Port : TypesAcces.PortParDefaut(acces.Type);

        AuthenticationMethod methode;
        // No key path means password login; with a key path, the password, when not empty, is
        // passed as the key's passphrase.
        if (string.IsNullOrWhiteSpace(acces.ClePrivee))
        {
            methode = new PasswordAuthenticationMethod(identifiant, motDePasse ?? string.Empty);
        }
        else
        {
            // The key file is looked up on the machine running the service, not on the server.
            if (!File.Exists(acces.ClePrivee.Trim()))
                throw new IOException("clé privée introuvable sur la machine du service : " + acces.ClePrivee);
            var cle = string.IsNullOrEmpty(motDePasse)
                ? new PrivateKeyFile(acces.ClePrivee.Trim())
                : new PrivateKeyFile(acces.ClePrivee.Trim(), motDePasse);
            methode = new PrivateKeyAuthenticationMethod(identifiant, cle);
        }

        // Connection setup is limited to 15 s and each SFTP operation to 60 s.
        var client = new SftpClient(new ConnectionInfo(acces.Serveur.Trim(), port, identifiant, methode)
        {
            Timeout = TimeSpan.FromSeconds(15),
        })
        {
            OperationTimeout = TimeSpan.FromSeconds(60),
        };
        try
        {
            client.Connect();
        }
        catch
        {
            client.Dispose();
            throw;
        }
        // Racine uses the same normalization as FTP, so both protocols give the same root form.
        return new StockageSftp(client, StockageFtp.Normaliser(acces.Chemin));
    }

    public Task<List<ElementStockage>> ListerAsync(string dossier, CancellationToken jeton)
    {
        var resultat = new List<ElementStockage>();
        // The listing call itself ignores the token; cancellation is only checked between entries.
        foreach (var entree in _client.ListDirectory(dossier))
        {
            jeton.ThrowIfCancellationRequested();
            if (entree.Name == "." || entree.Name == "..") continue;
            if (entree.IsDirectory)
                resultat.Add(new ElementStockage(entree.Name, entree.FullName, true, 0));
            else if (entree.IsRegularFile)
                resultat.Add(new ElementStockage(entree.Name, entree.FullName, false, entree.Length));
        }
        return Task.FromResult(resultat);
    }

    public Task<long> TailleAsync(string chemin, CancellationToken jeton)
    {
        // Existence is checked first so a vanished file gives the same FileNotFoundException
        // message as in FTP.
        if (!_client.Exists(chemin)) throw new FileNotFoundException("n'existe plus : " + chemin);
        return Task.FromResult(_client.GetAttributes(chemin).Size);
    }

    public Task<Stream> OuvrirLectureAsync(string chemin, CancellationToken jeton)
        => Task.FromResult<Stream>(_client.OpenRead(chemin));

    public void Dispose()
    {
        // Disconnect and Dispose are guarded separately so a failing Disconnect still lets the
        // client be disposed.
        try { if (_client.IsConnected) _client.Disconnect(); } catch { }
        try { _client.Dispose(); } catch { }
    }
}
