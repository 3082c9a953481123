using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using FendeZo.Commun;
using DrawingIcon = System.Drawing.Icon;
using MessageBox = System.Windows.MessageBox;

namespace FendeZo.Wpf;

/// <summary>
/// Le client WPF du service : la fenêtre lit l'état du Mover et lui envoie des ordres.
/// Elle ne copie rien elle-même. Fermer la fenêtre ne touche donc pas aux copies,
/// puisque celles-ci sont faites par le service. Double-cliquer une tuile ouvre ses
/// réglages, comme « Paramètres ».
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Nombre de lignes du journal gardées à l'affichage.</summary>
    private const int LignesJournalMax = 3000;

    /// <summary>Le bandeau ne liste que les six premiers fichiers ; le reste est dans le journal.</summary>
    private const int AlertesAffichees = 6;

    private MemoireConnexion _memoire = new();
    private ClientService? _client;
    private readonly DispatcherTimer _minuterie = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _lectureEnCours;

    /// <summary>Pas de relecture de l'état pendant qu'une carte est glissée.</summary>
    private bool _glisserEnCours;
    private readonly ObservableCollection<CarteProcess> _cartes = [];
    private readonly ObservableCollection<LigneJournalAffichee> _journal = [];
    private readonly ObservableCollection<ChoixProcess> _filtres = [];
    private readonly ICollectionView _vueJournal;

    /// <summary>L'icône de la zone de notification : créée au démarrage avec le réglage des
    /// bulles, détruite avec la fenêtre.</summary>
    private ZoneNotification? _zone;

    /// <summary>« Quitter » a été choisi : la fermeture passe réellement, sinon elle va dans la zone de notification.</summary>
    private bool _quitter;

    /// <summary>La position de fenêtre d'avant sa réduction, pour la rétablir.</summary>
    private WindowState _etatAvantReduction = WindowState.Normal;

    /// <summary>Les fichiers introuvables déjà signalés par bulle depuis la dernière connexion.</summary>
    private HashSet<string>? _alertesVues;

    /// <summary>Les process retenus au passage précédent, pour n'annoncer que les alertes nouvelles.</summary>
    private HashSet<string> _processScannes = new();

    /// <summary>Numéro de la dernière erreur déjà vue ; -1 tant qu'aucun état n'a été lu.</summary>
    private long _erreurVue = -1;

    /// <summary>Le dossier où le service range ses réglages et ses journaux.</summary>
    private string _dossierDonnees = string.Empty;

    /// <summary>Dernier état de la liaison avec le service, pour ne signaler qu'un rétablissement.</summary>
    private bool? _liaisonOk;

    private long _numeroJournal;
    private DateTime? _demarrageService;

    public MainWindow()
    {
        InitializeComponent();
        ListeCartes.ItemsSource = _cartes;
        ListeJournal.ItemsSource = _journal;

        _vueJournal = CollectionViewSource.GetDefaultView(_journal);
        _vueJournal.Filter = FiltrerLigne;

        _filtres.Add(new ChoixProcess(string.Empty, "Tous les process"));
        FiltreJournal.ItemsSource = _filtres;
        FiltreJournal.SelectedIndex = 0;

        // The read is awaited inside the handler; the reentry flag keeps slow reads from piling
        // up.
        _minuterie.Tick += async (_, _) => await LireEtatAsync();
    }

    public void Demarrer(bool reduite)
    {
        _memoire = MemoireConnexion.Charger();
        AppliquerVue();

        _zone = new ZoneNotification(_memoire.Notifications);
        _zone.Ouvrir += Afficher;
        _zone.Quitter += QuitterPourDeBon;
        // Saving the bubble setting is best effort; the value is already kept in memory.
        _zone.BullesChangees += actives =>
        {
            _memoire.Notifications = actives;
            try
            {
                _memoire.Enregistrer();
            }
            catch
            {
                /* Noter ce réglage-là n'est pas vital — le prochain enregistrement suffira. */
            }
        };

        StateChanged += (_, _) =>
        {
            // On garde la dernière position non réduite pour la rétablir à l'ouverture.
            if (WindowState != WindowState.Minimized)
                _etatAvantReduction = WindowState;
        };

        Connecter();

        // Démarrée réduite, elle reste dans la zone de notification à côté de l'horloge, sans
        // montrer sa fenêtre. Sinon, elle s'affiche comme toute application Windows.
        if (!reduite)
            Show();
    }

    /// <summary>Afficher la fenêtre : double-clic sur l'icône de la zone de notification.</summary>
    public void Afficher()
    {
        // Once quitting has started, the window must not be shown again.
        if (_quitter)
            return;

        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = _etatAvantReduction;
        Activate();

        // Activate seul ne passe pas la fenêtre par-dessus les applications déjà ouvertes :
        // passer un instant au premier plan l'y met, puis elle reprend place dans
        // l'empilement normal (pas d'Always-on-top permanent sur une fenêtre de supervision).
        Topmost = true;
        // Setting it back at once leaves the window on top only until another window is activated.
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// La croix (ou Alt+F4) ne ferme pas : la fenêtre se range dans la zone de notification et
    /// les copies continuent — parfaitement, puisque c'est le service qui les fait. Seul
    /// « Quitter » de l'icône met fin à l'affichage.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_quitter)
            return;

        e.Cancel = true;
        Hide();

        // The explanation bubble is shown only once. The flag is set before saving so that a
        // failed save does not repeat it during this run.
        if (!_memoire.RangementExplique)
        {
            _memoire.RangementExplique = true;
            try { _memoire.Enregistrer(); } catch { }

            _zone?.Bulle(
                "FendeZo continue ici",
                "La fenêtre est rangée dans la zone de notification ; les copies continuent (service Windows). Double-clic pour l'ouvrir, clic droit → Quitter pour la fermer.",
                false);
        }
    }

    public void QuitterPourDeBon()
    {
        // Quitting a second time, for example from a second menu click, does nothing.
        if (_quitter)
            return;

        _quitter = true;
        _minuterie.Stop();
        _zone?.Dispose();
        _zone = null;
        // This Close reaches Window_Closing with _quitter true, so it is not cancelled.
        Close();           // passera : _quitter vaut vrai
        Application.Current.Shutdown();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _minuterie.Stop();
        _zone?.Dispose();
        _zone = null;
    }

    // ---- connexion au service ----

    private void Connecter()
    {
        // Each connection uses a new client built from the saved address and port.
        _client = new ClientService(_memoire.Adresse, _memoire.Port);

        // Nouvelle connexion : on repart de zéro, journal et cartes compris.
        _numeroJournal = 0;
        _demarrageService = null;
        _journal.Clear();
        _cartes.Clear();
        MettreBarre(null);
        _erreurVue = -1;

        _alertesVues = null;
        _liaisonOk = null;

        _minuterie.Start();
        // The returned task is discarded: LireEtatAsync catches its own errors.
        _ = LireEtatAsync();
    }

    private bool OuvrirConnexion()
    {
        // Owner is set only once the window is loaded; before that the dialog has no owner.
        var fenetre = new FenetreConnexion(_memoire) { Owner = IsLoaded ? this : null };
        if (fenetre.ShowDialog() != true)
            return false;

        // The dialog saves its own choices, so they are read back from storage instead of reusing
        // the old object.
        _memoire = MemoireConnexion.Charger();
        return true;
    }

    private void Connexion_Click(object sender, RoutedEventArgs e)
    {
        if (OuvrirConnexion())
            Connecter();
    }

    private async Task LireEtatAsync()
    {
        // The timer ticks every second but a read can take longer. This flag stops overlapping
        // reads, and no read runs during a drag or before a client exists.
        if (_lectureEnCours || _client is null || _glisserEnCours)
            return;

        _lectureEnCours = true;
        try
        {
            var etat = await _client.EtatAsync(_numeroJournal);
            Appliquer(etat);

            // Un problème d'affichage dans la zone de notification ne doit pas masquer les
            // données reçues.
            try { MettreZone(etat); } catch { }

            // The light turns green only after the state was applied without throwing.
            VoyantLiaison.Fill = Affichage.Pinceau("StateOk");
            TexteLiaison.Text = $"Mover {etat.Machine} (v{etat.Version}) — {_memoire.Adresse}:{_memoire.Port} — {Affichage.Heure(etat.Heure)}";
            Title = "FendeZo — " + etat.Machine;

            // Le chemin réel où le service range ses réglages et ses journaux.
            _dossierDonnees = etat.DossierDonnees;
            TexteLiaison.ToolTip = $"Données du service : {etat.DossierDonnees}";
        }
        catch (ErreurService e) when (e.Statut == 401)
        {
            VoyantLiaison.Fill = Affichage.Pinceau("StateDanger");
            TexteLiaison.Text = "Refusé par le service : " + e.Message;
            MettreBarre("Liaison refusée par le service : l'état affiché n'est plus à jour.");
            LiaisonPerdue("liaison refusée par le service : " + e.Message);
        }
        catch (Exception e)
        {
            VoyantLiaison.Fill = Affichage.Pinceau("StateDanger");
            TexteLiaison.Text = $"Service FendeZo injoignable sur {_memoire.Adresse}:{_memoire.Port} — {e.Message}";
            MettreBarre("Service FendeZo injoignable : l'état affiché n'est plus à jour (le service tourne-t-il ?).");
            LiaisonPerdue($"service injoignable sur {_memoire.Adresse}:{_memoire.Port}");
        }
        finally
        {
            _lectureEnCours = false;
        }
    }

    /// <summary>
    /// On a restart this pass only resets the journal, error number and alert memory, then returns
    /// before cards, banners or journal lines are applied; the next tick asks again from line 0. On
    /// the very first pass nothing is cleared and the state is applied at once.
    /// </summary>
    private void Appliquer(EtatMover etat)
    {
        // Quand le service redémarre, son journal repart à zéro : on vide celui de l'affichage
        // et l'on attend le passage suivant pour le relire depuis le début.
        if (_demarrageService != etat.Demarrage)
        {
            var premierPassage = _demarrageService is null;
            _demarrageService = etat.Demarrage;
            if (!premierPassage)
            {
                _journal.Clear();
                _numeroJournal = 0;
                _erreurVue = -1;
                _alertesVues = null;
                return;
            }
        }

        // Les cartes existantes sont mises à jour en place : les remplacer à chaque passage
        // remettrait leurs contrôles à zéro. Les réordonner bouge la liste, ce que fait la
        // poignée, pas une relecture.
        var cibles = new List<CarteProcess>();
        foreach (var process in etat.Process)
        {
            var carte = _cartes.FirstOrDefault(c => c.Id == process.Id);
            if (carte is null)
                carte = new CarteProcess(process);
            else
                carte.Mettre(process);
            cibles.Add(carte);
        }
        // Removal runs from the end so RemoveAt does not shift the indexes still to be visited.
        for (var i = _cartes.Count - 1; i >= 0; i--)
            if (!cibles.Contains(_cartes[i]))
                _cartes.RemoveAt(i);
        // Each target is placed at its index by Insert or Move, never by rebuilding the list.
        // Example: shown [A,B,C], received [C,A]: B is removed, then C moves from 1 to 0, giving
        // [C,A].
        for (var i = 0; i < cibles.Count; i++)
        {
            var actuel = _cartes.IndexOf(cibles[i]);
            if (actuel < 0)
                _cartes.Insert(i, cibles[i]);
            else if (actuel != i)
                _cartes.Move(actuel, i);
        }

        TexteAucunProcess.Visibility = _cartes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Le bandeau ne nomme que les PlayOut jugés critiques ; les voyants, eux, les montrent tous.
        var playOutsCritiques = etat.Signaux.Where(s => s.Critique).Select(s => s.PlayOut).ToList();

        // The last error takes the bar ahead of a critical PlayOut; only one message is shown.
        if (etat.DerniereErreur is { } erreur)
        {
            MettreBarre($"{erreur.Heure.ToString("HH:mm:ss", Affichage.Fr)}  [{erreur.Process}]  {erreur.Texte}" +
                        $"   —   {etat.NombreErreurs} erreur(s) : cliquer pour la liste");
        }
        else if (playOutsCritiques.Count > 0)
        {
            MettreBarre($"Quarato PlayOut {string.Join(", ", playOutsCritiques)} : état CRITIQUE (une ligne de sa playlist est en erreur)");
        }
        else
        {
            MettreBarre(null);
        }

        ListeVoyants.ItemsSource = etat.Signaux.Select(s => new VoyantPlayOut(s)).ToList();

        if (etat.Alertes.Count == 0)
        {
            BandeauAlerte.Visibility = Visibility.Collapsed;
            ListeAlertes.ItemsSource = null;
        }
        else
        {
            BandeauAlerte.Visibility = Visibility.Visible;

            // Les « non vu » se comptent à part des introuvables : ce sont deux pannes que
            // l'opérateur doit pouvoir reconnaître d'un coup d'œil, quel que soit le process.
            var nonVus = etat.Alertes.Count(a => a.Motif == "non-vu");
            // Every motif other than "non-vu" is counted as a missing file.
            var introuvables = etat.Alertes.Count - nonVus;
            TitreAlerte.Text = string.Join("  ·  ", new[]
            {
                introuvables == 1 ? "FICHIER INTROUVABLE" : introuvables == 0 ? null : $"{introuvables} FICHIERS INTROUVABLES",
                nonVus == 0 ? null : $"{nonVus} FICHIER(S) NON VU(S) PAR LE PLAYOUT — destination non vue par le PlayOut ?",
            }.Where(t => t is not null));

            // Example: 8 alerts show 6 lines and "… et 2 autre(s)". The text is set even while
            // hidden and may be negative then.
            ListeAlertes.ItemsSource = etat.Alertes.Take(AlertesAffichees).Select(a => new LigneAlerte(a)).ToList();
            SuiteAlertes.Visibility = etat.Alertes.Count > AlertesAffichees ? Visibility.Visible : Visibility.Collapsed;
            SuiteAlertes.Text = $"… et {etat.Alertes.Count - AlertesAffichees} autre(s) — détail dans le journal.";
        }

        // Le filtre du journal reprend les process tels qu'ils sont nommés.
        var choisi = (FiltreJournal.SelectedItem as ChoixProcess)?.Id ?? string.Empty;
        var changement = false;
        foreach (var p in etat.Process)
        {
            var existant = _filtres.FirstOrDefault(f => f.Id == p.Id);
            if (existant is null)
            {
                _filtres.Add(new ChoixProcess(p.Id, p.Nom));
                changement = true;
            }
            else if (existant.Nom != p.Nom)
            {
                _filtres[_filtres.IndexOf(existant)] = new ChoixProcess(p.Id, p.Nom);
                changement = true;
            }
        }

        // The loop stops at index 1: entry 0, "Tous les process", is never removed.
        for (var i = _filtres.Count - 1; i >= 1; i--)
            if (etat.Process.All(p => p.Id != _filtres[i].Id))
            {
                _filtres.RemoveAt(i);
                changement = true;
            }

        if (changement)
            FiltreJournal.SelectedItem = _filtres.FirstOrDefault(f => f.Id == choisi) ?? _filtres[0];

        // Le service ne renvoie que les lignes récentes : on complète le journal de
        // l'affichage au fil du numéro.
        if (etat.Journal.Count > 0)
        {
            // Only lines above the last number are added, so lines sent again on the next pass are
            // not duplicated.
            foreach (var ligne in etat.Journal.Where(l => l.Numero > _numeroJournal))
                _journal.Add(new LigneJournalAffichee(ligne));

            // Max keeps the line counter from going backwards if the service sends back lines
            // older than those already seen.
            _numeroJournal = Math.Max(_numeroJournal, etat.Journal.Max(l => l.Numero));

            // Oldest lines go first, so the display never holds more than LignesJournalMax (3000)
            // lines.
            while (_journal.Count > LignesJournalMax)
                _journal.RemoveAt(0);

            if (SuivreJournal.IsChecked == true && ListeJournal.Items.Count > 0)
                ListeJournal.ScrollIntoView(ListeJournal.Items[^1]);
        }
    }

    private bool FiltrerLigne(object element)
    {
        // An empty Id means no filter. Under a process filter, lines with no ProcessId are still
        // shown.
        if (FiltreJournal.SelectedItem is not ChoixProcess choix || choix.Id.Length == 0)
            return true;

        return element is LigneJournalAffichee ligne
               && (ligne.ProcessId == choix.Id || ligne.ProcessId.Length == 0);
    }

    private void FiltreJournal_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _vueJournal?.Refresh();
    }

    // ---- ordres sur les process ----

    private static CarteProcess? Carte(object sender) =>
        (sender as FrameworkElement)?.DataContext as CarteProcess;

    /// <summary>Envoie un ordre au service puis relit son état.</summary>
    private async Task OrdreAsync(Func<ClientService, Task<ReponseSimple>> ordre)
    {
        if (_client is null)
        {
            MessageBox.Show(this, "Pas de connexion au service.", "FendeZo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var reponse = await ordre(_client);
            if (!reponse.Ok)
                MessageBox.Show(this, reponse.Message, "FendeZo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "Le service n'a pas répondu : " + e.Message, "FendeZo", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // The state is read again even after a refusal or an error, so toggles and cards go back
        // to what the service reports.
        await LireEtatAsync();
    }

    private async void Scanner_Click(object sender, RoutedEventArgs e)
    {
        if (Carte(sender) is { } carte)
            await OrdreAsync(c => c.ScannerAsync(carte.Id));
    }

    private async void Dupliquer_Click(object sender, RoutedEventArgs e)
    {
        if (Carte(sender) is { } carte)
            await OrdreAsync(c => c.DupliquerAsync(carte.Id));
    }

    private async void Supprimer_Click(object sender, RoutedEventArgs e)
    {
        if (Carte(sender) is not { } carte)
            return;

        var reponse = MessageBox.Show(this,
            $"Supprimer le process « {carte.Nom} » ?\n\n" +
            "Aucun fichier ne sera supprimé, ni sur la destination ni dans les sources. " +
            "Les fichiers qu'il a copiés ne seront plus purgés automatiquement.",
            "FendeZo", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

        if (reponse == MessageBoxResult.Yes)
            await OrdreAsync(c => c.SupprimerAsync(carte.Id));
    }

    private async void Purge_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton bouton || Carte(sender) is not { } carte)
            return;

        var activer = bouton.IsChecked == true;
        if (activer)
        {
            var reponse = MessageBox.Show(this,
                $"Activer la purge du process « {carte.Nom} » ?\n\n" +
                "Au-dessus du seuil haut, le Mover supprimera ses copies les plus anciennes jusqu'au seuil bas — " +
                "seulement des fichiers qu'il a copiés lui-même, absents de la playlist à venir et encore présents dans une source.",
                "FendeZo", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

            if (reponse != MessageBoxResult.Yes)
            {
                // SetCurrentValue puts the toggle back without removing its binding to
                // PurgeActive.
                bouton.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
                return;
            }
        }

        await OrdreAsync(c => c.PurgeAsync(carte.Id, activer));
    }

    private async void Copies_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton bouton || Carte(sender) is not { } carte)
            return;

        var activer = bouton.IsChecked == true;

        // Sans copie en cours, mettre en pause est inoffensif : rien n'est interrompu.
        if (!activer && carte.EnCopie)
        {
            var reponse = MessageBox.Show(this,
                $"Mettre en pause les copies du process « {carte.Nom} » ?\n\n" +
                "La copie en cours sera interrompue et son fichier provisoire supprimé. " +
                "Elle reprendra depuis le début à la réactivation.",
                "FendeZo", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

            if (reponse != MessageBoxResult.Yes)
            {
                // Refus : la bascule reprend sa vraie place.
                bouton.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
                return;
            }
        }

        await OrdreAsync(c => c.CopiesAsync(carte.Id, activer));
    }

    /// <summary>
    /// Clic sur le débit actuel : un menu — Illimité, les vitesses courantes, ou un chiffre
    /// saisi à la main.
    /// </summary>
    private void DebitMax_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement cible || Carte(sender) is not { } carte)
            return;

        var menu = new ContextMenu { PlacementTarget = cible, Placement = PlacementMode.Bottom };

        void Option(string titre, double valeur)
        {
            // "Illimité" uses 0, so it is the checked entry when DebitMax is 0.
            var item = new MenuItem { Header = titre, IsChecked = carte.DebitMax == valeur };
            item.Click += async (_, _) =>
            {
                // Menu values are checked again with the same rule as typed values before they are
                // sent.
                var probleme = LimitesDebit.Verifier(valeur);
                if (probleme is not null)
                {
                    MessageBox.Show(this, probleme, "FendeZo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                await OrdreAsync(c => c.DebitAsync(carte.Id, valeur));
            };
            menu.Items.Add(item);
        }

        Option("Illimité", 0);
        foreach (var proposition in LimitesDebit.Proposees)
            Option(Affichage.Debit(proposition), proposition);

        menu.Items.Add(new Separator());

        // « Autre… » ouvre une saisie ; il est coché quand le débit réglé n'est aucun des raccourcis.
        var autre = new MenuItem
        {
            Header = "Autre…",
            IsChecked = carte.DebitLimite && !LimitesDebit.Proposees.Contains(carte.DebitMax),
        };
        autre.Click += async (_, _) =>
        {
            var saisie = FenetreSaisie.Demander(this,
                $"Débit maximum — {carte.Nom}",
                "Débit maximum des copies, en Mo/s (1 à 10 000 ; 0 ou vide = illimité).\n" +
                "S'applique à la lecture de la source, à l'écriture sur la destination et à la relecture de vérification.",
                carte.DebitLimite ? carte.DebitMax.ToString("0.#", Affichage.Fr) : string.Empty);

            if (saisie is null)
                return;

            // valeur holds an error message, or null when the speed is accepted. On a parse
            // failure debit is 0 but the message stops the order.
            var valeur = LireDebit(saisie, out var debit) ? LimitesDebit.Verifier(debit) : "Débit maximum : nombre attendu (Mo/s).";

            if (valeur is not null)
            {
                MessageBox.Show(this, valeur, "FendeZo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await OrdreAsync(c => c.DebitAsync(carte.Id, debit));
        };
        menu.Items.Add(autre);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Refuse « 12v » et consorts : un nombre ou la chaîne vide (« illimité »).
    /// La virgule comme le point servent de séparateur décimal.
    /// </summary>
    internal static bool LireDebit(string texte, out double valeur)
    {
        // Blank or whitespace-only text means unlimited, 0.
        var brut = texte.Trim();
        if (brut.Length == 0)
        {
            valeur = 0;
            return true;
        }

        // Example: "12,5" becomes "12.5", read as 12.5 in the invariant culture, then rounded by
        // LimitesDebit. "12v" fails to parse.
        if (!double.TryParse(brut.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out valeur))
            return false;

        // Le débit saisi est arrondi selon LimitesDebit.
        valeur = LimitesDebit.Arrondir(valeur);
        return true;
    }

    private async void Regler_Click(object sender, RoutedEventArgs e)
    {
        if (Carte(sender) is not { } carte || _client is null)
            return;

        ReglagesProcess? reglage;
        try
        {
            var config = await _client.ConfigAsync();
            reglage = config.Process.FirstOrDefault(p => p.Id == carte.Id);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Réglages illisibles : " + exception.Message, "FendeZo", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // A process that is no longer in the service configuration opens nothing.
        if (reglage is null)
            return;

        // Tant que la fenêtre rend un process dupliqué, on l'ouvre à son tour.
        ReglagesProcess? aOuvrir = reglage;
        // Each time a settings window returns a duplicate, the duplicate's window opens next. The
        // loop ends when a window closes without duplicating.
        while (aOuvrir is not null)
        {
            var fenetre = new FenetreProcess(_client, aOuvrir, false) { Owner = this };
            fenetre.ShowDialog();
            aOuvrir = fenetre.ProcessDuplique;

            // Le double vient d'être créé sur le service : on relit l'état pour le voir.
            if (aOuvrir is not null)
                await LireEtatAsync();
        }

        await LireEtatAsync();
    }

    private async void Nouveau_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null)
            return;

        // The suggested name comes from the card count, so it can repeat an existing name.
        var process = new ReglagesProcess { Nom = $"Process {_cartes.Count + 1}" };
        new FenetreProcess(_client, process, true) { Owner = this }.ShowDialog();

        await LireEtatAsync();
    }

    /// <summary>
    /// Règle sur le service le nombre de jours de conservation de ses journaux.
    /// </summary>
    private async void Journaux_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null)
            return;

        // La valeur actuelle est lue sur le service.
        int actuel;
        // The current value is read from the service each time, not cached, so the field shows
        // what the service holds.
        try { actuel = (await _client.ConfigAsync()).JoursJournaux; }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Réglages illisibles : " + exception.Message,
                            "FendeZo", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var saisie = FenetreSaisie.Demander(this,
            "Journaux",
            _dossierDonnees.Length > 0
                ? "Jours de conservation des journaux (" + Path.Combine(_dossierDonnees, "Journaux") + ") :"
                : "Jours de conservation des journaux du service :",
            actuel.ToString());

        // Annulé : on ne touche à rien.
        if (saisie is null)
            return;

        // Only the integer form is checked here; the service's reply is shown by OrdreAsync.
        if (!int.TryParse(saisie.Trim(), out var jours))
        {
            MessageBox.Show(this, "Nombre de jours attendu.", "FendeZo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await OrdreAsync(c => c.ReglagesAsync(jours));
    }

    // ---- zone de notification ----

    /// <summary>
    /// Traduit l'état du Mover en couleur d'icône : une erreur non effacée, un fichier
    /// introuvable ou un PlayOut critique comptent pour de l'alarme, les copies en cours pour
    /// du travail.
    /// </summary>
    private void MettreZone(EtatMover etat)
    {
        if (_zone is null)
            return;

        var copies = etat.Process.Where(p => p.FichierEnCours is not null).ToList();
        var playOutCritique = etat.Signaux.Any(s => s.Critique);
        var erreurs = etat.DerniereErreur is not null || playOutCritique || etat.Alertes.Count > 0;

        var resume = new List<string> { $"FendeZo — {etat.Machine} · {etat.Process.Count} process" };
        if (etat.NombreErreurs > 0) resume.Add($"{etat.NombreErreurs} erreur(s) non effacée(s)");
        if (etat.Alertes.Count > 0) resume.Add($"{etat.Alertes.Count} fichier(s) introuvable(s) ou non vu(s)");
        if (playOutCritique) resume.Add("PlayOut CRITIQUE");
        // At most two copies are listed in the tooltip. Example: 5 copies gives two lines and "…
        // et 3 autre(s) copie(s)".
        foreach (var copie in copies.Take(2))
            resume.Add($"⇣ {copie.FichierEnCours} · {copie.DebitMoParSeconde.ToString("0", Affichage.Fr)} Mo/s");
        if (copies.Count > 2) resume.Add($"… et {copies.Count - 2} autre(s) copie(s)");
        // A count of 1 means only the header line was added, with nothing to report.
        if (resume.Count == 1) resume.Add("tout va bien");

        // Alarm wins over copying, and copying wins over normal.
        _zone.Mettre(erreurs ? EtatIcone.Alarme : copies.Count > 0 ? EtatIcone.EnCopie : EtatIcone.Normal,
                     string.Join("\n", resume));

        // Bulles non pas à chaque passage mais sur ce qui change.
        // Le rétablissement de la liaison est compté comme un changement signalable : sinon le
        // premier signal envoyé après une panne du service resterait silencieux alors qu'il est
        // précisément celui que l'opérateur attend.
        var liaisonRetablie = _liaisonOk == false;
        _liaisonOk = true;

        var nouveaux = new List<string>();

        // Une erreur de numéro supérieur au dernier vu est nouvelle ; au premier passage (-1),
        // on ne fait que noter le numéro.
        var dernierNumero = etat.DerniereErreur?.Numero ?? 0;
        if (_erreurVue >= 0)
            if (etat.DerniereErreur is { } nouvelle && nouvelle.Numero > _erreurVue)
                nouveaux.Add($"[{nouvelle.Process}] {nouvelle.Texte}");
        _erreurVue = Math.Max(_erreurVue, dernierNumero);

        // Keys are compared without case, so the same file written with different case is not
        // announced twice.
        var alertesActuelles = etat.Alertes.Select(CleAlerte).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var processActuels = etat.Process.Where(p => p.DernierScan is not null).Select(p => p.Id).ToHashSet();

        // _alertesVues is null after a connection or a service restart, so that pass only records
        // the current alerts and announces none.
        if (_alertesVues is not null)
        {
            // Seuls comptent les fichiers nouveaux d'un process déjà retenu au passage précédent.
            var apparus = etat.Alertes.Where(a => _processScannes.Contains(a.ProcessId) && !_alertesVues.Contains(CleAlerte(a))).ToList();
            if (apparus.Count == 1)
                nouveaux.Add($"{(apparus[0].Motif == "non-vu" ? "NON VU PAR LE PLAYOUT" : "INTROUVABLE")} : {apparus[0].Fichier} — {apparus[0].NomProcess}, passage {Affichage.Heure(apparus[0].HeurePassage)}");
            else if (apparus.Count > 1)
                nouveaux.Add($"{apparus.Count} nouveaux fichiers introuvables ou non vus (dont {apparus[0].Fichier})");
        }
        _alertesVues = alertesActuelles;
        _processScannes = processActuels;

        // When bubbles are off, the memory of seen errors and alerts is still updated above, so
        // turning them back on does not announce old alerts.
        if (!_memoire.Notifications)
            return;

        if (nouveaux.Count > 0)
            _zone.Bulle("FendeZo — alerte", string.Join("\n", nouveaux), true);
        else if (liaisonRetablie)
            _zone.Bulle("FendeZo", "Liaison avec le service rétablie.", false);
    }

    /// <summary>Liaison perdue : l'état affiché n'est plus à jour, on le dit sur l'icône et, s'il y avait eu service, par une bulle une seule fois.</summary>
    private void LiaisonPerdue(string motif)
    {
        if (_zone is null)
            return;

        _zone.Mettre(EtatIcone.Alarme, "FendeZo — " + motif);

        // While _liaisonOk is still null, a failure leaves it null. A service unreachable from the
        // start therefore gives neither a loss bubble nor a later recovery bubble.
        var etaitOk = _liaisonOk == true;
        if (_liaisonOk is not null)
            _liaisonOk = false;

        if (etaitOk && _memoire.Notifications)
            _zone.Bulle("FendeZo — alerte", char.ToUpper(motif[0]) + motif[1..] + " — l'état affiché n'est plus à jour.", true);
    }

    /// <summary>La barre de titre passe en alarme (fond rouge, lisible en un coup d'œil) tant qu'il y a quelque chose à signaler ; null la remet à son fond normal.</summary>
    private void MettreBarre(string? alarme)
    {
        var enAlarme = alarme is not null;
        BarreMover.Background = Affichage.Pinceau(enAlarme ? "StateDanger" : "BgPanel");
        TitreMover.Foreground = enAlarme ? Brushes.White : Affichage.Pinceau("TextPrimary");
        TexteLiaison.Foreground = enAlarme ? Brushes.White : Affichage.Pinceau("TextSecondary");
        TexteErreur.Visibility = enAlarme ? Visibility.Visible : Visibility.Collapsed;
        TexteErreur.Text = alarme ?? string.Empty;
    }

    // ---- vue en cartes ou en tuiles ----

    private bool VueTuiles => _memoire.Vue == "tuiles";

    private void AppliquerVue()
    {
        ListeCartes.Visibility = VueTuiles ? Visibility.Collapsed : Visibility.Visible;
        ListeTuiles.Visibility = VueTuiles ? Visibility.Visible : Visibility.Collapsed;
        // The hidden list gets no ItemsSource, so only one set of card controls exists at a time.
        ListeCartes.ItemsSource = VueTuiles ? null : _cartes;
        ListeTuiles.ItemsSource = VueTuiles ? _cartes : null;
        BoutonVue.Content = VueTuiles ? "Vue : cartes" : "Vue : tuiles";
    }

    private void Vue_Click(object sender, RoutedEventArgs e)
    {
        _memoire.Vue = VueTuiles ? "cartes" : "tuiles";
        AppliquerVue();
        // Saving the view choice is best effort; the view already switched.
        try { _memoire.Enregistrer(); } catch { }
    }

    /// <summary>Double-cliquer une tuile ouvre ses réglages.</summary>
    private void Tuile_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a double click opens settings; a single click does nothing.
        if (e.ClickCount == 2)
            Regler_Click(sender, e);
    }

    /// <summary>Un clic sur la zone d'état ouvre la liste complète des erreurs.</summary>
    private void BarreMover_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_client is null)
            return;

        new FenetreErreurs(_client) { Owner = this }.ShowDialog();
        // The state is read again after the error window closes.
        _ = LireEtatAsync();
    }

    /// <summary>
    /// Identité d'une alerte : un même fichier peut être introuvable pour plusieurs raisons à la
    /// fois, et deux process peuvent le nommer de la même façon.
    /// </summary>
    internal static string CleAlerte(AlerteFichier a) => $"{a.ProcessId}|{a.Motif}|{a.Fichier}";

    // ---- sauvegarde et restauration de la configuration ----

    /// <summary>
    /// Enregistre la configuration du Mover dans un fichier JSON, que « Importer » peut
    /// reprendre sur un autre Mover.
    /// </summary>
    private async void Exporter_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null)
            return;

        DocumentConfiguration document;
        try
        {
            document = await _client.ExporterAsync();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Export impossible : " + exception.Message, "FendeZo", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var dialogue = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exporter la configuration du Mover",
            Filter = "Configuration FendeZo (*.json)|*.json",
            FileName = $"fendezo-{document.Machine}-{DateTime.Now:yyyyMMdd-HHmm}.json",
        };
        if (dialogue.ShowDialog(this) != true)
            return;

        try
        {
            File.WriteAllText(dialogue.FileName,
                              System.Text.Json.JsonSerializer.Serialize(document, JsonMover.OptionsFichier));

            MessageBox.Show(this,
                $"{document.Process.Count} process exporté(s) dans :\n{dialogue.FileName}\n\n" +
                "Aucun mot de passe ni clé dans le fichier : à l'import, ceux déjà enregistrés sur le Mover sont gardés pour la même cible, les autres sont à ressaisir.",
                "FendeZo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Écriture impossible : " + exception.Message, "FendeZo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Importer_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null)
            return;

        var dialogue = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importer une configuration FendeZo",
            Filter = "Configuration FendeZo (*.json)|*.json|Tous les fichiers (*.*)|*.*",
        };
        if (dialogue.ShowDialog(this) != true)
            return;

        DocumentConfiguration? document;
        try
        {
            document = System.Text.Json.JsonSerializer.Deserialize<DocumentConfiguration>(
                File.ReadAllText(dialogue.FileName), JsonMover.Options);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Fichier illisible : " + exception.Message, "FendeZo", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // A JSON file without this exact Format value is refused before anything is sent.
        if (document is null || document.Format != DocumentConfiguration.FormatAttendu)
        {
            MessageBox.Show(this, "Ce fichier n'est pas une configuration FendeZo.", "FendeZo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A missing process list counts as empty, for the count in the prompt.
        document.Process ??= [];

        var reponse = MessageBox.Show(this,
            $"Remplacer TOUTE la configuration du Mover par celle de ce fichier ?\n\n" +
            $"Fichier : {document.Process.Count} process, exporté le {document.Date:dd/MM/yyyy HH:mm} depuis {document.Machine}.\n" +
            $"Actuellement : {_cartes.Count} process, qui seront arrêtés (copie en cours interrompue).\n\n" +
            "Par prudence, la purge sera COUPÉE sur tous les process importés.\n" +
            "Mots de passe : ceux déjà enregistrés sur ce Mover sont gardés pour la même cible, les autres sont à ressaisir. Aucun fichier vidéo n'est touché.",
            "FendeZo", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

        if (reponse != MessageBoxResult.Yes)
            return;

        try
        {
            var r = await _client.ImporterAsync(document);
            MessageBox.Show(this, r.Message, "FendeZo", MessageBoxButton.OK,
                            r.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Le service n'a pas répondu : " + exception.Message,
                            "FendeZo", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        await LireEtatAsync();
    }

    // ---- glisser les cartes pour modifier l'ordre ----

    /// <summary>
    /// Glisser une carte par sa poignée, la déposer sur une autre : la liste prend le nouvel
    /// ordre et le service est prévenu sitôt le dépôt.
    /// </summary>
    private void Poignee_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || Carte(sender) is not { } carte)
            return;

        // Tant qu'elle dure, aucune relecture n'a lieu : une actualisation en plein glisser
        // réordonnerait les cartes sous la souris, et le dépôt viserait la mauvaise ligne.
        _glisserEnCours = true;
        try
        {
            // DoDragDrop returns only when the drag ends. finally clears the flag even if the drop
            // handler throws.
            DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(CarteProcess), carte), DragDropEffects.Move);
        }
        finally
        {
            _glisserEnCours = false;
        }
    }

    private void Carte_DragOver(object sender, DragEventArgs e)
    {
        // Only card data is accepted as a move; anything else shows as refused.
        e.Effects = e.Data.GetDataPresent(typeof(CarteProcess)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Carte_Drop(object sender, DragEventArgs e)
    {
        // Dropping a card on itself, or data that is not a card, does nothing.
        if (e.Data.GetData(typeof(CarteProcess)) is not CarteProcess source || Carte(sender) is not { } cible || ReferenceEquals(source, cible))
            return;

        var depart = _cartes.IndexOf(source);
        var arrivee = _cartes.IndexOf(cible);
        if (depart < 0 || arrivee < 0)
            return;

        // The local list moves before the service answers. If the service refuses, the next read
        // puts the cards back in its own order.
        _cartes.Move(depart, arrivee);

        // The full list of Ids is sent, not just the moved card.
        var ids = _cartes.Select(c => c.Id).ToList();
        await OrdreAsync(c => c.OrdonnerAsync(ids));
    }
}

/// <summary>La couleur de l'icône de la zone de notification.</summary>
public enum EtatIcone
{
    Normal,
    EnCopie,
    Alarme,
}

/// <summary>
/// L'icône de FendeZo à côté de l'horloge : sa couleur dit l'état du Mover, son info-bulle le
/// résume, ses bulles annoncent ce qui change. Menu : Ouvrir, bulles oui/non, Quitter.
/// </summary>
public sealed class ZoneNotification : IDisposable
{
    /// <summary>Au-delà, NotifyIcon refuse le texte de son info-bulle (ArgumentOutOfRangeException).</summary>
    private const int InfoBulleMax = 127;

    private readonly System.Windows.Forms.NotifyIcon _icone = new() { Text = "FendeZo" };
    private readonly Dictionary<EtatIcone, DrawingIcon> _icones = new()
    {
        [EtatIcone.Normal] = Pastille(System.Drawing.Color.SeaGreen),
        [EtatIcone.EnCopie] = Pastille(System.Drawing.Color.RoyalBlue),
        [EtatIcone.Alarme] = Pastille(System.Drawing.Color.Firebrick),
    };

    public event Action? Ouvrir;
    public event Action<bool>? BullesChangees;
    public event Action? Quitter;

    public ZoneNotification(bool bulles)
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Ouvrir", null, (_, _) => Ouvrir?.Invoke());
        var choixBulles = new System.Windows.Forms.ToolStripMenuItem("Bulles de notification") { Checked = bulles, CheckOnClick = true };
        choixBulles.CheckedChanged += (_, _) => BullesChangees?.Invoke(choixBulles.Checked);
        menu.Items.Add(choixBulles);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Quitter", null, (_, _) => Quitter?.Invoke());

        _icone.ContextMenuStrip = menu;
        _icone.DoubleClick += (_, _) => Ouvrir?.Invoke();
        _icone.Icon = _icones[EtatIcone.Normal];
        _icone.Visible = true;
    }

    public void Mettre(EtatIcone etat, string texte)
    {
        _icone.Icon = _icones[etat];
        _icone.Text = texte.Length <= InfoBulleMax ? texte : texte[..(InfoBulleMax - 1)] + "…";
    }

    public void Bulle(string titre, string texte, bool alerte) =>
        _icone.ShowBalloonTip(5000, titre, texte, alerte ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);

    /// <summary>Une pastille ronde de la couleur de l'état, dessinée une fois.</summary>
    private static DrawingIcon Pastille(System.Drawing.Color couleur)
    {
        using var image = new System.Drawing.Bitmap(16, 16);
        using (var dessin = System.Drawing.Graphics.FromImage(image))
        using (var pinceau = new System.Drawing.SolidBrush(couleur))
        {
            dessin.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            dessin.FillEllipse(pinceau, 1, 1, 14, 14);
        }
        return DrawingIcon.FromHandle(image.GetHicon());
    }

    public void Dispose()
    {
        _icone.Visible = false;
        _icone.ContextMenuStrip?.Dispose();
        _icone.Dispose();
        foreach (var icone in _icones.Values)
            icone.Dispose();
    }
}
