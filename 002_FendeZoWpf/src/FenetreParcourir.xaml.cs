using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FendeZo.Commun;

namespace FendeZo.Wpf;

/// <summary>
/// Explorateur progressif d'un accès de sauvegarde : on parcourt ce que
/// l'accès contient dès sa saisie — partages du serveur SMB, lecteurs réseau, arbre du
/// compartiment S3 — et on choisit un dossier cliquable, au lieu de le taper à l'aveugle.
/// <para>
/// La fenêtre ne parle pas au réseau : elle fait jouer l'ordre <c>parcourir</c> au service.
/// </para>
/// </summary>
public partial class FenetreParcourir : Window
{
    /// <summary>Un dossier de l'arbre affiché dans la liste.</summary>
    public sealed class Ligne
    {
        public Ligne(ElementParcouru e)
        {
            Element = e;
            Icone = e.Genre switch
            {
                "lecteur" => "💽",
                "serveur" => "🖥",
                "partage" => "🗂",
                "compartiment" => "🪣",
                _ => "📁",
            };
        }

        public ElementParcouru Element { get; }
        public string Icone { get; }
        public string Nom => Element.Nom;
        public string Detail => Element.Detail;
    }

    private readonly ClientService _client;
    private readonly string _processId;
    private readonly AccesRepertoire _acces;

    private string _parent;
    private string _compartiment;
    private bool _enCours;

    private bool EstS3 => _acces.Type == "s3";
    private bool EstSmb => _acces.Type == "smb";

    private string _chemin = string.Empty;

    /// <summary>Le dossier choisi, s'il y en a un (<see cref="Window.DialogResult"/> à vrai).</summary>
    public string CheminChoisi { get; private set; } = string.Empty;
    /// <summary>Le compartiment S3 du dossier choisi ; vide pour SMB.</summary>
    public string CompartimentChoisi { get; private set; } = string.Empty;

    public FenetreParcourir(ClientService client, string processId, AccesRepertoire acces)
    {
        InitializeComponent();
        _client = client;
        _processId = processId;
        _acces = acces;
        _compartiment = acces.Compartiment ?? string.Empty;
        Title = "Parcourir — " + acces.Description();
        Loaded += async (_, _) => await AllerAsync(CheminDepart());
    }

    /// <summary>
    /// Le dossier où l'on démarre : la racine des compartiments S3 si aucun n'est choisi,
    /// sinon le « Dossier » saisi de l'accès.
    /// </summary>
    private string CheminDepart()
    {
        string saisi = (_acces.Chemin ?? string.Empty).Trim();
        if (EstS3)
            return string.IsNullOrEmpty(_compartiment) ? string.Empty : saisi;
        if (EstSmb)
            return saisi;
        // Any type other than S3 or SMB starts at "/" when no folder was entered.
        return saisi.Length > 0 ? saisi : "/";
    }

    /// <summary>Lit un dossier et l'affiche ; faux si la lecture a échoué.</summary>
    private async Task<bool> AllerAsync(string chemin)
    {
        // A single read at a time: every entry point checks this flag, and without it a
        // double-click during a read would let two replies race to fill the list and path.
        if (_enCours) return false;
        _enCours = true;
        Afficher("Lecture…", true);
        try
        {
            // The bucket travels inside the access passed to the service, so it is copied in
            // before every request; it is written back into the caller's object, not a copy.
            _acces.Compartiment = _compartiment;
            ReponseParcourir r = await _client.ParcourirAsync(new OrdreParcourir
            { ProcessId = _processId, Acces = _acces, Chemin = chemin });

            if (!r.Ok)
            {
                Afficher(string.IsNullOrWhiteSpace(r.Message) ? "Lecture impossible." : r.Message, false);
                // S'il n'y a encore rien à montrer, on affiche au moins l'adresse demandée.
                if (Liste.ItemsSource is null)
                {
                    _chemin = chemin;
                    _parent = ParentLocal(chemin);
                    AfficherAdresse();
                }
                return false;
            }

            _chemin = r.Chemin;
            _parent = r.Parent;
            Liste.ItemsSource = r.Elements.Select(e => new Ligne(e)).ToList();
            AfficherAdresse();

            int dossiers = r.Elements.Count;
            // The file count is shown only when every item is a folder, since root lists of
            // drives, servers, shares or buckets carry no file count.
            InfoTexte.Text = r.Elements.All(e => e.Genre == "dossier")
                ? $"{dossiers} dossier(s), {r.NombreFichiers} fichier(s) ici."
                : $"{dossiers} élément(s).";
            Afficher(r.Message, true);
            return true;
        }
        catch (Exception ex)
        {
            Afficher("Service injoignable : " + ex.Message, false);
            return false;
        }
        finally
        {
            _enCours = false;
        }
    }

    /// <summary>
    /// Le parent du dossier, côté fenêtre — pour les chemins locaux, où le service ne
    /// l'indique pas quand il refuse de lister.
    /// </summary>
    private string ParentLocal(string chemin)
    {
        if (EstSmb)
        {
            if (chemin.Length == 0)
                return null;
            string t = chemin.TrimEnd('\\');
            int dernier = t.LastIndexOf('\\');
            // Sous « \\serveur » il n'y a rien au-dessus : la racine des serveurs.
            if (dernier <= 1)
                return string.Empty;
            // A drive path such as "C:\dir" has its last backslash at index 2, so the parent keeps
            // the trailing backslash ("C:\"), since "C:" alone would not name the drive root.
            return dernier == 2 && t[1] == ':' ? t[..3] : t[..dernier];
        }
        if (EstS3)
            return string.Empty;
        return "/";
    }

