using System.Runtime;
using System.Security.Authentication.ExtendedProtection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Drawing = System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfApp = System.Windows.Application;
using System.Security.Cryptography;
using WinForms = System.Windows.Forms;

namespace GUI_App
{
    public partial class MainWindow : Window
    {
        private readonly partial record struct QuickAccessPinDrop;
    }
}
