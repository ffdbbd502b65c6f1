/*
 * Code-behind for the panel shown once the firmware update has completed.
 */
using System.Windows;
using System.Windows.Controls;
using Updater.Presentation.ViewModels;

namespace Updater.Presentation.Controls
{
    public partial class Done : UserControl
    {
        public Done()
        {
            InitializeComponent();
        }
    }
}
