using System;
using System.Collections.Generic;
using System.Linq;

namespace FendeZo.Service;

/// <summary>Mesure du débit réseau réel sur une fenêtre glissante : deux secondes, échantillonnée
/// avec chaque bloc. Assez courte pour suivre les variations ; assez longue pour ne pas livrer
/// un instantané arbitraire du cycle d'envoi.</summary>
internal sealed class MesureDebit(TimeSpan debut)
{
    private static readonly TimeSpan Fenetre = TimeSpan.FromSeconds(2);
    private readonly Queue<(TimeSpan Heure, long Octets)> _points = new([(debut, 0)]);

    /// <summary>Débit en mégaoctets par seconde, à la cadence de chaque bloc envoyé.</summary>
    public double Noter(TimeSpan heure, long octets)
    {
        _points.Enqueue((heure, octets));
        // The second point is checked so the oldest kept point stays at least two seconds back,
        // and two points always remain.
        while (_points.Count > 2 && heure - _points.ElementAt(1).Heure >= Fenetre)
            _points.Dequeue();
        var (heureAncienne, octetsAncien) = _points.Peek();
        var dureeS = (heure - heureAncienne).TotalSeconds;
        // Under one millisecond of span gives 0, avoiding a division by a near-zero duration.
        return dureeS <= 0.001 ? 0 : (octets - octetsAncien) / 1024.0 / 1024.0 / dureeS;
    }
}
