using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinSCP;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace TeldeRa
{
    /// <summary>
    /// TextBox subclass used as a label so users can select and copy text but not edit it.
    /// </summary>
    public class TextBlockEx : TextBox
    {
        public TextBlockEx()
        {
            // Zero border makes the box look like plain text.
            BorderThickness = new Thickness(0.0);
            IsReadOnly = true;
            TextWrapping = TextWrapping.Wrap;
        }
    }
}
