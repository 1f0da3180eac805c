/*
 * Builds a custom AutoCAD ribbon tab, or reuses one already there, and turns each ribbon button
 * click into command text sent to the active drawing. EnsureRibbonTab creates the tab and calls
 * AddPanel once per panel, passing items made by Button. AddPanel packs those buttons into row
 * panels by size. Every enabled button shares one CommandDispatcher, which reads the button's
 * command string and queues it on the active document.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Localization;
using AcWindows = Autodesk.Windows;

namespace App.BeamOutlines;

/// <summary>
/// All state is static and shared, so every call to EnsureRibbonTab works on the single ribbon held
/// by ComponentManager.
/// </summary>
internal static class GalbetorRibbon
{
    private const string TabId = "VELLAVIA_GALBETOR_RIBBON";

    /// <summary>
    /// Returns false only when no ribbon control exists yet, and then builds nothing; returns true
    /// when the tab was found or created, leaving it active.
    /// </summary>
    internal static bool EnsureRibbonTab()
    {
        AcWindows.RibbonControl ribbon = AcWindows.ComponentManager.Ribbon;
        if (ribbon == null)
        {
            return false;
        }

        // The tab is found by its Id, so a repeat call brings the existing tab forward instead of
        // adding a second copy.
        AcWindows.RibbonTab existing = ribbon.Tabs.FirstOrDefault(t => t.Id == Messages.kC());
        if (existing != null)
        {
            existing.IsActive = true;
            return true;
        }

        // The tab is filled with all its panels before it is added to the ribbon at the end of
        // this method.
        AcWindows.RibbonTab tab = new AcWindows.RibbonTab
        {
            Title = Messages.gY(),
            Id = Messages.kC()
        };

        // Each AddPanel call adds one panel to tab.Panels, so panels keep the order of these
        // calls.
        GalbetorRibbon.AddPanel(tab, Messages.kc(),
            GalbetorRibbon.Button(Messages.kc(), Messages.kD(), Messages.kd(), IconFactory.IconPower()),
            GalbetorRibbon.Button(Messages.kE(), Messages.ke(), Messages.kF(), IconFactory.IconWarning()));

        // The separator resets AddPanel's row packing, so the button after it always opens a new
        // row panel.
        GalbetorRibbon.AddPanel(tab, Messages.aF(),
            GalbetorRibbon.Button(Messages.kf(), Messages.kG(), Messages.kg(), IconFactory.IconLarge()),
            GalbetorRibbon.Button(Messages.KO(), Messages.kH(), Messages.kh(), IconFactory.IconBanner()),
            GalbetorRibbon.Button(Messages.kI(), Messages.ki(), Messages.kJ(), IconFactory.IconSecondary()),
            GalbetorRibbon.Button(Messages.kj(), Messages.kK(), Messages.kk(), IconFactory.IconStacked()),
            GalbetorRibbon.Button(Messages.kL(), Messages.kl(), Messages.kM(), IconFactory.IconBordered()),
            new AcWindows.RibbonSeparator(),
            GalbetorRibbon.Button(Messages.km(), Messages.kN(), Messages.kn(), IconFactory.IconDefault()));

        GalbetorRibbon.AddPanel(tab, Messages.kO(),
            GalbetorRibbon.Button(Messages.ko(), Messages.kP(), Messages.kp(), IconFactory.IconFlag()),
            GalbetorRibbon.Button(Messages.kQ(), Messages.kq(), Messages.kR(), IconFactory.IconQuiet()));

        GalbetorRibbon.AddPanel(tab, Messages.bO(),
            GalbetorRibbon.Button(Messages.kr(), Messages.kS(), Messages.ks(), IconFactory.IconShield()),
            GalbetorRibbon.Button(Messages.kT(), Messages.kt(), Messages.kU(), IconFactory.IconMarker()),
            GalbetorRibbon.Button(Messages.ku(), Messages.kV(), Messages.kv(), IconFactory.IconCompact()),
            GalbetorRibbon.Button(Messages.kW(), Messages.kw(), Messages.kX(), IconFactory.IconHollow()));

        GalbetorRibbon.AddPanel(tab, Messages.kx(),
            GalbetorRibbon.Button(Messages.kY(), Messages.ky(), Messages.kZ(), IconFactory.IconFrame()),
            GalbetorRibbon.Button(Messages.kz(), Messages.LA(), Messages.La(), IconFactory.IconOutline()),
            GalbetorRibbon.Button(Messages.LB(), Messages.Lb(), Messages.LC(), IconFactory.IconPlay()),
            GalbetorRibbon.Button(Messages.Lc(), Messages.LD(), Messages.Ld(), IconFactory.IconWideCropped()));

        GalbetorRibbon.AddPanel(tab, Messages.cy(),
            GalbetorRibbon.Button(Messages.LE(), Messages.Le(), Messages.LF(), IconFactory.IconTertiary()),
            GalbetorRibbon.Button(Messages.cy(), Messages.Lf(), Messages.LG(), IconFactory.IconInfo()),
            GalbetorRibbon.Button(Messages.Lg(), Messages.LH(), Messages.Lh(), IconFactory.IconTag()));

        GalbetorRibbon.AddPanel(tab, Messages.LI(),
            GalbetorRibbon.Button(Messages.Li(), Messages.LJ(), Messages.Lj(), IconFactory.IconLink()),
            GalbetorRibbon.Button(Messages.LK(), Messages.Lk(), Messages.LL(), IconFactory.IconRounded()),
            GalbetorRibbon.Button(Messages.Ll(), Messages.LM(), Messages.Lm(), IconFactory.IconClock()),
            GalbetorRibbon.Button(Messages.LN(), Messages.Ln(), Messages.LO(), IconFactory.IconUser()),
            GalbetorRibbon.Button(Messages.Lo(), Messages.LP(), Messages.Lp(), IconFactory.IconTrash()));

        GalbetorRibbon.AddPanel(tab, Messages.DX(),
            GalbetorRibbon.Button(Messages.LQ(), Messages.Lq(), Messages.LR(), IconFactory.IconDiamond()),
            GalbetorRibbon.Button(Messages.DX(), Messages.Ka(), Messages.Lr(), IconFactory.IconCamera()),
            GalbetorRibbon.Button(Messages.LS(), Messages.Ls(), Messages.LT(), IconFactory.IconEdit()),
            GalbetorRibbon.Button(Messages.aL(), Messages.Lt(), Messages.LU(), IconFactory.IconMicrophone()),
            GalbetorRibbon.Button(Messages.Lu(), Messages.LV(), Messages.Lv(), IconFactory.IconDownload()),
            GalbetorRibbon.Button(Messages.LW(), Messages.Lw(), Messages.LX(), IconFactory.IconGlyph()),
            GalbetorRibbon.Button(Messages.Lx(), Messages.LY(), Messages.Ly(), IconFactory.IconFilled()));

        GalbetorRibbon.AddPanel(tab, Messages.LZ(),
            GalbetorRibbon.Button(Messages.Lz(), Messages.lA(), Messages.la(), IconFactory.IconTwoTone()),
            GalbetorRibbon.Button(Messages.lB(), Messages.lb(), Messages.lC(), IconFactory.IconTextOnly()),
            GalbetorRibbon.Button(Messages.KQ(), Messages.lc(), Messages.lD(), IconFactory.IconUpload()),
            GalbetorRibbon.Button(Messages.Ks(), Messages.ld(), Messages.lE(), IconFactory.IconPrint()),
            GalbetorRibbon.Button(Messages.Kw(), Messages.le(), Messages.lF(), IconFactory.IconRefresh()));

        GalbetorRibbon.AddPanel(tab, Messages.lf(),
            GalbetorRibbon.Button(Messages.lG(), Messages.lg(), Messages.lH(), IconFactory.IconChart()));

        GalbetorRibbon.AddPanel(tab, Messages.lh(),
            GalbetorRibbon.Button(Messages.lI(), Messages.li(), Messages.lJ(), IconFactory.IconComposite()));

        // The tab is added only after all its panels exist, then made active so it shows at once.
        ribbon.Tabs.Add(tab);
        tab.IsActive = true;
        return true;
    }

    /// <summary>
    /// Buttons are packed into row panels of at most two large or three standard buttons. A row
    /// panel never mixes sizes. For example, three standard, one large, then two standard buttons
    /// give three row panels holding 3, 1 and 2 buttons. Any item that is not a button goes
    /// straight into the panel source.
    /// </summary>
    private static void AddPanel(AcWindows.RibbonTab tab, string title, params AcWindows.RibbonItem[] items)
    {
        AcWindows.RibbonPanelSource src = new AcWindows.RibbonPanelSource { Title = title };

        // When row is null, the next button must open a new row panel; rowCap is the size limit of
        // the current row.
        AcWindows.RibbonRowPanel row = null;
        int inRow = 0;
        int rowCap = 0;
        foreach (AcWindows.RibbonItem item in items)
        {
            if (item is not AcWindows.RibbonButton button)
            {
                // A non-button item ends the current row. Resetting the state makes the next
                // button start fresh instead of joining the row before the item.
                src.Items.Add(item);
                row = null;
                inRow = 0;
                rowCap = 0;
                continue;
            }

            int cap = button.Size == AcWindows.RibbonItemSize.Large ? 2 : 3;
            // A new row opens when there is none yet, when the current one is full, or when this
            // button's size limit differs from the current row's.
            if (row == null || inRow == rowCap || rowCap != cap)
            {
                row = new AcWindows.RibbonRowPanel();
                src.Items.Add(row);
                inRow = 0;
                rowCap = cap;
            }

            // The post-increment adds no break before a row's first button and a RibbonRowBreak
            // before each later one, so buttons in a row panel stack on separate lines.
            if (inRow++ > 0)
            {
                row.Items.Add(new AcWindows.RibbonRowBreak());
            }

            row.Items.Add(button);
        }

        tab.Panels.Add(new AcWindows.RibbonPanel { Source = src });
    }

    /// <summary>
    /// A disabled button gets no handler and no parameter, so clicking it sends nothing.
    /// </summary>
    private static AcWindows.RibbonButton Button(string label, string command, string hint, ImageSource image, bool enabled = true)
    {
        // A button takes the large cell for 32-pixel artwork or for a command listed as large.
        ImageSource source = image;
        // The list lookup uses the trimmed command and the set's default comparer, which is
        // case-sensitive. For example, a 16x16 bitmap whose command is not listed gives a Standard
        // button sized 28 by 22; a listed command gives 42 by 36 at any image size.
        // CommandParameter keeps the untrimmed command.
        bool large = (source is BitmapSource bitmap && bitmap.PixelWidth == 32 && bitmap.PixelHeight == 32)
            || GalbetorRibbon.LargeCommands.Contains(command.Trim());
        return new AcWindows.RibbonButton
        {
            Text = label,
            ShowText = false,
            ToolTip = new AcWindows.RibbonToolTip
            {
                Title = label,
                Content = hint,
                Command = command.Trim()
            },
            Width = large ? 42 : 28,
            MinWidth = large ? 42 : 28,
            Height = large ? 36 : 22,
            MinHeight = large ? 36 : 22,
            ShowImage = true,
            Image = image,
            LargeImage = image,
            Size = large
                ? AcWindows.RibbonItemSize.Large
                : AcWindows.RibbonItemSize.Standard,
            IsEnabled = enabled,
            CommandHandler = enabled ? GalbetorRibbon.Dispatch : null,
            CommandParameter = enabled ? command : null,
        };
    }

    /// <summary>
    /// One dispatcher instance serves every enabled button; the command to run comes only from the
    /// parameter passed in.
    /// </summary>
    private static readonly ICommand Dispatch = new CommandDispatcher();

    private sealed class CommandDispatcher : ICommand
    {
        /// <summary>
        /// The empty accessors drop all subscribers, so a button never hears that CanExecute might
        /// have changed and never re-checks it.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            // A button or a string is accepted here, matching the two cases Execute can resolve.
            return parameter is AcWindows.RibbonButton || parameter is string;
        }

        public void Execute(object parameter)
        {
            // With no active document, the click is ignored.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            // For a button, its CommandParameter string is used; a plain string is used as is;
            // anything else becomes null and is dropped by the check below.
            string command = parameter is AcWindows.RibbonButton button
                ? button.CommandParameter as string
                : parameter is string text
                    ? text
                    : null;
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            // CommandTextFormatter builds the queued text from the command and the document's
            // CommandInProgress. The flags activate the document, do not wrap up an inactive
            // document, and turn off echo.
            doc.SendStringToExecute(CommandTextFormatter.FormatCommandText(command, doc.CommandInProgress), true, false, false);
        }
    }

    /// <summary>
    /// Commands whose buttons take the large cell even without 32-pixel artwork.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> LargeCommands = new()
    {
        Messages.iV(),
        Messages.lk(),
        Messages.lL(),
        Messages.ll(),
        Messages.lK(),
        Messages.lj(),
        Messages.ln(),
        Messages.lm(),
        Messages.lN(),
        Messages.lM(),
    };
}
