/*
 * After normal startup, hooks a handler for exceptions left unhandled on the UI dispatcher, which
 * shows their message and stack trace in a message box.
 */
using System;
using System.Windows;

namespace NetworkCheckSuite
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
        }

        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Handled is never set, so the exception still counts as unhandled after the box
            // closes.
            MessageBox.Show(string.Format("{0}:\r\n\r\n{1}", e.Exception.Message, e.Exception.StackTrace), "Unhandled exception!"); 
        }
    }
}
