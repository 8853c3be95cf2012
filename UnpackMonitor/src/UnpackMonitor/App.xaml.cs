/*
 * Custom entry point that shows a splash image and initializes the application. It then fades the
 * splash out and starts the message loop.
 */
using System;
using System.Windows;

namespace UnpackMonitor {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        public static void Main() 
        {

            SplashScreen splashScreen = new SplashScreen("um.png");
            // False keeps the splash open until the Close call below ends it.
            splashScreen.Show(false);
            App app = new App();
            app.InitializeComponent();
            splashScreen.Close(TimeSpan.FromMilliseconds(1000));
            app.Run();
            
        }
    }
}
