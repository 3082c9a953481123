/*
 * Encrypts and decrypts strings with DPAPI at machine scope plus a fixed entropy, storing the
 * result as Base64. Null or empty input gives null both ways, and a failed decode or unprotect
 * also gives null.
 */
using System.Security.Cryptography;
using System.Text;

namespace FendeZo.Service;

/// <summary>
/// Les mots de passe ne sont pas gardés en clair. DPAPI portée par la machine :
/// un fichier de configuration copié ailleurs n'en révèle rien.
/// </summary>
internal static class Secrets
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy; if it changes, stored values decrypt to
    /// null.
    /// </summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("FendeZo.Secrets.v1");

    public static string? Chiffrer(string? clair)
    {
        if (string.IsNullOrEmpty(clair))
            return null;
        byte[] donnees = ProtectedData.Protect(Encoding.UTF8.GetBytes(clair), Entropie, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(donnees);
    }

    public static string? Dechiffrer(string? chiffre)
    {
        if (string.IsNullOrEmpty(chiffre))
            return null;
        try
        {
            byte[] donnees = ProtectedData.Unprotect(Convert.FromBase64String(chiffre), Entropie, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(donnees);
        }
        catch
        {
            return null;
        }
    }
}
