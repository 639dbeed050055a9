/*
 * Runs one engagement's working window: a top bar of actions, a lock banner, a tab strip of
 * sections and a host area showing the selected section. RebuildTabs turns the engagement
 * profile's modules into an ordered list of letter-keyed sections, each holding a builder that
 * runs only when the section is first shown; ShowSection then highlights the tab, claims it
 * through the session unless another user holds it, and caches the built controls. Session events
 * update the save text, the tab captions and the open tab. Every child window opened here is
 * tracked in _floats, and all of them close when the tabs are rebuilt or this window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalriVex.App.Services;
using JalriVex.App.Dialogs;
using JalriVex.App.Tabs;
using JalriVex.Core;

namespace JalriVex.App.Windows;

/// <summary>
/// The engagement work window. Sections sit in a tab strip: clicking one shows it. Each section
/// builds its content on demand and caches it, so the dozens of controls are not all created up front.
/// </summary>
public sealed class EngagementWindow : Window
{
    /// <summary>
    /// Shared document session; the four event subscriptions made in the constructor are removed
    /// again on Closing.
    /// </summary>
    private readonly DocumentSession _session;
    /// <summary>
    /// Save status text, written by OnSaveState through Dispatcher.Invoke so the update always runs
    /// on this window's UI thread.
    /// </summary>
    private readonly TextBlock _saveState = Ui.Text("", 12, color: "muted");
    /// <summary>
    /// These four controls are assigned in BuildRoot, which the constructor runs before
    /// RebuildTabs, because RebuildTabs and UpdateLockBanner write to them.
    /// </summary>
    private Button _lockBtn;
    private Border _lockBanner;
    private TextBlock _lockBannerText;
    private Grid _tabStrip;
    /// <summary>
    /// Name of the other user holding the open tab's claim, or null. Only ShowSection sets it, and
    /// it feeds IsLocked and the banner text.
    /// </summary>
    private string _heldBy;

    public Engagement Eng { get; }
    /// <summary>Locked, archived, held by someone else, or opened under an expired licence.</summary>
    public bool IsLocked => Eng.Locked || Eng.Archived || _heldBy != null || App.ReadOnly || !Licensed;
    /// <summary>Covered by the current licence. If not, the file is open to read only.</summary>
    private bool Licensed => JalriVex.Core.Licensing.Entitlements.Current.Covers(Eng.AuditType, Eng.AccountingStandard);
    /// <summary>The part of the engagement the licence does not cover.</summary>
    private string Unlicensed() => !JalriVex.Core.Licensing.Entitlements.Current.Covers(Eng.AuditType, null) ? Eng.AuditType : "IND AS";
    /// <summary>
    /// Shows the current section's cached controls, or a note when that section is floating in its
    /// own window.
    /// </summary>
    private readonly ContentControl _host = new();
    /// <summary>
    /// Sections in display order. Letters are handed out by position, so the same letter can name a
    /// different section after the profile changes.
    /// </summary>
    private readonly List<Section> _sections = new();
    /// <summary>
    /// Built controls keyed by section letter. RebuildTabs empties it; RefreshOpenTab and
    /// ShowSection drop single entries so they are built again.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _builtContent = new();
    /// <summary>
    /// Tab visuals per letter: the outer border carries the accent top edge, the inner border the
    /// box and background, and the caption the text.
    /// </summary>
    private readonly Dictionary<string, (Border outer, Border inner, TextBlock caption)> _tabs = new();
    /// <summary>
    /// Letters whose controls are currently hosted by a pop-out window instead of _host.
    /// </summary>
    private readonly HashSet<string> _floating = new();
    /// <summary>
    /// Aux windows by caller key, so asking for the same key again raises the existing window.
    /// </summary>
    private readonly Dictionary<string, Window> _aux = new();
    /// <summary>
    /// Every child window opened from here (pop-outs, aux windows and resources). Their Closed
    /// handlers remove them from this list.
    /// </summary>
    private readonly List<Window> _floats = new();
    private Window _resources;
    /// <summary>
    /// Letter of the section last shown; null until the first ShowSection. It survives RebuildTabs
    /// when that letter still exists.
    /// </summary>
    private string _currentLetter;

    public EngagementWindow(DocumentSession session, Engagement eng)
    {
        _session = session;
        Eng = eng;
        Title = session.Doc.CompanyName + " — " + eng.Label;
        WindowState = WindowState.Maximized;
        MinWidth = 980; MinHeight = 620;
        SetResourceReference(BackgroundProperty, "C.bg");

        _session.SaveStateChanged += OnSaveState;
        _session.Changed += OnDocChanged;
        _session.RemoteChanged += OnRemoteChanged;
        _session.PeersChanged += OnPeersChanged;
        // BuildRoot must come before RebuildTabs, which writes to the lock button, the banner and
        // the tab strip created there.
        Content = BuildRoot();
        RebuildTabs();
        // Registered with handledEventsToo = true so a deferred remote refresh still runs when
        // focus leaves a text box whose control marks the event handled.
        AddHandler(UIElement.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((_, _) =>
        {
            if (_refreshPending) RefreshOpenTab();
        }), true);
        Closing += (_, _) =>
        {
            // Copied with ToList because each Close fires a Closed handler that removes that
            // window from _floats while the loop runs.
            foreach (var w in _floats.ToList()) w.Close();
            _session.SaveStateChanged -= OnSaveState;
            _session.Changed -= OnDocChanged;
            _session.RemoteChanged -= OnRemoteChanged;
            _session.PeersChanged -= OnPeersChanged;
        };
    }

    /// <summary>
    /// The session reports save progress as plain text, shown as it arrives.
    /// </summary>
    private void OnSaveState(string s) => Dispatcher.Invoke(() => _saveState.Text = s);

    /// <summary>A change to the document may change the tab captions.</summary>
    private void OnDocChanged() => RefreshTabCaptions();

    /// <summary>A saved change from elsewhere rebuilds the open tab from the file. While the cursor is in a text box, wait until it leaves, so what is being typed is not lost.</summary>
    private bool _refreshPending;
    private void OnRemoteChanged()
    {
        // While the user is typing in a text box, only a flag is set; the LostKeyboardFocus
        // handler from the constructor performs the refresh once focus leaves.
        if (Keyboard.FocusedElement is TextBox or System.Windows.Controls.Primitives.TextBoxBase) _refreshPending = true;
        else RefreshOpenTab();
    }
    private void RefreshOpenTab()
    {
        // The flag is cleared first, so repeated focus changes do not rebuild again. Only the open
        // tab's cache entry is dropped; other tabs keep their built controls.
        _refreshPending = false;
        if (_currentLetter == null) return;
        _builtContent.Remove(_currentLetter);
        ShowSection(_currentLetter);
    }

    /// <summary>Rewrite the captions of sections and tabs that already exist.</summary>
    private void RefreshTabCaptions()
    {
        // Short() is re-evaluated because captions such as "IFC (N/A)" follow engagement flags.
        // Text is written only when it differs, and only for tabs the strip has built.
        foreach (var s in _sections)
            if (_tabs.TryGetValue(s.Letter, out var p) && p.caption.Text != s.Short())
                p.caption.Text = s.Short();
    }

    /// <summary>
    /// Top row, banner and tab strip are docked to the top in that order. _host is added last, so
    /// as the DockPanel's last child it fills the remaining space.
    /// </summary>
    private DockPanel BuildRoot()
    {
        var topbar = new DockPanel();

        var firm = Ui.Text(_session.Doc.CompanyName.ToUpperInvariant(), 10.5, true, "muted");
        var client = Ui.Display(Eng.Label, 19, bold: true, color: "text");
        var accent = Eng.Profile.AccentKey;
        var typeCue = Icons.Labelled(Icons.ForType(Eng.Profile.AuditType), accent,
            Ui.Stamp(Eng.Profile.Stamp, accent, 8.5), size: 15, gap: 6);
        typeCue.VerticalAlignment = VerticalAlignment.Center;
        typeCue.Margin = new Thickness(14, 3, 0, 0);
        var clientRow = new StackPanel { Orientation = Orientation.Horizontal };
        clientRow.Children.Add(client);
        clientRow.Children.Add(typeCue);
        var stack = Ui.VStack(1, firm, clientRow);
        _lockBtn = Ui.Button("", ToggleLock, style: "FlatButton");

        var popOut = Ui.Button("POP OUT ⧉", PopOutCurrent, style: "GhostButton");
        popOut.ToolTip = "Open the current section in its own window";

        var exportFile = Ui.Button("EXPORT FILE", () => Services.FullExport.Run(_session.Doc, Eng), style: "GhostButton");
        exportFile.ToolTip = "Export the whole engagement as one printable working-paper file";

        Button toolsBtn = null;
        // toolsBtn is declared first so the click lambda can pass the button itself as the menu
        // anchor; it is assigned before any click can happen.
        toolsBtn = Ui.Button("TOOLS", () => Tools.ToolShelf.Menu(toolsBtn, this, _session, Eng), style: "GhostButton");
        toolsBtn.ToolTip = "Read the client's statutory challans and other working files";

        var resources = Ui.Button("RESOURCES", ShowResources, style: "GhostButton");
        resources.ToolTip = "ICAI guidance notes and regulatory links";
        var close = Ui.Button("CLOSE", Close, style: "GhostButton");

        // The persistent save button, next to the other engagement actions.
        var save = Ui.Button("SAVE", () => _session.SaveNow(), style: "GhostButton");
        // A read-only app disables both saving and locking with a single chained assignment.
        save.IsEnabled = _lockBtn.IsEnabled = !App.ReadOnly;

        var topRight = Ui.HStack(8, _saveState, save, exportFile, toolsBtn, resources, popOut, _lockBtn, close);
        topRight.VerticalAlignment = VerticalAlignment.Center;
        _saveState.VerticalAlignment = VerticalAlignment.Center;
        var topRow = new DockPanel { Margin = new Thickness(24, 12, 24, 8) };
        // The right-hand buttons are added before the title stack so the stack takes whatever
        // width is left.
        DockPanel.SetDock(topRight, Dock.Right);
        topRow.Children.Add(topRight);
        topRow.Children.Add(stack);
        DockPanel.SetDock(topRow, Dock.Top);
        topbar.Children.Add(topRow);

        _lockBannerText = Ui.Text("LOCKED — this engagement is read-only. Use Unlock in the top bar to make changes.",
            11, bold: true, color: "lock_banner_fg");

        var lockBannerContent = Icons.Labelled(
            "M7,11 H17 V19 H7 Z  M9.5,11 V8.5 A2.5,2.5 0 0 1 14.5,8.5 V11",
            "lock_banner_fg", Ui.Detach(_lockBannerText), size: 14, gap: 8);

        // Visibility and text are set by UpdateLockBanner, which RebuildTabs and ShowSection both
        // call.
        _lockBanner = new Border { Padding = new Thickness(24, 7, 24, 7), Child = lockBannerContent };
        _lockBanner.SetResourceReference(Border.BackgroundProperty, "C.lock_banner_bg");
        DockPanel.SetDock(_lockBanner, Dock.Top);
        topbar.Children.Add(_lockBanner);

        // The bottom rule and the scrolling tab row from BuildStrip share one grid cell, so the
        // tabs sit on top of the rule.
        _tabStrip = new Grid { Margin = new Thickness(24, 6, 24, 0) };
        DockPanel.SetDock(_tabStrip, Dock.Top);
        topbar.Children.Add(_tabStrip);

        topbar.Children.Add(_host);
        return topbar;
    }

    /// <summary>Build the section list for this engagement type/mode and show it.</summary>
    public void RebuildTabs(){Title=_session.Doc.CompanyName+" — "+Eng.Label;foreach(var w in _floats.ToList())w.Close();_aux.Clear();_floating.Clear();_builtContent.Clear();UpdateLockBanner();_lockBtn.Content=Eng.Locked?"UNLOCK":"LOCK";_sections.Clear();var P=Eng.Profile;char letter='A';void Add(string title,Func<string> shortName,Func<FrameworkElement> build,bool detail=false)=>_sections.Add(new Section(letter++.ToString(),title,shortName,build,detail));
// letter++ runs in call order, so letters follow the order of the calls below. For example, a
// profile with only PreAudit and Financials gives A and B to those two, and C and D to Open Points
// and Review.
void AddNamed(string title,string shortName,Func<FrameworkElement> build,bool detail=false)=>Add(title,()=>shortName,build,detail);
// A section whose module is absent uses up no letter, so the later sections move up.
void AddIf(Mod m,string title,string shortName,Func<FrameworkElement> build,bool detail=false){if(P.Has(m))Add(title,()=>shortName,build,detail);}

AddIf(Mod.PreAudit,"Pre-Audit Documents","PRE-AUDIT",()=>new PreAuditTab(_session,this).Build());
AddIf(Mod.Financials,"Financials","FINANCIALS",()=>new FinancialsTab(_session,this).Build());
AddIf(Mod.ConsolDocs,"Consolidation Documents","CONSOL DOCS",()=>ChecklistTabs.BuildConsol(_session,this),detail:true);
AddIf(Mod.Variance,"BS & P&L Variance","VARIANCE",()=>new VarianceTab(_session,this).Build());
AddIf(Mod.Materiality,"Materiality & Misstatements","MATERIALITY",()=>new MaterialityTab(_session,this).Build());
AddIf(Mod.Risk,"Risk Assessment — SA 315 / SA 330","RISK",()=>new RiskTab(_session,this).Build());
AddIf(Mod.Workpapers,P.Workpapers.TabTitle,P.Workpapers.ShortName,()=>new WorkpapersTab(_session,this).Build(),detail:true);
if(JalriVex.Core.Catalogs.Catalog.IsForm26(Eng))AddNamed("Form No. 26 — Schedules","SCHEDULES",()=>new SchedulesTab(_session,this).Build());
AddIf(Mod.Deed,"Deed & Constitution","DEED",()=>ChecklistTabs.BuildDeed(_session,this),detail:true);
AddIf(Mod.Sch3,"Schedule III","SCH III",()=>ChecklistTabs.BuildSch3(_session,this),detail:true);
// The caption is a function so the " (N/A)" suffix follows Eng.IfcNa each time Short() is read.
if(P.Has(Mod.Ifc))Add("IFC Checklist",()=>$"IFC{(Eng.IfcNa?" (N/A)":"")}",()=>new IfcTab(_session,this).Build(),detail:true);
if(P.Has(Mod.Caro))Add("CARO Checklist",()=>$"CARO{(Eng.CaroNa?" (N/A)":"")}",()=>ChecklistTabs.BuildCaro(_session,this),detail:true);
AddIf(Mod.LegalSec,"Legal & Secretarial","LEGAL & SEC",()=>ChecklistTabs.BuildLegalSec(_session,this),detail:true);
AddIf(Mod.Advances,"Advances & IRAC Classification","ADVANCES",()=>new AdvancesTab(_session,this).Build());
AddIf(Mod.Lfar,"Long Form Audit Report","LFAR",()=>ChecklistTabs.BuildLfar(_session,this),detail:true);
AddIf(Mod.Certificates,"Certificates","CERTIFICATES",()=>ChecklistTabs.BuildBankCerts(_session,this),detail:true);
AddIf(Mod.GhoshJilani,"Ghosh & Jilani Committee Compliance","GHOSH & JILANI",()=>ChecklistTabs.BuildGhoshJilani(_session,this),detail:true);
AddIf(Mod.TrustCompliance,"Registration & Compliance","REGISTRATION",()=>ChecklistTabs.BuildTrustCompliance(_session,this),detail:true);
// Statutory Dues appears only once challans exist, and Ledger Scrutiny only once scrutiny or FJT
// data exists, so a profile with those modules can still lack those tabs.
if(P.Has(Mod.Dues)&&(Eng.Challans.Count>0))AddNamed("Statutory Dues","DUES",()=>new DuesTab(_session,this).Build());
if(P.Has(Mod.Scrutiny)&&(Eng.Scrutiny.Any||Eng.Fjt.Any))AddNamed("Ledger Scrutiny","SCRUTINY",()=>new ScrutinyTab(_session,this).Build());
AddIf(Mod.Confirmations,"External Confirmations — SA 505","CONFIRMATIONS",()=>new ConfirmationsTab(_session,this).Build());
// Related Parties is always shown for a standalone engagement, but for a consolidation only once
// related parties or transactions are recorded.
if(P.Has(Mod.RelatedParties)&&(!Eng.IsConsol||Eng.RelatedParties.Count>0||Eng.RelatedPartyTxns.Count>0))AddNamed("Related Parties — SA 550","RELATED PARTIES",()=>new RelatedPartyTab(_session,this).Build());
// The reverse rule applies to Components: always shown for a consolidation, and for a standalone
// engagement only when components are recorded.
if(P.Has(Mod.Components)&&(Eng.IsConsol||Eng.Components.Count>0))AddNamed("Components & Branch Auditors — SA 600","COMPONENTS",()=>new ComponentsTab(_session,this).Build());
AddIf(Mod.Moc,"Memorandum of Changes","MOC",()=>new MisstatementsTab(_session,this).BuildMoc());
// Shown only when Workpapers is on and Materiality is off.
if(P.Has(Mod.Workpapers)&&!P.Has(Mod.Materiality))AddNamed("Misstatements — SA 450","MISSTATEMENTS",()=>new MisstatementsTab(_session,this).BuildStandalone());
AddIf(Mod.GoingConcern,"Going Concern & Representations — SA 570 / SA 580","GOING CONCERN",()=>ChecklistTabs.BuildGoingConcern(_session,this),detail:true);
AddIf(Mod.Quality,"Quality Management — SA 220","QUALITY",()=>new QualityTab(_session,this).Build());
// These two sections are added without condition, so _sections is never empty and _sections[0]
// below always exists.
AddNamed("Open Points & Completion","OPEN POINTS",()=>new OpenPointsTab(_session,this).Build());
AddNamed("Review & Annexures","REVIEW",()=>new ReviewTab(_session,this).Build());

// Keeps the previously shown letter when it still exists, otherwise falls back to A. ShowSection
// then checks the claim again and rebuilds from the emptied cache.
BuildStrip();var first=_currentLetter!=null&&_sections.Any(s=>s.Letter==_currentLetter)?_currentLetter:_sections[0].Letter;ShowSection(first);}

    /// <summary>Build the flat horizontal tab strip with accent top borders.</summary>
    private void BuildStrip()
    {
        // Both the visuals and the _tabs map are rebuilt, so no tuple from the old strip stays
        // reachable.
        _tabStrip.Children.Clear();
        _tabs.Clear();
        // Full-width bottom rule.
        var rule = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
        rule.SetResourceReference(Border.BackgroundProperty, "C.input_border");
        _tabStrip.Children.Add(rule);

        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        foreach (var s in _sections)
        {
            var caption = Ui.Text(s.Short(), 11, bold: true, color: "text");
            caption.VerticalAlignment = VerticalAlignment.Center;
            caption.TextWrapping = TextWrapping.NoWrap;
            var inner = new Border
            {
                Child = caption,
                Padding = new Thickness(13, 7, 13, 8),
                BorderThickness = new Thickness(1, 0, 1, 0),
            };
            // The 2.5 top border stays transparent until ShowSection gives the selected tab the
            // profile's accent brush.
            var tab = new Border
            {
                Child = inner, BorderThickness = new Thickness(0, 2.5, 0, 0),
                Margin = new Thickness(0, 0, 2, 0), Cursor = Cursors.Hand,
                ToolTip = s.Title,
                Background = Brushes.Transparent,
            };
            var sCap = s;
            tab.MouseLeftButtonUp += (_, _) => ShowSection(sCap.Letter);
            // The hover highlight applies only to tabs that are not selected, so the selected
            // background is never overwritten.
            tab.MouseEnter += (_, _) => { if (_currentLetter != sCap.Letter) inner.SetResourceReference(Border.BackgroundProperty, "C.highlight"); };
            tab.MouseLeave += (_, _) => { if (_currentLetter != sCap.Letter) inner.Background = Brushes.Transparent; };
            _tabs[s.Letter] = (tab, inner, caption);
            row.Children.Add(tab);
        }
        // The horizontal scrollbar is hidden rather than disabled, so a strip too wide for the
        // window can still scroll.
        var scroll = new ScrollViewer
        {
            Content = row, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalAlignment = VerticalAlignment.Bottom,
        };
        _tabStrip.Children.Add(scroll);
    }

    /// <summary>
    /// Short is a function so captions can change without rebuilding the record. Detail sections
    /// are never claimed for editing.
    /// </summary>
    sealed record Section(string Letter, string Title, Func<string> Short, Func<FrameworkElement> Build, bool Detail = false);

    /// <summary>Show the first tab whose caption starts with the given name; false if there is none.</summary>
    public bool GoTo(string shortName)
    {
        // Case-insensitive prefix match, first in tab order. With trust compliance on, "RE"
        // matches REGISTRATION before RELATED PARTIES or REVIEW.
        var s = _sections.FirstOrDefault(x => x.Short().StartsWith(shortName, StringComparison.OrdinalIgnoreCase));
        if (s == null) return false;
        ShowSection(s.Letter);
        return true;
    }

    /// <summary>True if this task's tab is still in the list — a sampling task picked before its source data arrives has none yet.</summary>
    public bool HasTab(string shortName) => _sections.Any(s => s.Short().StartsWith(shortName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Names of the tabs currently in this engagement, for the re-route prompt's precise "no tab" reason.</summary>
    public IEnumerable<string> TabNames => _sections.Select(s => s.Short());

    /// <summary>Build a tab's content without displaying it.</summary>
    public FrameworkElement BuildTab(string shortName) =>
        _sections.FirstOrDefault(s => s.Short().StartsWith(shortName, StringComparison.OrdinalIgnoreCase))?.Build();

    /// <summary>Switch which tab is shown: update highlights, claim the tab for editing.</summary>
    private void ShowSection(string letterKey)
    {
        // Set before the highlight loop; the hover handlers compare against it to decide which tab
        // to leave alone.
        _currentLetter = letterKey;
        foreach (var (key, p) in _tabs)
        {
            if (key == letterKey)
            {
                p.outer.SetResourceReference(Border.BorderBrushProperty, "C." + Eng.Profile.AccentKey);   // section accent
                p.inner.SetResourceReference(Border.BorderBrushProperty, "C.input_border");               // neutral box border
                p.inner.SetResourceReference(Border.BackgroundProperty, "C.tab_sel_bg");                  // theme selected tab bg
                p.caption.SetResourceReference(TextBlock.ForegroundProperty, "C.text");
            }
            else
            {
                p.outer.BorderBrush = Brushes.Transparent;
                p.inner.BorderBrush = Brushes.Transparent;
                p.inner.Background = Brushes.Transparent;
                p.caption.SetResourceReference(TextBlock.ForegroundProperty, "C.tab_fg");
            }
        }

        // First throws for an unknown letter; every caller passes a letter taken from _sections.
        var s = _sections.First(x => x.Letter == letterKey);

        // Opened in its own window, the tab it came from says so instead of repeating the same work.
        if (_floating.Contains(letterKey))
        {
            var note = Ui.Text(s.Title + " is open in its own window.", "MutedText");
            note.HorizontalAlignment = HorizontalAlignment.Center;
            note.VerticalAlignment = VerticalAlignment.Center;
            _host.Content = note;
            return;
        }

        // Claim the tab for editing unless someone else holds it; detail tabs are not claimed.
        var holder = s.Detail ? null : _session.EditorOf(TabClaim(letterKey));
        _session.SetEditing(s.Detail || holder != null ? "" : TabClaim(letterKey));
        // Compared before _heldBy is overwritten; a change in either direction counts.
        var changed = holder != _heldBy; _heldBy = holder;
        UpdateLockBanner();

        // Rebuild the tab when its holder has changed.
        if (changed) _builtContent.Remove(letterKey);
        // Build each section's controls the first time it is opened.
        if (!_builtContent.TryGetValue(letterKey, out var host))
            _builtContent[letterKey] = host = s.Build();
        _host.Content = host;
    }

    /// <summary>The tab's claim key: engagement id and tab letter.</summary>
    private string TabClaim(string letter) => Eng.Id + "|" + letter;

    /// <summary>Claim an item within the current tab; returns who else holds it, if anyone.</summary>
    public string ClaimItem(string itemKey)
    {
        // Returns null with no tab shown. Otherwise claims "e1|C|itemKey" when free, sends an
        // empty key when another user holds it, and returns that holder.
        if (_currentLetter == null) return null;
        var key = TabClaim(_currentLetter) + "|" + itemKey;
        var holder = _session.EditorOf(key);
        _session.SetEditing(holder == null ? key : "");
        return holder;
    }

    private void OnPeersChanged(IReadOnlyList<JalriVex.Core.Sync.SharedFile.Peer> peers)
    {
        // Peer updates can arrive off the UI thread, so the call is posted back to the dispatcher
        // and handled there.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnPeersChanged(peers)); return; }
        if (_currentLetter == null) return;
        // Detail tabs are not claimed.
        var sec = _sections.FirstOrDefault(x => x.Letter == _currentLetter);
        if (sec == null || sec.Detail) return;
        // Unchanged — leave the tab alone; it may have a figure half-typed.
        if (_session.EditorOf(TabClaim(_currentLetter)) == _heldBy) return;
        ShowSection(_currentLetter);
    }

    private void UpdateLockBanner()
    {
        // Messages are chosen in order: licence, expiry, holder, then the generic lock. The
        // licence text appears only when nothing else locks the file, so an unlicensed locked
        // engagement shows the LOCKED text. An empty tier leaves the tier word out, and Unlicensed
        // names the audit type unless that is covered, otherwise IND AS.
        _lockBanner.Visibility = IsLocked ? Visibility.Visible : Visibility.Collapsed;
        _lockBannerText.Text =
            !Licensed && !Eng.Locked && !Eng.Archived && _heldBy == null && !App.ReadOnly
                ? Unlicensed().ToUpperInvariant() + " IS NOT IN YOUR " +
                  (JalriVex.Core.Licensing.Entitlements.Current.Tier.Length > 0
                      ? JalriVex.Core.Licensing.Entitlements.Current.Tier.ToUpperInvariant() + " " : "") +
                  "PLAN — this engagement is open to read, print and export in full, but cannot be changed. " +
                  "Contact Ledgerline Advisory to add it — subscribe.ledgerline.example"
                : App.ReadOnly && !Eng.Locked && !Eng.Archived && _heldBy == null
                    ? $"LICENCE EXPIRED — the whole file is open to read. Nothing can be changed, printed or exported until the licence is renewed."
                : _heldBy != null && !Eng.Locked && !Eng.Archived
                    ? $"{_heldBy} is working in this section — it is read-only until they move on."
                    : "LOCKED — this engagement is read-only. Use Unlock in the top bar to make changes.";
    }

    /// <summary>Open the engagement's resources shelf in its own window alongside the work.</summary>
    private void ShowResources()
    {
        // Only one resources window exists at a time; asking again raises it. With Owner set it
        // stays above this window and closes with it.
        if (_resources != null) { WindowActivation.Activate(_resources); return; }
        _resources = new Window { Title = "Other Resources — " + Eng.Label, Width = 900, Height = 700, Owner = this };
        _resources.Content = ResourcesTab.Build(Eng);
        _resources.SetResourceReference(BackgroundProperty, "C.bg");
        _resources.Closed += (_, _) => { _floats.Remove(_resources); _resources = null; };
        _floats.Add(_resources);
        WindowActivation.Show(_resources);
    }

    /// <summary>Open (or raise) a modeless window onto a section's controls — its own screen.</summary>
    public void OpenAux(string key, string title, Func<FrameworkElement> build)
    {
        // Opening an existing key only activates that window. Otherwise the builder runs for each
        // new window, and Width and Height apply only after the maximized window is restored.
        if (_aux.TryGetValue(key, out var open)) { WindowActivation.Activate(open); return; }
        var win = new Window { Title = $"{title} — {Eng.Label} — {_session.Doc.CompanyName}", Width = 980, Height = 760,
            WindowState = WindowState.Maximized, Content = build(), Owner = this };
        win.SetResourceReference(BackgroundProperty, "C.bg");
        // Clearing Content detaches the built controls before the window is forgotten.
        win.Closed += (_, _) => { win.Content = null; _aux.Remove(key); _floats.Remove(win); };
        _aux[key] = win;
        _floats.Add(win);
        WindowActivation.Show(win);
    }

    /// <summary>A small button that opens a modeless window onto a section's controls.</summary>
    public Button AuxButton(string key, string caption, string title, Func<FrameworkElement> build, string tip = null)
    {
        // build is passed through unchanged, so nothing is built until the button is clicked.
        var btn = Ui.Button(caption + " ⧉", () => { OpenAux(key, title, build); }, "GhostButton");
        btn.FontSize = 10; btn.ToolTip = tip ?? "Open " + title + " in its own window";
        return btn;
    }

    /// <summary>A button opening the audit document for a final-deliverables row, or null where the row has none.</summary>
    public Button DocumentButton(string finKey)
    {
        // The when guards pick one row per report kind: with Form3CD, fin_tax_3cb opens the report
        // and fin_rep_main returns null, and the reverse holds otherwise. Both use key "report",
        // so only one report window opens.
        switch (finKey)
        {
            // The management representation letter (SA 580).
            case "fin_rep_mgt" or "fin_tax_mgtrep":
                return AuxButton("mrl", "OPEN",
                    "Management Representation Letter — SA 580",
                    () => new MrlTab(_session, this).Build());
            case "fin_rep_main" when Eng.Profile.Report != ReportKind.Form3CD:
            case "fin_tax_3cb" when Eng.Profile.Report == ReportKind.Form3CD:
                // One window per document — both rows open the same report window.
                return AuxButton("report", "OPEN", JalriVex.Core.AuditReport.Title(Eng), () =>
                    new ReportTab(_session, this).Build(ReportTab.Part.Main));
            case "fin_rep_ifc" when IfcReport.Applies(Eng):
                return AuxButton("ifc_report", "OPEN",
                    "Annexure B — Internal Financial Controls s.143(3)(i)",
                    () => new ReportTab(_session, this).Build(ReportTab.Part.Ifc));
            case "fin_rep_caro" when Eng.Profile.Has(Mod.Caro):
                return AuxButton("caro_report", "OPEN", "Annexure A — CARO 2020",
                    () => new ReportTab(_session, this).Build(ReportTab.Part.Caro));
        }
        return null;   // no engagement document for this row
    }

    /// <summary>The SA 210 engagement-letter card for the Final Deliverables tab; null where
    /// no engagement letter applies.</summary>
    public FrameworkElement EngLetterCard()
    {
        // Returns null, so no card, when no engagement letter applies to this document and
        // engagement.
        if (!EngLetter.Applies(_session.Doc, Eng)) return null;
        var open = AuxButton("eng_letter", "OPEN",
            "Engagement Letter — SA 210",
            () => new EngLetterTab(_session, this).Build());
        return DocumentCard("Engagement Letter (SA 210)",
            "The SA 210 terms of engagement.", "fin_rep_engletter", open);
    }

    /// <summary>The shared final-deliverables card: document status, an open button and the
    /// folder of signed copies recorded against the file.</summary>
    private FrameworkElement DocumentCard(string title, string blurb, string finKey, Button open)
    {
        var status = Ui.Text("", 11, color: "muted");
        // Example: n = 0 gives "No signed copy on file", 1 gives "1 signed copy on file", and 3
        // gives "3 signed copies on file".
        void Count() { int n = _session.Doc.AttachmentsFor(Eng.Id, "fin", finKey).Count();
            status.Text = n == 0 ? "No signed copy on file" : $"{n} signed cop{(n == 1 ? "y" : "ies")} on file"; }
        Count();
        var head = new DockPanel();
        DockPanel.SetDock(open, Dock.Right);
        head.Children.Add(open);
        var titleText = Ui.Text(title, 13, bold: true, color: "text");
        titleText.TextWrapping = TextWrapping.Wrap;
        var titles = Ui.VStack(1, titleText, status);
        head.Children.Add(titles);
        // IsLocked is read once, when the card is built.
        var folder = new Tabs.AttachmentPanel(_session, Eng.Id, "fin", finKey, IsLocked)
            { Margin = new Thickness(0, 6, 0, 0) };
        var card = Ui.Card(Ui.VStack(6, head, Ui.Text(blurb, 11, color: "muted"), folder), 14);
        // Removing before adding keeps a single subscription when a cached tab is shown again and
        // Loaded fires again. The extra Count picks up changes made while the card was unloaded.
        card.Loaded += (_, _) => { _session.Changed -= Count; _session.Changed += Count; Count(); };
        // Unsubscribes so the session stops updating a card that is not in view.
        card.Unloaded += (_, _) => _session.Changed -= Count;
        return Ui.Tile(card, 400);
    }

    /// <summary>Float the current section into its own window.</summary>
    private void PopOutCurrent() { if (_currentLetter != null) PopOut(_sections.First(s => s.Letter == _currentLetter)); }

    private void PopOut(Section sec)
    {
        // Reuses the cached controls when present, otherwise builds and caches them, so the
        // pop-out and the later fallback share one instance.
        if (_floating.Contains(sec.Letter)) return;   // one window per section
        if (!_builtContent.TryGetValue(sec.Letter, out var content))
            _builtContent[sec.Letter] = content = sec.Build();
        // The same element cannot be hosted in two places at once, so _host lets it go before the
        // new window takes it.
        if (ReferenceEquals(_host.Content, content))
            _host.Content = null;
        _floating.Add(sec.Letter);
        var win = new Window { Title = $"{sec.Title} — {Eng.Label} — {_session.Doc.CompanyName}",
            Width = 940, Height = 720, Content = content };
        win.SetResourceReference(BackgroundProperty, "C.bg");
        win.Closed += (_, _) =>
        {
            // Frees the controls so ShowSection can put the cached instance back into _host.
            win.Content = null;                 // drop it so it does not render into a closed window
            _floating.Remove(sec.Letter);
            _floats.Remove(win);
            // Re-showing the current section swaps the "open in its own window" note back to the
            // controls.
            if (_currentLetter == sec.Letter) ShowSection(sec.Letter);   // fall back to the panel instance
        };
        _floats.Add(win);
        WindowActivation.Show(win);
        // Re-showing the current section replaces its content with the note.
        if (_currentLetter == sec.Letter) ShowSection(sec.Letter);       // this window's section now floats
    }

    private void ToggleLock()
    {
        // An archived engagement only shows a message; neither lock nor unlock is offered.
        if (Eng.Archived)
        {
            // The archive is the final audit file and may not be reopened from here
            // (SA 230 para 15, SQC 1 para 83).
            MessageBox.Show(
                $"This engagement was archived on {Eng.ArchivedAt} by {Eng.ArchivedBy}.\n\n" +
                "An archived engagement is the final audit file (SA 230 para 15, SQC 1 para 83) " +
                "and cannot be reopened from here.",
                Brand.Title("archived"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (Eng.Locked)
        {
            // A false answer from the unlock prompt leaves everything unchanged.
            if (!ClientWindow.AskUnlock(this, _session.Doc, Eng)) return;
        }
        else
        {
            var dlg = new PasswordDialog(locking: true, eng: Eng, optional: true) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // A cancelled dialog returns before this line. The password is hashed together with
            // Eng.Id, and the hash is recorded with the user's initials.
            Finalisation.Lock(_session.Doc, Eng, JalriVex.Core.Crypto.LegacyCrypto.HashPassword(dlg.Password, Eng.Id), App.Prefs.Initials);
        }
        // Marked dirty so the lock change is saved; RebuildTabs then refreshes the button caption
        // and banner and rebuilds every tab under the new IsLocked.
        _session.MarkDirty();
        RebuildTabs();
    }
}