    private void AfficherAdresse()
    {
        PrefixeAdresse.Text = EstS3
            ? (string.IsNullOrEmpty(_compartiment) ? "Compartiments du compte" : _compartiment + " /")
            : (EstSmb && _chemin.Length == 0 ? "Lecteurs et serveurs" : string.Empty);
        AdresseBox.Text = _chemin;
    }

    private void Afficher(string texte, bool ok)
    {
        MessageTexte.Text = texte;
        MessageTexte.Foreground = Affichage.Pinceau(ok ? "TextSecondary" : "StateDanger");
    }

    /// <summary>Entre dans l'élément parcouru.</summary>
    private async Task EntrerAsync(ElementParcouru e)
    {
        if (_enCours) return;
        // Un compartiment S3 se choisit côté racine : s'il ne se lit pas, on reste sur la
        // liste qu'on montrait plutôt que d'afficher un compartiment vidé.
        if (e.Genre == "compartiment")
        {
            string precedent = _compartiment;
            _compartiment = e.Chemin;
            // On failure the previous bucket is put back, otherwise the next read would target a
            // bucket that could not be listed.
            if (!await AllerAsync(string.Empty))
                _compartiment = precedent;
            return;
        }
        await AllerAsync(e.Chemin);
    }

    private async void Liste_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Liste.SelectedItem is Ligne l)
            await EntrerAsync(l.Element);
    }

    private async void Liste_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Liste.SelectedItem is Ligne l)
        {
            // Marked handled so the list does not also act on Enter or Backspace itself.
            e.Handled = true;
            await EntrerAsync(l.Element);
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            await RemonterAsync();
        }
    }

    private async void Aller_Click(object sender, RoutedEventArgs e)
    {
        if (_enCours) return;
        string saisi = AdresseBox.Text.Trim();
        // En S3 le premier segment d'une adresse tapée est le compartiment.
        if (EstS3 && _compartiment.Length == 0 && saisi.Length > 0)
        {
            // With no bucket chosen, "bucket/a/b" splits into "bucket" and "a/b" at most; leading
            // and trailing slashes are dropped first, so "/bucket/" gives just the bucket and an
            // empty path.
            string[] morceaux = saisi.Trim('/').Split('/', 2);
            string precedent = _compartiment;
            _compartiment = morceaux[0];
            if (!await AllerAsync(morceaux.Length > 1 ? morceaux[1] : string.Empty))
                _compartiment = precedent;
            return;
        }
        await AllerAsync(saisi);
    }

    private async void Remonter_Click(object sender, RoutedEventArgs e) => await RemonterAsync();

    private async Task RemonterAsync()
    {
        if (_enCours) return;
        // A null parent means the service gave nothing above this folder; for SMB it also marks
        // the top-level list of drives and servers, where going up does nothing.
        if (_parent is not null)
            await AllerAsync(_parent);
        else if (EstS3 && _compartiment.Length > 0)
        {
            // Au bord du compartiment il n'y a rien au-dessus : on revient à la
            // liste des compartiments.
            _compartiment = string.Empty;
            await AllerAsync(string.Empty);
        }
    }

    private async void Racine_Click(object sender, RoutedEventArgs e)
    {
        if (_enCours) return;
        if (EstS3) _compartiment = string.Empty;
        await AllerAsync(EstSmb || EstS3 ? string.Empty : "/");
    }

    private void Choisir_Click(object sender, RoutedEventArgs e)
    {
        if (_enCours) return;
        // Sélection, à défaut le dossier où l'on se trouve.
        string chemin;
        // Starts from the current bucket; selecting a bucket line overrides it and picks that
        // bucket's root.
        string compartiment = _compartiment;
        if (Liste.SelectedItem is Ligne l)
        {
            if (l.Element.Genre == "compartiment")
            {
                compartiment = l.Element.Chemin;
                chemin = string.Empty;
            }
            else
            {
                chemin = l.Element.Chemin;
            }
        }
        else
        {
            chemin = _chemin;
        }

        // Un serveur seul ne désigne pas où copier.
        if (EstSmb && (chemin.Length == 0 || EstServeurSeul(chemin)))
        {
            Afficher("Choisissez un lecteur, un partage ou un dossier (pas un serveur seul).", false);
            return;
        }
        if (EstS3 && compartiment.Length == 0)
        {
            Afficher("Choisissez d'abord un compartiment.", false);
            return;
        }
        CheminChoisi = chemin;
        CompartimentChoisi = compartiment;
        // Setting DialogResult closes the dialog; the chosen values are set just before so the
        // caller reads them once it returns true.
        DialogResult = true;
    }

    /// <summary>Un chemin UNC réduit au serveur n'a pas de partage.</summary>
    private static bool EstServeurSeul(string chemin)
        => chemin.StartsWith(@"\\", StringComparison.Ordinal)
        && chemin.Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Length == 1;
}
