using System.IO.Compression;
using System.Net.Http;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;

namespace FendeZo.Setup
{
    /// <summary>
    /// One progress log line, with its text and the brush used to colour it.
    /// </summary>
    public sealed class LigneJournal
    {
        public string Texte { get; set; }
        public Brush Couleur { get; set; }
    }
}
