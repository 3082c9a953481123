using System;
using System.Collections.Generic;

namespace FendeZo.Service;

/// <summary>Une ligne d'une playlist : rang, état, titre, média, départ prévu et présence du média.</summary>
internal sealed record LignePlaylist(int Rang, string Etat, string Titre, string Media, DateTime? DepartPrevu,
                                     bool? MediaPresent = null, string? MediaPath = null);

/// <summary>Résultat de la lecture d'une playlist ; <c>AvecPresence</c> vaut null quand la présence des médias est inconnue.</summary>
internal sealed record PlaylistLue(List<LignePlaylist> Lignes, bool? AvecPresence);

/// <summary>Répertoire PlayOut : chemin et nom.</summary>
internal sealed record RepertoirePlayOut(string Chemin, string Nom);

/// <summary>Réponse du ping de PlayOut.</summary>
internal sealed record ReponsePingPlayOut(int Statut, string TexteStatut, string? Version, string? Machine);
