/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace TalleLia.Controls;

public partial class LogoControl : UserControl
{
    public LogoControl()
    {
        InitializeComponent();
    }
}
