/*
 * Lets the user pick, view and edit regulation profiles, then save one as a copy or as the active
 * profile. The profile list maps index 0 to the built-in rules and index i to data.Profiles[i -
 * 1]. Changing the selection loads that profile's rules into the three pages. Edits on those pages
 * are read back through CreateRules. Every limit box across all three pages is kept in one list,
 * so showing and reading rules is a single pass over it.
 */
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using GalbeTor.Core.Bars;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Parameters;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Chooses, edits and saves the regulation profiles: laps and general limits, anchoring, and mesh
/// laps, one page each, opened on the page of the category asked. The built-in rules are only
/// shown; saving the shown rules as a new profile under the name given makes an editable copy.
/// OK saves the chosen profile, makes it the active one and activates its rules.
/// </summary>
public sealed class RegulationsForm : Form
{
    // The files RegulationsStore activates the rules from at start-up.
    private readonly RegulationProfileLibrary library = new(
        Path.Combine(RegulationsStore.ApplicationFolder, "regulation-profiles.json"),
        Path.Combine(RegulationsStore.ApplicationFolder, "regulations.json"));
    /// <summary>
    /// Items are kept in step with data.Profiles, with the built-in rules added first, so
    /// SelectedId and SelectedRules can look up a profile by index minus one.
    /// </summary>
    private readonly ComboBox profile = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly TextBox name = new();
    private readonly NumericUpDown lappedPercent = DialogLayout.Number(100, 1, 0, 100);
    private readonly BondFields laps;
    private readonly BondFields anchoring;
    private readonly List<(NumericUpDown Box, LimitRow Row)> limits = [];
    private readonly TabControl pages = new() { Width = 460, Height = 380 };
    /// <summary>
    /// Replaced by the library's result after each successful copy, so indexes into Profiles always
    /// match the combo's items.
    /// </summary>
    private RegulationProfileLibraryData data;

    public RegulationsForm()
        : this(string.Empty)
    {
    }

    /// <summary>
    /// The selection handler is attached before ShowProfiles sets SelectedIndex, so that first
    /// selection already fills the pages through ShowRules.
    /// </summary>
    public RegulationsForm(string category)
    {
        data = library.Load();
        TableLayoutPanel table = DialogLayout.Begin(this, "Regulations");
        DialogLayout.Row(table, "Profile", profile);
        DialogLayout.Row(table, "Name", name);
        var saveCopy = new Button { Text = "Save as new profile", AutoSize = true };
        DialogLayout.Row(table, string.Empty, saveCopy);
        DialogLayout.Wide(table, pages);
        TableLayoutPanel general = Page("Laps and limits");
        laps = new BondFields(general);
        DialogLayout.Row(general, "Lapped share (%)", lappedPercent);
        AddLimits(general, GeneralLimits);
        TableLayoutPanel anchoringPage = Page("Anchoring");
        anchoring = new BondFields(anchoringPage);
        AddLimits(anchoringPage, AnchoringLimits);
        AddLimits(Page("Mesh"), MeshLimits);
        // The pages were added in the order Laps and limits, Anchoring, Mesh, so Anchoring opens
        // page 1, Mesh opens page 2, and any other category (including empty) opens page 0.
        pages.SelectedIndex = category == ReinforcementCategories.Anchoring ? 1 : category == ReinforcementCategories.Mesh ? 2 : 0;
        DialogLayout.Buttons(this, table, Accept);
        profile.SelectedIndexChanged += (_, _) => ShowRules(SelectedRules);
        saveCopy.Click += (_, _) => SaveCopy();
        ShowProfiles();
    }

    private string SelectedId => profile.SelectedIndex == 0 ? RegulationProfileLibrary.BaseId : data.Profiles[profile.SelectedIndex - 1].Id;

    /// <summary>
    /// The built-in entry gives a fresh default ReinforcementRegulations on every read, so it never
    /// carries edits between calls.
    /// </summary>
    private ReinforcementRegulations SelectedRules =>
        profile.SelectedIndex == 0 ? new ReinforcementRegulations() : data.Profiles[profile.SelectedIndex - 1].Rules;

