using System;
using System.Windows;
using Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.ContextTypes;
using Microsoft.VirtualManager.Remoting;
using Torritix.AddIns.ViewAddIn.CalsaRo;

namespace Torritix.AddIns.Example
{
    /// <summary>
    /// Does the SCVMM console's part for the add-in: shows its view in a window and tells it the scope.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Starts the add-in for the current user, with the role named by the first argument (Administrator when there is none).
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            UserDetails.UserName = Environment.UserDomainName + @"\" + Environment.UserName;
            // Enum.Parse throws ArgumentException for a name that is not a Profile, and it is
            // case-sensitive, so "SelfServiceUser" works but "selfserviceuser" does not.
            UserDetails.UserRoleProfile = args.Length > 0 ? (Profile)Enum.Parse(typeof(Profile), args[0]) : Profile.Administrator;

            // Keeps any other window, even a hidden one, from holding the process open once this
            // window closes.
            Application application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            TorritixUIPlugin plugin = new TorritixUIPlugin();
            Window window = new Window { Title = "OpenManage Integration", Width = 1024, Height = 768, Content = plugin.CreateViewControl() };
            window.Loaded += (sender, e) =>
            {
                // The scope is given only after the view exists. Each run gets a new ID.
                plugin.SetCurrentScope(AddInContextType.VMHostGroup, new ContextObject { ID = Guid.NewGuid(), Name = "All Hosts" });
            };
            window.Closed += (sender, e) =>
            {
                plugin.OnHide();
            };
            application.Run(window);
        }
    }
}
