/*
 * Keeps, for each process, the list of files written to its destinations, loaded from a JSON file
 * under Dossiers.Copies when constructed and rewritten after every change. All list access goes
 * through one lock, and Enregistrer is only called while that lock is held. Paths compare
 * case-insensitively, so Ajouter leaves at most one entry per path. An unreadable inventory is
 * renamed aside and the registry starts empty, with RegistreIllisible set.
 */
using System.ServiceProcess;
using System.Text.Json;
using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>Un fichier déposé dans une destination, et comment il y est arrivé.</summary>
internal sealed class FichierCopie
{
    public string Nom { get; set; } = string.Empty;
    public string Chemin { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public long Taille { get; set; }
    public DateTime DateCopie { get; set; }
}

/// <summary>
/// Ce que FendeZo a déjà écrit dans les destinations d'un process, conservé dans un
/// fichier JSON par process.
/// </summary>
internal sealed class RegistreCopies
{
    private readonly string _chemin;
    private readonly List<FichierCopie> _fichiers = new();
    private readonly object _verrou = new();

    public RegistreCopies(string processId)
    {
        // The process id is used as-is for the file name.
        _chemin = Path.Combine(Dossiers.Copies, processId + ".json");
        try
        {
            if (File.Exists(_chemin))
            {
                List<FichierCopie>? charge = JsonSerializer.Deserialize<List<FichierCopie>>(
                    File.ReadAllText(_chemin), JsonMover.OptionsFichier);
                if (charge is not null)
                    _fichiers.AddRange(charge.Where(f => !string.IsNullOrWhiteSpace(f.Chemin)));
            }
        }
        catch
        {
            // Inventaire illisible : on le met de côté sous un autre nom et on repart d'un registre vide.
            try { File.Move(_chemin, _chemin + ".illisible-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); }
            catch { /* renommage impossible : on continue */ }
            // The flag is set even when the rename failed.
            RegistreIllisible = true;
        }
    }

    /// <summary>
    /// Vrai quand l'inventaire s'est trouvé sur le disque mais illisible au démarrage.
    /// </summary>
    public bool RegistreIllisible { get; }

    public List<FichierCopie> Tous()
    {
        // Returns a copy, so callers can enumerate it without holding the lock.
        lock (_verrou) return _fichiers.ToList();
    }

    public long TailleTotale()
    {
        lock (_verrou) return _fichiers.Sum(f => f.Taille);
    }

    public void Ajouter(FichierCopie fichier)
    {
        lock (_verrou)
        {
            // Replaces any entry at the same path, so copying the same file again counts only once
            // in TailleTotale.
            _fichiers.RemoveAll(f => string.Equals(f.Chemin, fichier.Chemin, StringComparison.OrdinalIgnoreCase));
            _fichiers.Add(fichier);
            Enregistrer();
        }
    }

    /// <summary>
    /// Retire une copie de l'inventaire.
    /// </summary>
    public void Retirer(string chemin)
    {
        lock (_verrou)
        {
            // The file is rewritten only when at least one entry was actually removed.
            if (_fichiers.RemoveAll(f => string.Equals(f.Chemin, chemin, StringComparison.OrdinalIgnoreCase)) > 0)
                Enregistrer();
        }
    }

    /// <summary>
    /// Retire de l'inventaire les copies dont le fichier a disparu hors de FendeZo.
    /// Un dossier absent (lecteur réseau débranché) est sauté : l'absence n'y signifie pas l'effacement.
    /// </summary>
    public List<FichierCopie> RetirerDisparus()
    {
        List<FichierCopie> instantane;
        // A snapshot is taken so the disk checks below run outside the lock.
        lock (_verrou) instantane = _fichiers.ToList();

        List<FichierCopie> disparus = new();
        Dictionary<string, bool> disponibilite = new(StringComparer.OrdinalIgnoreCase);
        foreach (FichierCopie f in instantane)
        {
            string dossier = Path.GetDirectoryName(f.Chemin) ?? string.Empty;
            // Folder presence is cached per folder, so three files in one folder cost a single
            // Directory.Exists call. An empty folder name counts as absent, so that entry is kept.
            if (!disponibilite.TryGetValue(dossier, out bool present))
                disponibilite[dossier] = present = dossier.Length > 0 && Directory.Exists(dossier);
            // Only a missing file inside a present folder counts as gone.
            if (present && !File.Exists(f.Chemin))
                disparus.Add(f);
        }
        if (disparus.Count == 0)
            return disparus;

        lock (_verrou)
        {
            // The entry itself is removed: a copy added again at the same path meanwhile stays.
            foreach (FichierCopie f in disparus)
                _fichiers.Remove(f);
            Enregistrer();
        }
        return disparus;
    }

    /// <summary>
    /// Met le fichier d'inventaire de côté, renommé avec un horodatage.
    /// </summary>
    public void Archiver()
    {
        lock (_verrou)
        {
            try
            {
                if (File.Exists(_chemin))
                    File.Move(_chemin, _chemin + ".supprime-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            }
            catch { /* déjà retiré, sans doute */ }
        }
    }

    private void Enregistrer()
    {
        try
        {
            // The folder is recreated in case it has been removed since startup.
            Directory.CreateDirectory(Dossiers.Copies);
            // The JSON goes to a side file first and is then moved over the inventory, so an
            // interrupted write never leaves a half-written file at _chemin.
            string temporaire = _chemin + ".ecriture";
            File.WriteAllText(temporaire, JsonSerializer.Serialize(_fichiers, JsonMover.OptionsFichier));
            File.Move(temporaire, _chemin, overwrite: true);
        }
        catch
        {
            // Un inventaire non écrit n'interrompt pas le transfert.
        }
    }
}