    private TableLayoutPanel Page(string title)
    {
        var page = new TabPage(title);
        var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, AutoScroll = true };
        page.Controls.Add(table);
        pages.TabPages.Add(page);
        return table;
    }

    private void AddLimits(TableLayoutPanel table, IEnumerable<LimitRow> rows)
    {
        // Each box takes three decimals from 0 to 100000; the tuple keeps the row so ShowRules and
        // CreateRules can read and write its field.
        foreach (LimitRow row in rows) limits.Add((DialogLayout.Row(table, row.Label, DialogLayout.Number(0, 3, 0, 100_000)), row));
    }

    /// <summary>Lists the built-in rules and the saved profiles, choosing the active one.</summary>
    private void ShowProfiles()
    {
        profile.Items.Add(new ReinforcementRegulations().Name);
        foreach (SavedRegulationProfile saved in data.Profiles) profile.Items.Add(saved.Rules.Name);
        // FindIndex returns -1 when ActiveId matches no saved profile, so 1 + -1 selects the
        // built-in entry; an active third saved profile (index 2) selects item 3.
        profile.SelectedIndex = 1 + Array.FindIndex(data.Profiles, p => p.Id == data.ActiveId);
    }

    private void ShowRules(ReinforcementRegulations rules)
    {
        name.Text = rules.Name;
        DialogLayout.Set(lappedPercent, rules.LappedPercent);
        laps.Show(rules.Laps);
        anchoring.Show(rules.Anchoring);
        foreach ((NumericUpDown box, LimitRow row) in limits) DialogLayout.Set(box, row.Get(rules.Detailing));
        // Disabling the pages leaves the built-in rules read-only, while Name and the copy button
        // stay usable so they can be saved as a new profile.
        pages.Enabled = profile.SelectedIndex > 0;
    }

    /// <summary>
    /// Each limit row's Set returns a copy of the detailing limits with one value replaced, so
    /// folding all rows in turn yields limits with every box applied; `with` keeps any members of
    /// the selected rules the form does not show.
    /// </summary>
    private ReinforcementRegulations CreateRules()
    {
        RegulationDetailingLimits detailing = SelectedRules.Detailing;
        foreach ((NumericUpDown box, LimitRow row) in limits) detailing = row.Set(detailing, (double)box.Value);
        return SelectedRules with
        {
            Name = name.Text.Trim(),
            LappedPercent = (double)lappedPercent.Value,
            Laps = laps.Apply(SelectedRules.Laps),
            Anchoring = anchoring.Apply(SelectedRules.Anchoring),
            Detailing = detailing,
        };
    }

    private void SaveCopy()
    {
        try
        {
            // If the library throws, data keeps its old value and the combo is left unchanged. On
            // success the new profile is read from the end of Profiles to keep the combo aligned,
            // and selecting it redisplays its rules.
            data = library.SaveCopy(CreateRules(), name.Text);
            profile.Items.Add(data.Profiles[^1].Rules.Name);
            profile.SelectedIndex = profile.Items.Count - 1;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Accept()
    {
        // The built-in rules are only selected, never written; a saved profile is selected first
        // and then given the form's edits.
        library.Select(SelectedId);
        if (SelectedId != RegulationProfileLibrary.BaseId) library.SaveActive(CreateRules());
        // The rules activated are read back through library.Load, not taken straight from the
        // form.
        RegulationRules.Activate(RegulationProfileLibrary.Active(library.Load()));
    }

    /// <summary>
    /// A getter and a `with`-based setter for one detailing value, so one list can both fill the
    /// boxes and rebuild the limits.
    /// </summary>
    private sealed record LimitRow(
        string Label,
        Func<RegulationDetailingLimits, double> Get,
        Func<RegulationDetailingLimits, double, RegulationDetailingLimits> Set);

    /// <summary>
    /// Row order here sets the order of the boxes on the page.
    /// </summary>
    private static readonly LimitRow[] GeneralLimits =
    [
        new("Minimum cover (mm)", l => l.MinimumCoverMm, (l, v) => l with { MinimumCoverMm = v }),
        new("Stock bar length (mm)", l => l.DefaultStockLengthMm, (l, v) => l with { DefaultStockLengthMm = v }),
        new("Lap: basic length factor", l => l.LapMinimumBasicFactor, (l, v) => l with { LapMinimumBasicFactor = v }),
        new("Lap: diameters at least", l => l.LapMinimumDiameterFactor, (l, v) => l with { LapMinimumDiameterFactor = v }),
        new("Lap: length at least (mm)", l => l.LapMinimumLengthMm, (l, v) => l with { LapMinimumLengthMm = v }),
        new("Minimum clear distance (mm)", l => l.MinimumClearMm, (l, v) => l with { MinimumClearMm = v }),
        new("Largest aggregate (mm)", l => l.MaximumAggregateMm, (l, v) => l with { MaximumAggregateMm = v }),
    ];

    private static readonly LimitRow[] AnchoringLimits =
    [
        new("Tension: basic length factor", l => l.AnchorageTensionMinimumFactor, (l, v) => l with { AnchorageTensionMinimumFactor = v }),
        new("Compression: basic length factor", l => l.AnchorageCompressionMinimumFactor, (l, v) => l with { AnchorageCompressionMinimumFactor = v }),
        new("Diameters at least", l => l.AnchorageMinimumDiameterFactor, (l, v) => l with { AnchorageMinimumDiameterFactor = v }),
        new("Length at least (mm)", l => l.AnchorageMinimumLengthMm, (l, v) => l with { AnchorageMinimumLengthMm = v }),
    ];

    private static readonly LimitRow[] MeshLimits =
    [
        new("Secondary wires: small pitch count", l => l.MeshSecondarySmallPitchCount, (l, v) => l with { MeshSecondarySmallPitchCount = v }),
        new("Secondary wires: medium pitch count", l => l.MeshSecondaryMediumPitchCount, (l, v) => l with { MeshSecondaryMediumPitchCount = v }),
        new("Secondary wires: large pitch count", l => l.MeshSecondaryLargePitchCount, (l, v) => l with { MeshSecondaryLargePitchCount = v }),
        new("Secondary wires: largest diameter (mm)", l => l.MeshSecondaryMaximumDiameterMm, (l, v) => l with { MeshSecondaryMaximumDiameterMm = v }),
        new("Secondary lap, small (mm)", l => l.MeshSecondarySmallLapMm, (l, v) => l with { MeshSecondarySmallLapMm = v }),
        new("Secondary lap, medium (mm)", l => l.MeshSecondaryMediumLapMm, (l, v) => l with { MeshSecondaryMediumLapMm = v }),
        new("Secondary lap, large (mm)", l => l.MeshSecondaryLargeLapMm, (l, v) => l with { MeshSecondaryLargeLapMm = v }),
        new("Layered: stress ratio", l => l.MeshLayeredStressRatio, (l, v) => l with { MeshLayeredStressRatio = v }),
        new("Layered: area per metre (mm²/m)", l => l.MeshLayeredAreaMm2PerM, (l, v) => l with { MeshLayeredAreaMm2PerM = v }),
        new("Rounding (mm)", l => l.MeshRoundingMm, (l, v) => l with { MeshRoundingMm = v }),
    ];

    /// <summary>The rows of a set of bond defaults: concrete, bond, partial factors and stress ratio.</summary>
    private sealed class BondFields
    {
        private readonly NumericUpDown concrete;
        private readonly CheckBox goodBond;
        private readonly NumericUpDown gammaC;
        private readonly NumericUpDown alphaCt;
        private readonly NumericUpDown stressRatio;

        /// <summary>
        /// The five controls are added to the given table in this order; the laps page and the
        /// anchoring page each get their own set.
        /// </summary>
        internal BondFields(TableLayoutPanel table)
        {
            concrete = DialogLayout.Row(table, "Concrete fck (MPa)", DialogLayout.Number(0, 1, 0, 200));
            goodBond = DialogLayout.Wide(table, new CheckBox { Text = "Good bond", AutoSize = true });
            gammaC = DialogLayout.Row(table, "γc", DialogLayout.Number(0, 3, 0, 10));
            alphaCt = DialogLayout.Row(table, "αct", DialogLayout.Number(0, 3, 0, 10));
            stressRatio = DialogLayout.Row(table, "Stress ratio", DialogLayout.Number(0, 3, 0, 10));
        }

        internal void Show(RegulationBondDefaults bond)
        {
            DialogLayout.Set(concrete, bond.ConcreteFckMpa);
            goodBond.Checked = bond.GoodBond;
            DialogLayout.Set(gammaC, bond.GammaC);
            DialogLayout.Set(alphaCt, bond.AlphaCt);
            DialogLayout.Set(stressRatio, bond.StressRatio);
        }

        /// <summary>
        /// Only the five shown values are replaced; other members of the given bond defaults carry
        /// over.
        /// </summary>
        internal RegulationBondDefaults Apply(RegulationBondDefaults bond) => bond with
        {
            ConcreteFckMpa = (double)concrete.Value,
            GoodBond = goodBond.Checked,
            GammaC = (double)gammaC.Value,
            AlphaCt = (double)alphaCt.Value,
            StressRatio = (double)stressRatio.Value,
        };
    }
}
