/*
 * Turns sizes, durations, rates, percentages and playlist times into short fr-FR strings, with a
 * decimal comma and binary units (1 Ko = 1024 octets).
 */
using System.Globalization;

namespace FendeZo.Service;

internal static class Format
{
    public const double Go = 1024.0 * 1024 * 1024;
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public static string Taille(long octets)
    {
        // The largest unit reached is used: 5,242,880 bytes gives 5,0 Mo, and 1,610,612,736 gives
        // 1,50 Go.
        double v = octets;
        if (v >= 1024.0 * Go) return (v / (1024.0 * Go)).ToString("0.00", Fr) + " To";
        if (v >= Go) return (v / Go).ToString("0.00", Fr) + " Go";
        if (v >= 1024 * 1024) return (v / (1024 * 1024)).ToString("0.0", Fr) + " Mo";
        if (v >= 1024) return (v / 1024).ToString("0", Fr) + " Ko";
        return octets.ToString(Fr) + " o";
    }

    public static string Duree(TimeSpan d)
    {
        // Hours are total hours, not wrapped at a day: 3,725 s gives 1 h 02 min 05 s, and 90 s
        // gives 1 min 30 s.
        if (d.TotalHours >= 1) return $"{(int)d.TotalHours} h {d.Minutes:00} min {d.Seconds:00} s";
        if (d.TotalMinutes >= 1) return $"{d.Minutes} min {d.Seconds:00} s";
        return d.TotalSeconds.ToString("0.0", Fr) + " s";
    }

    public static string Debit(double moParSeconde) => moParSeconde.ToString("0.0", Fr) + " Mo/s";

    public static string Pourcent(double valeur) => valeur.ToString("0.#", Fr) + " %";

    /// <summary>Heure d'un item du PlayOut, dans l'heure locale du poste ; la date n'est
    /// affichée que si ce n'est pas aujourd'hui. Null = heure inconnue.</summary>
    public static string Heure(DateTime? heure)
    {
        if (!heure.HasValue) return "heure inconnue";
        // Times from today show only the clock; other days also show day and month.
        return heure.Value.Date == DateTime.Today
            ? heure.Value.ToString("HH:mm:ss", Fr) : heure.Value.ToString("dd/MM HH:mm:ss", Fr);
    }
}
