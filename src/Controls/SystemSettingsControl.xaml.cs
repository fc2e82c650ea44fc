/*
 * Code-behind that only loads the settings control's XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyleNor.Controls
{
    public partial class SystemSettingsControl : UserControl
    {
        public SystemSettingsControl()
        {
            InitializeComponent();
        }
    }
}
