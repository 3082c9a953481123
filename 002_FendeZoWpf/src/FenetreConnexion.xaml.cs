/*
 * Dialog that edits the stored service address and port. Saisie checks the fields, and TesterAsync
 * asks that service for its state and reports in ResultatTexte. Enregistrer writes the values into
 * the shared MemoireConnexion and then closes with DialogResult true.
 */
using System.Windows;
using FendeZo.Commun;

namespace FendeZo.Wpf;

public partial class FenetreConnexion : Window
{
    readonly MemoireConnexion _memoire;

    public FenetreConnexion(MemoireConnexion memoire)
    {
        InitializeComponent();
        _memoire = memoire;
        AdresseBox.Text = memoire.Adresse;
        PortBox.Text = memoire.Port.ToString();
    }

    (string Adresse, int Port)? Saisie()
    {
        // The port is checked before the address, so with both wrong only the port message shows.
        // Values such as "0" or "70000" are refused.
        if (!int.TryParse(PortBox.Text.Trim(), out int port) || port is < 1 or > 65535)
        {
            Afficher("Port invalide : entre 1 et 65535.", false);
            return null;
        }
        string adresse = AdresseBox.Text.Trim();
        if (adresse.Length == 0)
        {
            Afficher("Adresse obligatoire.", false);
            return null;
        }
        return (adresse, port);
    }

    async Task<bool> TesterAsync()
    {
        if (Saisie() is not (var adresse, var port)) return false;

        Afficher("Essai…", true);
        try
        {
            // A throwaway client built from the typed values. Only the version, machine and
            // process count are read from the answer.
            EtatMover etat = await new ClientService(adresse, port).EtatAsync(long.MaxValue);
            Afficher($"Connecté : FendeZo {etat.Version} sur {etat.Machine}, {etat.Process.Count} process.", true);
            return true;
        }
        catch (ErreurService e)
        {
            Afficher(e.Message, false);
        }
        catch (Exception e)
        {
            Afficher("Service injoignable : " + e.Message + ". Le service « FendeZo » est-il démarré ?", false);
        }
        return false;
    }

    async void Tester_Click(object sender, RoutedEventArgs e) => await TesterAsync();

    async void Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        if (Saisie() is not (var adresse, var port)) return;

        // The question appears only when the test fails. No is the default button, so pressing
        // Enter returns without saving. Saisie runs again inside TesterAsync and gives the same
        // result.
        if (!await TesterAsync() && MessageBox.Show(this,
                "Le service ne répond pas à cette adresse. Enregistrer quand même ?",
                "FendeZo", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        _memoire.Adresse = adresse;
        _memoire.Port = port;
        // If writing fails, the dialog stays open showing why, and DialogResult is not set.
        try { _memoire.Enregistrer(); }
        catch (Exception ex) { Afficher("Mémorisation impossible : " + ex.Message, false); return; }

        DialogResult = true;
    }

    void Afficher(string texte, bool ok)
    {
        ResultatTexte.Text = texte;
        ResultatTexte.Foreground = Affichage.Pinceau(ok ? "StateOk" : "StateDanger");
    }
}
