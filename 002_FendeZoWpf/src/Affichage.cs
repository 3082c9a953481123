using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using FendeZo.Commun;

namespace FendeZo.Wpf;

/// <summary>Mises en forme communes de la console : pinceaux du thème, tailles, débits, heures.</summary>
public static class Affichage
{
    private const double Kio = 1024d;
    private const double Mio = Kio * 1024d;
    private const double Gio = Mio * 1024d;
    private const double Tio = Gio * 1024d;

    /// <summary>Un pinceau du thème, gris s'il est introuvable.</summary>
    public static Brush Pinceau(string cle)
        => Application.Current?.TryFindResource(cle) as Brush ?? Brushes.Gray;

    /// <summary>
    /// Binary units: 1 048 576 bytes gives "1,0 Mo", and anything under one Mio, zero included, is
    /// shown in Ko, so 512 bytes reads "1 Ko".
    /// </summary>
    public static string Taille(long octets)
    {
        double a = octets;
        if (a >= Tio)
            return (a / Tio).ToString("0.00", Fr) + " To";
        if (a >= Gio)
            return (a / Gio).ToString("0.00", Fr) + " Go";
        if (a >= Mio)
            return (a / Mio).ToString("0.0", Fr) + " Mo";
        return (a / Kio).ToString("0", Fr) + " Ko";
    }

    public static string Debit(double moParSeconde) => LimitesDebit.Texte(moParSeconde);

    /// <summary>L'heure seule pour aujourd'hui, avec la date sinon.</summary>
    public static string Heure(DateTime? heure)
    {
        // A missing time shows a dash rather than a blank, so an empty slot stays visible.
        if (heure is not { } a)
            return "—";

        // Compared with the local today, so a time from yesterday at 23:59 carries its date.
        return a.Date == DateTime.Today
            ? a.ToString("HH:mm:ss", Fr)
            : a.ToString("dd/MM HH:mm:ss", Fr);
    }

    /// <summary>
    /// Fixed French culture so decimals use a comma whatever the machine's settings.
    /// </summary>
    public static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
}
