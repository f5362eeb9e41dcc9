/*
 * Sets up the WPF window that hosts the shared Xamarin.Forms app. It first fills the static
 * RalvoVo.AppSettings from the stored user settings: the database folder and name, the OS and
 * entry-assembly version, a remember flag per service, and, where that flag is set, the decrypted
 * username and password. It then builds or restores the credentials list, loads the app, creates
 * the two web sign-in pages and registers the save callback. Each read has its own try block, so
 * one bad setting never stops the rest. On close the settings are saved and the thread then sleeps
 * for two seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Resources;
using System.Windows;
using Xamarin.Forms;
using Xamarin.Forms.Platform.WPF;
using GalveTra.Properties;
using Newtonsoft.Json;
using RalvoVo;

namespace GalveTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : FormsApplicationPage
    {        
        public MainWindow()
        {                                 
            // Forms.Init has to run before any Xamarin.Forms object is created, which includes the
            // App and the login pages built further down.
            Xamarin.Forms.Forms.Init();

            try
            {
                // If the stored folder can't be read, DBFolder becomes "", which the check below
                // treats the same as an unset folder.
                RalvoVo.AppSettings.DBFolder = GalveTra.Properties.Settings.Default.DBFolderPath;
            }
            catch { RalvoVo.AppSettings.DBFolder = ""; }

            // An empty folder falls back to the user's Personal folder; DoNotVerify returns that
            // path without checking that it exists.
            if(RalvoVo.AppSettings.DBFolder.Length == 0)
            {
                RalvoVo.AppSettings.DBFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify);
            }

            try
            {
                RalvoVo.AppSettings.DBName = GalveTra.Properties.Settings.Default.DBName;
                // An empty stored name falls back to "AlnoTro.db". If the read above throws, the
                // rest of this block is skipped, including OS and Version.
                if (RalvoVo.AppSettings.DBName.Length == 0) RalvoVo.AppSettings.DBName = "AlnoTro.db";

                RalvoVo.AppSettings.OS = System.Environment.OSVersion.ToString();
                RalvoVo.AppSettings.Version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                
            }
            catch { }

            try
            {
                // Each service block reads its remember flag and decrypts only when the flag is
                // true. If the username decrypts but the password throws, the username is set and
                // the password field keeps its earlier value. The outer catch covers a failed flag
                // read.
                RalvoVo.AppSettings.RememberMe = GalveTra.Properties.Settings.Default.DGRemember;
                if (RalvoVo.AppSettings.RememberMe)
                {
                    try
                    {
                        RalvoVo.AppSettings.DGUser = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.DGUsername, Crypto.Passphrase);
                        RalvoVo.AppSettings.DGPass = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.DGPassword, Crypto.Passphrase);
                    }
                    catch { }
                }
            }
            catch { }


            try
            {
                RalvoVo.AppSettings.ARememberMe = GalveTra.Properties.Settings.Default.ARemember;
                if (RalvoVo.AppSettings.ARememberMe)
                {
                    try
                    {
                        RalvoVo.AppSettings.AUsername = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.AUsername, Crypto.Passphrase);
                        RalvoVo.AppSettings.APassword = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.APassword, Crypto.Passphrase);
                    }
                    catch { }
                }
            }
            catch { }


            try
            {
                RalvoVo.AppSettings.GRememberMe = GalveTra.Properties.Settings.Default.GRemember;
                if (RalvoVo.AppSettings.GRememberMe)
                {
                    try
                    {
                        RalvoVo.AppSettings.GUsername = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.GUsername, Crypto.Passphrase);
                        RalvoVo.AppSettings.GPassword = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.GPassword, Crypto.Passphrase);
                        // GKit sits inside the same try, so it is read only when the G flag is set
                        // and both decrypts have succeeded.
                        RalvoVo.AppSettings.GKit = GalveTra.Properties.Settings.Default.GKit;
                    }
                    catch { }
                }
            }
            catch { }


            try
            {
                RalvoVo.AppSettings.TRememberMe = GalveTra.Properties.Settings.Default.TRemember;
                if (RalvoVo.AppSettings.TRememberMe)
                {
                    try
                    {
                        RalvoVo.AppSettings.TUsername = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.TUsername, Crypto.Passphrase);
                        RalvoVo.AppSettings.TPassword = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.TPassword, Crypto.Passphrase);
                    }
                    catch { }
                }
            }
            catch { }


            try
            {
                RalvoVo.AppSettings.FRememberMe = GalveTra.Properties.Settings.Default.FRemember;
                if (RalvoVo.AppSettings.FRememberMe)
                {
                    try
                    {
                        RalvoVo.AppSettings.FUsername = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.FUsername, Crypto.Passphrase);
                        RalvoVo.AppSettings.FPassword = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.FPassword, Crypto.Passphrase);
                    }
                    catch { }
                }
            }
            catch { }

            try
            {
                RalvoVo.AppSettings.MRememberMe = GalveTra.Properties.Settings.Default.MRemember;
                if (RalvoVo.AppSettings.MRememberMe)
                {
                    try
                    {
                        RalvoVo.AppSettings.MUsername = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.MUsername, Crypto.Passphrase);
                        RalvoVo.AppSettings.MPassword = Crypto.DecryptStringAES(GalveTra.Properties.Settings.Default.MPassword, Crypto.Passphrase);
                    }
                    catch { }
                }
            }
            catch { }

            try
            {
                // An empty JSON setting means there is no saved list yet, so one is built from the
                // per-service fields in this order: Ancestry, My Heritage, Gedmatch, 23andMe,
                // FTDNA. Only a non-empty username gets an entry, and the DG fields are never
                // added. Example: with only AUsername and GUsername set, the list holds Ancestry
                // and then Gedmatch.
                if (String.IsNullOrEmpty(Settings.Default.Credentails))
                {
                    if (!String.IsNullOrEmpty(AppSettings.AUsername))
                    {
                        AppSettings.Credentials.Add(new RalvoVo.DNA_Credential() { Company = "Ancestry", Username = AppSettings.AUsername, Password = AppSettings.APassword });
                    }
                    if (!String.IsNullOrEmpty(AppSettings.MUsername))
                    {
                        AppSettings.Credentials.Add(new RalvoVo.DNA_Credential() { Company = "My Heritage", Username = AppSettings.MUsername, Password = AppSettings.MPassword });
                    }
                    if (!String.IsNullOrEmpty(AppSettings.GUsername))
                    {
                        AppSettings.Credentials.Add(new RalvoVo.DNA_Credential() { Company = "Gedmatch", Username = AppSettings.GUsername, Password = AppSettings.GPassword });
                    }
                    if (!String.IsNullOrEmpty(AppSettings.TUsername))
                    {
                        AppSettings.Credentials.Add(new RalvoVo.DNA_Credential() { Company = "23andMe", Username = AppSettings.TUsername, Password = AppSettings.TPassword });
                    }
                    if (!String.IsNullOrEmpty(AppSettings.FUsername))
                    {
                        AppSettings.Credentials.Add(new RalvoVo.DNA_Credential() { Company = "FTDNA", Username = AppSettings.FUsername, Password = AppSettings.FPassword });
                    }

                    // Writing the JSON back means the else branch restores the list once these
                    // settings have been saved.
                    Settings.Default.Credentails = JsonConvert.SerializeObject(AppSettings.Credentials);
                }
                else
                {
                    // Stored JSON replaces the whole list. Invalid JSON throws into the catch
                    // below and leaves Credentials unchanged, while the JSON text "null" sets it
                    // to null.
                    AppSettings.Credentials = JsonConvert.DeserializeObject<List<RalvoVo.DNA_Credential>>(Settings.Default.Credentails);
                }
            }
            catch (Exception exm)
            {

            }



            // Runs after every AppSettings value above is filled, so they are already in place
            // when the app loads.
            LoadApplication(new RalvoVo.App());

            // You will need to set this in order to see the window
            WindowState = WindowState.Normal;



            try
            {
                // Each sign-in page is built in its own try: if one constructor throws, its
                // AppSettings field stays unset and the other page is still created.
                AppSettings.ancestryLoginPage = new WinAncestryLogin();
            }
            catch
            {

            }
            try
            {
                AppSettings.mhLoginPage = new WinMHLogin();
            }
            catch
            {

            }

            // Stores the WPF-side save routine in AppSettings as a SaveFunction, so code holding
            // only AppSettings can invoke it.
            AppSettings.SaveSettings = new SaveFunction(WinSettings.SaveSettings);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Only forwards to the base, so closing is never cancelled here.
            base.OnClosing(e);

        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // Saves after the base close has run; Sleep(2000) then blocks this thread for two
            // seconds before OnClosed returns.
            WinSettings.SaveSettings();

            System.Threading.Thread.Sleep(2000);

            
            
        }

        
    }
}
