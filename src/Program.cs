using System;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace EffTest
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try { Win.SetProcessDPIAware(); } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // ------- DEVELOPER-ONLY hidden command: draw a screen to a PNG, then exit. Not used by end users. -------
            if (args.Length >= 3 && args[0] == "--shot")
                return ScreenShot.Run(args[1], args[2]);

            // ------- DEVELOPER-ONLY hidden command: give back this seat (so you can test again),
            //         then remove the local licence files. Run:  EfficiencyTestPro.exe --release
            if (args.Length >= 1 && args[0] == "--release")
            {
                try
                {
                    string saved = LicenseStore.Load();
                    if (ServerLicense.IsServer(saved))
                        EffServer.Activation("release", ServerLicense.KeyOf(saved), LicenseCore.GetMachineId(), 20000);
                    else if (saved.Length > 0 && Branding.ServerUrl.Length > 0)
                        OnlineCheck.Call(Branding.ServerUrl, "release", saved, LicenseCore.GetMachineId(), 20000);
                }
                catch { }
                LicenseStore.RemoveAllUsers();
                return 0;
            }

            OleMessageFilter.Register();
            FontInstaller.EnsureDevLys();

            LicenseInfo lic = LicenseStore.Check();

            using (WelcomeForm welcome = new WelcomeForm())
            {
                if (welcome.ShowDialog() != DialogResult.OK) return 0;
            }

            HomeForm.StartChain = LiveFlow.FindRecentHandoff();
            Application.Run(new HomeForm(lic));
            OleMessageFilter.Revoke();
            return 0;
        }
    }
}
