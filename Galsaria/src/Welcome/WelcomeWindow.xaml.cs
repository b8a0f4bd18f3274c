namespace Galsaria.Welcome;

using System.Windows;

/// <summary>The welcome window: a scrolling page over a footer. WelcomeHost fills both.</summary>
internal sealed partial class WelcomeWindow : Window
{
    public WelcomeWindow()
    {
        this.InitializeComponent();
    }
}
