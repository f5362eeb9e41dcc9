/*
 * Lists the saved credentials for one company, lets the user tap one or start a new one, and edits
 * it in the gridOptions panel. Tap and New set currentCredentialEntry, which Save then uses to
 * find the stored credential. Save stores anything only after a live login with the typed values
 * succeeds; it then persists settings and rebuilds the list.
 */
using DatabaseCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CredentialPage : ContentPage
	{
		public System.Collections.ObjectModel.ObservableCollection<RalvoVo.Views.CredentialEntry> CredentialList { get; set; }
		public List<ProfileItem> profileList;
		public string Company { get; set; }
		/// <summary>
		/// Stays null until a tap or New sets it; Save reads its Username as the lookup key.
		/// </summary>
		CredentialEntry currentCredentialEntry = null;

		public CredentialPage(string company)
		{

			this.InitializeComponent();
			Company = company;
			// Runs after InitializeComponent and after Company is set, because it filters by
			// Company and binds listCredentials.
			LoadGrid();

			this.SetValue(NavigationPage.HasBackButtonProperty, false);
			this.SetValue(NavigationPage.HasNavigationBarProperty, false);

			
		}

		private void LoadGrid()
		{
			// Built from new CredentialEntry objects each time, so the list reflects
			// AppSettings.Credentials only as of the last LoadGrid.
			CredentialList = new System.Collections.ObjectModel.ObservableCollection<CredentialEntry>();
			// Company comparison is exact and case-sensitive.
			foreach (var c in AppSettings.Credentials.Where(x => x.Company == Company))
			{
				CredentialEntry ce = new CredentialEntry { Username = c.Username, Password = c.Password };
				CredentialList.Add(ce);
			}

			try
			{
				this.listCredentials.ItemsSource = CredentialList;
			}
			catch
			{
				;
			}
		}

		private void ListCredentials_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
		{
			currentCredentialEntry = e.Item as CredentialEntry;
			lblError.Text = "";
			txtUsername.Text = currentCredentialEntry.Username;

			txtPassword.Text = currentCredentialEntry.Password;

			this.gridOptions.IsVisible = true;

		}


		public async void New_Clicked(System.Object sender, EventArgs args)
		{
			lblError.Text = "";
			// A fresh entry, so Save matches on the typed name unless the entry carries a
			// username.
			currentCredentialEntry = new CredentialEntry();
			txtUsername.Text = txtPassword.Text = "";
			this.gridOptions.IsVisible = true;
		}

		public async void Close_Clicked(System.Object sender, EventArgs args)
		{
			this.gridOptions.IsVisible = false;
		}

		public async void CloseWindow_Clicked(System.Object sender, EventArgs args)
		{
			Navigation.PopModalAsync();
		}

		/// <summary>
		/// Returns false, and shows "Invalid Login.", when the login fails, throws, or Company
		/// matches no case.
		/// </summary>
		bool AttemptLogin()
		{
			bool success = false;

			try
			{
				string webUrl = "http://dev.sample-host.example";
				string token = "";
				// Each case builds its own loader from the database settings and calls its Login
				// with the typed fields.
				switch (Company)
				{
					case "Ancestry":

						DNAParse.GatherAncestry ga = new DNAParse.GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
						success = ga.Login(txtUsername.Text, txtPassword.Text, null);
						break;

					case "23andMe":
						DNAParse.MeAnd23Loader m23 = new DNAParse.MeAnd23Loader(this.txtUsername.Text, this.txtPassword.Text, AppSettings.DBFolder, AppSettings.DBName);
						success = m23.Login(txtUsername.Text, txtPassword.Text, true);
						break;

					case "FTDNA":
						DNAParse.FTDNAParse ftdna = new DNAParse.FTDNAParse(AppSettings.DBFolder, AppSettings.DBName, webUrl, token);
						ftdna.Quick = true;
						success = ftdna.Login(txtUsername.Text, txtPassword.Text);
						break;
					case "Gedmatch":
						DNAParse.GMParse gmp = new DNAParse.GMParse(AppSettings.DBFolder, AppSettings.DBName, webUrl, token);
						gmp.Quick = true;
						success = gmp.Login(txtUsername.Text, txtPassword.Text);
						break;
					case "My Heritage":
						DNAParse.MHParse mh = new DNAParse.MHParse(AppSettings.DBFolder, AppSettings.DBName);
						success = mh.Login(txtUsername.Text, txtPassword.Text);
						break;

				}

			}
			catch
			{
				;
			}
			if (success)
			{
				return true;
			}
			else
			{
				lblError.Text = "Invalid Login.";
				return false;
			}
		}
		public async void Save_Clicked(System.Object sender, EventArgs args)
		{
			// A failed login leaves the panel open with the error shown and stores nothing.
			if (!AttemptLogin()) return;


			// A tapped entry is found by the name it was saved with; a new one by the name typed.
			string username = currentCredentialEntry?.Username ?? txtUsername.Text;
			// Usernames match case-insensitively, so a new entry typed "alice" updates a saved
			// "Alice" rather than adding a duplicate.
			DNA_Credential cred = AppSettings.Credentials.Where(x => x.Company == this.Company && x.Username.ToLower() == username.ToLower()).FirstOrDefault();

            if (cred == null)
				AppSettings.Credentials.Add(new DNA_Credential { Company = this.Company, Username = txtUsername.Text, Password = txtPassword.Text });
			else
			{
				// Overwriting the username lets an edit rename a saved credential.
				cred.Username = txtUsername.Text;
				cred.Password = txtPassword.Text;
			}


			this.gridOptions.IsVisible = false;
			AppSettings.SaveSettings();
			// Reloading rebuilds the list from the updated store.
			LoadGrid();


		}
	}
}
