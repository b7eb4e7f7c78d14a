using System;
using System.IO;

namespace SuiteExample
{
    /// <summary>
    /// Uses EvreDor and SolteDor as another program of the suite would: it sets where it runs,
    /// opens a help topic and writes an entry to the application log (RWSCC.txt beside it).
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            EvreDor.Globals.ThisApplicationPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            EvreDor.Globals.GetHelpTopic("Overview.htm");
            SolteDor.LogToDB.LogToDatabase("SuiteExample", "The example program ran.");
            Console.WriteLine("Logged to AppLog as " + System.Security.Principal.WindowsIdentity.GetCurrent().Name);
        }
    }
}
