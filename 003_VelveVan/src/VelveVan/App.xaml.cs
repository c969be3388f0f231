/*
 * Lets only one copy of the program start, using a named system mutex kept in a static field for
 * the life of the process. The first copy creates the mutex and owns it, releases it, takes it
 * again without waiting, and points WPF at the main window. A copy started while another copy
 * still holds the name does not own the mutex, so its release throws, and it shuts down before any
 * window loads.
 */
using System;                                                                                                                                           
using System.Threading;                                                                                                                                         
using System.Windows;                                                                                                                                          
                                                                                                                                                                
namespace VelveVan                                                                                                                                            
{                                                                                                                                                               
    public partial class App                                                                                                                                  
    {                                                                                                                                                         
        /// <summary>
        /// Initialised before OnStartup runs. Initial ownership is granted only if this call
        /// creates the named mutex. Holding the handle in a static field keeps the name in
        /// existence while this process runs.
        /// </summary>
        private static Mutex traymutex = new Mutex(true, "{6872001D-4EB8-40FD-A53D-91246DDE59F0}");                                                     
                                                                                                                                                                
        /// <summary>
        /// The release test comes before base.OnStartup, so a second copy never raises the Startup
        /// event or opens a window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)                                                                                                
        {                                                                                                                                                     
            try                                                                                                                                               
            {                                                                                                                                                 
                // ReleaseMutex throws ApplicationException when this thread does not own the
                // mutex. That happens in a copy started while another copy holds the name.
                traymutex.ReleaseMutex();                                                                                                               
            }                                                                                                                                                 
            catch // If already launched mutex has created, the ReleaseMutex throws an exception                                                              
            {                                                                                                                                                
                // Shutdown alone does not leave this method, so the return keeps the rest of
                // startup from running.
                Current.Shutdown();                                                                                                                          
                return;                                                                                                                                      
            }                                                                                                                                                
            // A zero timeout makes this a non-blocking test. It returns false at once if the mutex
            // is owned elsewhere, instead of waiting.
            if (traymutex.WaitOne(TimeSpan.Zero, true))                                                                                                     
            {                                                                                                                                                
                base.OnStartup(e);                                                                                                                           
                // WPF reads StartupUri after OnStartup returns, so setting it here still loads
                // MainWindow.
                Current.StartupUri = new Uri("MainWindow.xaml", UriKind.RelativeOrAbsolute);
                // Ownership is handed back at once. Later copies are kept out because the named
                // mutex exists, not because anyone owns it.
                traymutex.ReleaseMutex();                                                                                                               
            }                                                                                                                                                
            else                                                                                                                                               
            {                                                                                                                                          
                // Reached when another thread or process owns the mutex at this moment, so this
                // copy quits without a window.
                Current.Shutdown();                                                                                                                          
            }                                                                                                                                                
        }                                                                                                                                                     
    }                                                                                                                                                         
}                                                                                                                                                               
