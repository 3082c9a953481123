using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>Réglages d'accès au pilotage, conservés à part dans pilotage.json.</summary>
internal sealed class AccesPilotage
{
    public int Port { get; set; } = 8092;
}

/// <summary>Lecture et écriture de la configuration. L'écriture est atomique : le fichier écrit en
/// entier puis renommé (le renommage est atomique côté système de fichiers), pour qu'un redémarrage
/// pendant l'écriture ne laisse jamais un fichier tronqué.</summary>
internal static class MagasinConfig
{
    public static string Chemin => Path.Combine(Dossiers.Config, "config.json");
    public static string CheminPilotage => Path.Combine(Dossiers.Config, "pilotage.json");

    public static AccesPilotage ChargerPilotage()
    {
        if (!File.Exists(CheminPilotage))
            return new AccesPilotage();
        try
        {
            return JsonSerializer.Deserialize<AccesPilotage>(File.ReadAllText(CheminPilotage), JsonMover.OptionsFichier) ?? new AccesPilotage();
        }
        catch (JsonException exception)
        {
            // Only JSON errors are rewrapped with the file path; I/O errors pass through
            // unchanged.
            throw new InvalidDataException("Fichier de pilotage illisible (" + CheminPilotage + ") : " + exception.Message, exception);
        }
    }

    public static void EnregistrerPilotage(AccesPilotage acces)
    {
        Directory.CreateDirectory(Dossiers.Config);
        var chemin = CheminPilotage + ".ecriture";
        File.WriteAllText(chemin, JsonSerializer.Serialize(acces, JsonMover.OptionsFichier));
        // Written in full to a side file, then renamed over the target, so a crash never leaves
        // pilotage.json half written.
        File.Move(chemin, CheminPilotage, overwrite: true);
    }

    public static ConfigMover Charger()
    {
        if (!File.Exists(Chemin))
            return new ConfigMover();
        // Read before the try, so a read failure surfaces as an I/O error, not as unreadable
        // configuration.
        var json = File.ReadAllText(Chemin);
        try
        {
            var config = JsonSerializer.Deserialize<ConfigMover>(json, JsonMover.OptionsFichier) ?? throw new InvalidDataException("fichier vide");
            // A missing process list becomes empty so callers can iterate without a null check.
            config.Process ??= [];
            foreach (var processus in config.Process)
            {
                Normaliser(processus);
                // Débit non fini ou nul : pas de limite ; sinon borné entre 1 et 10 000 Mo/s.
                processus.DebitMaxMoParSeconde = double.IsFinite(processus.DebitMaxMoParSeconde) && processus.DebitMaxMoParSeconde > 0
                    ? Math.Clamp(processus.DebitMaxMoParSeconde, LimitesDebit.Min, LimitesDebit.Max)
                    : 0;
            }
            return config;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Configuration illisible (" + Chemin + ") : " + exception.Message, exception);
        }
    }

    public static void Enregistrer(ConfigMover config)
    {
        Directory.CreateDirectory(Dossiers.Config);
        var json = JsonSerializer.Serialize(config, JsonMover.OptionsFichier);
        var temporaire = Chemin + ".ecriture";
        File.WriteAllText(temporaire, json);
        // Version précédente conservée avant le renommage.
        if (File.Exists(Chemin))
        {
            try { File.Copy(Chemin, Chemin + ".precedent", overwrite: true); } catch { }
        }
        File.Move(temporaire, Chemin, overwrite: true);
    }

    /// <summary>Complète les réglages lus : les valeurs absentes sont remplacées par des listes ou
    /// chaînes vides (ou une valeur par défaut), et les identifiants manquants sont créés.</summary>
    public static void Normaliser(ReglagesProcess p)
    {
        p.Sources ??= [];
        p.RepertoiresVideo ??= [];
        p.Destination ??= new AccesRepertoire();
        p.Nom ??= string.Empty;
        p.PlayOutAdresse ??= string.Empty;
        p.Verification ??= "taille";
        // A blank id is replaced once; after the next save it stays stable across loads.
        if (string.IsNullOrWhiteSpace(p.Id))
            p.Id = Guid.NewGuid().ToString("N");
        // Sources, video folders and destination are normalised the same way, each getting its own
        // id if blank.
        foreach (var acces in p.Sources.Concat(p.RepertoiresVideo).Append(p.Destination))
        {
            acces.Chemin ??= string.Empty;
            acces.Identifiant ??= string.Empty;
            // The type is trimmed and lowercased so "SMB " and "smb" compare equal; blank means
            // "smb".
            acces.Type = string.IsNullOrWhiteSpace(acces.Type) ? "smb" : acces.Type.Trim().ToLowerInvariant();
            acces.Serveur ??= string.Empty;
            acces.Region ??= string.Empty;
            acces.Compartiment ??= string.Empty;
            acces.ClePrivee ??= string.Empty;
            // Identifiant stable : créé une fois, conservé ensuite.
            if (string.IsNullOrWhiteSpace(acces.Id))
                acces.Id = Guid.NewGuid().ToString("N");
        }
    }
}
