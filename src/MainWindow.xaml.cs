using System.Windows;
using TalleLia.Config;

namespace TalleLia;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = Constants.AppDisplayName;

        // Opens at the base size, scaled down with its proportions kept where that would take more
        // than ScreenFraction of the work area.
        var workArea = SystemParameters.WorkArea;
        var scale = Math.Min(1.0, Math.Min(
            workArea.Width * Constants.ScreenFraction / Constants.WindowBaseWidth,
            workArea.Height * Constants.ScreenFraction / Constants.WindowBaseHeight));
        Width = Constants.WindowBaseWidth * scale;
        Height = Constants.WindowBaseHeight * scale;
    }
}
