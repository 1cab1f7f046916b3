using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.RemoteSync;

namespace ElbeZo_Office_Plugin_Library.UI.CredentialWindow
{
    /// <summary>
    /// The sign-in gate: the user name and password kept in the settings (UserName, Password), checked with the
    /// server's ValidateUser. When the server cannot be reached (or OfflineMode is set) the stored credentials are
    /// accepted only when they are the ones the server last accepted on this computer (kept as a SHA-256
    /// fingerprint, SignedIn); anything else is refused until the server can check it.
    /// </summary>
    public class CredentialModel
    {
        public string UserName { get; set; } = Settings.GetSettingItem("UserName");

        public string Password { get; set; } = Settings.GetSettingItem("Password");

        /// <summary>Why the last Check failed, "" after a successful one.</summary>
        public string Message { get; private set; } = "";

        /// <summary>True when the stored credentials pass Check; otherwise, with promptIfMissing, the credentials window asks for new ones.</summary>
        public static bool ValidCredentials(bool promptIfMissing)
        {
            var model = new CredentialModel();
            if (model.Check())
                return true;
            return promptIfMissing && CredentialForm.Prompt(model);
        }

        public bool Check()
        {
            Message = "";
            if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrEmpty(Password))
            {
                Message = "Please enter your user name and password.";
                return false;
            }
            if (!Utils.ConvertToBoolean(Settings.GetSettingItem("OfflineMode")))
                try
                {
                    using (var ws = MobileWebServiceFactory.NewService())
                    {
                        ws.Timeout = 10000;
                        if (ws.ValidateUser(UserName, Password).Length > 0)
                        {
                            if (Settings.GetSettingItem("SignedIn") != Fingerprint)
                                Settings.SetSettingItem("SignedIn", Fingerprint);
                            return true;
                        }
                        Message = "The server refused this user name and password.";
                        return false;
                    }
                }
                catch (WebException ex)
                {
                    VPLogger.Debug("Credentials not checked, the server is unreachable: " + ex.Message);
                }
                catch (Exception ex)
                {
                    ex.PublishEx();
                }
            if (Settings.GetSettingItem("SignedIn") == Fingerprint)
                return true;
            Message = "The server cannot be reached, and the server has not accepted these credentials on this computer before.";
            return false;
        }

        private string Fingerprint
        {
            get
            {
                using (var sha = SHA256.Create())
                    return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(UserName.Trim() + "\n" + Password)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>Checks the credentials and, when they pass, keeps them in the settings.</summary>
        public bool Save()
        {
            if (!Check())
                return false;
            Settings.SetSettingItem("UserName", UserName.Trim());
            Settings.SetSettingItem("Password", Password);
            return true;
        }
    }
}
