using System;
using Library;

namespace LibraryExample
{
    /// <summary>
    /// LibraryExample SERVER SERIAL MODEL: prints the driver list the server gives for the model,
    /// with the installed versions, then the drivers that need an update.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Driver driver = new Driver(args[0], args[1], args[2]);
            foreach (Driver.DriverItem item in driver.AllItems)
            {
                string installed = item.device_id != "" ? item.version_system : item.version_software;
                Console.WriteLine("{0}: server {1}, installed {2}", item.title, item.version, installed);
            }
            Console.WriteLine("Need an update:");
            foreach (Driver.DriverItem item in driver.NeedUpgradeItems())
            {
                Console.WriteLine("  {0} -> {1}", item.title, item.version);
            }
        }
    }
}
