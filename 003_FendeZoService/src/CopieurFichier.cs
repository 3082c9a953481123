/*
 * Copies a file read through an IStockage into a local destination by way of a temporary file with
 * the .fendezo suffix. That file also tells other processes a copy is in progress. Blocks move
 * under a LimiteurDebit that rereads the rate ceiling, with progress reported at most every 250
 * ms. The optional SHA-256 is computed on the fly and checked by rereading the temporary file in
 * EmpreinteAsync. Only checked files are renamed; failures delete the temporary file through Echec
 * and return a result instead of throwing.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace FendeZo.Service;

internal sealed record ResultatCopie(
    bool Reussie,
    string Message,
    long Octets,
    TimeSpan Duree,
    bool DejaPresent = false,
    bool EnCoursAilleurs = false)
{
    /// <summary>
    /// Rate in MiB per second, zero for a zero duration: 104,857,600 bytes in 10 s gives 10.0.
    /// </summary>
    public double DebitMoParSeconde =>
        Duree.TotalSeconds > 0 ? Octets / 1048576.0 / Duree.TotalSeconds : 0;
}

internal static class CopieurFichier
{
    public const string ExtensionProvisoire = ".fendezo";
    private const int TailleTampon = 4 * 1024 * 1024;
    private static readonly TimeSpan PeriodeProgression = TimeSpan.FromMilliseconds(250);
    private const string MessageEnCoursAilleurs =
        "copie déjà en cours vers cette destination (autre process) : pas de seconde copie";

    /// <summary>Copie <paramref name="source"/> vers <paramref name="destinationFinale"/> via un
    /// provisoire portant le même nom + <see cref="ExtensionProvisoire"/>, renommé seulement après
    /// vérification de la taille (et de l'empreinte SHA-256 si demandée) : la destination
    /// définitive n'a jamais un contenu partiel.</summary>
    /// <param name="debitMax">Plafond de débit, relu pendant la copie et la vérification.</param>
    public static async Task<ResultatCopie> CopierAsync(IStockage stockage, string source,
        string destinationFinale, bool empreinte, Action<long, long, double, string> progression,
        Func<double> debitMax, CancellationToken jeton)
    {
        var provisoire = destinationFinale + ExtensionProvisoire;
        var chrono = Stopwatch.StartNew();
        long copies = 0;
        try
        {
            var infoProvisoire = new FileInfo(provisoire);
            if (infoProvisoire.Exists)
            {
                // A temporary file written within the last 10 minutes counts as another process's
                // live copy and is left alone. An older one is deleted, and if deletion fails it
                // is treated as still in use.
                if (DateTime.UtcNow - infoProvisoire.LastWriteTimeUtc < TimeSpan.FromMinutes(10))
                    return new ResultatCopie(false, MessageEnCoursAilleurs, 0, TimeSpan.Zero, EnCoursAilleurs: true);
                try { File.Delete(provisoire); }
                catch (IOException) { return new ResultatCopie(false, MessageEnCoursAilleurs, 0, TimeSpan.Zero, EnCoursAilleurs: true); }
            }

            FileStream ecriture;
            try
            {
                // CreateNew without sharing makes creation exclusive: if another process wins the
                // race, the IOException with the file present is reported as a copy in progress.
                // bufferSize 0 disables FileStream's own buffering.
                ecriture = new FileStream(provisoire, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    0, FileOptions.SequentialScan | FileOptions.Asynchronous);
            }
            catch (IOException) when (File.Exists(provisoire))
            {
                return new ResultatCopie(false, MessageEnCoursAilleurs, 0, TimeSpan.Zero, EnCoursAilleurs: true);
            }

            var tampon = new byte[TailleTampon];
            byte[]? empreinteSource;
            long tailleDebut;
            using (var hachage = empreinte ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null)
            await using (ecriture)
            {
                // Source size is read before opening, to be compared with a second reading after
                // the copy.
                tailleDebut = await stockage.TailleAsync(source, jeton);
                await using var lecture = await stockage.OuvrirLectureAsync(source, jeton);

                var derniere = TimeSpan.Zero;
                var limiteur = new LimiteurDebit(debitMax);
                var mesure = new MesureDebit(chrono.Elapsed);
                while (true)
                {
                    // The limiter may shrink the block below 4 MiB; a read of 0 bytes ends the
                    // loop.
                    var lus = await lecture.ReadAsync(tampon.AsMemory(0, limiteur.TailleBloc(TailleTampon)), jeton);
                    if (lus == 0) break;
                    await ecriture.WriteAsync(tampon.AsMemory(0, lus), jeton);
                    // The source hash covers exactly the bytes written, so a mismatch with the
                    // reread destination points to a write or storage error.
                    hachage?.AppendData(tampon, 0, lus);
                    copies += lus;

                    if (chrono.Elapsed - derniere >= PeriodeProgression)
                    {
                        derniere = chrono.Elapsed;
                        progression(copies, tailleDebut, mesure.Noter(chrono.Elapsed, copies), "copie");
                    }
                    await limiteur.ApresBlocAsync(lus, jeton);
                }
                await ecriture.FlushAsync(jeton);
                // Forcing data to disk before verification makes the size and hash checks read
                // stored content.
                ecriture.Flush(flushToDisk: true);
                empreinteSource = hachage?.GetHashAndReset();
            }
            var dureeCopie = chrono.Elapsed;
            progression(copies, tailleDebut, Debit(copies, dureeCopie), "vérification");

            var tailleFin = await stockage.TailleAsync(source, jeton);
            var tailleProvisoire = new FileInfo(provisoire).Length;
            // A size change between the two readings means the source was still growing. The
            // copied count must also equal the initial size, so a short read is caught.
            if (tailleFin != tailleDebut)
                return Echec(provisoire, $"la source a changé de taille pendant la copie ({tailleDebut} → {tailleFin} octets) — encore en cours d'écriture ?", copies, dureeCopie);
            if (tailleProvisoire != tailleDebut || copies != tailleDebut)
                return Echec(provisoire, $"tailles différentes : source {tailleDebut} octets, destination {tailleProvisoire} octets", copies, dureeCopie);

            if (empreinteSource is not null)
            {
                var empreinteDest = await EmpreinteAsync(provisoire, tampon, tailleDebut, progression, debitMax, jeton);
                if (!CryptographicOperations.FixedTimeEquals(empreinteSource, empreinteDest))
                    return Echec(provisoire, "empreintes SHA-256 différentes entre la source et la destination", copies, dureeCopie);
            }

            // A destination that appeared during the copy is kept and the temporary file
            // discarded; if it appears just before Move, the Move throws and the general catch
            // turns that into a failure.
            if (File.Exists(destinationFinale))
            {
                SupprimerSansErreur(provisoire);
                return new ResultatCopie(false, "déjà présent sur la destination à la fin de la copie : conservé tel quel",
                    copies, dureeCopie, DejaPresent: true);
            }
            File.Move(provisoire, destinationFinale, overwrite: false);
            return new ResultatCopie(true,
                empreinteSource is null ? "taille vérifiée" : "taille et empreinte SHA-256 vérifiées",
                copies, dureeCopie);
        }
        catch (OperationCanceledException) when (jeton.IsCancellationRequested)
        {
            // Only caller cancellation is rethrown, after the partial file is removed; any other
            // exception, including an internal timeout, becomes a failed result.
            SupprimerSansErreur(provisoire);
            throw;
        }
        catch (Exception ex)
        {
            return Echec(provisoire, ex.Message, copies, chrono.Elapsed);
        }
    }

    private static async Task<byte[]> EmpreinteAsync(string chemin, byte[] tampon, long total,
        Action<long, long, double, string> progression, Func<double> debitMax, CancellationToken jeton)
    {
        using var hachage = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var lecture = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.Read,
            0, FileOptions.SequentialScan | FileOptions.Asynchronous);

        // Verification has its own stopwatch, so rates in this phase count from its start; it
        // reuses the copy's buffer.
        var chrono = Stopwatch.StartNew();
        var derniere = TimeSpan.Zero;
        long faits = 0;
        var limiteur = new LimiteurDebit(debitMax);
        var mesure = new MesureDebit(chrono.Elapsed);
        while (true)
        {
            var lus = await lecture.ReadAsync(tampon.AsMemory(0, limiteur.TailleBloc(tampon.Length)), jeton);
            if (lus == 0) break;
            hachage.AppendData(tampon, 0, lus);
            faits += lus;
            if (chrono.Elapsed - derniere >= PeriodeProgression)
            {
                derniere = chrono.Elapsed;
                progression(faits, total, mesure.Noter(chrono.Elapsed, faits), "vérification");
            }
            await limiteur.ApresBlocAsync(lus, jeton);
        }
        return hachage.GetHashAndReset();
    }

    /// <summary>
    /// Durations of 1 ms or less give zero.
    /// </summary>
    private static double Debit(long octets, TimeSpan duree) =>
        duree.TotalSeconds > 0.001 ? octets / 1048576.0 / duree.TotalSeconds : 0;

    private static ResultatCopie Echec(string provisoire, string message, long octets, TimeSpan duree)
    {
        SupprimerSansErreur(provisoire);
        return new ResultatCopie(false, message, octets, duree);
    }

    public static void SupprimerSansErreur(string chemin)
    {
        // Swallows every error, so cleanup never replaces the result being returned.
        try { if (File.Exists(chemin)) File.Delete(chemin); } catch { }
    }
}
