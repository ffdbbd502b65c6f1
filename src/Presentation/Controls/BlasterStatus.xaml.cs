/*
 * Exposes a bool dependency property that the control's XAML uses to switch between a connected
 * text and a waiting text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Updater.Presentation.Controls
{
    public partial class BlasterStatus : UserControl
    {
        /// <summary>
        /// Defaults to false, so the waiting text shows until a binding supplies a value.
        /// </summary>
        public static readonly DependencyProperty BlasterConnectedProperty =
            DependencyProperty.Register("BlasterConnected", typeof(bool),
                typeof(BlasterStatus), new PropertyMetadata(false));

        public BlasterStatus()
        {
            InitializeComponent();
        }

        public bool BlasterConnected
        {
            get => (bool) GetValue(BlasterConnectedProperty);
            set => SetValue(BlasterConnectedProperty, value);
        }
    }
}
