using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>Un fichier trouve : TOUS les doublons sont gardés, un par copie trouvée.</summary>
internal sealed record FichierTrouve(string Chemin, AccesRepertoire Source, int Profondeur, long Taille);

/// <summary>Ramène le resultat de la recherche : les copies trouvées et les erreurs rencontrées.</summary>
internal sealed class ResultatRecherche
{
    /// <summary>Nom de fichier recherché → copies trouvées (dans n'importe quel sous-dossier sous les sources racines, à concurrence de <c>ProfondeurMax</c> dossiers).</summary>
    public Dictionary<string, List<FichierTrouve>> Trouves { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> Erreurs { get; } = new();
}

/// <summary>
/// Recherche en parcours borné à partir des sources racines, fondée sur <see cref="IStockage"/> pour que locaux,
/// SMB et S3 passent par le même code. Une source qui ne s'ouvre pas ou un dossier illisible est remonté en erreur
/// (au plus <c>ErreursMax</c> pour les dossiers), sans arrêter la recherche.
/// </summary>
internal static class ChercheurSources
{
    private const int ErreursMax = 20;

    public static async Task<ResultatRecherche> ChercherAsync(IReadOnlyList<AccesRepertoire> sources,
                                                               int profondeurMax, IReadOnlySet<string> noms,
                                                               CancellationToken jeton)
    {
        var resultat = new ResultatRecherche();
        // An empty name set returns at once, without opening any source.
        if (noms.Count == 0) return resultat;
        // A negative depth is treated as zero, so only the root folder of each source is listed.
        profondeurMax = Math.Max(0, profondeurMax);

        foreach (AccesRepertoire source in sources)
        {
            jeton.ThrowIfCancellationRequested();
            IStockage stockage;
            try
            {
                stockage = await FabriqueStockage.OuvrirAsync(source, FabriqueStockage.MotDePasse(source), jeton);
            }
            catch (Exception e) when (e is not OperationCanceledException || !jeton.IsCancellationRequested)
            {
                resultat.Erreurs.Add($"source {source.Description()} : {e.Message}");
                continue;
            }
            using (stockage)
            {
                var frontiere = new List<string> { stockage.Racine };
                // Breadth-first: each pass lists one level, so depth 0 is the root and depth
                // profondeurMax is the last level listed.
                for (int profondeur = 0; profondeur <= profondeurMax && frontiere.Count > 0; profondeur++)
                {
                    var suivant = new List<string>();
                    foreach (string dossier in frontiere)
                    {
                        jeton.ThrowIfCancellationRequested();
                        IReadOnlyList<ElementStockage> elements;
                        try
                        {
                            elements = await stockage.ListerAsync(dossier, jeton);
                        }
                        catch (Exception e) when (e is not OperationCanceledException || !jeton.IsCancellationRequested)
                        {
                            // Folder errors are capped at 20 in total for the result, but source
                            // errors are always added, so the list can exceed 20.
                            if (resultat.Erreurs.Count < ErreursMax)
                                resultat.Erreurs.Add($"source {source.Description()}, dossier {dossier} : {e.Message}");
                            continue;
                        }
                        foreach (ElementStockage e in elements)
                        {
                            // Folders at the last level are not queued, which keeps the listing
                            // within the depth bound.
                            if (e.EstDossier) { if (profondeur < profondeurMax) suivant.Add(e.Chemin); }
                            else if (noms.Contains(e.Nom))
                            {
                                if (!resultat.Trouves.TryGetValue(e.Nom, out List<FichierTrouve>? liste))
                                    resultat.Trouves[e.Nom] = liste = new List<FichierTrouve>();
                                // Every copy is appended, so the same name found in several
                                // folders or sources gives several entries, kept in listing order.
                                liste.Add(new FichierTrouve(e.Chemin, source, profondeur, e.Taille));
                            }
                        }
                    }
                    frontiere = suivant;
                }
            }
        }
        return resultat;
    }
}
