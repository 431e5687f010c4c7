using System;
using System.Windows.Threading;

namespace utilities
{
    public class ExceptionHelper
    {
        // This is the global exception handler that will capture and log any uncaught exceptions
        public static void GlobalExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception exception = (Exception)args.ExceptionObject;
            LogWrapper.Logger.Fatal("Unhandled exception caught : " + exception.ToString());
        }

        // This handler replaces the one for the app thread.
        public static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogWrapper.Logger.Fatal("Unhandled exception caught in App Dispatcher: " + e.Exception);
            // Marking the exception handled stops WPF from shutting the application down, so
            // execution continues after the error is logged.
            e.Handled = true;
        }
    }
}
