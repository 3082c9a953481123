/*
 * Answers a browse request for one path, either with the root view (ready local drives plus
 * servers found by NetServerEnum), with a server's disk shares, or with a folder's subfolders and
 * file count. Parcourir normalises the path and picks the branch. Server and folder listings run
 * through AccesSmb.AvecIdentifiants, which is given a test AccesRepertoire and a delegate; the
 * root view is built directly. Every branch returns a ReponseParcourir. Its Parent field drives
 * navigation upward: null at the root, empty (meaning back to the root) from a server, and the
 * server itself from a share root.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>
/// Lecture des serveurs, partages et dossiers du réseau local, sous le compte
/// du Service. Windows n'annonce pas les serveurs d'autres systèmes sur un
/// réseau de travail : \\poste, \\nas ou une adresse IP se tapent donc dans la
/// barre d'adresse, et les partages sont lus à la demande.
/// </summary>
internal static class ParcoursReseau
{
    /// <summary>
    /// Shared by both folder and file enumerations: hidden and system entries are skipped,
    /// unreadable entries are ignored instead of throwing, and only one level is read.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
    };

    private const int TailleMaxPreferee = -1; // MAX_PREFERRED_LENGTH
    private const uint TousTypes = 0xFFFFFFFF;
    private const uint PartageDisque = 0;

    /// <summary>
    /// Sequential Unicode layout so PtrToStructure reads each native entry in field order;
    /// Marshal.SizeOf of this struct is also the stride between entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SERVER_INFO_100
    {
        public int sv100_platform_id;
        public string sv100_name;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHARE_INFO_1
    {
        public string shi1_netname;
        public uint shi1_type;
        public string? shi1_remark;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetServerEnum(string? serveur, int niveau, out IntPtr tampon,
        int tailleMax, out int lus, out int total, uint types, string? domaine, IntPtr reprise);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetShareEnum(string? serveur, int niveau, out IntPtr tampon,
        int tailleMax, out int lus, out int total, ref int reprise);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr tampon);

    public static ReponseParcourir Parcourir(AccesRepertoire acces, string? motDePasse, string? chemin)
    {
        // Forward slashes become backslashes, so "//nas/docs" is handled as \\nas\docs.
        chemin = (chemin ?? string.Empty).Trim().Replace('/', '\\');
        if (chemin.Length == 0)
        {
            return Racine();
        }

        // A bare drive such as "C:" becomes "C:\", so the drive root is listed rather than a
        // drive-relative path.
        if (chemin.Length == 2 && chemin[1] == ':')
        {
            chemin += @"\";
        }

        // Only the path and Identifiant are copied from the caller's AccesRepertoire, so the
        // credentials apply to the path being browsed.
        var test = new AccesRepertoire { Chemin = chemin, Identifiant = acces.Identifiant };
        if (EstServeurSeul(chemin))
        {
            return AccesSmb.AvecIdentifiants(test, motDePasse, () => Partages(chemin));
        }

        return AccesSmb.AvecIdentifiants(test, motDePasse, () => ListerDossiers(chemin));
    }

    /// <summary>\\poste seul, sans partage : on lit ses partages.</summary>
    private static bool EstServeurSeul(string chemin)
    {
        // Example: "\\poste\" trims to "poste", which splits into 1 segment, so it is a server
        // alone; "\\nas\docs" gives 2 segments and falls to EstRacinePartage.
        return chemin.StartsWith(@"\\", StringComparison.Ordinal)
               && chemin.TrimStart('\\').TrimEnd('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Length == 1;
    }

    /// <summary>\\serveur\partage : on remonte au serveur, limite du réseau.</summary>
    private static bool EstRacinePartage(string chemin)
    {
        return chemin.StartsWith(@"\\", StringComparison.Ordinal)
               && chemin.TrimStart('\\').TrimEnd('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Length == 2;
    }

    private static ReponseParcourir Racine()
    {
        var reponse = new ReponseParcourir { Ok = true, Chemin = string.Empty, Parent = null };
        // Each drive sits in its own try block, so a drive that throws while its label or sizes
        // are read is dropped without losing the others.
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady)
                {
                    continue;
                }

                var nom = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                    ? drive.Name
                    : $"{drive.Name} ({drive.VolumeLabel})";
                reponse.Elements.Add(new ElementParcouru
                {
                    Nom = nom,
                    Chemin = drive.RootDirectory.FullName,
                    Genre = "lecteur",
                    Detail = $"{Format.Taille(drive.AvailableFreeSpace)} libres sur {Format.Taille(drive.TotalSize)}"
                });
            }
            catch
            {
            }
        }

        var serveurs = Serveurs();
        foreach (var serveur in serveurs)
        {
            reponse.Elements.Add(new ElementParcouru
            {
                Nom = @"\\" + serveur,
                Chemin = @"\\" + serveur,
                Genre = "serveur",
                Detail = "serveur"
            });
        }

        // The message depends only on the server count, whatever drives were found.
        reponse.Message = serveurs.Count == 0
            ? @"Aucun serveur annoncé sur le réseau : tapez \\serveur (ou son adresse IP) dans la barre d'adresse."
            : @"Lecteurs du service et serveurs annoncés. Un serveur absent se tape dans la barre d'adresse.";
        return reponse;
    }

    private static ReponseParcourir Partages(string chemin)
    {
        var serveur = chemin.TrimStart('\\').TrimEnd('\\');
        // Parent is empty, so going up from a server asks Parcourir for the empty path, which
        // returns the root view.
        var reponse = new ReponseParcourir { Ok = true, Chemin = @"\\" + serveur, Parent = string.Empty };
        var noms = ListerPartages(serveur, out var code);
        if (code != 0)
        {
            reponse.Ok = false;
            // Win32Exception turns the NetShareEnum return code into the system's message text,
            // and the raw code is shown beside it.
            reponse.Message = $@"Partages de \\{serveur} illisibles : {new Win32Exception(code).Message} (code {code}).";
            return reponse;
        }

        foreach (var nom in noms)
        {
            reponse.Elements.Add(new ElementParcouru
            {
                Nom = nom,
                Chemin = @"\\" + serveur + @"\" + nom,
                Genre = "partage",
                Detail = "partage"
            });
        }

        if (reponse.Elements.Count == 0)
        {
            reponse.Message = "Aucun partage visible avec ce compte.";
        }

        return reponse;
    }

    private static ReponseParcourir ListerDossiers(string chemin)
    {
        string parent;
        // For "\\nas\docs" the parent is "\\nas"; deeper paths such as "\\nas\docs\photos" go
        // through Path.GetDirectoryName and give "\\nas\docs".
        if (EstRacinePartage(chemin))
        {
            // \\serveur\partage ne remonte pas au réseau : le serveur est la
            // limite haute atteignable.
            parent = @"\\" + chemin.TrimStart('\\').Split('\\')[0];
        }
        else
        {
            parent = Path.GetDirectoryName(chemin.TrimEnd('\\')) ?? string.Empty;
        }

        var reponse = new ReponseParcourir { Ok = true, Chemin = chemin, Parent = parent };
        if (!Directory.Exists(chemin))
        {
            reponse.Ok = false;
            reponse.Message = "Dossier introuvable ou inaccessible avec ce compte.";
            return reponse;
        }

        var dossier = new DirectoryInfo(chemin);
        foreach (var sous in dossier.EnumerateDirectories("*", Options).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Reparse points (junctions, symbolic links) are left out of the list.
            if ((sous.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }

            reponse.Elements.Add(new ElementParcouru { Nom = sous.Name, Chemin = sous.FullName, Genre = "dossier" });
        }

        // Counting stops at 100 000 files, so a very large folder reports that number instead of
        // its true count.
        reponse.NombreFichiers = dossier.EnumerateFiles("*", Options).Take(100_000).Count();
        return reponse;
    }

    /// <summary>Serveurs annoncés sur le réseau, sous le compte du Service.
    /// Un réseau de travail n'annonce rien : la liste peut être vide et le
    /// paramètre réseau non activé peut figer l'énumération, d'où le délai.</summary>
    private static List<string> Serveurs()
    {
        // The native call runs on a pool task so the wait below can bound it.
        var tache = Task.Run(() =>
        {
            var noms = new List<string>();
            int code = NetServerEnum(null, 100, out var tampon, TailleMaxPreferee, out var lus, out _,
                TousTypes, null, IntPtr.Zero);
            try
            {
                // Only returns 0 and 234 are accepted; any other code or a null buffer gives an
                // empty list, while the finally block still frees any buffer that was returned.
                if ((code != 0 && code != 234) || tampon == IntPtr.Zero)
                {
                    return noms;
                }

                int taille = Marshal.SizeOf<SERVER_INFO_100>();
                for (int i = 0; i < lus; i++)
                {
                    // Entries are read one after another, starting at the buffer and stepping by
                    // the struct size, up to the count the call reports as read.
                    var info = Marshal.PtrToStructure<SERVER_INFO_100>(tampon + i * taille);
                    if (!string.IsNullOrWhiteSpace(info.sv100_name))
                    {
                        noms.Add(info.sv100_name);
                    }
                }
            }
            finally
            {
                if (tampon != IntPtr.Zero)
                {
                    NetApiBufferFree(tampon);
                }
            }

            return noms.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        });
        // After 5 seconds an empty list is returned. The task is not cancelled: it keeps running,
        // and its result is thrown away.
        return tache.Wait(TimeSpan.FromSeconds(5)) ? tache.Result : new List<string>();
    }

    private static List<string> ListerPartages(string serveur, out int code)
    {
        var noms = new List<string>();
        // Only one NetShareEnum call is made, and the resume value it returns is not used again.
        int reprise = 0;
        code = NetShareEnum(serveur, 1, out var tampon, TailleMaxPreferee, out var lus, out _, ref reprise);
        try
        {
            if (code != 0 || tampon == IntPtr.Zero)
            {
                return noms;
            }

            int taille = Marshal.SizeOf<SHARE_INFO_1>();
            for (int i = 0; i < lus; i++)
            {
                var info = Marshal.PtrToStructure<SHARE_INFO_1>(tampon + i * taille);
                // A share is kept only if the low byte of its type equals PartageDisque and its
                // name is not blank; names ending in '$' are skipped.
                if ((info.shi1_type & 0xFF) != PartageDisque || string.IsNullOrWhiteSpace(info.shi1_netname)
                    || info.shi1_netname.EndsWith('$'))
                {
                    continue;
                }

                noms.Add(info.shi1_netname);
            }
        }
        finally
        {
            // The buffer is freed whether the code failed or the entries were read, but only when
            // the call returned a non-null pointer.
            if (tampon != IntPtr.Zero)
            {
                NetApiBufferFree(tampon);
            }
        }

        return noms.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
