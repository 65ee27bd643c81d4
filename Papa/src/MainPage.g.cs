// What the XAML compiler would generate from MainPage.xaml: a field for each x:Name, and
// InitializeComponent, which builds the page from the .xaml.
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

#pragma warning disable CS0649 // the fields are set by LoadComponent, from x:Name

namespace Papa
{
    partial class MainPage : Page
    {
        private TextBlock Progress;
        private ContentDialog InstallPicker;
        private ListBox Installers;
        private ContentDialog Launcher;
        private ContentDialog MiscDialog;
        private ScrollViewer scrolly;
        private TextBlock Output;

        public void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("ms-appx:///MainPage.xaml"));
        }
    }
}
