using System;
using Microsoft.Deployment.WindowsInstaller;

namespace RunCustomAction
{
    // Plays msiexec's part for one deferred custom action of DFDSRevitFamiliesCA:
    // RunCustomAction ACTION "KEY=value;KEY=value"
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (Session session = Installer.OpenPackage("RunCustomAction", false))
            {
                session["CustomActionData"] = args[1];
                // args[0] must name a public static method of CustomActions taking a Session; an
                // unknown name makes GetMethod return null.
                ActionResult result = (ActionResult)typeof(DFDSRevitFamiliesCA.CustomActions).GetMethod(args[0]).Invoke(null, new object[] { session });
                Console.WriteLine(result);
            }
        }
    }
}
