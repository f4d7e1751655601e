using System;
using System.Linq;

namespace Example
{
    /// <summary>
    /// The host's part: opens the model named on the command line ("-" for none) in the Solid Edge
    /// stand-in, connects the add-in and runs the commands named after it (Upload by default).
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            SolidEdgeFramework.Application application = new SolidEdgeFramework.Application();
            if (args.Length > 0 && args[0] != "-")
                application.Open(args[0]);

            IxsaRa.AddIn addIn = new IxsaRa.AddIn();
            addIn.OnConnection(application);
            foreach (string command in args.Length > 1 ? args.Skip(1) : new string[] { "Upload" })
            {
                if (command == "Logout")
                    addIn.Logout();
                else
                    addIn.Upload();
                Console.WriteLine(command + ": " + application.StatusBar);
            }
        }
    }
}
