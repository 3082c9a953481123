using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>Abstraction du stockage (disque, FTP, SFTP, S3) pour les disques du gestionnaire.</summary>
internal interface IStockage : IDisposable
{
    string Racine { get; }
    /// <summary>
    /// dossier is relative to the store's key space; an empty value lists the top level.
    /// </summary>
    Task<List<ElementStockage>> ListerAsync(string dossier, CancellationToken jeton);
    Task<long> TailleAsync(string chemin, CancellationToken jeton);
    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    Task<Stream> OuvrirLectureAsync(string chemin, CancellationToken jeton);
}
