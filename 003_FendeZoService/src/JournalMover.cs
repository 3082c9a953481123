using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>Journal texte d'exploitation : une ligne horodatée par étape, écrite par les processus
/// et par le mover lui-même. Les écritures passent par une file qu'un fil écrit en lot (jamais sur
/// le chemin d'une copie) ; la file est bornée pour qu'une panne du disque ne puisse pas saturer la
/// mémoire. Un jour = un fichier (fendezo-AAAA-MM-JJ.log). Le nettoyage,
/// par âge, ne traite que ces fichiers.</summary>
internal sealed class JournalMover
{
    /// <summary>Nombre de lignes conservées en mémoire, sans relire les fichiers.</summary>
    private const int LignesEnMemoire = 2000;

    private readonly ConcurrentQueue<LigneJournal> _file = new();

    /// <summary>Borne dure de la file : au-delà, les lignes sont perdues mais on les
    /// compte — pas de mémoire sans fond si le disque ne suit pas.</summary>
    private const int LignesMaxEnAttente = 50_000;

    private int _enAttente;
    private long _perdues;
    private readonly LinkedList<LigneJournal> _recentes = new();
    private readonly LinkedList<LigneJournal> _erreurs = new();
    private readonly object _verrouRecentes = new();
    private readonly object _verrouEcriture = new();

    /// <summary>Erreurs qu'on garde à part : ne jamais les perdre quand les lignes « info » affluent,
    /// mais bornées en mémoire — les fichiers journaux gardent la trace.</summary>
    private const int ErreursMax = 500;
    private long _numero;
    private Thread? _fil;
    private volatile bool _arret;
    private DateTime _dernierNettoyage = DateTime.MinValue;

    /// <summary>Durée de conservation des fichiers du journal. Configurée ; 90 jours par défaut.</summary>
    public int JoursConservation { get; set; } = 90;

    /// <summary>Période d'écriture en lot : les lignes arrivent au disque quelques centaines de
    /// millisecondes après leur émission.</summary>
    private static readonly TimeSpan Periode = TimeSpan.FromMilliseconds(250);

    public void Demarrer()
    {
        if (_fil != null) return;
        _fil = new Thread(Boucle) { IsBackground = true, Name = "Journal-Ecriture", Priority = ThreadPriority.BelowNormal };
        _fil.Start();
    }

    public void Arreter()
    {
        _arret = true;
        // The writer thread gets up to two seconds to finish; the final flush then writes whatever
        // is still queued.
        _fil?.Join(TimeSpan.FromSeconds(2));
        Vider();
    }

    public void Info(string process, string processId, string texte) => Ecrire(process, processId, texte, "info");
    public void Alerte(string process, string processId, string texte) => Ecrire(process, processId, texte, "alerte");
    public void Erreur(string process, string processId, string texte) => Ecrire(process, processId, texte, "erreur");

    /// <summary>Raccourci pour les messages du mover lui-même.</summary>
    public void Mover(string texte, string niveau = "info") => Ecrire("Mover", string.Empty, texte, niveau);

    public void Ecrire(string process, string processId, string texte, string niveau)
    {
        // Any failure while logging is swallowed so a caller's copy is never interrupted by the
        // journal.
        try
        {
            var ligne = new LigneJournal
            {
                Heure = DateTime.Now,
                Process = process,
                ProcessId = processId,
                Texte = texte,
                Niveau = niveau,
            };
            // The in-memory history and error list are filled even when the queue is full, so
            // recent lines stay visible without reading files.
            lock (_verrouRecentes)
            {
                // Numbered under the lock, so the in-memory lists stay in number order.
                ligne.Numero = ++_numero;
                _recentes.AddLast(ligne);
                while (_recentes.Count > LignesEnMemoire)
                    _recentes.RemoveFirst();
                // Only the exact level "erreur" goes to the error list; any other text, including
                // "alerte", does not.
                if (niveau == "erreur")
                {
                    _erreurs.AddLast(ligne);
                    // Oldest errors are dropped first once 500 are held; the daily files keep
                    // them.
                    while (_erreurs.Count > ErreursMax)
                        _erreurs.RemoveFirst();
                }
            }
            // The counter is reserved before enqueueing so concurrent writers cannot overshoot the
            // 50,000 bound; a refused line gives its slot back and is only counted as lost.
            if (Interlocked.Increment(ref _enAttente) > LignesMaxEnAttente)
            {
                Interlocked.Decrement(ref _enAttente);
                Interlocked.Increment(ref _perdues);
                return;
            }
            _file.Enqueue(ligne);
        }
        catch
        {
        }
    }

    /// <summary>Toutes les lignes strictement postérieures à un numéro ; 0 = les plus récentes en
    /// mémoire. Bornée à une réponse.</summary>
    public List<LigneJournal> Depuis(long numero)
    {
        lock (_verrouRecentes)
        {
            // With 0 or less, at most the last 200 lines are returned; with 2,000 held, lines
            // 1,801 to 2,000 by position.
            if (numero <= 0)
                return _recentes.Skip(Math.Max(0, _recentes.Count - 200)).ToList();
            var lignes = _recentes.Where(l => l.Numero > numero).ToList();
            // A reply is capped at 500 lines (the error bound reused), keeping the newest: 700
            // matches give the last 500.
            return lignes.Count > ErreursMax ? lignes.GetRange(lignes.Count - ErreursMax, ErreursMax) : lignes;
        }
    }

