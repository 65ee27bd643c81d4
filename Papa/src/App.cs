using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Papa
{
    /// <summary>The program's start: shows MainPage in the window and hands it the launch arguments.</summary>
    sealed class App : Application
    {
        static void Main()
        {
            Application.Start(p => new App());
        }

        protected override async void OnLaunched(LaunchActivatedEventArgs e)
        {
            var rootFrame = new Frame();
            Window.Current.Content = rootFrame;
            rootFrame.Navigate(typeof(MainPage), e.Arguments);
            Window.Current.Activate();
            await MainPage.Me.HandleMsgAsync(e.Arguments);
        }
    }
}
