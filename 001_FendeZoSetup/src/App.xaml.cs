/*
 * Shows any exception left unhandled on the WPF dispatcher thread to the user, in an error box
 * with its message.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace FendeZo.Setup
{
    public partial class App : Application
    {
        public App()
        {
            DispatcherUnhandledException += (s, e) =>
            {
                MessageBox.Show("Erreur imprévue :\n\n" + e.Exception.Message,
                    "FendeZo — installation", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled stops WPF from closing the installer once the box
                // is dismissed.
                e.Handled = true;
            };
        }
    }
}
