/*
 * Panel shown after a failed update; its Retry button runs whatever command is bound to Action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Updater.Presentation.Controls
{
    public partial class Error : UserControl
    {
        /// <summary>
        /// Bound to the button's Command, so with no command set, clicking does nothing.
        /// </summary>
        public static readonly DependencyProperty ActionProperty = DependencyProperty.Register(
            "Action", typeof(ICommand),
            typeof(Error), new PropertyMetadata());

        public Error()
        {
            InitializeComponent();
        }

        public ICommand Action
        {
            get => (ICommand) GetValue(ActionProperty);
            set => SetValue(ActionProperty, value);
        }
    }
}
