using System;
using System.Net;

using DRARORO.ALM.CredentialManager;
using DRARORO.ALM.CredentialManager.ALMAuthSettings;
using DRARORO.ALM.CredentialManager.Settings;

namespace Example
{
    /// <summary>
    /// Stores the credential given on the command line, reads it back and prints the web settings.
    /// Usage: Example.exe NAME USER PASSWORD [DOMAIN]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example.exe NAME USER PASSWORD [DOMAIN]");
                return 2;
            }

            string domain = args.Length > 3 ? args[3] : string.Empty;
            CredentialManager.SetCredential(args[0], new NetworkCredential(args[1], args[2], domain));
            NetworkCredential read = CredentialManager.GetCredential(args[0]);
            Console.WriteLine($"{args[0]}: user {read.UserName}, password {read.Password}, domain {read.Domain}");

            Console.WriteLine($"AuthMode: {new AlmAuthenticationSettings().AuthMode}");
            Console.WriteLine($"ProxyType: {AlmGeneralSettings.ReadProxyType()}");
            return 0;
        }
    }
}
