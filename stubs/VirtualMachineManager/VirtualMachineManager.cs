// Stand-in for the SCVMM console's add-in API, which comes with the console and can't be had here.
// It holds only what the add-in uses, so that the add-in builds and its parts can be run without the console.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.ContextTypes;

namespace Microsoft.SystemCenter.VirtualMachineManager.UIAddIns
{
    /// <summary>
    /// The base of a view add-in: the console asks it for its view and tells it the scope the user picked.
    /// </summary>
    public abstract class ViewAddInBase
    {
        /// <summary>
        /// Called when the console needs the add-in's view.
        /// </summary>
        public abstract FrameworkElement CreateViewControl();

        /// <summary>
        /// Called when the user picks a scope in the console.
        /// </summary>
        public virtual void SetCurrentScope(AddInContextType scopeType, ContextObject scopeObject)
        {
        }

        /// <summary>
        /// Called when the console hides the view.
        /// </summary>
        public virtual void OnHide()
        {
        }
    }
}

namespace Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.ContextTypes
{
    /// <summary>
    /// The kinds of scope the user can pick.
    /// </summary>
    public enum AddInContextType
    {
        VMHostGroup,
        VMHost,
        VirtualMachine,
        Cloud
    }

    /// <summary>
    /// The scope the user picked.
    /// </summary>
    public class ContextObject
    {
        public Guid ID { get; set; }

        public string Name { get; set; }
    }
}

namespace Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.PowerShell
{
    /// <summary>
    /// Runs PowerShell scripts for the add-in.
    /// </summary>
    public class PowerShellContext
    {
        private static readonly PowerShellContext instance = new PowerShellContext();

        /// <summary>
        /// The console's one context.
        /// </summary>
        public static PowerShellContext GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Runs the script in a powershell process on a pool thread, then calls back once
        /// with its output lines converted to T, or with the exception.
        /// </summary>
        public void ExecuteScript<T>(string script, Action<IList<T>, Exception> callback)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                List<T> output = new List<T>();
                Exception error = null;
                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo("powershell", "-NoProfile -NonInteractive -Command \"" + script + "\"");
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;
                    startInfo.CreateNoWindow = true;
                    using (Process process = Process.Start(startInfo))
                    {
                        string line;
                        while ((line = process.StandardOutput.ReadLine()) != null)
                        {
                            if (line.Trim().Length > 0)
                            {
                                output.Add((T)Convert.ChangeType(line.Trim(), typeof(T)));
                            }
                        }
                        process.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                callback(output, error);
            });
        }
    }
}

namespace Microsoft.VirtualManager.Remoting
{
    /// <summary>
    /// The user roles of SCVMM.
    /// </summary>
    public enum Profile
    {
        Administrator,
        DelegatedAdministrator,
        SelfServiceUser
    }

    /// <summary>
    /// The user of the console, which the console sets.
    /// </summary>
    public static class UserDetails
    {
        public static string UserName { get; set; }

        public static Profile UserRoleProfile { get; set; }
    }
}
