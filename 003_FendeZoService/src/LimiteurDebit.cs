/*
 * Paces a copy to a rate in MB/s read from the delegate on each call: TailleBloc sizes blocks to
 * about an eighth of a second at that rate, and ApresBlocAsync, called after each block, waits
 * until the bytes sent match the time elapsed since a baseline.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace FendeZo.Service;

/// <summary>Régulateur de débit par la durée d'envoi d'un bloc.</summary>
internal sealed class LimiteurDebit(Func<double> limite)
{
    private const double Mo = 1024.0 * 1024;
    private const int BlocMin = 64 * 1024;
    private readonly Func<double> _limite = limite;
    private long _octets;
    private TimeSpan _debut;
    private readonly Stopwatch _chrono = Stopwatch.StartNew();
    private double _limiteEnCours = double.NaN;

    /// <summary>Taille de bloc correspondant à environ un huitième de seconde au débit limite.</summary>
    public int TailleBloc(int max)
        => _limite() is { } limite && limite > 0
            ? (int)Math.Clamp((long)(limite * Mo / 8), Math.Min(BlocMin, max), max)
            : max;

    public async Task ApresBlocAsync(int octets, CancellationToken jeton)
    {
        var limite = _limite();
        var maintenant = _chrono.Elapsed;
        // A changed limit restarts the count, so the new rate is not judged against bytes sent at
        // the old one.
        if (!limite.Equals(_limiteEnCours))
        {
            _limiteEnCours = limite;
            _octets = 0;
            _debut = maintenant;
        }
        if (limite is not > 0)
            return;
        _octets += octets;
        // At 10 MB/s, 5 MB sent gives 0.5 s ideal; after 0.3 s elapsed, it waits 0.2 s.
        var ideal = TimeSpan.FromSeconds(_octets / (limite * Mo));
        var retard = ideal - (maintenant - _debut);
        // When more than 250 ms behind, the baseline moves so later blocks may burst for at most
        // 250 ms of catch-up.
        if (retard > TimeSpan.FromMilliseconds(1))
            await Task.Delay(retard, jeton);
        else if (-retard > RetardMaxTolere)
            _debut = maintenant - ideal - RetardMaxTolere;
    }

    private static readonly TimeSpan RetardMaxTolere = TimeSpan.FromMilliseconds(250);
}
