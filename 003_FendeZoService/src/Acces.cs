/*
 * Gives the service one way to reach a NAS directory whatever the protocol. FabriqueStockage picks
 * an IStockage implementation from the access record's Type. Callers then list folders, read file
 * sizes and open read streams only through that interface. The password arrives in clear, and
 * MotDePasse produces it just before opening. The SMB implementation works on the directory path
 * with ordinary file system calls, so it keeps no connection of its own and disposing it releases
 * nothing.
 */
using System.IO;
using System.Security.Cryptography;
using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>
/// Comment le service atteint un répertoire NAS. Chaque type de lien se ramène à ces trois opérations.
/// </summary>
internal interface IStockage : IDisposable
{
    /// <summary>La racine, telle qu'un chemin complet la commence (`\\nas\ingest`, `/nas/ingest`).</summary>
    string Racine { get; }

    /// <summary>
    /// Lists a single level of a folder. Each entry carries a full path that can be passed back to
    /// TailleAsync or OuvrirLectureAsync.
    /// </summary>
    Task<List<ElementStockage>> ListerAsync(string dossier, CancellationToken jeton);

    /// <summary>La taille d'un fichier. Lève <see cref="FileNotFoundException"/> s'il a disparu.</summary>
    Task<long> TailleAsync(string chemin, CancellationToken jeton);

    Task<Stream> OuvrirLectureAsync(string chemin, CancellationToken jeton);
}

/// <summary>
/// In the SMB listing, Taille is always 0 for folders, and Chemin is the entry's full path.
/// </summary>
internal sealed record ElementStockage(string Nom, string Chemin, bool EstDossier, long Taille);

/// <summary>
/// Ouvre le bon lien pour un répertoire. Le SMB passe par le montage de Windows (qui sait déjà parler SMB2/SMB3) ;
/// FTP, SFTP et S3 portent leur propre client.
/// </summary>
internal static class FabriqueStockage
{
    public static async Task<IStockage> OuvrirAsync(AccesRepertoire acces, string motDePasse, CancellationToken jeton)
    {
        // Type is matched case-sensitively, so a value such as "SMB" falls through to the default
        // branch and throws NotSupportedException.
        switch (acces.Type)
        {
            case "smb":
                return StockageSmb.Ouvrir(acces, motDePasse);
            case "ftp":
            case "ftps":
                return await StockageFtp.OuvrirAsync(acces, motDePasse, jeton);
            case "sftp":
                // SFTP opening is synchronous, so it runs on the thread pool. The token only
                // prevents the task from starting; it does not stop a connection already under
                // way.
                return await Task.Run(() => StockageSftp.Ouvrir(acces, motDePasse), jeton);
            case "s3":
                return StockageS3.Ouvrir(acces, motDePasse);
            default:
                throw new NotSupportedException("protocole « " + acces.Type + " » inconnu");
        }
    }

    /// <summary>Le mot de passe en clair, déchiffré au dernier moment.</summary>
    public static string MotDePasse(AccesRepertoire acces) => Secrets.Dechiffrer(acces.MotDePasseChiffre);
}

/// <summary>Le répertoire atteint par le montage SMB de Windows : c'est le montage qui parle le protocole, pas le code.</summary>
internal sealed class StockageSmb : IStockage
{
    /// <summary>
    /// The listing covers one level, leaves out the . and .. entries, and skips entries that are
    /// inaccessible or carry the System attribute.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.System,
    };

    private StockageSmb(string racine) => Racine = racine;

    public string Racine { get; }

    public static StockageSmb Ouvrir(AccesRepertoire acces, string motDePasse)
    {
        // Preparer returns a refusal message, or null when the share can be used. A message
        // becomes an IOException carrying that text.
        var refus = AccesSmb.Preparer(acces, motDePasse);
        if (refus != null) throw new IOException(refus);
        var racine = acces.Chemin.Trim();
        if (!Directory.Exists(racine))
        {
            // Before reporting a missing or unreachable root, the root is handed to Oublier.
            AccesSmb.Oublier(racine);
            throw new DirectoryNotFoundException("introuvable ou inaccessible");
        }
        return new StockageSmb(racine);
    }

    public Task<List<ElementStockage>> ListerAsync(string dossier, CancellationToken jeton)
    {
        var resultat = new List<ElementStockage>();
        foreach (var entree in new DirectoryInfo(dossier).EnumerateFileSystemInfos("*", Options))
        {
            if (entree is DirectoryInfo dossierTrouve)
            {
                // Folders that are reparse points, such as junctions or symbolic links, are
                // dropped. Files that are reparse points still appear in the listing.
                if ((dossierTrouve.Attributes & FileAttributes.ReparsePoint) == 0)
                    resultat.Add(new ElementStockage(dossierTrouve.Name, dossierTrouve.FullName, true, 0));
            }
            else if (entree is FileInfo fichier)
            {
                resultat.Add(new ElementStockage(fichier.Name, fichier.FullName, false, fichier.Length));
            }
        }
        // The enumeration runs synchronously on the calling thread and never checks the token.
        return Task.FromResult(resultat);
    }

    public Task<long> TailleAsync(string chemin, CancellationToken jeton)
    {
        var fichier = new FileInfo(chemin);
        // Existence is checked at the moment of the call, so a file that has vanished gives the
        // FileNotFoundException the interface promises.
        if (!fichier.Exists) throw new FileNotFoundException("n'existe plus : " + chemin);
        return Task.FromResult(fichier.Length);
    }

    /// <summary>
    /// A buffer size of 0 turns off FileStream's own buffering. FileShare.Read lets other readers
    /// open the file at the same time but refuses writers while the stream is open.
    /// </summary>
    public Task<Stream> OuvrirLectureAsync(string chemin, CancellationToken jeton)
        => Task.FromResult<Stream>(new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.Read,
            0, FileOptions.SequentialScan | FileOptions.Asynchronous));

    public void Dispose() { /* le montage reste posé */ }
}
