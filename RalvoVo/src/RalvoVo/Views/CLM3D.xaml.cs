/*
 * Lets the user pick a DNA kit from the local database, a pair of match/ICW export files, or
 * built-in demo data, then clusters those matches with ElvoNo.CLM3D.ClusterTool and writes the
 * result to the database folder. OnAppearing and LoadKits fill the kit picker, and the selection
 * handler switches between file inputs and the tag list for that choice. Grouping_Clicked gathers
 * matches, ancestors, chromosome rows and ICW rows, copies the page's options and tag marks into
 * the tool, and runs clustering and output on worker threads. Failures go to CLMError.txt. Picker
 * positions map to dkListFiltered, so the kit list and the picker must be rebuilt together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Linq;
using System.Diagnostics;
using Newtonsoft.Json;
using Xamarin.Forms;
using Plugin.FilePicker;
using System.Threading.Tasks;
using ElvoNo;
using DatabaseCore;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Reflection;
using Plugin.FilePicker.Abstractions;
using RalvoVo.CustomRenderer;

namespace RalvoVo.Views
{
	public partial class CLM3D : ContentPage
	{		
		private bool Cancel = false;
		private Action _cancelWork;

		/// <summary>
		/// Run inputs, rebuilt on every Grouping_Clicked and handed to the ClusterTool by
		/// reference.
		/// </summary>
		public List<CL_ICW> ICWs;
		public List<CL_Ancestor> Ancestors;
		public List<CMA_Chromo> Chromos;
		/// <summary>
		/// Keyed by MatchID; when the same MatchID arrives twice, the first entry is kept.
		/// </summary>
		public Dictionary<string, CL_Match> Matches;

		public ObservableCollection<SelectableData> IncludedTags { get; set; }
		public ObservableCollection<SelectableData> ExcludedTags { get; set; }
		public ObservableCollection<TagSelection> FullTags { get; set; }
		public ElvoNo.CLM3D.SortOption SortBy = ElvoNo.CLM3D.SortOption.ByInclusion;
		public ElvoNo.CLM3D.InclusionThreshold Threshold = ElvoNo.CLM3D.InclusionThreshold.Standard;

		public bool IncludeOrphans = false;

		/// <summary>
		/// Overwritten from the text boxes on each run; a max below 1 becomes 400, a min below 1
		/// becomes 1, and the shared value keeps 0 when blank.
		/// </summary>
		public int mincM = 0;
		public int maxcM = 0;
		public int sharedcM = 0;

		/// <summary>
		/// Opened in the constructor, so every handler can query it without further setup.
		/// </summary>
		private DBManager dbM;

		CLM3DPageViewModel vm;

		/// <summary>
		/// dkList holds every kit from the database; dkListFiltered is the searched subset, and
		/// picker item i maps to dkListFiltered[i] for any i below its count.
		/// </summary>
		public List<DNA_Kits> dkList = new List<DNA_Kits>();
		public List<DNA_Kits> dkListFiltered = new List<DNA_Kits>();

		public CLM3D()
		{
			InitializeComponent();
			dbM = new DBManager();
			dbM.ExportDir = AppSettings.DBFolder;
			dbM.initDB(AppSettings.DBName, false);
		}

		/// <summary>
		/// Shows the file inputs when a file entry is chosen; otherwise hides them and lists the
		/// chosen kit's tags. In demo mode the picker holds only the demo entry, so nothing
		/// changes.
		/// </summary>
		void ComboKit_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (AppSettings.UserLevel == "Demo") return;
			// With 3 kits listed, indexes 0 to 2 are kits and 3 to 5 are the file entries, so
			// index 4 takes this branch. A negative index falls to the else branch, where the
			// lookup throws and the catch leaves the page as it was.
			if (comboKit.SelectedIndex > dkListFiltered.Count()-1)
			{
				txtMatch.IsVisible = true;
				txtICW.IsVisible = true;
				labelMatch.IsVisible = true;
				labelICW.IsVisible = true;
				btnBrowseMatch.IsVisible = true;
				btnBrowseICW.IsVisible = true;
				
				// Rows 2 and 3 are opened here for the file inputs and collapsed to zero height
				// when a kit is chosen.
				gridShow.RowDefinitions[2].Height = GridLength.Auto;
				gridShow.RowDefinitions[3].Height = GridLength.Auto;

				// The files hold no kit's tags: like a kit without tags they list the bridge's tags.
				ShowUnmarkedTags(BridgeTags());
			}
			else
			{
				txtMatch.IsVisible = false;
				txtICW.IsVisible = false;
				labelMatch.IsVisible = false;
				labelICW.IsVisible = false;
				btnBrowseMatch.IsVisible = false;
				btnBrowseICW.IsVisible = false;
				try
				{
					var dk = dkListFiltered[comboKit.SelectedIndex];
					var guid = dk.guid;
					var name = dk.name;
					var company = dk.company;

					gridShow.RowDefinitions[2].Height = new GridLength(0);
					gridShow.RowDefinitions[3].Height = new GridLength(0);

					List<string> tagsFiltered = new List<string>();
					// Tags are looked up by company and kit guid; null names are skipped and each
					// name is added once, so the list has no duplicates.
					List<DNA_Tag> tags = dbM.Get_DNATags(company, guid);
						
					foreach (var tag in tags)
					{
						if (tag.name != null) { 
							if (!tagsFiltered.Contains(tag.name))
								tagsFiltered.Add(tag.name);
						}
					}
					// A kit without tags of its own lists the bridge's tags, as the page does when
					// it appears.
					if (tagsFiltered.Count == 0)
						tagsFiltered.AddRange(BridgeTags() ?? new List<string>());
					if (tagsFiltered != null && tagsFiltered.Count() > 0)
					{
						gridShow.RowDefinitions[2].Height = new GridLength(0);
						labelAdvanced.IsVisible = listFullTags.IsVisible = true;

						// A fresh collection on each selection clears the include/exclude marks
						// from the previous kit.
						FullTags = new ObservableCollection<TagSelection>();
						foreach (var x in tagsFiltered)
						{
							FullTags.Add(new TagSelection()
							{
								Name = x,
								Exclude = false,
								Include = false
							});
						}

						listFullTags.ItemsSource = FullTags;
						// Rows 13 to 16 make up the tag area; row 15 holds the list at a fixed 150
						// height so long tag lists scroll instead of pushing the grid.
						gridShow.RowDefinitions[13].Height = GridLength.Auto;
						gridShow.RowDefinitions[14].Height = GridLength.Auto;
						gridShow.RowDefinitions[15].Height = new GridLength(150);
						gridShow.RowDefinitions[16].Height = GridLength.Auto;

					}
					else
						ShowUnmarkedTags(null);
				}
				catch (Exception err)
				{

				}
			}
		}

		/// <summary>
		/// The bridge's own tags, or null when the bridge is not running.
		/// </summary>
		private static List<string> BridgeTags() => AppSettings.GFLocal != null && AppSettings.GFLocal.Running ? AppSettings.GFLocal.MyTags() : null;

		/// <summary>
		/// Lists the given tags in the tag area with none marked, or, with no tags, drops the list
		/// and collapses the area, so the last kit's list and marks are not applied to this run.
		/// </summary>
		private void ShowUnmarkedTags(List<string> names)
		{
			// With null or an empty list, FullTags becomes null, and Grouping_Clicked then adds no
			// include or exclude tags.
			FullTags = names != null && names.Count > 0 ? new ObservableCollection<TagSelection>(names.Select(x => new TagSelection() { Name = x, Exclude = false, Include = false })) : null;
			listFullTags.ItemsSource = FullTags;
			labelAdvanced.IsVisible = listFullTags.IsVisible = FullTags != null;
			// One chained assignment opens or collapses the three auto-height rows together.
			gridShow.RowDefinitions[13].Height = gridShow.RowDefinitions[14].Height = gridShow.RowDefinitions[16].Height = FullTags != null ? GridLength.Auto : new GridLength(0);
			gridShow.RowDefinitions[15].Height = new GridLength(FullTags != null ? 150 : 0);
		}

		/// <summary>
		/// Every keystroke rebuilds the picker, which also re-adds the three file entries after the
		/// matching kits.
		/// </summary>
		void txtKitSearch_TextChanged(object sender, TextChangedEventArgs e)
		{
			LoadKits();
		}

		private void LoadKits()
		{
			if (AppSettings.UserLevel == "Demo") return;
			comboKit.Items.Clear();

			if (!string.IsNullOrEmpty(txtKitSearch.Text))
			{
				// The match ignores case because both sides are upper-cased, so "smi" keeps a kit
				// named "Smith".
				dkListFiltered = dkList.Where(x => x.name.ToUpper().Contains(txtKitSearch.Text.ToUpper())).ToList();
			} else
			{
				dkListFiltered = dkList.ToList();
			}
			foreach (var dk in dkListFiltered)
			{
				comboKit.Items.Add("(" + dk.company + ") " + dk.name);
			}
			// These file entries must stay after the kits. The index checks against
			// dkListFiltered.Count() in the selection handler and in Grouping_Clicked depend on
			// that order.
			comboKit.Items.Add("Ancestry Match/ICW Files");
			comboKit.Items.Add("FTDNA Match/ICW Files");
			comboKit.Items.Add("GEDmatch Match/ICW Files");
		}

		/// <summary>
		/// In demo mode only the demo entry is added and LoadKits is skipped, so no kit or file
		/// entries exist.
		/// </summary>
		protected override void OnAppearing()
		{
			if (AppSettings.UserLevel == "Demo")
			{
				comboKit.Items.Add("Demo Data");
				comboKit.SelectedIndex = 0;
			} else
			{
				dkList = dbM.GetKits();
				LoadKits();
			}

			// The tag area is collapsed first and reopened below only when the bridge is running
			// and returns at least one tag.
			labelAdvanced.IsVisible = listFullTags.IsVisible = false;
			gridShow.RowDefinitions[13].Height = new GridLength(0);
			gridShow.RowDefinitions[14].Height = new GridLength(0);
			gridShow.RowDefinitions[15].Height = new GridLength(0);
			gridShow.RowDefinitions[16].Height = new GridLength(0);
			if (AppSettings.GFLocal != null && AppSettings.GFLocal.Running)
			{
				var tags = AppSettings.GFLocal.MyTags();
				
				if (tags != null && tags.Count() > 0)
				{
					gridShow.RowDefinitions[2].Height = new GridLength(0);
					labelAdvanced.IsVisible = listFullTags.IsVisible = true;

					FullTags = new ObservableCollection<TagSelection>();
					foreach (var x in tags)
					{
						FullTags.Add(new TagSelection()
						{
							Name = x,
							Exclude = false,
							Include = false
						});
					}

					listFullTags.ItemsSource = FullTags;
					gridShow.RowDefinitions[13].Height = GridLength.Auto;
					gridShow.RowDefinitions[14].Height = GridLength.Auto;
					gridShow.RowDefinitions[15].Height = new GridLength(150);
					gridShow.RowDefinitions[16].Height = GridLength.Auto;

				}
			}
			base.OnAppearing();
		}

		/// <summary>
		/// Formats tool progress for the status label. Example: Processed 5, Total 20 and Substatus
		/// "Grouping" give "5/20 Grouping"; with Total 0 only the substatus is shown. The label is
		/// set through the main thread because FindClusters, which raises these events, runs inside
		/// Task.Run.
		/// </summary>
		void UpdateStatus(object sender, ElvoNo.CLM3D.ProgressEventArgs e)
		{
			var status = e.Substatus;
			if (e.Total != 0)
				status = e.Processed.ToString() + "/" + e.Total.ToString() + " " + e.Substatus;

			Device.BeginInvokeOnMainThread(() =>
			{
				labelStatus.Text = status;
			});
		}

		/// <summary>
		/// Sets the match path and, when the ICW box is still empty, fills in the companion file.
		/// Example: picking "m_kit1.csv" proposes "icw_kit1.csv", because Substring(2) drops the
		/// "m_" prefix.
		/// </summary>
		async void btnBrowseMatch_Clicked(object sender, EventArgs args)
		{
			var crossFilePicker = CrossFilePicker.Current;
			var myResult = await crossFilePicker.PickFile();

			if (myResult != null)
			{
				txtMatch.Text = myResult.FilePath;

				if (string.IsNullOrEmpty(txtICW.Text) && myResult.FileName.StartsWith("m_"))
				{
					txtICW.Text = myResult.FilePath.Replace((myResult.FileName), "icw_" + myResult.FileName.Substring(2));
				}

				// For FTDNA exports, "A_Family_Finder_Matches.csv" proposes "A_ICW.csv" in the
				// same folder.
				if (string.IsNullOrEmpty(txtICW.Text) && myResult.FileName.EndsWith("Family_Finder_Matches.csv"))
				{
					txtICW.Text = myResult.FilePath.Replace("Family_Finder_Matches.csv", "ICW.csv");
				}		
			}
		}

		/// <summary>
		/// The reverse of the match picker: "icw_kit1.csv" proposes "m_kit1.csv" (Substring(4)
		/// drops "icw_"), and "A_ICW.csv" proposes "A_Family_Finder_Matches.csv".
		/// </summary>
		async void btnBrowseICW_Clicked(object sender, EventArgs args)
		{
			var crossFilePicker = CrossFilePicker.Current;
			var myResult = await crossFilePicker.PickFile();

			if (myResult != null)
			{
				txtICW.Text = myResult.FilePath;
				if (string.IsNullOrEmpty(txtMatch.Text) && myResult.FileName.StartsWith("icw_"))
				{
					txtMatch.Text = myResult.FilePath.Replace((myResult.FileName), "m_" + myResult.FileName.Substring(4));
				}

				if (string.IsNullOrEmpty(txtMatch.Text) && myResult.FileName.EndsWith("_ICW.csv"))
				{
					txtMatch.Text = myResult.FilePath.Replace("_ICW.csv", "_Family_Finder_Matches.csv");
				}
			}
		}
		/// <summary>
		/// Opens the help page in the default browser; if starting the process throws, the button
		/// is hidden and the label and text box with the address are shown instead.
		/// </summary>
		async void Help_Clicked(object sender, EventArgs args)
		{
			try
			{
				System.Diagnostics.Process.Start("https://docs.example/help/collins-leeds-method-clm/");
			}
			catch
			{
				btnHelp.IsVisible = false;
				lblHelp.IsVisible = true;
				txtHelp.IsVisible = true;
			}
		}
		/// <summary>
		/// Runs one clustering pass end to end. The button stays disabled until the finally block,
		/// which also runs on every early return.
		/// </summary>
		async void Grouping_Clicked(object sender, EventArgs args)
		{
			
			var saveFolder = string.Empty;
			try
			{
				Ancestors = new List<CL_Ancestor>();
				btnGroup.IsEnabled = false;
				
				saveFolder = AppSettings.DBFolder;
				
				try
				{
					// The old log is deleted so CLMError.txt holds only this run's errors; a
					// missing or locked file is ignored.
					File.Delete(Path.Combine(saveFolder, "CLMError.txt"));
				}
				catch { }
				// TryParse leaves 0 on blank or non-numeric text, and the checks below replace
				// that 0. Example: a blank max box gives 400.
				int.TryParse(txtMin.Text, out mincM);
				int.TryParse(txtMax.Text, out maxcM);
				int.TryParse(txtShared.Text, out sharedcM);

				if (maxcM < 1)
					maxcM = 400;
				if (mincM < 1)
					mincM = 1;

				Device.BeginInvokeOnMainThread(() =>
				{
					labelStatus.Text = "Loading Matches";
				});
				Thread.Sleep(10);
				Matches = new Dictionary<string, CL_Match>();
				ICWs = new List<CL_ICW>();
				string guid = "";
				string name = "";
				string m_company = "From File";
				if (AppSettings.UserLevel == "Demo")
				{
					// Demo data comes from embedded JSON resources; ancestors are loaded only when
					// the ancestor switch is on.
					ICWs = JsonConvert.DeserializeObject<List<CL_ICW>>(GetAsset("iSerCLM"));
					Matches = JsonConvert.DeserializeObject<Dictionary<string, CL_Match>>(GetAsset("mSerCLM"));
					Chromos = JsonConvert.DeserializeObject<List<CMA_Chromo>>(GetAsset("cSerCLM"));
					name = "Demo Data";
					if (SwitchAncestors.IsToggled)
						Ancestors = JsonConvert.DeserializeObject<List<CL_Ancestor>>(GetAsset("aSerCLM"));

					// The embedded matches are not pre-filtered, so the cM range is applied here.
					// The removals are collected into a list first, so the dictionary is not
					// changed while it is being enumerated.
					List<CL_Match> matchRems = Matches.Values.Where(x => x.SharedCM < mincM || x.SharedCM > maxcM).ToList();
					foreach (var matchRem in matchRems)
					{
						if (Matches.ContainsKey(matchRem.MatchID))
							Matches.Remove(matchRem.MatchID);
					}
				}
				else
				{
					// Only kit entries query the database here; file entries keep the empty
					// collections until ReadMatches and ReadICWs fill the tool below.
					if (comboKit.SelectedIndex < dkListFiltered.Count())
					{
						List<CL_Match> lcm = new List<CL_Match>();
						List<CL_Ancestor> lca = new List<CL_Ancestor>();

						List<CMA_Chromo> lcc = new List<CMA_Chromo>();

						if (comboKit.SelectedIndex < 0) comboKit.SelectedIndex = 0;
						DNA_Kits pi = dkListFiltered[comboKit.SelectedIndex];
						guid = pi.guid;
						name = pi.name;
						m_company = pi.company;

						// Database queries use the "D-" form of the kit id. Example: "dnakit-42"
						// becomes "D-42".
						var QueryKitID = guid.Replace("dnakit-", "D-");
						if (SwitchChromo.IsToggled)
						{
							try
							{
								// A failed chromosome query leaves lcc empty, so the run continues
								// without chromosome data.
								lcc = dbM.GetCMAChromo(QueryKitID, m_company, 0, 9999);
							} catch { }
						}

						// Turns a comma list into a quoted, lower-cased list with single quotes
						// doubled. Example: "Brown, O'Hara" gives 'brown','o''hara'. A null text
						// box throws, and the catch leaves the surname filter empty.
						string surname = string.Empty;
						try
						{
							if (txtSurname.Text.Length > 0)
							{
								var sl = txtSurname.Text.Split(',');
								foreach (var sn in sl)
								{
									if (surname.Length == 0)
										surname = "'" + sn.ToLower().Trim().Replace("'", "''") + "'";
									else
										surname = surname + ",'" + sn.ToLower().Trim().Replace("'", "''") + "'";
								}
							}
						} catch { surname = ""; }
						// The query runs off the UI thread; its rows are filtered again by cM
						// range and deduplicated by MatchID before entering Matches.
						await Task.Run(() => lcm = dbM.GetCLMatch(QueryKitID, pi.company, mincM, maxcM, surname));
						foreach (CL_Match match in lcm)
						{
							if (match.SharedCM >= mincM & match.SharedCM <= maxcM)
								if (!Matches.Keys.Contains(match.MatchID))
									Matches.Add(match.MatchID, match);
						}
						Device.BeginInvokeOnMainThread(() =>
						{
							labelStatus.Text = "Loading Ancestors";
						});
						// With the switch off, Ancestors stays the empty list created at the start
						// of the run.
						if (SwitchAncestors.IsToggled)
						{
							await Task.Run(() => lca = dbM.GetCLAncestor(QueryKitID, pi.company, mincM, maxcM, surname));
							Ancestors = lca;
						}
						Chromos = lcc;
						Device.BeginInvokeOnMainThread(() =>
						{
							labelStatus.Text = "Loading ICW (Please be patient)";
						});
						Thread.Sleep(10);
						// The ICW query also takes the shared-cM value. An empty result stops the
						// run with a hint, and the finally block re-enables the button.
						await Task.Run(() => ICWs = dbM.GetCLICW(QueryKitID, mincM, maxcM, sharedcM, pi.company));

						if (ICWs.Count <= 0)
						{
							labelStatus.Text = "No ICW found, did you gather ICW for this kit?";
							Thread.Sleep(10);
							return;
						}
					}
				}
				Device.BeginInvokeOnMainThread(() =>
				{
					labelStatus.Text = "Preparing to run Cluster";
				});

				// The tool receives the page's collections; for file entries they are empty, and
				// ReadMatches and ReadICWs fill the tool.
				var tool = new ElvoNo.CLM3D.ClusterTool
				{
					ICWs = ICWs,
					Matches = Matches,
					Ancestors = Ancestors,
					Chromos = Chromos,

				};
				tool.Options.KitID = guid;
				tool.Options.mincM = mincM;
				tool.Options.maxcM = maxcM;
				tool.Options.Company = m_company;

				if (AppSettings.UserLevel != "Demo")
				{
					// File entries sit after the kits, so any index at or past the kit count is
					// one of them. The company is taken from the entry text and defaults to
					// Ancestry.
					if (comboKit.SelectedIndex >= dkListFiltered.Count())
					{
						var company = "Ancestry";
						switch (comboKit.SelectedItem.ToString())
						{
							case "Ancestry Match/ICW Files":
								company = "Ancestry";
								break;
							case "FTDNA Match/ICW Files":
								company = "FTDNA";
								break;
							case "GEDmatch Match/ICW Files":
								company = "Gedmatch";
								break;
						}


						// ReadMatches and ReadICWs report problems as returned text; any non-empty
						// text is shown and ends the run.
						var err = tool.ReadMatches(txtMatch.Text, company);

						if (!string.IsNullOrEmpty(err))
						{
							Device.BeginInvokeOnMainThread(() => labelStatus.Text = err);
							return;
						}
						Device.BeginInvokeOnMainThread(() =>
						{
							labelStatus.Text = "Loading ICW (Please be patient)";
						});
						Thread.Sleep(10);
						err = tool.ReadICWs(txtICW.Text, company);

						if (!string.IsNullOrEmpty(err))
						{
							Device.BeginInvokeOnMainThread(() => labelStatus.Text = err);
							return;
						}

						if (tool.ICWs.Count <= 0)
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								labelStatus.Text = "No ICW found, please check your cM range and try again!";
							});
							Thread.Sleep(10);
							return;
						}
						// The output name comes from the match file name. Example: "m_kit_one.csv"
						// gives "kit one", and "A_B_Family_Finder_Matches.csv" gives "A B".
						var fi = new System.IO.FileInfo(txtMatch.Text);
						switch (company)
						{
							case "Ancestry":
								name = fi.Name.Substring(2).Replace(".csv", "").Replace("_", " ");
								break;

							case "FTDNA":
								name = fi.Name.Replace("_Family_Finder_Matches.csv", "").Replace("_", " ");
								break;

							case "Gedmatch":
							case "Genesis":
								name = fi.Name.Replace("_Gedmatch.csv", "").Replace("_", " ");
								break;
						}

					}
				}
				tool.Options.IncludeOrphans = SwitchUncluster.IsToggled;

				tool.ProgressChanged += UpdateStatus;

				// Each picker index maps to one option value; any other index, including -1,
				// leaves the tool's default in place.
				if (comboSort.SelectedIndex == 0)
					tool.Options.SortBy = ElvoNo.CLM3D.SortOption.ByInclusion;
				else if (comboSort.SelectedIndex == 1)
					tool.Options.SortBy = ElvoNo.CLM3D.SortOption.BycM;

				if (comboInclusion.SelectedIndex == 0)
					tool.Options.Threshold = ElvoNo.CLM3D.InclusionThreshold.Standard;
				else if (comboInclusion.SelectedIndex == 1)
					tool.Options.Threshold = ElvoNo.CLM3D.InclusionThreshold.Strict;

				if (comboCluster.SelectedIndex == 0)
					tool.Options.ClusterSort = ElvoNo.CLM3D.ClusterSortOption.BySize;
				else if (comboCluster.SelectedIndex == 1)
					tool.Options.ClusterSort = ElvoNo.CLM3D.ClusterSortOption.BycM;
				else if (comboCluster.SelectedIndex == 2)
					tool.Options.ClusterSort = ElvoNo.CLM3D.ClusterSortOption.BySizeMulti;
				else if (comboCluster.SelectedIndex == 3)
					tool.Options.ClusterSort = ElvoNo.CLM3D.ClusterSortOption.BycMMulti;

				tool.Options.HightlightMidline = SwitchMidline.IsToggled;
				if (comboTagWeight.SelectedIndex == 0)
					tool.Options.TagWeight = ElvoNo.CLM3D.TagWeightOption.None;
				if (comboTagWeight.SelectedIndex == 1)
					tool.Options.TagWeight = ElvoNo.CLM3D.TagWeightOption.ClusterWeight;
				if (comboTagWeight.SelectedIndex == 2)
					tool.Options.TagWeight = ElvoNo.CLM3D.TagWeightOption.ClusterFull;
				if (comboTagWeight.SelectedIndex == 3)
					tool.Options.TagWeight = ElvoNo.CLM3D.TagWeightOption.SuperCluster;


				// Marks come from the tag list shown for this run; a tag marked both include and
				// exclude is added to both lists.
				if (FullTags != null)
				{
					foreach (TagSelection selected in FullTags.Where(x => x.Include))
						tool.Options.IncludeTags.Add(selected.Name);

					foreach (TagSelection selected in FullTags.Where(x => x.Exclude))
						tool.Options.ExcludeTags.Add(selected.Name);
				}
				// TagKits maps tag text to match identifiers. Entries from the bridge are appended
				// without a duplicate check, while the database loop below skips identifiers
				// already listed.
				if (AppSettings.GFLocal != null && AppSettings.GFLocal.Running)
				{
					// Tags from the local service and from the database are merged by tag text.
					dynamic tags = AppSettings.GFLocal.MatchTags(tool.Options.KitID,tool.Matches.Keys.ToList());
					foreach (dynamic t in tags.Data)
					{
						string KitIdentifier = t.KitIdentifier;
						
						foreach (dynamic tag in t.Tags)
						{
							if (!tool.TagKits.ContainsKey(tag.TagText.ToString()))
								tool.TagKits.Add(tag.TagText.ToString(), new List<string>());

							tool.TagKits[tag.TagText.ToString()].Add(KitIdentifier);
						}
					}
				}
				try
				{
					// Database tags are read for the same company and kit guid. Any failure is
					// swallowed, so the run keeps whatever tags the bridge supplied.
					var localTags = dbM.Get_DNATags(m_company, guid);
					foreach (var d in localTags)
					{
						string KitIdentifier = d.matchguid;

						if (!tool.TagKits.ContainsKey(d.name))
						{
							tool.TagKits.Add(d.name, new List<string>()); ;
						}

						if (!tool.TagKits[d.name].Contains(KitIdentifier))
							tool.TagKits[d.name].Add(KitIdentifier);
					}
				}
				catch { }

				Device.BeginInvokeOnMainThread(() =>
				{
					labelStatus.Text = "Starting Clustering";
				});
				Thread.Sleep(10);
				try
				{
					// Clustering runs on a worker thread; an exception is appended to CLMError.txt
					// and ends the run before any output is written.
					await Task.Run(() => tool.FindClusters());
				} catch (Exception ex)
				{
					labelStatus.Text = "Error clustering";
					Thread.Sleep(10);
					using (StreamWriter sw = new StreamWriter(Path.Combine(saveFolder, "CLMError.txt"), true))
					{
						sw.Write("Error clustering - " + ex.Message + " / " + ex.StackTrace);
					}
					return;
				}
				string fileName = "";
				try
				{
					// WriteData reports the written path through its out parameter, which the
					// lambda stores in fileName; it stays empty if nothing is reported.
					await Task.Run(() => tool.WriteData(name, saveFolder, out fileName));
				} catch (Exception ex)
				{
					labelStatus.Text = "Error writing file";
					Thread.Sleep(10);
					using (StreamWriter sw = new StreamWriter(Path.Combine(saveFolder, "CLMError.txt"), true))
					{
						sw.Write("Error writing file - " + ex.Message + " / " + ex.StackTrace);
					}
					return;
				}
				try
				{
					// When the HTML switch is on, the written file opens in its default
					// application; failures to open are ignored.
					if (SwitchHTML.IsToggled && !string.IsNullOrEmpty(fileName))
						Process.Start(fileName);
				} catch { }
			} catch (Exception ex)
			{
				// Any failure not caught by an inner handler is logged here with its stack trace
				// and ends the run.
				labelStatus.Text = "Error processing data";
				Thread.Sleep(10);
				using (StreamWriter sw = new StreamWriter(Path.Combine(saveFolder, "CLMError.txt"), true))
				{
					sw.Write("Error processing data - " + ex.Message + " / " +  ex.StackTrace);
				}
				return;
			} finally
			{
				// Re-enables the button on every exit, including early returns and errors.
				btnGroup.IsEnabled = true;
			}

			

		}

		/// <summary>
		/// Reads an embedded text resource whose name ends with the asset name plus ".txt".
		/// Example: "iSerCLM" matches a resource ending in "iSerCLM.txt". Single throws when no
		/// resource, or more than one, matches.
		/// </summary>
		private string GetAsset(string assetName)
		{
			var assembly = IntrospectionExtensions.GetTypeInfo(typeof(CLM3D)).Assembly;

			var resourceName = assembly.GetManifestResourceNames().Single(x => x.EndsWith(assetName + ".txt"));
			using (var sr = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
			{
				return sr.ReadToEnd();
			}
		}

		/// <summary>
		/// Invokes the stored cancel action if one is set; when it is null, the click does nothing.
		/// </summary>
		async void Cancel_Clicked(object sender, EventArgs args)
		{
			_cancelWork?.Invoke();
		}
	}
}
