/*
 * Passes an integer percentage to its XAML, which shows it both as a circular bar and as text
 * ending in a percent sign.
 */
using System.Windows;
using System.Windows.Controls;

namespace Updater.Presentation.Controls
{
    public partial class UpdateProgress : UserControl
    {
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
            "Progress", typeof(int),
            typeof(UpdateProgress), new PropertyMetadata(0));

        public int Progress
        {
            get => (int) GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        public UpdateProgress()
        {
            InitializeComponent();
        }
    }
}
