using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.PowerShell;

namespace Torritix.AddIns.ViewAddIn.CalsaRo
{
    /// <summary>
    /// Asks through the console's PowerShell whether the appliance answers, and tells the plugin when it knows.
    /// </summary>
    public class PowershellHandlerClass
    {
        public string serverPath;
        public event EventHandler ThrowEvent;
        private WebBrowser webBrowser;

        /// <summary>
        /// Starts the check of the appliance read from the registry.
        /// </summary>
        public PowershellHandlerClass(PowerShellContext powerShellContext, WebBrowser webBrowser)
        {
            this.webBrowser = webBrowser;
            // The address is read once. If GetRegistryKey has not run before this, it is empty.
            serverPath = Helper.applianceAddress;
            // With -InformationLevel Quiet, Test-NetConnection prints only True or False, and that
            // line is read as a bool.
            powerShellContext.ExecuteScript<bool>("Test-NetConnection -ComputerName " + serverPath + " -Port 443 -InformationLevel Quiet", ConnectionChecked);
        }

        /// <summary>
        /// Keeps the result of the check, then raises ThrowEvent on the browser's thread.
        /// </summary>
        private void ConnectionChecked(IList<bool> output, Exception error)
        {
            // One True line is enough. Empty output with no error counts as Error.
            if (error == null && output.Contains(true))
            {
                // The state is set before the event so that handlers read the final value.
                Helper.connectionAvailable = Helper.ConnectionAvailablePossibleValues.Available;
            }
            else
            {
                Helper.connectionAvailable = Helper.ConnectionAvailablePossibleValues.Error;
                Helper.log.Error("The appliance " + serverPath + " does not answer on port 443: " + (error == null ? "False" : error.Message));
            }
            // The callback may come on another thread, so the event is raised on the thread that
            // owns the browser. BeginInvoke does not wait for the handlers.
            webBrowser.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ThrowEvent != null)
                {
                    ThrowEvent(this, EventArgs.Empty);
                }
            }));
        }
    }
}
