// Doublure de DPAPI (System.Security.Cryptography.ProtectedData, Windows seulement), compilée à
// sa place hors de Windows. AES-GCM sous une clé machine aléatoire, créée au premier usage dans
// un fichier du profil (lisible par son seul propriétaire) ; l'entropie entre dans l'authentification.
// Une donnée qu'elle n'a pas chiffrée, ou lue avec une autre entropie, est refusée (CryptographicException).
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int TailleNonce = 12;
    private const int TailleTag = 16;

    private static readonly string CheminCle = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "dpapi-doublure", "cle-machine");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var resultat = new byte[TailleNonce + TailleTag + userData.Length];
        var nonce = resultat.AsSpan(0, TailleNonce);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Cle(), TailleTag);
        aes.Encrypt(nonce, userData, resultat.AsSpan(TailleNonce + TailleTag), resultat.AsSpan(TailleNonce, TailleTag), optionalEntropy);
        return resultat;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < TailleNonce + TailleTag)
            throw new CryptographicException("donnée protégée trop courte");
        var clair = new byte[encryptedData.Length - TailleNonce - TailleTag];
        using var aes = new AesGcm(Cle(), TailleTag);
        aes.Decrypt(encryptedData.AsSpan(0, TailleNonce), encryptedData.AsSpan(TailleNonce + TailleTag),
            encryptedData.AsSpan(TailleNonce, TailleTag), clair, optionalEntropy);
        return clair;
    }

    private static byte[] Cle()
    {
        if (File.Exists(CheminCle))
            return File.ReadAllBytes(CheminCle);
        Directory.CreateDirectory(Path.GetDirectoryName(CheminCle)!);
        var cle = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var fichier = new FileStream(CheminCle, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            fichier.Write(cle);
            return cle;
        }
        catch (IOException) when (File.Exists(CheminCle))
        {
            // Créée entre-temps par un autre processus : c'est la sienne qui vaut.
            return File.ReadAllBytes(CheminCle);
        }
    }
}
