/*
 * Restarts the farm's timer service on every server that hosts an instance of it, using a Windows
 * service controller aimed at each server by name. Servers are handled one after another: stop,
 * wait, pause one second, start, wait. A failure on one server is caught and printed, and the loop
 * goes on, so the final -1 and error text only say that at least one server failed.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel.Design;
using Microsoft.SharePoint;

using Microsoft.SharePoint.Administration;
using System.ServiceProcess;
using System.Threading;
using Microsoft.SharePoint.Utilities;

namespace PelriRia.SharePoint.Statistics.stsadm
{
    public class MLRestartSPTimer : Microsoft.SharePoint.StsAdmin.ISPStsadmCommand
    {
        public string GetHelpMessage(string command)
        {
            return ("");
        }


        public int Run(string command, StringDictionary keyValues, out string output)
        {
            output = "Operation completed successfully";
            int returnCode = 0;


            SPFarm farm = SPFarm.Local;
            if (farm == null)
            {
                output = "Can not access to SharePoint object model";
                return -1;
            }

            SPTimerService timerService = farm.TimerService;
            bool someserversconfigurationfailed = false;
            // The timer service's object-model name is used as the Windows service name on each
            // remote server.
            string timerServiceName = timerService.Name;

            foreach (SPTimerServiceInstance instance in timerService.Instances)
            {

                try
                {
                    string instanceServerName = instance.Server.DisplayName;

                    // The controller holds service handles, so it is disposed after each server.
                    using (ServiceController timerSVC = new ServiceController(timerServiceName, instanceServerName))
                    {
                        Console.WriteLine("Restarting SharePoint 2010 Timer service on server {0}...", instanceServerName);
                        Console.WriteLine("The SharePoint 2010 Timer service is stopping.");

                        // A service already stopped or stopping gets no Stop call, and for
                        // StopPending nothing waits here, so the stop may still be under way when
                        // the start check below runs.
                        if ((timerSVC.Status != ServiceControllerStatus.Stopped) && 
                            (timerSVC.Status != ServiceControllerStatus.StopPending))
                        {
                            timerSVC.Stop();
                            // WaitForStatus is given no timeout, so a service that never reaches
                            // Stopped blocks the whole run.
                            timerSVC.WaitForStatus(ServiceControllerStatus.Stopped);
                        }

                        Console.WriteLine("The SharePoint 2010 Timer service was stopped successfully.");
                        Thread.Sleep(1000);


                        Console.WriteLine("The SharePoint 2010 Timer service is starting.");

                        // Start is sent only when the service is down; one found running at this
                        // point is left alone and the success line is still printed.
                        if ((timerSVC.Status == ServiceControllerStatus.Stopped) ||
                            (timerSVC.Status == ServiceControllerStatus.StopPending))
                        {
                            timerSVC.Start();
                            timerSVC.WaitForStatus(ServiceControllerStatus.Running);
                        }
                 
                    
                        Console.WriteLine("The SharePoint 2010 Timer service was started successfully.");
                    }
                }
                catch (Exception exc)
                {
                    someserversconfigurationfailed = true;

                    // With a debug key the full exception, stack trace included, is printed;
                    // otherwise only its message.
                    if (keyValues.ContainsKey("debug"))
                        Console.WriteLine(exc.ToString());
                    else
                        Console.WriteLine(exc.Message);
                }
                finally
                {
                    Console.WriteLine();

                }
            }

            if (someserversconfigurationfailed)
            {
                returnCode = -1;
                output = "Operation completed with errors";
            }

            return returnCode;
        }
        
    }
}
