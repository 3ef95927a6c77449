/*
 * Console entry point that accepts exactly two arguments, -o followed by one of two command names,
 * and runs the matching farm-wide stsadm command class directly. The command's output text is
 * printed and its return code becomes the exit code. Any other command line prints usage and exits
 * with -2, which keeps it apart from the -1 the commands return on failure.
 */
using System;
using System.Collections.Specialized;
using System.Management;
using System.Security.Principal;
using PelriRia.SharePoint.Statistics.stsadm;



namespace PelriRia.SharePoint.Statistics.mlstadm
{
    class Program
    {
        static int Main(string[] args)
        {

            Console.WriteLine();

            if (args.Length != 2)
            {
                ShowCommandLineError();
                return -2;
            }

            string commandkey = args[0];
            string commandtorun = args[1];

            // Both comparisons are ordinal and case-sensitive, and the option must come first, so
            // "-O" or swapped arguments are rejected.
            if ((commandkey != "-o") || ((commandtorun != "mlstrestartsptimer") && (commandtorun != "mlstcopyappbincontent")))
            {
                ShowCommandLineError();
                return -2;
            }

            int returnCode = 0;
            string output;

            switch (commandtorun)
            {
                case "mlstrestartsptimer":
                    MLRestartSPTimer cmdmlstrestartsptimer = new MLRestartSPTimer();
                    // An empty dictionary never holds the debug key, so failures inside the
                    // command print only exception messages.
                    returnCode = cmdmlstrestartsptimer.Run(commandtorun, new StringDictionary(), out output);
                    Console.WriteLine(output);
                    break;


                case "mlstcopyappbincontent":
                    MLCopyAppBinContent cmdmlstcopyappbincontent = new MLCopyAppBinContent();
                    returnCode = cmdmlstcopyappbincontent.Run(commandkey, new StringDictionary(), out output);
                    Console.WriteLine(output);
                    break;
            }

            return returnCode;
        }


        private static void ShowCommandLineError()
        {
            Console.WriteLine("Command line error");
            Console.WriteLine();

            PrintUsage();
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("           mlstadm.exe -o mlstrestartsptimer");
            Console.WriteLine("           mlstadm.exe -o mlstcopyappbincontent");
        }

     
   
    }
}
