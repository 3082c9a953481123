/*
 * Lists the service's pending errors and clears them on request. ChargerAsync fills the list and
 * keeps the highest Numero seen in _jusqua. Clear_Click sends that value as the limit to
 * EffacerErreursAsync, and with an empty list the limit is 0.
 */
using System.Windows;
using System.Windows.Controls;
using FendeZo.Commun;

namespace FendeZo.Wpf;

/// <summary>
/// Les erreurs que le service garde en attente. Le bouton Clear les enlève de
/// l'attente ; le journal, lui, garde tout.
/// </summary>
public partial class FenetreErreurs : Window
{
    readonly ClientService _client;
    long _jusqua;

    public FenetreErreurs(ClientService client)
    {
        InitializeComponent();
        _client = client;

        Loaded += async (_, _) => await ChargerAsync();
    }

    async Task ChargerAsync()
    {
        try
        {
            var erreurs = await _client.ErreursAsync();
            Liste.ItemsSource = erreurs.Select(l => new LigneErreur(l)).ToList();
            _jusqua = erreurs.Count == 0 ? 0 : erreurs.Max(l => l.Numero);

            MessageTexte.Text = erreurs.Count == 0
                ? "Aucune erreur en attente."
                : erreurs.Count + " erreur(s), la plus récente en haut. Le journal garde tout.";
        }
        catch (Exception ex)
        {
            // Any failure, ErreurService included, ends up as this single line, and the list
            // already shown stays in place.
            MessageTexte.Text = "Service injoignable : " + ex.Message;
        }
    }

    async void Actualiser_Click(object sender, RoutedEventArgs e) => await ChargerAsync();

    async void Clear_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ReponseSimple r = await _client.EffacerErreursAsync(_jusqua);
            // Reloading first and setting the text afterwards lets the service's reply replace the
            // count that ChargerAsync just wrote.
            await ChargerAsync();
            MessageTexte.Text = r.Message;
        }
        catch (Exception ex)
        {
            MessageTexte.Text = "Service injoignable : " + ex.Message;
        }
    }
}
