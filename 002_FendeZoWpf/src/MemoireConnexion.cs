using System.IO;
using System.Text.Json;
using FendeZo.Commun;

namespace FendeZo.Wpf;

/// <summary>
/// Où se connecter, gardé dans le profil de l'utilisateur.
/// </summary>
public sealed class MemoireConnexion
{
    public string Adresse { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 8092;

    /// <summary>
    /// La vue ouverte en dernier.
    /// </summary>
    public string Vue { get; set; } = "cartes";

    public bool Notifications { get; set; } = true;

    /// <summary>
    /// L'explication sur le rangement a déjà été montrée.
    /// </summary>
    public bool RangementExplique { get; set; }

    /// <summary>
    /// Kept in the roaming application data folder of the current user, in a FendeZo subfolder.
    /// </summary>
    static string Chemin => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FendeZo", "connexion.json");

    public static MemoireConnexion Charger()
    {
        try
        {
            if (File.Exists(Chemin))
                return JsonSerializer.Deserialize<MemoireConnexion>(File.ReadAllText(Chemin), JsonMover.OptionsFichier)
                       ?? new MemoireConnexion();
        }
        catch { }
        return new MemoireConnexion();
    }

    public void Enregistrer()
    {
        // The folder may not exist on the first save; IO errors are left to the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(Chemin)!);
        File.WriteAllText(Chemin, JsonSerializer.Serialize(this, JsonMover.OptionsFichier));
    }
}
