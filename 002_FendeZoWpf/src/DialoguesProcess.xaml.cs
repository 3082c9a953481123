/*
 * Edits the settings of one process in a form and sends them through ClientService. AccesModele
 * holds a single access (SMB, FTP, FTPS, SFTP or S3) as bindable strings, and VersAcces converts
 * it back to an AccesRepertoire; testing, browsing and saving all use this same conversion.
 * FenetreProcess loads its fields from a ReglagesProcess, keeps video directories and sources in
 * observable lists next to one destination, and builds a cloned settings object in Saisie only
 * when every numeric field parses. Each service call is asynchronous, and an exception from it is
 * shown as text rather than thrown. Passwords and the API key share one rule: null keeps the
 * stored value, empty clears it, and any text replaces it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FendeZo.Commun;

namespace FendeZo.Wpf;

/// <summary>Un accès, dans le formulaire — celui des Réglages comme celui de l'édition.</summary>
public sealed class AccesModele : Modele
{
    /// <summary>
    /// The fields are strings so that Port can be empty or half-typed while the user edits;
    /// conversion happens only in VersAcces.
    /// </summary>
    private string _type;
    private string _chemin;
    private string _serveur;
    private string _port;
    private string _region;
    private string _compartiment;
    private string _clePrivee;
    private bool _certificatNonVerifie;
    private string _identifiant;
    /// <summary>
    /// This field starts as null, meaning "keep the stored password"; only a PasswordBox change
    /// sets it.
    /// </summary>
    private string _nouveauMotDePasse;
    private string _resultat = string.Empty;

    public AccesModele(AccesRepertoire a, bool ecriture, bool protocoleModifiable)
    {
        // A blank id gets a fresh GUID in "N" form (32 hex digits), so entries added in the form
        // can be told apart before they are saved.
        Id = string.IsNullOrWhiteSpace(a.Id) ? Guid.NewGuid().ToString("N") : a.Id;
        // When the protocol is not editable, the type is forced to "smb" whatever was stored, and
        // an unknown type also falls back to "smb".
        _type = protocoleModifiable && TypesAcces.Tous.Contains(a.Type) ? a.Type : "smb";
        _chemin = a.Chemin ?? string.Empty;
        _serveur = a.Serveur ?? string.Empty;
        // A zero or negative port shows as empty so that the default-port hint applies; VersAcces
        // turns empty back into 0.
        _port = a.Port > 0 ? a.Port.ToString(CultureInfo.InvariantCulture) : string.Empty;
        _region = a.Region ?? string.Empty;
        _compartiment = a.Compartiment ?? string.Empty;
        _clePrivee = a.ClePrivee ?? string.Empty;
        _certificatNonVerifie = a.CertificatNonVerifie;
        _identifiant = a.Identifiant ?? string.Empty;
        // Only the flag is loaded; the stored password itself never reaches the form.
        MotDePasseDefini = a.MotDePasseDefini;
        Ecriture = ecriture;
        ProtocoleModifiable = protocoleModifiable;
    }

    public string Id { get; }
    public bool Ecriture { get; }
    /// <summary>
    /// The writable destination stands alone, while non-writable entries are rows of the directory
    /// or source lists.
    /// </summary>
    public bool DansUneListe => !Ecriture;
    public bool ProtocoleModifiable { get; }
    public bool MotDePasseDefini { get; }

    public string Type {
        get => _type;
        set {
            if (value is null || _type == value)
                return;
            _type = value;
            // Changing the type changes every Est* flag, both labels, the port hint and
            // EstRenseigne, so everything is signalled at once.
            SignalerTout();
        }
    }
    public bool EstSmb => _type == "smb";
    public bool EstFtpOuSftp => _type is "ftp" or "ftps" or "sftp";
    public bool EstSftp => _type == "sftp";
    public bool EstFtps => _type == "ftps";
    public bool EstS3 => _type == "s3";

    public string LibelleIdentifiant => EstS3 ? "Clé d'accès" : "Identifiant";
    public string LibelleMotDePasse => EstS3 ? "Clé secrète" : EstSftp ? "Mot de passe (ou phrase de la clé)" : "Mot de passe";
    public string IndicationPort => $"port (vide = {TypesAcces.PortParDefaut(_type)})";

    // Les liaisons cherchent un accesseur public — sans lui, les champs restaient figés à
    // leur valeur de départ et le Sauvegarder rangeait tout vide.
    public string Chemin { get => _chemin; set => Changer(ref _chemin, value); }
    public string Serveur { get => _serveur; set => Changer(ref _serveur, value); }
    public string Port { get => _port; set => Changer(ref _port, value); }
    public string Region { get => _region; set => Changer(ref _region, value); }
    public string Compartiment { get => _compartiment; set => Changer(ref _compartiment, value); }
    public string ClePrivee { get => _clePrivee; set => Changer(ref _clePrivee, value); }
    public bool CertificatNonVerifie { get => _certificatNonVerifie; set => Changer(ref _certificatNonVerifie, value); }
    public string Identifiant { get => _identifiant; set => Changer(ref _identifiant, value); }

    public string NouveauMotDePasse {
        get => _nouveauMotDePasse;
        // Changer returns true only on a real change, so the hint is re-signalled only then.
        set { if (Changer(ref _nouveauMotDePasse, value)) Signaler(nameof(IndicationMotDePasse)); }
    }
    /// <summary>
    /// For example, with a password already stored: no change shows "enregistré — vide = conservé",
    /// a cleared box shows "sera effacé", and typed text shows "nouveau".
    /// </summary>
    public string IndicationMotDePasse => NouveauMotDePasse switch {
        null => MotDePasseDefini ? "enregistré — vide = conservé" : "aucun",
        "" => "sera effacé",
        _ => "nouveau",
    };

    public string Resultat { get => _resultat; set => Changer(ref _resultat, value); }

    private Brush _couleurResultat = Brushes.Gray;

    public Brush CouleurResultat { get => _couleurResultat; set => Changer(ref _couleurResultat, value); }
    /// <summary>Le test, c'est le même tri sur champ qu'à l'enregistrement — un port vide
    /// teste le port par défaut, pas zéro.</summary>
    public AccesRepertoire VersAcces() => new() {
        Id = Id,
        Type = _type,
        Chemin = Chemin.Trim(),
        Serveur = Serveur.Trim(),
        Port = int.TryParse(Port.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0,
        Region = Region.Trim(),
        Compartiment = Compartiment.Trim(),
        ClePrivee = ClePrivee.Trim(),
        CertificatNonVerifie = CertificatNonVerifie,
        Identifiant = Identifiant.Trim(),
        NouveauMotDePasse = NouveauMotDePasse,
    };

    /// <summary>
    /// <c>Serveur</c>, pas l'ensemble des champs : <c>Port</c> a sa valeur par défaut
    /// d'emblée et <c>Region</c> peut rester vide, comme pour AWS — mais sur un compartiment
    /// virtuel-hébergé le champ légitimement vide n'est pas <c>Chemin</c>, c'est
    /// <c>Compartiment</c>.
    /// </summary>
    public bool EstRenseigne => _type switch {
        "smb" => !string.IsNullOrWhiteSpace(Chemin),
        "s3" => string.IsNullOrWhiteSpace(Compartiment) ? !string.IsNullOrWhiteSpace(Chemin) : true,
        _ => !string.IsNullOrWhiteSpace(Serveur),
    };

    // Mêmes étiquettes que le balayage — un accès choisi dans l'un et testé dans l'autre
    // ne se retrouve pas nommé deux fois.
    public static IReadOnlyList<ChoixProtocole> Protocoles { get; } = [
        new("smb", "Windows (SMB / local)"),
        new("ftp", "FTP"),
        new("ftps", "FTPS (FTP + TLS)"),
        new("sftp", "SFTP (SSH)"),
        new("s3", "S3 et compatibles"),
    ];
}

/// <summary>
/// Les réglages d'un process, nouveau ou existant : tous ses champs, l'essai et le parcours de
/// chacun de ses accès, l'essai du PlayOut. Enregistrer ou Dupliquer passent par le service.
/// </summary>
public partial class FenetreProcess : Window
{
    private readonly ClientService _client;
    private readonly ReglagesProcess _reglages;
    /// <summary>
    /// Both lists are bound as ItemsSource, so adding to or removing from them updates the form
    /// directly.
    /// </summary>
    private readonly ObservableCollection<AccesModele> _repertoires;
    private readonly ObservableCollection<AccesModele> _sources;
    private readonly AccesModele _destination;

    /// <summary>Null garde la clé enregistrée, vide l'efface, un texte la remplace.</summary>
    private string? _nouvelleCleApi;

    /// <summary>Le double créé par « Dupliquer », que l'appelant ouvre à son tour.</summary>
    public ReglagesProcess? ProcessDuplique { get; private set; }

    public FenetreProcess(ClientService client, ReglagesProcess reglages, bool nouveau)
    {
        // This must run first, because the named controls used below exist only after it.
        InitializeComponent();
        _client = client;
        _reglages = reglages;
        Title = nouveau ? "Nouveau process" : "Process — " + reglages.Nom;
        // Duplication needs an existing process id, so the button is hidden for a new process.
        BoutonDupliquer.Visibility = nouveau ? Visibility.Collapsed : Visibility.Visible;

        NomBox.Text = reglages.Nom;
        AdresseBox.Text = reglages.PlayOutAdresse;
        PortBox.Text = reglages.PlayOutPort.ToString(CultureInfo.InvariantCulture);
        // _nouvelleCleApi is still null at this point, so the hint reports either the stored key
        // or "aucune".
        IndiquerCle();
        IntervalleBox.Text = reglages.IntervalleScanSecondes.ToString(CultureInfo.InvariantCulture);
        HorizonBox.Text = reglages.HorizonMinutes.ToString(CultureInfo.InvariantCulture);
        ProfondeurBox.Text = reglages.ProfondeurScan.ToString(CultureInfo.InvariantCulture);

        // Directories are read-only with a fixed protocol (forced to smb), sources have an
        // editable protocol, and the destination is writable with a fixed protocol.
        _repertoires = new(reglages.RepertoiresVideo.Select(a => new AccesModele(a, false, false)));
        _sources = new(reglages.Sources.Select(a => new AccesModele(a, false, true)));
        _destination = new AccesModele(reglages.Destination, true, false);
        RepertoiresListe.ItemsSource = _repertoires;
        SourcesListe.ItemsSource = _sources;
        DestinationControle.Content = _destination;
        VerificationBox.SelectedValue = reglages.Verification;

        // The numbers are shown with fr-FR commas; Nombre accepts them back by turning the comma
        // into a dot.
        VolumeBox.Text = reglages.VolumeUtilisableGo.ToString("0.###", Affichage.Fr);
        SeuilHautBox.Text = reglages.SeuilHautPourcent.ToString("0.#", Affichage.Fr);
        SeuilBasBox.Text = reglages.SeuilBasPourcent.ToString("0.#", Affichage.Fr);
        PurgeBox.IsChecked = reglages.PurgeActive;
        CopiesBox.IsChecked = reglages.CopiesActives;
        // A zero or negative cap shows as an empty box, and MainWindow.LireDebit parses the box
        // back on save.
        DebitBox.Text = reglages.DebitMaxMoParSeconde > 0 ? reglages.DebitMaxMoParSeconde.ToString("0.#", Affichage.Fr) : string.Empty;
    }

    private void IndiquerCle() => IndicationCle.Text = _nouvelleCleApi switch
    {
        null => _reglages.CleApiDefinie ? "enregistrée — vide = conservée" : "aucune",
        "" => "sera effacée",
        _ => "nouvelle",
    };

    private void CleApi_Changed(object sender, RoutedEventArgs e)
    {
        // Once the box has been touched it never returns to null: emptying it yields "", which
        // means the key will be erased.
        _nouvelleCleApi = CleApiBox.Password;
        IndiquerCle();
    }

    private void MotDePasse_Changed(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so this handler pushes the text into the
        // AccesModele that the item template gives as DataContext.
        if (sender is PasswordBox boite && boite.DataContext is AccesModele acces)
            acces.NouveauMotDePasse = boite.Password;
    }

    /// <summary>
    /// The buttons sit inside item templates whose DataContext is the access; any other sender
    /// gives null and the handlers do nothing.
    /// </summary>
    private static AccesModele? Acces(object sender) => (sender as FrameworkElement)?.DataContext as AccesModele;

    private static void Ecrire(TextBlock cible, string texte, bool ok)
    {
        cible.Text = texte;
        cible.Foreground = Affichage.Pinceau(ok ? "StateOk" : "StateDanger");
    }

    // ---- accès ----

    private async void Tester_Click(object sender, RoutedEventArgs e)
    {
        if (Acces(sender) is not { } acces)
            return;
        acces.CouleurResultat = Affichage.Pinceau("TextSecondary");
        // The pending text is shown before the await, so it stays visible until the service
        // answers.
        acces.Resultat = "Essai…";
        try
        {
            // The test uses the unsaved fields as typed, including a new password, together with
            // the process id and the write flag.
            var reponse = await _client.TesterAsync(new OrdreTester { Acces = acces.VersAcces(), Ecriture = acces.Ecriture, ProcessId = _reglages.Id });
            acces.Resultat = reponse.Message;
            acces.CouleurResultat = Affichage.Pinceau(reponse.Ok ? "StateOk" : "StateDanger");
        }
        catch (Exception exception)
        {
            acces.Resultat = "Service injoignable : " + exception.Message;
            acces.CouleurResultat = Affichage.Pinceau("StateDanger");
        }
    }

    private void Parcourir_Click(object sender, RoutedEventArgs e)
    {
        if (Acces(sender) is not { } acces)
            return;
        // Browsing starts from the access as typed, and a cancelled dialog leaves its fields
        // untouched.
        var fenetre = new FenetreParcourir(_client, _reglages.Id, acces.VersAcces()) { Owner = this };
        if (fenetre.ShowDialog() != true)
            return;
        acces.Chemin = fenetre.CheminChoisi;
        // Only an S3 access takes a chosen bucket in addition to the path.
        if (acces.EstS3)
            acces.Compartiment = fenetre.CompartimentChoisi;
    }

    private void Retirer_Click(object sender, RoutedEventArgs e)
    {
        // The entry is removed from the directories first, then from the sources if it was not
        // there; an entry found in neither list is ignored.
        if (Acces(sender) is { } acces && !_repertoires.Remove(acces))
            _sources.Remove(acces);
    }

    private void AjouterRepertoire_Click(object sender, RoutedEventArgs e) =>
        _repertoires.Add(new AccesModele(new AccesRepertoire(), false, false));

    private void AjouterSource_Click(object sender, RoutedEventArgs e) =>
        _sources.Add(new AccesModele(new AccesRepertoire(), false, true));

    // ---- PlayOut ----

    private async void TesterPlayOut_Click(object sender, RoutedEventArgs e)
    {
        // The port is checked before any call; an unreadable port is reported in MessageTexte, not
        // in ResultatPlayOut, and focus moves to the box.
        if (!Entier(PortBox, "Port du PlayOut", out var port))
            return;
        Ecrire(ResultatPlayOut, "Essai…", true);
        try
        {
            // The typed address and the pending key are sent, so a new key can be tested before it
            // is saved.
            var reponse = await _client.TesterPlayOutAsync(new OrdreTesterPlayOut
            {
                Adresse = AdresseBox.Text.Trim(), Port = port, ProcessId = _reglages.Id, NouvelleCleApi = _nouvelleCleApi,
            });
            Ecrire(ResultatPlayOut, reponse.Message, reponse.Ok);
        }
        catch (Exception exception)
        {
            Ecrire(ResultatPlayOut, "Service injoignable : " + exception.Message, false);
        }
    }

    /// <summary>Ajoute les répertoires vidéo que le PlayOut déclare et qui manquent à la liste.</summary>
    private async void LireRepertoires_Click(object sender, RoutedEventArgs e)
    {
        if (!Entier(PortBox, "Port du PlayOut", out var port))
            return;
        Ecrire(ResultatPlayOut, "Lecture…", true);
        try
        {
            var reponse = await _client.RepertoiresPlayOutAsync(new OrdreRepertoiresPlayOut
            {
                Adresse = AdresseBox.Text.Trim(), Port = port, ProcessId = _reglages.Id, NouvelleCleApi = _nouvelleCleApi,
            });
            // Only paths missing from the list are added, compared case-insensitively: "V:\Clips"
            // is skipped when "v:\clips" is present. The filter runs as each item is added, so a
            // path repeated in the reply is added only once.
            foreach (var repertoire in reponse.Repertoires.Where(r => _repertoires.All(a => !string.Equals(a.Chemin, r.Chemin, StringComparison.OrdinalIgnoreCase))))
                _repertoires.Add(new AccesModele(new AccesRepertoire { Chemin = repertoire.Chemin }, false, false));
            Ecrire(ResultatPlayOut, reponse.Message, reponse.Ok);
        }
        catch (Exception exception)
        {
            Ecrire(ResultatPlayOut, "Service injoignable : " + exception.Message, false);
        }
    }

    // ---- enregistrer, dupliquer ----

    private bool Entier(TextBox champ, string nom, out int valeur)
    {
        // The text is trimmed and read in the invariant culture, so "8 080" is rejected.
        if (int.TryParse(champ.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out valeur))
            return true;
        Ecrire(MessageTexte, nom + " : nombre entier attendu.", false);
        champ.Focus();
        return false;
    }

    private bool Nombre(TextBox champ, string nom, out double valeur)
    {
        // "12,5" and "12.5" both read as 12.5, but "1.234,5" becomes "1.234.5" and is rejected.
        if (double.TryParse(champ.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out valeur))
            return true;
        Ecrire(MessageTexte, nom + " : nombre attendu.", false);
        champ.Focus();
        return false;
    }

    /// <summary>Les réglages tels que saisis, sur une copie de ceux reçus ; null si un nombre est illisible.</summary>
    private ReglagesProcess? Saisie()
    {
        // The edits go to a clone, so _reglages keeps the values as received even when the service
        // refuses the save.
        var r = _reglages.Cloner();
        // Checks stop at the first unreadable field, which is reported and focused, in this order:
        // port, interval, horizon, depth, volume, high threshold, low threshold.
        if (!Entier(PortBox, "Port du PlayOut", out var port) || !Entier(IntervalleBox, "Intervalle", out var intervalle)
            || !Entier(HorizonBox, "Horizon", out var horizon) || !Entier(ProfondeurBox, "Profondeur", out var profondeur)
            || !Nombre(VolumeBox, "Volume utilisable", out var volume) || !Nombre(SeuilHautBox, "Seuil haut", out var haut)
            || !Nombre(SeuilBasBox, "Seuil bas", out var bas))
            return null;
        if (!MainWindow.LireDebit(DebitBox.Text, out var debit))
        {
            Ecrire(MessageTexte, "Débit maximum : nombre attendu (Mo/s).", false);
            return null;
        }

        r.Nom = NomBox.Text.Trim();
        r.PlayOutAdresse = AdresseBox.Text.Trim();
        r.PlayOutPort = port;
        // The tri-state key is passed as it stands: null, empty or a new text.
        r.NouvelleCleApi = _nouvelleCleApi;
        (r.IntervalleScanSecondes, r.HorizonMinutes, r.ProfondeurScan) = (intervalle, horizon, profondeur);
        // Rows missing their required field are dropped without a message, for example an added
        // row left blank.
        r.RepertoiresVideo = _repertoires.Where(a => a.EstRenseigne).Select(a => a.VersAcces()).ToList();
        r.Sources = _sources.Where(a => a.EstRenseigne).Select(a => a.VersAcces()).ToList();
        // The destination is kept even when its required field is empty.
        r.Destination = _destination.VersAcces();
        // Verifications.Taille is used when no choice is selected.
        r.Verification = VerificationBox.SelectedValue as string ?? Verifications.Taille;
        (r.VolumeUtilisableGo, r.SeuilHautPourcent, r.SeuilBasPourcent) = (volume, haut, bas);
        r.PurgeActive = PurgeBox.IsChecked == true;
        r.CopiesActives = CopiesBox.IsChecked == true;
        r.DebitMaxMoParSeconde = debit;
        return r;
    }

    private async void Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        if (Saisie() is not { } reglages)
            return;
        try
        {
            var reponse = await _client.EnregistrerAsync(reglages);
            // Setting DialogResult closes the dialog with a true result; a refused save keeps the
            // window open and shows the message.
            if (reponse.Ok)
                DialogResult = true;
            else
                Ecrire(MessageTexte, reponse.Message, false);
        }
        catch (Exception exception)
        {
            Ecrire(MessageTexte, "Service injoignable : " + exception.Message, false);
        }
    }

    private async void Dupliquer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Duplication works from the stored settings by id, so edits not yet saved are not
            // copied.
            var reponse = await _client.DupliquerAsync(_reglages.Id);
            if (!reponse.Ok)
            {
                Ecrire(MessageTexte, reponse.Message, false);
                return;
            }
            // The configuration is read again to get the full settings of the copy by the returned
            // id, which stays null if no process matches. Close without DialogResult makes
            // ShowDialog return false, and the caller then reads ProcessDuplique.
            ProcessDuplique = (await _client.ConfigAsync()).Process.FirstOrDefault(p => p.Id == reponse.Id);
            Close();
        }
        catch (Exception exception)
        {
            Ecrire(MessageTexte, "Service injoignable : " + exception.Message, false);
        }
    }
}
