/*
 * Hosts WCF services, checks logins against Account.xml, shows a server window that lists every
 * data item once a second after login, and verifies the licence key file. WcfServiceManager opens
 * one BasicHttpBinding host per service type, at an address made from the WcfBaseAddress app
 * setting and the type name. UserLoginView reuses a single form: a successful login hides the
 * login controls, shows the data list and starts the refresh timer. KeyManager marks the software
 * expired unless the key file's first line carries a valid signature and the given PLC time is not
 * past that date.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Torrozo.Common.Util;
using Torrozo.Core.Account;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.WCF
{
    public class WcfServiceManager
    {
        private readonly List<ServiceHost> _hosts = new List<ServiceHost>();

        public void Initialize(Type[] serviceTypes)
        {
            string baseAddress = ConfigurationManager.AppSettings["WcfBaseAddress"];
            foreach (var type in serviceTypes)
            {
                // The host address is the base address, a slash and the type name, for example
                // base + "/RecipeService".
                var host = new ServiceHost(type, new Uri(baseAddress + "/" + type.Name));
                // The contract is the type's first interface marked [ServiceContract], and a type
                // with none makes First throw. The empty relative address puts the endpoint at the
                // host's base address.
                host.AddServiceEndpoint(type.GetInterfaces().First(i => i.IsDefined(typeof(ServiceContractAttribute), false)),
                    new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, "");
                // A host that fails to open throws out of Initialize; hosts opened earlier in the
                // loop stay open and listed.
                host.Open();
                _hosts.Add(host);
                LOG.Write("WCF service opened: " + host.BaseAddresses[0]);
            }
        }

        public void Terminate()
        {
            foreach (var host in _hosts)
                host.Abort();
            _hosts.Clear();
        }
    }
}

namespace Torrozo.Core.Account
{
    [ServiceContract]
    public interface IAccountService
    {
        [OperationContract]
        bool Login(string userName, string password);
    }

    public class AccountService : IAccountService
    {
        public bool Login(string userName, string password)
        {
            // The account file is loaded on every login. A null or empty user name is refused
            // before any file access, and the password must match the attribute text exactly.
            return !string.IsNullOrEmpty(userName) && XDocument.Load(PathManager.GetCfgDir() + "Account.xml").Root.Elements("Account")
                .Any(a => (string)a.Attribute("Name") == userName && (string)a.Attribute("Password") == password);
        }
    }
}

namespace Torrozo.Core.Backend
{
    public class UserLoginView : Form
    {
        /// <summary>
        /// One form is reused; once it is disposed, for example after the user closes it, the next
        /// Display makes a new one.
        /// </summary>
        private static UserLoginView _view;
        internal readonly TextBox UserName = new TextBox { Location = new Point(110, 10) };
        internal readonly TextBox Password = new TextBox { Location = new Point(110, 40), UseSystemPasswordChar = true };
        internal readonly Button LoginButton = new Button { Text = "Login", Location = new Point(110, 70) };
        internal readonly Label Message = new Label { Location = new Point(10, 100), AutoSize = true };
        internal readonly ListView DataList = new ListView { View = View.Details, Dock = DockStyle.Fill, Visible = false };
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread and RefreshData can touch
        /// controls directly.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 1000 };

        private UserLoginView()
        {
            Text = "TritonC RT Server";
            Size = new Size(600, 500);
            DataList.Columns.Add("Name", 300);
            DataList.Columns.Add("Value", 260);
            Controls.AddRange(new Control[] { new Label { Text = "User", Location = new Point(10, 13) }, UserName,
                new Label { Text = "Password", Location = new Point(10, 43) }, Password, LoginButton, Message, DataList });
            LoginButton.Click += (s, e) => Login();
            _timer.Tick += (s, e) => RefreshData();
        }

        public static void Display()
        {
            if (_view == null || _view.IsDisposed)
                _view = new UserLoginView();
            _view.Show();
            _view.Activate();
        }

        public static void StopUpdate()
        {
            if (_view != null)
                _view._timer.Stop();
        }

        private void Login()
        {
            if (!new AccountService().Login(UserName.Text, Password.Text))
            {
                Message.Text = "Wrong user name or password";
                return;
            }
            foreach (Control c in Controls)
                c.Visible = c == DataList;
            RefreshData();
            _timer.Start();
        }

        private void RefreshData()
        {
            DataList.BeginUpdate();
            // The list is cleared and refilled with every key in name order; BeginUpdate and
            // EndUpdate stop it from repainting for each item.
            DataList.Items.Clear();
            foreach (var key in DATA.Keys)
                DataList.Items.Add(new ListViewItem(new[] { key, Convert.ToString(DATA.Poll(key), CultureInfo.InvariantCulture) }));
            DataList.EndUpdate();
        }
    }
}

namespace Torrozo.Core.RT.Key
{
    /// <summary>
    /// The licence check: Config/TritonC.key holds an expiry date and its RSA signature. Only the
    /// public key is here, so no key can be made from this code; with no valid key the software
    /// is expired.
    /// </summary>
    public class KeyManager
    {
        private const string PublicKey = "<RSAKeyValue><Modulus>zvY/KSv0p9lBzpWjIQZcm04soG5kD1lSxrU6YJkZn4aHp6jre5/rGBW13lnH1PSTbBvENRQ4zQDz7ZBy8kGi1vTacvQAqKynbhhV3Nrcwp/vPDnyzvyZku96M3UZPQMD65if9OjGGHtmF0kiSrh0SHGBryvO2UjYlSuKeZEqOTTYDEZdK3Vi7keCnnLhYBL72quFqHJ5ZyRxMnx3surWTOuo1os1vGlMkK6uFgCYXbyjdSJ+iNkD9gikdEoNHL3dJDJrDJim6gc7st0jfBfBnZgk6DcA45/cJkgOMoNcENG3wv7vxyyEo5+txBDWpyOR3Dn+aol/TlyOae/Lr7+2yQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Starts as true, so reading IsExpired before Initialize reports expired.
        /// </summary>
        public bool IsExpired { get; private set; } = true;

        public void Initialize(DateTime plcNow)
        {
            try
            {
                string[] lines = File.ReadAllLines(PathManager.GetCfgDir() + "TritonC.key");
                // The first line is the expiry date as yyyy-MM-dd, and the second line is the
                // Base64 signature over that line's UTF-8 bytes.
                DateTime expiry = DateTime.ParseExact(lines[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    // Expiry parses as midnight at the start of that date, so any plcNow later on
                    // that day already counts as expired, as does a signature that fails to
                    // verify.
                    IsExpired = !rsa.VerifyData(Encoding.UTF8.GetBytes(lines[0]), "SHA256", Convert.FromBase64String(lines[1])) || plcNow > expiry;
                }
            }
            catch (Exception ex)
            {
                // A missing file, fewer than two lines, a bad date or bad Base64 all land here and
                // leave the software expired.
                LOG.Write("Licence key check: " + ex.Message);
                IsExpired = true;
            }
            LOG.Write(IsExpired ? "Software is expired" : "Licence key is valid");
        }
    }
}
