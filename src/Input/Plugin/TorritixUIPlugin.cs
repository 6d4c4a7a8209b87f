/*
 * Hosts a WebBrowser control as a view in the System Center Virtual Machine Manager console and
 * picks which page it shows. CreateViewControl runs InitializePlugin, which checks the console
 * user's role and either shows the role error page or creates the Login window. After that,
 * SetCurrentScope and the ThrowEvent handlers of the PowerShell handler and the Login window all
 * lead to SetCurrentPage. SetCurrentPage shows a loading, error or server page according to
 * Helper.connectionAvailable. For the server page, navigateToPageHelper posts the credentials,
 * copies the session and context values into WinINet cookies and then points the browser at the
 * index page. The shared state is isAdmin, contextObj and the Login instance, and contextObj stays
 * null until the host calls SetCurrentScope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.AddIn;
using System.Reflection;
using Microsoft.SystemCenter.VirtualMachineManager.UIAddIns;
using Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.ContextTypes;
using Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.PowerShell;
using System.Windows.Controls;
using System.Web;
using System.Windows;
using System.Net;
using System.Net.Security;
using Microsoft.VirtualManager.Remoting;
using Torritix.AddIns.TorritixAddIn.Security;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Torritix.AddIns.ViewAddIn.CalsaRo
{
    /// <summary>
    /// The System.AddIn attribute registers this class with the add-in pipeline under the given
    /// display name.
    /// </summary>
    [AddIn("OpenManage Integration for Microsoft System Center Console Extension")]
    public class TorritixUIPlugin : ViewAddInBase
    {
        /// <summary>
        /// WinINet option id passed to InternetSetOption in navigateToPageHelper to end the browser
        /// session, so session cookies are flushed before new ones are written.
        /// </summary>
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;
        /// <summary>
        /// Created in InitializePlugin and given the browser; navigateToPageHelper reads its
        /// serverPath, and its ThrowEvent triggers page selection again.
        /// </summary>
        private PowershellHandlerClass powershellHandler;
        /// <summary>
        /// The single control handed back to the host; every page, including the error pages, is
        /// navigated inside it.
        /// </summary>
        private WebBrowser webBrowser;
        /// <summary>
        /// Set only in InitializePlugin and false by default, so an exception before the role check
        /// also leaves OnHide, SetCurrentScope and PowerShellAsyncHandler inactive.
        /// </summary>
        bool isAdmin;
        /// <summary>
        /// Last scope object passed to SetCurrentScope; its Name and ID go into the form post and
        /// cookies.
        /// </summary>
        ContextObject contextObj;
        /// <summary>
        /// Created only for admin users; its loginWindowRequired flag and tejasPassword drive
        /// SetCurrentPage and navigateToPageHelper.
        /// </summary>
        private Login tejasLogin;

        //Added for SSL Support
        static RemoteCertificateValidationCallback m;

        /// <summary>
        /// The WPF WebBrowser uses the WinINet cookie store, so cookies set here are sent by the
        /// browser when it navigates.
        /// </summary>
        [DllImport(@"wininet.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool InternetSetCookie(string lpszUrlName, string lbszCookieName, string lpszCookieData);

        /// <summary>
        /// Called with a null buffer and zero length, because the option used here carries no data.
        /// </summary>
        [DllImport(@"wininet.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool InternetSetOption(int hInternet, int dwOption, string lpBuffer, int dwBufferLength);

        /// <summary>
        /// Used to create the element.
        /// </summary>
        public override System.Windows.FrameworkElement CreateViewControl()
        {
            // InitializePlugin has its own handler; this catch covers exceptions that escape it,
            // such as one thrown while that handler navigates.
            try
            {
                InitializePlugin();
            }
            catch (Exception ex)
            {
                Helper.log.Error("Exception inside CreateViewControl :" + ex.Message);
                if (checkIfFileExists(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage))
                {
                    webBrowser.Navigate(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage);
                }
            }
            // Returned whatever happened above; the host shows the page last navigated, which may
            // be none.
            return webBrowser;
        }

        /// <summary>
        /// This constructor is called when the Add-In host environment requires this user interface. 
        /// </summary>
        public TorritixUIPlugin()
            : base()
        {
        }

        /// <summary>
        /// Only the Login window is hidden; the browser keeps its current page.
        /// </summary>
        public override void OnHide()
        {
            Helper.log.Info("OnHide called");
            if (isAdmin)
            {
                tejasLogin.Hide();
            }
        }

        /// <summary>
        /// The helper function to intialize the plugin content
        /// </summary>
        private void InitializePlugin()
        {
            try
            {
                // Built first because the PowerShell handler and every error path navigate it.
                webBrowser = new WebBrowser();
                Helper.GetRegistryKey();
                Helper.LoadLog4NetConfig();
                powershellHandler = new PowershellHandlerClass(PowerShellContext.GetInstance(), webBrowser);
                // Subscribed before the role check, but PowerShellAsyncHandler ignores the event
                // unless isAdmin is true.
                powershellHandler.ThrowEvent += (sender, args) =>
                {
                    PowerShellAsyncHandler();
                };

                if (!CheckIfUserRoleIsAdmin())
                {
                    isAdmin = false;
                    Helper.log.Error("User is not admin or delegated admin.");
                    if (checkIfFileExists(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.userRoleErrorPage))
                    {
                        webBrowser.Navigate(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.userRoleErrorPage);
                    }
                    // Returns before the Login window is created, so the Login field stays null
                    // for non-admin users.
                    return;
                }
                isAdmin = true;
                Helper.log.Info("User is Admin");

                // The Login instance decides through loginWindowRequired whether credentials must
                // be asked for; its own ThrowEvent re-runs page selection once it fires.
                tejasLogin = new Login(UserDetails.UserName, powershellHandler);
                tejasLogin.ThrowEvent += (sender, args) =>
                {
                    PowerShellAsyncHandler();
                };
                if (tejasLogin.loginWindowRequired)
                {
                    //invalid password,present password or not present 
                    Helper.log.Info("Password not present or invalid password.Showing Up the login screen");
                    // A hidden window is made visible, and restoring plus activating is queued at
                    // Background priority on the dispatcher so it runs after pending UI work and
                    // brings the window forward.
                    if (tejasLogin.Visibility == Visibility.Hidden)
                    {
                        tejasLogin.Visibility = System.Windows.Visibility.Visible;
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                        {
                            tejasLogin.WindowState = WindowState.Normal;
                            tejasLogin.Activate();
                        }));
                    }
                    // Show is called whether or not the window was hidden before.
                    tejasLogin.Show();
                }
                else
                {
                    SetCurrentPage();
                }

            }
            catch (Exception ex)
            {
                Helper.log.Error("Exception InitializePlugin :" + ex.Message);
                if (checkIfFileExists(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage))
                {
                    webBrowser.Navigate(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage);
                }
            }
        }

        /// <summary>
        /// The handler for powershell
        /// </summary>
        void PowerShellAsyncHandler()
        {
            // Events from the handler or the Login window can arrive for non-admin users too; they
            // change nothing then.
            if (isAdmin)
            {
                SetCurrentPage();
            }
        }

        private bool CheckIfUserRoleIsAdmin()
        {
            // True for exactly two profiles: Administrator and DelegatedAdministrator.
            return (UserDetails.UserRoleProfile.Equals(Profile.Administrator) || UserDetails.UserRoleProfile.Equals(Profile.DelegatedAdministrator));
        }

        public override void SetCurrentScope(AddInContextType scopeType, ContextObject scopeObject)
        {
            Helper.log.Info("Inside SetCurrentScope");
            if (isAdmin)
            {
                // The scope is stored before the login check, so a later login event navigates
                // with the latest context.
                contextObj = scopeObject;
                if (!tejasLogin.loginWindowRequired)
                {
                    SetCurrentPage();
                }
                else
                {
                    Helper.log.Info("SetCurrentScope: tejasLogin.loginWindow required is " + tejasLogin.loginWindowRequired);
                    // The password box is emptied each time the login window is shown again for a
                    // new scope.
                    tejasLogin.PasswordBox.Clear();
                    if (tejasLogin.Visibility == Visibility.Hidden)
                    {
                        tejasLogin.Visibility = System.Windows.Visibility.Visible;
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                        {
                            tejasLogin.WindowState = WindowState.Normal;
                            tejasLogin.Activate();
                        }));
                    }
                    tejasLogin.Show();
                }
            }
        }

        /// <summary>
        /// Set the page based on error condition and time
        /// </summary>
        private void SetCurrentPage()
        {
            try
            {
                // Checked again because this method is also reached from event handlers while
                // login may still be pending.
                if (!tejasLogin.loginWindowRequired)
                {
                    // Only these three states act; any other value leaves the current page as it
                    // is.
                    if (Helper.connectionAvailable == Helper.ConnectionAvailablePossibleValues.FirstTimeLaunch)
                    {
                        if (checkIfFileExists(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.loadingPage))
                        {
                            webBrowser.Navigate(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.loadingPage);
                        }
                    }
                    else if (Helper.connectionAvailable == Helper.ConnectionAvailablePossibleValues.Available)
                    {
                        navigateToPageHelper();
                    }
                    else if (Helper.connectionAvailable == Helper.ConnectionAvailablePossibleValues.Error)
                    {
                        if (checkIfFileExists(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage))
                        {
                            webBrowser.Navigate(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The stack trace is logged here, unlike the message-only logging elsewhere.
                Helper.log.Error("Exception SetCurrentPage :" + ex.StackTrace);
                if (checkIfFileExists(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage))
                {
                    webBrowser.Navigate(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage);
                }
            }
        }

        /// <summary>
        /// helper function to check if the file exists
        /// </summary>
        /// <param name="filePath"></param>
        private bool checkIfFileExists(string filePath)
        {
            try
            {
                // A missing file has a side effect: the browser is sent to errorPage in the
                // assembly's own folder if that exists, and false is returned either way, so
                // callers skip their own navigation.
                if (!File.Exists(filePath))
                {
                    Helper.log.Warn(filePath + "does not exist");
                    //trying to fetch error page from the current directory[plugin directory]
                    string assemblyPlace = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    string assemblyPlaceDir = System.IO.Path.GetDirectoryName(assemblyPlace);
                    if (File.Exists(assemblyPlaceDir + @"\" + Helper.errorPage))
                    {
                        webBrowser.Navigate(assemblyPlaceDir + @"\" + Helper.errorPage);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Helper.log.Error("Exception checkIfFileExists :" + ex.Message);
                // On an exception, false is returned without the fallback navigation.
                return false;
            }
            return true;
        }

        /// <summary>
        /// navigate to the required page
        /// </summary>
        private void navigateToPageHelper()
        {
            // Declared outside the try so the finally block can close the response.
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            Helper.log.Info("navigateToPageHelper called");
            try
            {
                if (contextObj != null)
                {
                    //added for SSL support
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                    ServicePointManager.ServerCertificateValidationCallback =
                    (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                    Helper.log.Info("Username entered is: " + UserDetails.UserName);

                    // Stays empty when Helper.host is empty; otherwise it is Helper.scvmmConsole.
                    string consoleType = string.Empty;
                    if (Helper.host != string.Empty)
                        consoleType = Helper.scvmmConsole;

                    // Each key and value is URL-encoded and every pair ends with "&", a trailing
                    // one included; for example user "a b" gives
                    // "requestObj%5bj_username%5d=a+b&".
                    string Parameters = System.Web.HttpUtility.UrlEncode("requestObj[j_username]") + "=" + System.Web.HttpUtility.UrlEncode(UserDetails.UserName) + "&";
                    Parameters += System.Web.HttpUtility.UrlEncode("requestObj[username]") + "=" + System.Web.HttpUtility.UrlEncode(UserDetails.UserName) + "&";
                    Parameters += System.Web.HttpUtility.UrlEncode("requestObj[j_password]") + "=" + System.Web.HttpUtility.UrlEncode(tejasLogin.tejasPassword) + "&";
                    Parameters += System.Web.HttpUtility.UrlEncode("requestObj[password]") + "=" + System.Web.HttpUtility.UrlEncode(tejasLogin.tejasPassword) + "&";
                    Parameters += "contextName=" + System.Web.HttpUtility.UrlEncode(contextObj.Name) + "&";
                    // The GUID string holds only hex digits and hyphens, so it is not encoded;
                    // consoleType is also added unencoded.
                    Parameters += "contextGuid=" + contextObj.ID.ToString() + "&";
                    Parameters += "UserName=" + System.Web.HttpUtility.UrlEncode(UserDetails.UserName) + "&";
                    Parameters += "consoleType=" + consoleType + "&";
                    Parameters += "HOST=" + System.Web.HttpUtility.UrlEncode(Helper.host) + "&";

                    System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                    // ContentLength below must be the UTF-8 byte count, not the character count.
                    Byte[] formPostBytes = encoding.GetBytes(Parameters);
                    Helper.log.Info("Helper.serverAuthenticationPat: ");

                    Helper.log.Info("Connecting to Server Pathhttps://" + powershellHandler.serverPath);
                    Helper.log.Info("Helper.serverAuthenticationPat: " + Helper.serverAuthenticationPath);
                    request = (HttpWebRequest)WebRequest.Create("https://" + powershellHandler.serverPath + Helper.serverAuthenticationPath);
                    Helper.log.Info("Request sent: ");
                    CookieContainer cookieContainer = new CookieContainer();
                    // Redirects are not followed, so the body read below is the authentication
                    // endpoint's own reply.
                    request.AllowAutoRedirect = false;
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                    request.ContentLength = formPostBytes.Length;
                    // The container collects the Set-Cookie values of the response, which are read
                    // back by request URI after success.
                    request.CookieContainer = cookieContainer;

                    // The body must be written and closed before GetResponse sends the request.
                    Stream reqBody = request.GetRequestStream();
                    Helper.log.Info("Request reqBody: " + reqBody.ToString());
                    if (reqBody != null)
                    {
                        reqBody.Write(formPostBytes, 0, formPostBytes.Length);
                        reqBody.Close();
                    }
                    string sID = "";
                    string responseRedirectString = "";
                    string navigateURLIndex = "https://" + powershellHandler.serverPath + Helper.serverIndexPath;
                    Helper.log.Info("navigateURLIndex: " + navigateURLIndex);

                    // A non-success HTTP status throws a WebException here, which ends in the
                    // catch and the error page.
                    response = request.GetResponse() as HttpWebResponse;
                    Helper.log.Info("response : " + response.GetResponseStream().ToString());
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        /**
                         * Starts GET AUTH response from plugin
                         **/
                        dynamic responseObj = new JavaScriptSerializer().Deserialize<object>(sr.ReadToEnd());

                        foreach (KeyValuePair<string, object> ret in responseObj["responseObj"])
                        {
                            Helper.log.Info("ret.Key : " + ret.Key);
                            if (ret.Key == "success")
                            {
                                // A JSON true becomes a bool whose ToString is "True"; for example
                                // {"responseObj":{"success":true}} gives "True".
                                responseRedirectString = ret.Value.ToString();
                            }
                        }
                        /**
                        * Ends GET AUTH response from plugin
                        **/
                    }

                    // A string value "true" would not match, because the comparison is exact.
                    if (responseRedirectString == "True")
                    {
                        Helper.log.Info("Response from server is TRUE.Show display the main page");

                        // Only the JSESSIONID cookie triggers the WinINet update; with no such
                        // cookie nothing is written.
                        foreach (Cookie cookie in cookieContainer.GetCookies(request.RequestUri))
                        {
                            if ((cookie.Name.Equals("JSESSIONID")))
                            {
                                sID = cookie.Value;

                                // The WinINet session is ended first, so old session cookies are
                                // dropped before the four cookies are set for the index URL.
                                InternetSetOption
                                (0, INTERNET_OPTION_END_BROWSER_SESSION, null, 0);

                                bool status = InternetSetCookie(navigateURLIndex, "JSESSIONID", sID);
                                InternetSetCookie(navigateURLIndex, "contextGuid", contextObj.ID.ToString());
                                InternetSetCookie(navigateURLIndex, "consoleType", consoleType);
                                InternetSetCookie(navigateURLIndex, "HOST", Helper.host);
                                Helper.log.Info("Setting cookie successful :" + status);
                            }
                        }
                    }

                    // The browser is navigated whether or not authentication succeeded, posting
                    // the same form bytes to the index page.
                    String headers = "Content-Type:application/x-www-form-urlencoded\n";
                    Byte[] postData = encoding.GetBytes(Parameters);
                    webBrowser.Navigate(new Uri(navigateURLIndex), "_self", postData, headers);

                    // Set to null after closing, so the finally block does not close it a second
                    // time.
                    response.Close();
                    response = null;
                }
                else
                {
                    // Reached when SetCurrentScope has not yet supplied a scope.
                    Helper.log.Info("navigateToPageHelper:contextObj NULL");
                    if (checkIfFileExists(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage))
                    {
                        webBrowser.Navigate(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage);
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.log.Error("Exception inside navigateToPageHelper :" + ex.StackTrace);
                if (checkIfFileExists(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage))
                {
                    webBrowser.Navigate(Helper.htmlRootFolder + Helper.resourceFolderPath + Helper.errorPage);
                }
            }
            finally
            {
                // Closes the response when an exception skipped the close above.
                if (response != null)
                {
                    response.Close();
                }
            }
        }
    }
}