    /// <summary>Toutes les erreurs conservées, de la plus récente à la plus ancienne.</summary>
    public List<LigneJournal> Erreurs()
    {
        lock (_verrouRecentes)
            return _erreurs.Reverse().ToList();
    }

    /// <summary>Nombre d'erreurs conservées et dernière erreur.</summary>
    public (int total, LigneJournal? derniere) EtatErreurs()
    {
        lock (_verrouRecentes)
            return (_erreurs.Count, _erreurs.Last?.Value);
    }

    /// <summary>Retire les erreurs vues (numéro ≤ jusqua) ; les plus récentes restent.</summary>
    public int EffacerErreurs(long jusqua)
    {
        lock (_verrouRecentes)
        {
            int retirees = 0;
            // Errors are in increasing number order, so stopping at the first number above the
            // bound removes exactly those at or below it.
            while (_erreurs.First is { } n && n.Value.Numero <= jusqua)
            {
                _erreurs.RemoveFirst();
                retirees++;
            }
            return retirees;
        }
    }

    private void Boucle()
    {
        while (!_arret)
        {
            Thread.Sleep(Periode);
            Vider();
            // Cleanup runs at most once an hour; the MinValue start makes the first pass run on
            // the first loop.
            if (DateTime.Now - _dernierNettoyage > TimeSpan.FromHours(1))
            {
                _dernierNettoyage = DateTime.Now;
                Nettoyer();
            }
        }
    }

    /// <summary>Vide la file vers les fichiers du jour ; ne bloque jamais : si une vidange est déjà
    /// en cours, les lignes attendent le tour suivant (elles sont en mémoire).</summary>
    private void Vider()
    {
        // A flush already under way makes this call return at once; queued lines wait for the next
        // pass instead of blocking the caller.
        if (!Monitor.TryEnter(_verrouEcriture))
            return;
        try
        {
            var parJour = new SortedDictionary<DateTime, StringBuilder>();
            while (_file.TryDequeue(out var ligne))
            {
                // Each dequeue releases one slot of the bound, so writers can enqueue again during
                // the flush.
                Interlocked.Decrement(ref _enAttente);
                // Lines are grouped by their own date, so lines queued just before midnight go to
                // the previous day's file.
                if (!parJour.TryGetValue(ligne.Heure.Date, out var bloc))
                    parJour[ligne.Heure.Date] = bloc = new StringBuilder();
                bloc.Append(Formater(ligne)).Append(Environment.NewLine);
            }
            // Bilan des lignes perdues faute de place dans la file.
            var perdues = Interlocked.Exchange(ref _perdues, 0);
            if (perdues > 0)
            {
                if (!parJour.TryGetValue(DateTime.Now.Date, out var b))
                    parJour[DateTime.Now.Date] = b = new StringBuilder();
                b.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  [Mover]  JOURNAL : {perdues} ligne(s) perdue(s), file pleine.")
                    .Append(Environment.NewLine);
            }
            // Nothing queued and nothing lost: no directory or file is touched.
            if (parJour.Count == 0)
                return;
            Directory.CreateDirectory(Dossiers.Journaux);
            foreach (var (jour, bloc) in parJour)
                File.AppendAllText(Chemin(jour), bloc.ToString(), Encoding.UTF8);
        }
        catch
        {
            // Journal illisible : on ne fait pas tomber le mover.
        }
        finally
        {
            Monitor.Exit(_verrouEcriture);
        }
    }

    private static string Formater(LigneJournal l)
    {
        var niveau = l.Niveau switch { "erreur" => "ERREUR — ", "alerte" => "ALERTE — ", _ => string.Empty };
        return $"{l.Heure:yyyy-MM-dd HH:mm:ss.fff}  [{l.Process}]  {niveau}{l.Texte}";
    }

    private static string Chemin(DateTime jour) => Path.Combine(Dossiers.Journaux, $"fendezo-{jour:yyyy-MM-dd}.log");

    /// <summary>Supprime les fichiers plus anciens que la conservation configurée — par le nom
    /// (la date du fichier), jamais par la date de modification du fichier.</summary>
    private void Nettoyer()
    {
        try
        {
            // A retention of zero or less is treated as one day, so today's file is never deleted.
            var jours = Math.Max(1, JoursConservation);
            // With 90 days kept on the 100th day of a year, files dated before day 10 are removed.
            var limite = DateTime.Now.Date.AddDays(-jours);
            foreach (var fichier in Directory.EnumerateFiles(Dossiers.Journaux, "fendezo-*.log"))
            {
                var nom = Path.GetFileNameWithoutExtension(fichier);
                // fendezo-AAAA-MM-JJ : on lit la date en queue de chaîne.
                if (nom.Length >= 10
                    && DateTime.TryParseExact(nom[^10..], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var jour)
                    && jour < limite)
                {
                    // A file still open or locked is skipped and retried at the next hourly pass.
                    try { File.Delete(fichier); } catch { }
                }
            }
        }
        catch
        {
        }
    }
}
