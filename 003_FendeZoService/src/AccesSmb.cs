using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using FendeZo.Commun;
using Microsoft.Win32.SafeHandles;

namespace FendeZo.Service;

/// <summary>
/// Accès aux partages réseau : le service, qui tourne en tant que SYSTEM, n'a pas les identifiants SMB du partage.
/// On ouvre donc le partage UNE fois avec les identifiants saisis par l'utilisateur (WNetAddConnection2, équivalent
/// d'un "net use"), ou on exécute une action en empruntant ces identifiants.
/// </summary>
internal static class AccesSmb
{
    /// <summary>"\\nas\PlayOut\folder\x" → "\\nas\PlayOut" (le partage lui-même) ; null si ce n'est pas un chemin UNC.</summary>
    public static string? RacinePartage(string? chemin)
    {
        if (string.IsNullOrWhiteSpace(chemin) || !chemin.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        // "\\nas\PlayOut\x" gives segments nas, PlayOut, x; a bare "\\nas" has only one segment
        // and yields null, since no share can be named.
        string[] segments = chemin.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length < 2 ? null : $@"\\{segments[0]}\{segments[1]}";
    }

    /// <summary>
    /// "\\nas\SMBDATA\x\y" → "nas" (le serveur). Sert de domaine par défaut à LogonUser quand l'identifiant ne
    /// précise ni domaine ni UPN.
    /// </summary>
    public static string? ServeurUnc(string? chemin)
    {
        // Unlike RacinePartage, the path is trimmed first, so leading spaces before the two
        // backslashes still count as UNC here.
        if (string.IsNullOrWhiteSpace(chemin) || !chemin.Trim().StartsWith(@"\\", StringComparison.Ordinal)) return null;
        string[] segments = chemin.Trim().TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length < 1 ? null : segments[0];
    }

    /// <summary>Partages déjà ouverts : racine → empreinte des identifiants (ne pas reconnecter à chaque média).</summary>
    private static readonly Dictionary<string, string> Ouverts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Verrou = new();

    private const int RessourceDisque = 1;         // RESOURCETYPE_DISK
    private const int ErreurConflitIdentifiants = 1219;

    /// <summary>
    /// Ouvre le partage s'il n'est pas déjà ouvert avec les MÊMES identifiants. Retourne un texte d'erreur lisible,
    /// ou null si tout va bien, y compris quand aucun identifiant n'est renseigne (on tente alors l'acces "nu", qui
    /// marche si le service et le partage sont dans le meme domaine, ou en session utilisateur deja connectée).
    /// </summary>
    public static string? Preparer(AccesRepertoire acces, string? motDePasse)
    {
        if (string.IsNullOrWhiteSpace(acces.Chemin)) return "chemin non renseigné";
        string? racine = RacinePartage(acces.Chemin);
        if (racine is null || string.IsNullOrWhiteSpace(acces.Identifiant)) return null;

        // The password enters the fingerprint only through its hash, so a changed password for the
        // same account forces a reconnect.
        string empreinte = $"{acces.Identifiant.Trim()}|{(motDePasse ?? string.Empty).GetHashCode()}";
        lock (Verrou)
        {
            // Same root with the same fingerprint means the share is already open; nothing is sent
            // to the network.
            if (Ouverts.TryGetValue(racine, out string? deja) && deja == empreinte) return null;

            var ressource = new NETRESOURCE
            {
                dwType = RessourceDisque,
                lpRemoteName = racine,
            };
            int code = WNetAddConnection2(ref ressource, motDePasse, acces.Identifiant.Trim(), 0);
            // D'autres identifiants (ou ceux de la session utilisateur) ouvrent déjà CE partage : une connexion par
            // serveur, pas une par chemin. On relâche puis on réessaie avec les bons.
            if (code == ErreurConflitIdentifiants && WNetCancelConnection2(racine, 0, false) == 0)
            {
                code = WNetAddConnection2(ref ressource, motDePasse, acces.Identifiant.Trim(), 0);
            }

            if (code == 0)
            {
                Ouverts[racine] = empreinte;
                return null;
            }
            // On ne garde PAS l'empreinte en cas d'échec : le prochain chemin du même partage doit re-tenter.
            Ouverts.Remove(racine);
            return code == ErreurConflitIdentifiants
                ? $"{racine} : ce serveur est déjà ouvert avec un autre compte (Windows n'accepte qu'un compte par serveur — erreur 1219)"
                : $"{racine} : connexion refusée — {new Win32Exception(code).Message} (code {code})";
        }
    }

    /// <summary>
    /// Exécute <paramref name="action"/> AVEC les identifiants du partage, par emprunt d'identité : sans chemin UNC
    /// ou sans identifiant, l'action s'exécute telle quelle. L'identifiant peut être "DOMAINE\compte", un UPN
    /// "compte@domaine", ou un simple compte (pris alors sur le serveur du chemin).
    /// </summary>
    public static T AvecIdentifiants<T>(AccesRepertoire acces, string? motDePasse, Func<T> action)
    {
        string? serveur = ServeurUnc(acces.Chemin);
        // Local paths and blank identifiers run the action under the service's own identity, with
        // no logon attempted.
        if (serveur is null || string.IsNullOrWhiteSpace(acces.Identifiant)) return action();

        string identifiant = acces.Identifiant.Trim();
        string? domaine;
        string compte;
        int antislash = identifiant.IndexOf('\\');
        // The check is greater than zero, so a leading backslash as in "\compte" is not split and
        // falls to the server-domain case.
        if (antislash > 0)
        {
            domaine = identifiant[..antislash];
            compte = identifiant[(antislash + 1)..];
        }
        else if (identifiant.Contains('@'))
        {
            domaine = null;                // UPN : LogonUser accepte compte@domaine sans préciser le serveur
            compte = identifiant;
        }
        else
        {
            domaine = serveur;             // compte du serveur du chemin : local, ou de son domaine
            compte = identifiant;
        }
        // With NEW_CREDENTIALS the token keeps the local identity and uses these credentials only
        // for network access.
        if (!LogonUser(compte, domaine, motDePasse ?? string.Empty, OuvertureNouveauxIdentifiants, FournisseurWinNT50,
                       out SafeAccessTokenHandle jeton))
        {
            // A failed logon throws instead of running the action, so callers must handle
            // Win32Exception.
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // The token is released once the action returns or throws; RunImpersonated reverts the
        // identity in both cases.
        using (jeton)
        {
            return WindowsIdentity.RunImpersonated(jeton, action);
        }
    }

    /// <summary>Oublie la connexion d'un partage.</summary>
    public static void Oublier(string? chemin)
    {
        string? racine = RacinePartage(chemin);
        if (racine is null) return;
        // Only the cache entry goes; the Windows connection itself stays open.
        lock (Verrou) Ouverts.Remove(racine);
    }

    private const int OuvertureNouveauxIdentifiants = 9; // LOGON32_LOGON_NEW_CREDENTIALS : identifiants pour le réseau uniquement
    private const int FournisseurWinNT50 = 3;            // LOGON32_PROVIDER_WINNT50

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope, dwType, dwDisplayType, dwUsage;
        public string? lpLocalName, lpRemoteName, lpComment, lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int WNetAddConnection2(ref NETRESOURCE ressource, string? motDePasse, string? identifiant,
                                                 int options);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string nom, int options, bool forcer);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string nom, string? domaine, string motDePasse, int type, int fournisseur,
                                         out SafeAccessTokenHandle jeton);
}
