// Stand-in for SharePoint's stsadm.exe, part of the SharePoint host, which can't be had here: it knows
// the one operation mlstadm starts on each web server, says that it ran it and copies nothing.
using System;

namespace Stsadm
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "-o" && args[1] == "copyappbincontent")
            {
                Console.WriteLine("stsadm (stand-in): operation copyappbincontent completed successfully, nothing copied.");
                return 0;
            }
            Console.WriteLine("stsadm (stand-in): command line error, only \"-o copyappbincontent\" is known.");
            return -1;
        }
    }
}
