/*
 * Builds a page that collects DNA match, in-common-with (ICW) and chromosome segment data for one
 * kit, then passes it to CMATool, which writes the result to disk. The kit list comes from the
 * local database. The combo box lists the filtered kits, then one extra entry for loading match
 * files from disk; choosing that entry shows three path boxes whose browse buttons fill each
 * other's paths by file-name pattern. Grouping_Clicked reads the cM and SNP limits and loads data
 * from embedded demo JSON, the database or the chosen files. It then applies tag and name options
 * and runs WriteData off the UI thread while UpdateStatus relays progress. Failures are appended
 * to CMAError.txt in the database folder.
 */
using ElvoNo.ASDA;
using ElvoNo.CLM3D;
using RalvoVo.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Xml.Linq;
using DatabaseCore;
using DNAParse;
using Plugin.FilePicker.Abstractions;
using Plugin.FilePicker;
using Newtonsoft.Json;
using System.Diagnostics;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CMA : ContentPage
    {
        bool Cancel;
        Action _cancelWork;

        /// <summary>
        /// Working data for one run: Grouping_Clicked fills these fields on each click and hands
        /// them to the CMATool instance it builds.
        /// </summary>
        public List<DatabaseCore.CMA_ICW> ICWs;
        public Dictionary<string, DatabaseCore.CMA_Match> Matches;
        public List<DatabaseCore.CMA_Chromo> Chromos;
        public List<DatabaseCore.CL_Ancestor> Ancestors;
        public bool IncludeOrphans;
        /// <summary>
        /// Limits taken from the text boxes; a blank or unparsable entry leaves 0, which
        /// Grouping_Clicked then replaces for the cM limits.
        /// </summary>
        public int mincM;
        public int maxcM;
        public int minSNPs;

        DBManager dbM;
        CMAPageViewModel vm;
        /// <summary>
        /// dkList holds every kit from the database; dkListFiltered is the search-filtered copy
        /// whose indexes match the first combo items one-for-one, so any combo index at or past its
        /// Count means the trailing file entry.
        /// </summary>
        public List<DNA_Kits> dkList;
        public List<DNA_Kits> dkListFiltered;

        public ObservableCollection<SelectableData> IncludedTags { get; set; }
        public ObservableCollection<SelectableData> ExcludedTags { get; set; }
        public ObservableCollection<TagSelection> FullTags { get; set; }

        /// <summary>
        /// Opens the database named in AppSettings, with exports going to the configured database
        /// folder.
        /// </summary>
        public CMA()
        {
            InitializeComponent();
            dbM = new DBManager();
            dbM.ExportDir = AppSettings.DBFolder;
            dbM.initDB(AppSettings.DBName, false);
        }

        /// <summary>
        /// Shows the file path boxes, labels and browse buttons only when the selection is past the
        /// last kit. With 3 kits, indexes 0 to 2 are kits and index 3 is the file entry, so 3 &gt;
        /// 2 makes them visible. Demo mode returns first, because dkListFiltered is never filled
        /// there.
        /// </summary>
        private void ComboKit_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (AppSettings.UserLevel == "Demo") return;

            if (comboKit.SelectedIndex > dkListFiltered.Count-1)
            {
                txtMatch.IsVisible = true;
                txtICW.IsVisible = true;
                txtChromo.IsVisible = true;
                labelMatch.IsVisible = true;
                labelICW.IsVisible = true;
                labelChromo.IsVisible = true;
                btnBrowseMatch.IsVisible = true;
                btnBrowseICW.IsVisible = true;
                btnBrowseChromo.IsVisible = true;
            }
            else
            {
                txtMatch.IsVisible = false;
                txtICW.IsVisible = false;
                txtChromo.IsVisible = false;
                labelMatch.IsVisible = false;
                labelICW.IsVisible = false;
                labelChromo.IsVisible = false;
                btnBrowseMatch.IsVisible = false;
                btnBrowseICW.IsVisible = false;
                btnBrowseChromo.IsVisible = false;
            }
        }

        private void txtKitSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            LoadKits();
        }

        /// <summary>
        /// Rebuilds the combo from dkList on every search edit, so the combo entries and
        /// dkListFiltered stay aligned.
        /// </summary>
        private void LoadKits()
        {
            if (AppSettings.UserLevel == "Demo") return;

            comboKit.Items.Clear();
            if (!string.IsNullOrEmpty(txtKitSearch.Text))
            {
                // Case-insensitive substring match: both the kit name and the search text are
                // upper-cased before Contains.
                dkListFiltered = dkList.Where(x => x.name.ToUpper().Contains(txtKitSearch.Text.ToUpper())).ToList();

            }
            else
            {
                dkListFiltered = dkList.ToList();
            }
            foreach (var s in dkListFiltered)
            {
                comboKit.Items.Add($"({s.company}) {s.name}");
            }

            // Always added last, after the kits; other handlers rely on its index being
            // dkListFiltered.Count.
            comboKit.Items.Add("FTDNA Match/ICW Files");
        }

        /// <summary>
        /// Demo mode gets a single fixed entry and no database query; otherwise the kit list is
        /// reloaded from the database on each appearance.
        /// </summary>
        protected override void OnAppearing()
        {
            if (AppSettings.UserLevel == "Demo")
            {
                comboKit.Items.Add("Demo Data");
                comboKit.SelectedIndex = 0;
            }
            else
            {
                dkList = dbM.GetCMAKits();
                LoadKits();
            }
            comboChromo.SelectedIndex = 0;

            labelAdvanced.IsVisible = StackTagTitle.IsVisible = false;
            base.OnAppearing();
        }

        /// <summary>
        /// Progress handler raised by CMATool during WriteData. With Total 0 only the substatus
        /// shows; Processed 1500 and Total 20000 give "1,500/20,000 " plus the substatus
        /// (separators follow the current culture). The label is set on the main thread because the
        /// event can come from the background task.
        /// </summary>
        void UpdateStatus(object sender, ProgressEventArgs e)
        {
            string status = e.Substatus;

            if (e.Total != 0)
                status = $"{e.Processed:N0}/{e.Total:N0} {e.Substatus}";

            Device.BeginInvokeOnMainThread(() =>
            {
                labelStatus.Text = status;
            });
        }

        /// <summary>
        /// Stores the picked matches file, then fills any empty ICW or chromosome box with a
        /// sibling path guessed from the file name; boxes that already hold text are left alone.
        /// </summary>
        private async void btnBrowseMatch_Clicked(object sender, EventArgs args)
        {
            IFilePicker filePicker = CrossFilePicker.Current;

            var myResult = await filePicker.PickFile();
            if (myResult != null)
            {
                txtMatch.Text = myResult.FilePath;

                if (string.IsNullOrEmpty(txtICW.Text) && myResult.FileName.StartsWith("m_"))
                {
                    // A name like m_Smith.csv yields icw_Smith.csv in the same folder:
                    // Substring(2) drops the "m_" prefix. Replace swaps every occurrence of the
                    // file name within the full path.
                    txtICW.Text = myResult.FilePath.Replace(myResult.FileName, "icw_" + myResult.FileName.Substring(2));
                }

                if (string.IsNullOrEmpty(txtICW.Text) && myResult.FileName.EndsWith("Family_Finder_Matches.csv"))
                {
                    txtICW.Text = myResult.FilePath.Replace("Family_Finder_Matches.csv", "ICW.csv");
                }

                if (string.IsNullOrEmpty(txtChromo.Text) && myResult.FileName.EndsWith("Family_Finder_Matches.csv"))
                {
                    txtChromo.Text = myResult.FilePath.Replace("Family_Finder_Matches.csv", "ChromosomeBrowser.csv");
                }

                if (string.IsNullOrEmpty(txtICW.Text) && myResult.FileName.EndsWith("Gedmatch_Matches.csv"))
                {
                    txtICW.Text = myResult.FilePath.Replace("Gedmatch_Matches.csv", "ICW.csv");
                }
            }
        }

        /// <summary>
        /// Mirror of the matches picker. A name like icw_Smith.csv gives m_Smith.csv (Substring(4)
        /// drops "icw_"), and a name ending in _ICW.csv gives the matches and chromosome file names
        /// that share its prefix.
        /// </summary>
        private async void btnBrowseICW_Clicked(object sender, EventArgs args)
        {
            IFilePicker filePicker = CrossFilePicker.Current;

            var myResult = await filePicker.PickFile();
            if (myResult != null)
            {
                txtICW.Text = myResult.FilePath;

                if (string.IsNullOrEmpty(txtMatch.Text) && myResult.FileName.StartsWith("icw_"))
                {
                    txtMatch.Text = myResult.FilePath.Replace(myResult.FileName, "m_" + myResult.FileName.Substring(4));
                }

                if (string.IsNullOrEmpty(txtMatch.Text) && myResult.FileName.EndsWith("_ICW.csv"))
                {
                    txtMatch.Text = myResult.FilePath.Replace("_ICW.csv", "_Family_Finder_Matches.csv");
                }


                if (string.IsNullOrEmpty(txtChromo.Text) && myResult.FileName.EndsWith("_ICW.csv"))
                {
                    txtChromo.Text = myResult.FilePath.Replace("ICW.csv", "ChromosomeBrowser.csv");
                }

            }
        }

        private async void btnBrowseChromo_Clicked(object sender, EventArgs args)
        {
            IFilePicker filePicker = CrossFilePicker.Current;

            var myResult = await filePicker.PickFile();
            if (myResult != null)
            {
                txtChromo.Text = myResult.FilePath;
            }
        }

        /// <summary>
        /// Tries to open the online help in the system browser; if that throws, the button is
        /// hidden and inline help text is shown instead.
        /// </summary>
        private async void Help_Clicked(object sender, EventArgs args)
        {
            try
            {
                Process.Start("https://docs.example/help/chromosome-matrix-app-cma/");
            }
            catch
            {
                btnHelp.IsVisible = false;
                lblHelp.IsVisible = true;
                txtHelp.IsVisible = true;
            }
        }

        /// <summary>
        /// Main run. It disables the button, loads data from the demo, database or file source,
        /// configures a CMATool, and writes the output. Every early return still passes through the
        /// finally block, which turns the button back on.
        /// </summary>
        private async void Grouping_Clicked(object sender, EventArgs args)
        {
            string saveFolder = string.Empty;

            try
            {
                Ancestors = new List<CL_Ancestor>();

                btnGroup.IsEnabled = false;

                saveFolder = AppSettings.DBFolder;

                // Removes the previous log so that the appended error text reflects only this run;
                // a failed delete is ignored.
                try { File.Delete(Path.Combine(saveFolder, "CMAError.txt")); } catch { }

                int.TryParse(txtMin.Text, out mincM);
                int.TryParse(txtMax.Text, out maxcM);
                int.TryParse(txtSNPs.Text, out minSNPs);

                // Defaults when a box is blank, zero or negative: a blank max becomes 1500 and a
                // blank min becomes 1. minSNPs keeps 0, which filters nothing.
                if (maxcM < 1) maxcM = 1500;
                if (mincM < 1) mincM = 1;

                labelStatus.Text = "Loading Matches";
                Matches = new Dictionary<string, CMA_Match>();
                ICWs = new List<CMA_ICW>();
                string guid = "";
                string name = "";

                if (AppSettings.UserLevel == "Demo")
                {
                    // Demo data comes from embedded JSON text resources and is unfiltered, so the
                    // cM and SNP limits are applied after loading.
                    ICWs = JsonConvert.DeserializeObject<List<CMA_ICW>>(GetAsset("iSerCMA"));
                    Matches = JsonConvert.DeserializeObject<Dictionary<string, CMA_Match>>(GetAsset("mSerCMA"));
                    Chromos = JsonConvert.DeserializeObject<List<CMA_Chromo>>(GetAsset("cSerCMA"));
                    name = "Demo Data";
                    if (SwitchAncestors.IsToggled)
                        Ancestors = JsonConvert.DeserializeObject<List<CL_Ancestor>>(GetAsset("aSerCMA"));


                    // Candidates are copied with ToList first, because removing entries from a
                    // dictionary or list while enumerating it would throw.
                    var matchRems = Matches.Values.Where(x => x.SharedCM < mincM || x.SharedCM > maxcM).ToList();
                    foreach (var matchRem in matchRems)
                    {
                        if (Matches.ContainsKey(matchRem.MatchID))
                            Matches.Remove(matchRem.MatchID);
                    }

                    var chromoRems = Chromos.Where(x => x.SNPS < minSNPs).ToList();
                    foreach (var chromoRem in chromoRems)
                    {
                        if (Chromos.Contains(chromoRem))
                            Chromos.Remove(chromoRem);
                    }
                }
                else
                {
                    // Indexes below the filtered kit count are database kits; the trailing file
                    // entry skips this block and is loaded from files further down.
                    if (comboKit.SelectedIndex < dkListFiltered.Count)
                    {
                        List<CMA_Match> lcm = new List<CMA_Match>();
                        List<CL_Ancestor> lca = new List<CL_Ancestor>();
                        if (comboKit.SelectedIndex < 0) comboKit.SelectedIndex = 0;
                        var pi = dkListFiltered[comboKit.SelectedIndex];
                        guid = pi.guid;
                        name = pi.name;
                        // The database query uses a different prefix from the stored guid; for
                        // example "dnakit-ABC" becomes "D-ABC".
                        string QueryKitID = guid.Replace("dnakit-", "D-");

                        // Database reads run on the thread pool so the page stays responsive;
                        // results come back through the captured locals and fields.
                        await Task.Run(() => lcm = dbM.GetCMAMatch(QueryKitID, pi.company));

                        // Keeps only matches inside the cM range; if a MatchID repeats, the first
                        // row wins.
                        foreach (var match in lcm)
                        {
                            if (match.SharedCM >= mincM && match.SharedCM <= maxcM)
                                if (!Matches.Keys.Contains(match.MatchID))
                                    Matches.Add(match.MatchID, match);
                        }

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            labelStatus.Text = "Loading Ancestors";
                        });

                        if (SwitchAncestors.IsToggled)
                        {
                            await Task.Run(() => lca = dbM.GetCLAncestor(QueryKitID, pi.company, mincM, maxcM, ""));
                            Ancestors = lca;
                        }

                        labelStatus.Text = "Loading ICW (Please be patient)";

                        await Task.Run(() => ICWs = dbM.GetCMAICW(QueryKitID, mincM, maxcM, pi.company));

                        // Without ICW rows there is nothing to process, so the run stops here with
                        // a hint.
                        if (ICWs.Count <= 0)
                        {
                            labelStatus.Text = "No ICW found, did you gather ICW for this kit?";
                            return;
                        }

                        await Task.Run(() => Chromos = dbM.GetCMAChromo(QueryKitID, pi.company, 0, 9999));

                        if (Chromos == null || Chromos.Count <= 0)
                        {
                            labelStatus.Text = "No Chromo found, did you gather ICW for this kit?";
                            return;
                        }
                    }
                }
                // For the file source the collections are still empty at this point; the Read
                // methods below fill them on the tool.
                var tool = new CMATool()
                {
                    ICWs = ICWs,
                    Matches = Matches,
                    Chromos = Chromos,
                    Ancestors = Ancestors
                };

                // guid is empty for demo and file runs, so KitID is empty for those.
                tool.Options.KitID = guid;

                tool.Options.mincM = mincM;
                tool.Options.maxcM = maxcM;
                tool.Options.minSNPs = minSNPs;
                tool.Options.IncludeNonICW = SwitchNonICW.IsToggled;

                // "All" leaves Chromosome at its default; "X" is mapped to 23 before parsing, and
                // every other item is parsed as a number.
                var selChromo = comboChromo.SelectedItem.ToString();
                if (selChromo != "All")
                {
                    if (selChromo == "X") selChromo = "23";
                    tool.Options.Chromosome = int.Parse(selChromo);
                }



                // File source: the combo item text selects the company string passed to the
                // readers, and "Ancestry" is used if no case matches.
                if (AppSettings.UserLevel != "Demo" && comboKit.SelectedIndex >= dkListFiltered.Count)
                {
                    string company = "Ancestry";
                    switch (comboKit.SelectedItem.ToString())
                    {
                        case "Ancestry Match/ICW Files":
                            company = "Ancestry";
                            break;

                        case "FTDNA Match/ICW Files":
                            company = "FTDNA";
                            break;

                        case "Gedmatch Match/ICW Files":
                            company = "Gedmatch";
                            break;
                    }

                    // Each reader returns a non-empty message on failure; that message becomes the
                    // status and the run stops before any output is written.
                    string results = tool.ReadMatches(txtMatch.Text, company);
                    if (!string.IsNullOrEmpty(results))
                    {
                        labelStatus.Text = results;
                        return;
                    }

                    labelStatus.Text = "Loading ICW (Please be patient)";
                    results = tool.ReadICWs(txtICW.Text, company);

                    if (!string.IsNullOrEmpty(results))
                    {
                        labelStatus.Text = results;
                        return;
                    }

                    if (tool.ICWs.Count <= 0)
                    {
                        labelStatus.Text = "No ICW found, please check your cM range and try again!";
                        return;
                    }

                    results = tool.ReadChromos(txtChromo.Text, company);

                    if (!string.IsNullOrEmpty(results))
                    {
                        labelStatus.Text = results;
                        return;
                    }

                    if (tool.Chromos == null || tool.Chromos.Count <= 0)
                    {
                        labelStatus.Text = "No Chromo found, please check your cM range and try again!";
                        return;
                    }

                    // The report name comes from the matches file name with the site suffix
                    // removed and underscores turned into spaces, so Jane_Doe plus the suffix
                    // becomes "Jane Doe".
                    FileInfo fi = new FileInfo(txtMatch.Text);
                    switch (company)
                    {
                        case "FTDNA":
                            name = fi.Name.Replace("_Family_Finder_Matches.csv", "").Replace("_", " ");
                            break;
                        case "Gedmatch":
                        case "Genesis":
                            name = fi.Name.Replace("_Gedmatch_Matches.csv", "").Replace("_", " ");
                            break;
                    }
                }

                // Subscribed before WriteData so that progress from the background task reaches
                // the status label.
                tool.ProgressChanged += UpdateStatus;


                // Copies tag choices by name. A tag marked both include and exclude goes into both
                // lists.
                if (FullTags != null)
                {
                    foreach (var selected in FullTags.Where(x => x.Include))
                        tool.Options.IncludeTags.Add(selected.Name);

                    foreach (var selected in FullTags.Where(x => x.Exclude))
                        tool.Options.ExcludeTags.Add(selected.Name);
                }

                // When the local service is running, it supplies tag data for the kit's match IDs
                // and replacement names. Match names are overwritten in place before writing, and
                // any name without an entry in the returned map is kept.
                if (AppSettings.GFLocal != null && AppSettings.GFLocal.Running)
                {
                    tool.TagInfo = AppSettings.GFLocal.MatchTags(tool.Options.KitID, tool.Matches.Keys.ToList());

                    var names = tool.Matches.Select(x => x.Value.Name).ToList();

                    var anonNames = AppSettings.GFLocal.AnonNames(names);

                    foreach (var match in tool.Matches)
                    {
                        if (anonNames.ContainsKey(match.Value.Name))
                            match.Value.Name = anonNames[match.Value.Name];
                    }
                }

                labelStatus.Text = "Starting Organizing";
                string fileName = "";
                try
                {
                    // fileName is assigned through the captured local, so it is readable once the
                    // await completes.
                    await Task.Run(() => tool.WriteData(name, saveFolder, out fileName));
                }
                catch (Exception ex)
                {
                    labelStatus.Text = "Error writing file";
                    using (StreamWriter sw = new StreamWriter(Path.Combine(saveFolder, "CMAError.txt"), true))
                    {
                        sw.Write($"Error writing file - {ex.Message} / {ex.StackTrace}");
                        // This return still runs the using disposal and the outer finally, so the
                        // log is flushed and the button is re-enabled.
                        return;
                    }
                }

                try
                {
                    // Opens the written file only when the switch is on and WriteData returned a
                    // name; any failure to open it is ignored.
                    if (SwitchHTML.IsToggled && !string.IsNullOrEmpty(fileName))
                    {
                        Process.Start(fileName);
                    }
                }
                catch
                { }
            }
            catch (Exception ex)
            {
                labelStatus.Text = "Error processing data";
                using (StreamWriter sw = new StreamWriter(Path.Combine(saveFolder, "CMAError.txt"), true))
                {
                    sw.Write($"Error processing data - {ex.Message} / {ex.StackTrace}");
                }
            }
            finally
            {
                btnGroup.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reads an embedded text resource whose name ends in assetName + ".txt". Single throws if
        /// there is no match or more than one match.
        /// </summary>
        private string GetAsset(string assetName)
        {
            var assembly = typeof(CMA).GetTypeInfo().Assembly;
            var resourceName = assembly.GetManifestResourceNames().Single(x => x.EndsWith(assetName + ".txt"));

            // The name returned by Single is known to exist, so the stream lookup always has a
            // resource to read.
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Calls the stored cancel callback only when one has been assigned; otherwise the click
        /// does nothing.
        /// </summary>
        private async void Cancel_Clicked(object sender, EventArgs args)
        {
            if (_cancelWork != null)
                _cancelWork();
        }
    }
}
