/*
 * Builds and drives the configurator window for one airport. It binds the product definition to an
 * installed folder, or uses the definition alone in preview, reads the current file state into a
 * scan, and renders one card per option group plus a preset list. Every selection change goes
 * through Select, which pushes the prior selection and notice text onto an undo stack that
 * Deselect pops. Render rebuilds the whole body from the working selection, while Update only
 * refreshes the notice and the Apply button's enabled state. Apply skips work when nothing would
 * change, otherwise runs a Transaction off the UI thread and then reloads from disk so the view
 * matches the written files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Evtevik {
    public sealed class CustomerWindow {
        /// <summary>
        /// The product the UI currently renders. It starts as the raw definition and Load replaces
        /// it with the product bound to the installed folder, so its groups and presets can differ
        /// from definition.
        /// </summary>
        private Product p;
        /// <summary>
        /// Kept unbound so every Load and Locate re-binds from the same source rather than from an
        /// already-bound product.
        /// </summary>
        private readonly Product definition;
        /// <summary>
        /// Package folder; Locate and Load can overwrite it with a canonical or bound path.
        /// </summary>
        private string root;
        /// <summary>
        /// When true no folder is bound, the scan is built from defaults and Apply never reaches
        /// the file transaction.
        /// </summary>
        private readonly bool preview;
        /// <summary>
        /// When true, the folder action closes the window instead of picking a folder, and closing
        /// with an unapplied change asks for confirmation.
        /// </summary>
        private readonly bool libraryMode;
        public readonly Window Window;
        private readonly StackPanel body = UI.Stack();
        private readonly TextBlock notice = UI.Text("", 14);
        private readonly Border noticeBox;
        private readonly Button apply;
        private readonly Button deselect;
        private string pendingMessage = "";
        /// <summary>
        /// Undo stack. Each entry pairs a copy of the selection before a change with the notice
        /// text showing at that time, so Deselect restores both. Its count also decides whether
        /// Deselect and the pending message are shown.
        /// </summary>
        private readonly Stack<KeyValuePair<Dictionary<string, string>, string>> selectionHistory = new Stack<KeyValuePair<Dictionary<string, string>, string>>();
        /// <summary>
        /// Child 0 is the notice box and child 1 the action row; Load hides and Render shows index
        /// 1 by position, so the order of the two Add calls in the constructor matters.
        /// </summary>
        private readonly StackPanel footer = UI.Stack();
        /// <summary>
        /// Null while no usable folder is loaded or an interrupted change is pending; Apply and the
        /// Default button then do nothing.
        /// </summary>
        private Scan scan;
        /// <summary>
        /// Working selection, group id to choice id. The handlers here copy it before changing a
        /// value, so dictionaries already saved on the undo stack are not altered later.
        /// </summary>
        private Dictionary<string, string> selected;
        /// <summary>
        /// Group ids the bound package lacks; their tiles are shown disabled at reduced opacity and
        /// without a description.
        /// </summary>
        private HashSet<string> unavailable = new HashSet<string>();
        /// <summary>
        /// True only while Apply's transaction runs; it blocks button actions, window closing and a
        /// second Apply.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Resets the Apply label after the success animation; an older timer is stopped before a
        /// new one starts so two ticks cannot overlap.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer pulse;
        /// <summary>
        /// If non-null, receives choice warnings in place of the modal notice window that Select
        /// otherwise shows.
        /// </summary>
        private Action<string> showChoiceWarning;
        /// <summary>
        /// Builds the fixed chrome once (notice strip with Deselect, footer buttons, sizing) and
        /// then calls Load, which fills the body; Load can run again later without rebuilding these
        /// controls.
        /// </summary>
        public CustomerWindow(Product product, string packageRoot, bool isPreview, bool fromLibrary = false) {
            libraryMode = fromLibrary;
            definition = product; p = product; root = packageRoot; preview = isPreview;
            Window = UI.Window(UI.AirportTitle(p) + " · Evtevik", 1200, 980);
            // Each size is capped at the work area minus 24 pixels: on a 1024×744 work area the
            // window opens at 1000×720 with minimums of 900×720.
            Window.MinWidth = Math.Min(900, SystemParameters.WorkArea.Width - 24);
            Window.MinHeight = Math.Min(720, SystemParameters.WorkArea.Height - 24);
            Window.Width = Math.Min(1200, SystemParameters.WorkArea.Width - 24);
            Window.Height = Math.Min(980, SystemParameters.WorkArea.Height - 24);
            // Stays collapsed until there is something to undo; Notify and Update toggle it.
            deselect = ActionButton("Deselect", Deselect, false);
            deselect.Foreground = new SolidColorBrush(Color.FromRgb(159, 73, 73));
            deselect.Background = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255));
            deselect.BorderBrush = new SolidColorBrush(Color.FromRgb(215, 184, 184));
            deselect.BorderThickness = new Thickness(1);
            deselect.FontSize = 13;
            deselect.Padding = new Thickness(12, 5, 12, 5);
            deselect.Margin = new Thickness(16, 0, 0, 0);
            deselect.MinHeight = 24; deselect.Visibility = Visibility.Collapsed;
            DockPanel noticePanel = new DockPanel();
            // Deselect is docked right and added before the notice, so the notice, as the last
            // child of the DockPanel, fills the remaining width.
            DockPanel.SetDock(deselect, Dock.Right);
            noticePanel.Children.Add(deselect);
            notice.VerticalAlignment = VerticalAlignment.Center; notice.Margin = new Thickness(0);
            noticePanel.Children.Add(notice);
            noticeBox = new Border { CornerRadius = new CornerRadius(7), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 0, 7), Visibility = Visibility.Collapsed, Child = noticePanel };
            apply = ActionButton("Apply changes", Apply, true); apply.MinWidth = 170;
            apply.ToolTip = "Save your selected airport configuration";
            // Defaults go through Select so the change can be undone, then Render rebuilds the
            // tiles, which otherwise only reflect the selection they were built with.
            Button setDefault = ActionButton("Default configuration", () => { if (scan != null) { Select(Rules.Defaults(p), "Default configuration selected. Apply changes to save it."); Render(); } }, false);
            Button[] footerButtons = new[] { apply, setDefault };
            foreach (Button footerButton in footerButtons) {
                footerButton.Width = 230;
                footerButton.Height = 52;
                footerButton.FontSize = 18;
                footerButton.Padding = new Thickness(20, 12, 20, 12);
            }
            apply.FontWeight = FontWeights.SemiBold;
            apply.BorderThickness = new Thickness(2);
            apply.BorderBrush = new SolidColorBrush(Color.FromRgb(95, 136, 189));
            // Apply stretches across the star column while Default keeps its natural width on the
            // right.
            Grid actionRow = new Grid { ColumnDefinitions = {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            } };
            apply.Margin = new Thickness(0);
            actionRow.Children.Add(apply);
            setDefault.Margin = new Thickness(0);
            Grid.SetColumn(setDefault, 1);
            actionRow.Children.Add(setDefault);
            footer.Children.Add(noticeBox);
            footer.Children.Add(actionRow);
            body.MaxWidth = 1120;
            body.HorizontalAlignment = HorizontalAlignment.Stretch;
            body.VerticalAlignment = VerticalAlignment.Top;
            footer.HorizontalAlignment = HorizontalAlignment.Stretch;
            footer.MaxWidth = 1120;
            UI.Shell(Window, "Airport Configurator", "", body, footer, p.Simulator, "", true);
            UI.PhotoBackground(Window, p);
            // Closing is refused while a transaction runs. In library mode it asks before leaving
            // only when the resolved selection's signature differs from the scanned file state and
            // at least one change was made in this session.
            Window.Closing += (_, e) => {
                if (busy) {
                    e.Cancel = true;
                    Notify("Please wait for the file changes to finish.", true);
                } else if (libraryMode && scan != null && selected != null && Rules.Signature(p, Rules.Resolve(p, selected)) != Rules.Signature(p, scan.State) && selectionHistory.Count > 0) {
                    e.Cancel = MessageBox.Show(Window, "Leave this airport without applying your changes?", "Unsaved changes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes;
                }
            };
            Load();
        }
        /// <summary>
        /// Every button action is ignored while busy, and a thrown exception becomes a warning
        /// notice instead of escaping the click. Apply's work after its first await is not covered
        /// by this catch, which is why Apply has its own.
        /// </summary>
        private Button ActionButton(string text, Action action, bool primary = false) {
            return UI.Button(text, delegate() { if (busy) return; try { action(); } catch (Exception error) { Notify(error.Message, true); } }, primary);
        }
        /// <summary>
        /// Warnings use amber text and a warm background; an empty message hides the strip.
        /// Deselect shows only when the undo stack is non-empty and no transaction runs.
        /// </summary>
        private void Notify(string message, bool warning) {
            deselect.Visibility = selectionHistory.Count > 0 && !busy ? Visibility.Visible : Visibility.Collapsed;
            notice.Text = message;
            notice.Foreground = warning ? UI.Amber : UI.Ink;
            noticeBox.Background = warning ? new SolidColorBrush(Color.FromRgb(255, 243, 227)) : new SolidColorBrush(Color.FromRgb(233, 240, 246));
            noticeBox.Visibility = String.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// In library mode the folder action means going back to the list, so it just closes.
        /// Otherwise the picked folder is canonicalised and test-read with a fresh binding before
        /// root changes, so a folder that fails leaves the current one loaded and only reports the
        /// error. Like every button action, picking a folder is ignored while busy.
        /// </summary>
        private void Locate() {
            if (libraryMode) { Window.Close(); return; }
            if (busy) return;
            string folder = UI.PickFolder("Select your " + (p.Simulator == "MSFSBoth" ? "MSFS 2020 / MSFS 2024" : p.Simulator.Replace("MSFS", "MSFS ")) + " Evtevik " + p.Name + " folder", Directory.Exists(root) ? root : "");
            // Null means the picker was cancelled; nothing changes.
            if (folder == null) return;
            try {
                folder = Native.CanonicalRoot(folder);
                // The result is discarded; the call only has to succeed, and Load then binds and
                // reads the folder again.
                Package.Read(Profiles.Bind(definition, folder).Product, folder, true);
                root = folder;
                Load();
                Notify("Airport folder selected.", false);
            } catch (Exception error) { Notify("This folder cannot be used. " + error.Message, true); }
        }
        /// <summary>
        /// Resets all per-folder state (undo history, pending message, scan, action row) and
        /// rebuilds the body. There are three outcomes: a pending transaction gets a restore screen
        /// only, a readable folder gets the full editor through Render, and any exception gets the
        /// locate-folder prompt.
        /// </summary>
        private void Load() {
            selectionHistory.Clear(); pendingMessage = ""; deselect.Visibility = Visibility.Collapsed;
            // Clearing scan first means a failure below leaves the Default and Apply actions
            // inert.
            scan = null; footer.Children[1].Visibility = Visibility.Collapsed;
            body.Children.Clear(); noticeBox.Visibility = Visibility.Collapsed; apply.IsEnabled = false;
            try {
                Rules.RequireValid(definition, !preview);
                if (preview) {
                    p = definition; unavailable.Clear();
                    UI.PackageContext(Window, "MSFS 2020 / MSFS 2024", null, null, "Change airport");
                } else {
                    BoundProfile installed = Profiles.Bind(definition, root);
                    p = installed.Product;
                    root = installed.Root;
                    // Takes the bound set of missing groups; preview clears the set instead, so
                    // every group is selectable there.
                    unavailable = installed.UnavailableGroups;
                    // Label order of preference: the detected simulator, then "not identified" for
                    // a definition that covers both versions, then the definition's own simulator.
                    string simulator = installed.DetectedSimulator != "" ? installed.DetectedSimulator.Replace("MSFS", "MSFS ") : definition.Simulator == "MSFSBoth" ? "Simulator not identified" : definition.Simulator.Replace("MSFS", "MSFS ");
                    UI.PackageContext(Window, simulator + (String.IsNullOrEmpty(p.PackageVersion) ? "" : " · Scenery " + p.PackageVersion), root, Locate, libraryMode ? "← Back to your airports" : "Change airport");
                }
                // A pending transaction stops here before the package is read, so the editor never
                // works from a half-changed folder. The only action is Restore, after which Load
                // runs again.
                if (!preview && Transaction.Pending(root)) {
                    body.Children.Add(UI.Text("An interrupted change needs attention", 26));
                    body.Children.Add(UI.Text("Close Microsoft Flight Simulator, then restore the previous file state to continue.", 16));
                    // The using block disposes the transaction before Load re-scans the restored
                    // files.
                    body.Children.Add(ActionButton("Restore interrupted change", delegate() { using (Transaction t = new Transaction(p, root)) t.Restore(); Load(); Notify("Previous configuration restored.", false); }, true));
                    return;
                }
                // Preview's State is resolved from the same defaults it selects, so Apply's
                // signature check sees no difference until the user changes something.
                scan = preview ? new Scan { Selection = Rules.Defaults(p), State = Rules.Resolve(p, Rules.Defaults(p)) } : Package.Read(p, root, true);
                // Starting selection is the recognised saved selection, else the scan's
                // suggestion, else defaults. Copies are taken so edits never alter the scan, which
                // remains the record of what is on disk.
                selected = scan.Selection != null ? new Dictionary<string, string>(scan.Selection) : (scan.SuggestedSelection == null ? Rules.Defaults(p) : new Dictionary<string, string>(scan.SuggestedSelection));
                Render();
            } catch (Exception error) {
                // The header action leads back to the list only in library mode; otherwise the
                // prompt's own button picks a folder.
                UI.PackageContext(Window, "No airport selected", null, libraryMode ? (Action)Locate : null, "← Back to your airports");
                StackPanel prompt = UI.Stack();
                TextBlock eyebrow = UI.Text("AIRPORT SETUP", 12);
                eyebrow.Foreground = UI.Blue; eyebrow.Margin = new Thickness(0, 0, 0, 12);
                prompt.Children.Add(eyebrow);
                TextBlock heading = UI.Text("Locate your airport", 32);
                heading.Margin = new Thickness(0, 0, 0, 12);
                prompt.Children.Add(heading);
                TextBlock intro = UI.Text("Select your installed airport folder to continue.", 16);
                intro.Margin = new Thickness(0, 0, 0, 20); 
                prompt.Children.Add(intro);
                StackPanel target = UI.Stack();
                TextBlock evtevikTitle = UI.Text("Evtevik " + UI.AirportTitle(p), 22);
                evtevikTitle.Margin = new Thickness(0, 0, 0, 4);
                target.Children.Add(evtevikTitle);
                TextBlock platform = UI.Text(p.Simulator == "MSFSBoth" ? "MSFS 2020 / MSFS 2024" : p.Simulator.Replace("MSFS", "MSFS "), 13);
                platform.Margin = new Thickness(0);
                platform.Foreground = new SolidColorBrush(Color.FromRgb(82, 103, 131));
                target.Children.Add(platform);
                // High contrast mode uses a system brush instead of the fixed tint.
                prompt.Children.Add(new Border { Background = SystemParameters.HighContrast ? SystemColors.ControlBrush : new SolidColorBrush(Color.FromRgb(231, 239, 249)), CornerRadius = new CornerRadius(8), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 18), Child = target });
                TextBlock guidance = UI.Text("Choose the main airport folder containing Scenery.", 14);
                guidance.Margin = new Thickness(0, 0, 0, 20); 
                prompt.Children.Add(guidance);
                Button locate = ActionButton("Select airport folder", Locate, true);
                locate.MinHeight = 46; locate.MinWidth = 210; locate.Margin = new Thickness(0, 0, 0, 10);
                prompt.Children.Add(locate);
                Expander details = UI.More("Folder could not be opened", UI.Text(error.Message, 13));
                details.FontSize = 13;
                details.Margin = new Thickness(0, 10, 0, 0);
                prompt.Children.Add(details);
                Border setup = UI.Card(prompt);
                setup.MaxWidth = 620; setup.HorizontalAlignment = HorizontalAlignment.Center; setup.Padding = new Thickness(32); setup.Margin = new Thickness(0);
                setup.Background = SystemParameters.HighContrast ? SystemColors.WindowBrush : new SolidColorBrush(Color.FromArgb(243, 249, 251, 255));
                body.Children.Add(setup);
            }
        }
        /// <summary>
        /// The single path for selection changes. An identical selection is ignored, so it adds no
        /// undo step and shows no warnings. Otherwise it collects warnings, pushes the old state,
        /// switches to the new one, refreshes the notice and Apply, and only then shows warnings.
        /// </summary>
        private void Select(Dictionary<string, string> next, string message) {
            // Equal counts with every old pair present in next means the maps are equal, so
            // clicking the already-chosen value returns here.
            if (selected.Count == next.Count && selected.All(x => next.ContainsKey(x.Key) && next[x.Key] == x.Value)) return;
            // Only groups whose value is new or changed contribute, so a preset that leaves a
            // warned choice in place does not warn again; Distinct keeps shared text from
            // repeating.
            List<string> warnings = p.Groups.Where(g => next.ContainsKey(g.Id) && (!selected.ContainsKey(g.Id) || selected[g.Id] != next[g.Id]))
                .SelectMany(g => g.Choices.Where(c => c.Id == next[g.Id])).Where(c => !String.IsNullOrWhiteSpace(c.Warning)).Select(c => c.Warning).Distinct().ToList();
            selectionHistory.Push(new KeyValuePair<Dictionary<string, string>, string>(new Dictionary<string, string>(selected), pendingMessage));
            selected = next;
            pendingMessage = message;
            // Update runs before the warning dialog so the notice already shows the new state
            // behind the modal.
            Update();
            if (warnings.Count > 0) {
                string text = String.Join("\n\n", warnings);
                if (showChoiceWarning != null) showChoiceWarning(text);
                else UI.PerformanceNoticeWindow(text, Window).ShowDialog();
            }
        }
        /// <summary>
        /// Restores the previous selection and notice text. Render is needed rather than Update
        /// because the tiles and the slider were built for the values being undone.
        /// </summary>
        private void Deselect() {
            if (selectionHistory.Count == 0) return;
            KeyValuePair<Dictionary<string, string>, string> previous = selectionHistory.Pop();
            selected = previous.Key; pendingMessage = previous.Value; Render();
        }
        /// <summary>
        /// Builds the control for one group: title, description, the saved value, a tile per choice
        /// and the chosen choice's description and warning. The people group also gets a density
        /// slider when Density.Enabled allows it. compact gives the two-column row used inside
        /// section cards.
        /// </summary>
        private UIElement Feature(Group g, bool compact) {
            bool available = !unavailable.Contains(g.Id);
            StackPanel stack = UI.Stack();
            TextBlock title = UI.Text(g.Name, compact ? 18 : 23);
            title.Margin = new Thickness(0, 0, 0, 2);
            StackPanel text = UI.Stack();
            text.Children.Add(title);
            if (!String.IsNullOrWhiteSpace(g.Description)) { TextBlock d = UI.Text(g.Description, 12); d.Foreground = UI.Muted; d.Margin = new Thickness(0); text.Children.Add(d); }
            // Reads scan.Selection (what is on disk), not selected, so this line does not change
            // as the user clicks.
            string currentName = !available ? "Not available in this package" : scan.Selection == null ? "Not recognised" : Rules.ChoiceName(p, g, scan.Selection[g.Id]);
            TextBlock current = UI.Text(available ? "Current: " + currentName : currentName, 11); current.Foreground = UI.Muted; current.Margin = new Thickness(0); title.ToolTip = current.Text;
            // Optional groups get an extra leading tile labelled with the group's NoneLabel.
            List<Choice> visible = (g.Optional ? new[] { new Choice { Id = "", Name = g.NoneLabel } } : new Choice[0]).Concat(g.Choices).ToList();
            // At most three columns, so five tiles lay out as a row of three and a row of two.
            System.Windows.Controls.Primitives.UniformGrid chips = new System.Windows.Controls.Primitives.UniformGrid { Columns = Math.Min(3, visible.Count), Margin = new Thickness(0, 0, -9, 0) };
            StackPanel details = UI.Stack(); Slider densitySlider = null;
            TextBlock description = UI.Text("", 13); description.Foreground = UI.Muted; description.Margin = new Thickness(0, 8, 0, 0);
            TextBlock warning = UI.Text("", 13); warning.Foreground = UI.Amber; warning.Margin = new Thickness(0, 8, 0, 0);
            // For the people group the first warning among its choices is kept even when not
            // selected; explain then leaves it Hidden rather than Collapsed, so its space stays
            // reserved and the card keeps its height when a warned choice is picked.
            string reservedWarning = g.Id == "people" ? g.Choices.Select(c => c.Warning).FirstOrDefault(w => !String.IsNullOrWhiteSpace(w)) : null;
            Action explain = delegate() {
                // The extra NoneLabel tile matches no entry in g.Choices, so picking it clears
                // both description and warning.
                Choice selectedChoice = available ? g.Choices.FirstOrDefault(x => x.Id == selected[g.Id]) : null;
                description.Text = selectedChoice == null ? "" : selectedChoice.Description;
                description.Visibility = String.IsNullOrWhiteSpace(description.Text) ? Visibility.Collapsed : Visibility.Visible;
                string selectedWarning = selectedChoice == null ? "" : selectedChoice.Warning;
                bool hasSelectedWarning = !String.IsNullOrWhiteSpace(selectedWarning);
                warning.Text = hasSelectedWarning ? selectedWarning : reservedWarning ?? "";
                warning.Visibility = hasSelectedWarning ? Visibility.Visible : reservedWarning != null ? Visibility.Hidden : Visibility.Collapsed;
            };
            foreach (Choice choice in visible) {
                // A tile starts checked only when the group is available and its id equals the
                // current selection.
                RadioButton tile = UI.ChoiceTile(choice.Name, g.Id, available && selected[g.Id] == choice.Id);
                tile.IsEnabled = available; tile.Opacity = available ? 1 : 0.45;
                // The handler is attached after the initial check state is set, so building the
                // card does not fire it. It copies the selection, changes one group and goes
                // through Select for undo and warnings, updates this card's text in place instead
                // of re-rendering, and disables the slider when people-off is chosen.
                tile.Checked += delegate { if (available) { Dictionary<string, string> next = new Dictionary<string, string>(selected); next[g.Id] = choice.Id; Select(next, "Selected: " + choice.Name + ". Apply changes to save it."); explain(); if (densitySlider != null) densitySlider.IsEnabled = available && choice.Id != "people-off"; } };
                chips.Children.Add(tile);
            }
            // explain runs once here so the initial choice's description and warning show before
            // any click.
            details.Children.Add(chips); explain(); details.Children.Add(description); details.Children.Add(warning);
            if (g.Id == "people" && Density.Enabled(p)) {
                // Density is stored as density-N; Substring(8) skips the eight-character prefix,
                // so density-35 starts the slider at 35.
                int initialDensity = int.Parse(selected["density"].Substring(8));
                Grid controls = new Grid { Margin = new Thickness(0, 10, 0, 0) };
                controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                controls.ColumnDefinitions.Add(new ColumnDefinition());
                controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                TextBlock densityLabel = UI.Text("Density", 13); densityLabel.Margin = new Thickness(0, 0, 12, 0); densityLabel.VerticalAlignment = VerticalAlignment.Center; controls.Children.Add(densityLabel);
                TextBlock value = UI.Text(initialDensity + "%", 13); value.TextAlignment = TextAlignment.Right; value.Margin = new Thickness(8, 0, 0, 0); value.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(value, 2); controls.Children.Add(value);
                // Snapping to ticks of 1 keeps the value whole, and the slider starts disabled
                // when people are off or the group is unavailable.
                densitySlider = new Slider { Minimum = 0, Maximum = 100, Value = initialDensity, TickFrequency = 1, IsSnapToTickEnabled = true, SmallChange = 1, LargeChange = 10, MinHeight = 24, VerticalAlignment = VerticalAlignment.Center, IsEnabled = available && selected[g.Id] != "people-off" };
                AutomationProperties.SetName(densitySlider, "People density");
                densitySlider.ValueChanged += delegate(object o, RoutedPropertyChangedEventArgs<double> e) {
                    // Every value change the slider reports becomes its own undo step; the card is
                    // not rebuilt, so the slider keeps focus while dragging.
                    int percent = (int)Math.Round(e.NewValue);
                    value.Text = percent + "%";
                    Dictionary<string, string> next = new Dictionary<string, string>(selected);
                    next["density"] = "density-" + percent;
                    Select(next, "People density: " + percent + "%. Apply changes to save it.");
                };
                Grid.SetColumn(densitySlider, 1); controls.Children.Add(densitySlider);
                details.Children.Add(controls);
            }
            // The label column is 255 wide and narrows to 210 whenever the row is under 780 wide.
            if (compact) {
                Grid row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(255) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                text.Margin = new Thickness(0, 0, 22, 0); text.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(text);
                Grid.SetColumn(details, 1); details.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(details);
                row.SizeChanged += (o, e) => row.ColumnDefinitions[0].Width = new GridLength(row.ActualWidth < 780 ? 210 : 255);
                stack.Children.Add(row);
            } else {
                text.Margin = new Thickness(0, 0, 0, 8);
                stack.Children.Add(text); stack.Children.Add(details);
            }
            return stack;
        }
        /// <summary>
        /// For one airport's lowend preset, the summary is built from its actual selections:
        /// people-off plus a partial interior gives "Disables people, and uses a partial terminal
        /// interior.". If none of those values match, or for any other preset, it falls back to the
        /// preset's description or a generic line.
        /// </summary>
        private string PresetSummary(Preset preset) {
            if (p.Icao == "LIPZ" && preset.Id == "lowend") {
                List<string> disabled = new List<string>();
                string value;
                if (preset.Selections.TryGetValue("people", out value) && value == "people-off") disabled.Add("people");
                if (preset.Selections.TryGetValue("boats", out value) && value == "boats-off") disabled.Add("boat traffic");
                string summary = disabled.Count > 0 ? "Disables " + String.Join(", ", disabled) : "";
                if (preset.Selections.TryGetValue("interior", out value) && value == "partial") summary += (summary == "" ? "Uses" : ", and uses") + " a partial terminal interior";
                if (summary != "") return summary + ".";
            }
            return String.IsNullOrWhiteSpace(preset.Description) ? "Applies this preset's scenery settings." : preset.Description;
        }
        /// <summary>
        /// Rebuilds the whole editor from selected. Unsectioned groups each get a card, sectioned
        /// groups are collected into one card per section at the position of the section's first
        /// group, then come presets, then Update. Density is left out because its slider lives
        /// inside the people card.
        /// </summary>
        private void Render() {
            footer.Children[1].Visibility = Visibility.Visible;
            body.Children.Clear(); body.Children.Add(UI.AirportHero(p));
            List<Group> visible = p.Groups.Where(g => g.Id != "density").ToList();
            HashSet<string> sections = new HashSet<string>();
            foreach (Group g in visible) {
                if (String.IsNullOrEmpty(g.Section)) {
                    Border card = UI.Card(Feature(g, false)); card.Padding = new Thickness(18, 10, 18, 12); card.Margin = new Thickness(0, 0, 0, 10); body.Children.Add(card);
                } else if (sections.Add(g.Section)) {
                    StackPanel stack = UI.Stack();
                    TextBlock heading = UI.Text(g.Section, 23);
                    heading.Margin = new Thickness(0, 0, 0, 3);
                    stack.Children.Add(heading);
                    bool first = true;
                    foreach (Group subgroup in visible.Where(x => x.Section == g.Section)) {
                        // Every row but the first gets a top divider and extra top padding.
                        Border row = new Border { Child = Feature(subgroup, true), Padding = new Thickness(0, first ? 3 : 8, 0, 8), BorderBrush = UI.Line, BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0) };
                        stack.Children.Add(row); first = false;
                    }
                    Border card = UI.Card(stack); card.Padding = new Thickness(18, 10, 18, 2); card.Margin = new Thickness(0, 0, 0, 10); body.Children.Add(card);
                }
            }
            if (p.Presets.Count > 0) {
                StackPanel presetList = UI.Stack();
                foreach (Preset preset in p.Presets) {
                    Grid presetRow = new Grid { Margin = new Thickness(0) };
                    presetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(255) });
                    presetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    // Compared with the saved selection, not the working one, so the badge
                    // reflects what is applied; it never shows in preview.
                    bool isCurrent = !preview && Rules.PresetMatches(scan.Selection, preset);
                    StackPanel label = UI.Stack();
                    TextBlock presetName = UI.Text(preset.Name, 20); presetName.Margin = new Thickness(0);
                    label.Children.Add(presetName);
                    if (isCurrent) {
                        TextBlock current = UI.Text("Matches saved settings", 11);
                        current.Foreground = new SolidColorBrush(Color.FromRgb(48, 112, 75));
                        current.Margin = new Thickness(0, 4, 0, 0);
                        label.Children.Add(current);
                    }
                    // The preset is merged into the current selection through
                    // Rules.PresetSelection, goes through Select for undo, then Render rebuilds
                    // every tile for the new values.
                    Button button = ActionButton(preset.Name, delegate() { Select(Rules.PresetSelection(p, selected, preset), preset.Name + " preset selected. Apply changes to save it."); Render(); }, false);
                    button.Content = label; button.HorizontalContentAlignment = HorizontalAlignment.Left; button.HorizontalAlignment = HorizontalAlignment.Stretch; button.Margin = new Thickness(0, 0, 20, 0); button.Padding = new Thickness(14, 10, 14, 10); button.MinHeight = 48;
                    if (isCurrent) {
                        button.BorderBrush = new SolidColorBrush(Color.FromRgb(67, 139, 96));
                        button.BorderThickness = new Thickness(2);
                    }
                    AutomationProperties.SetName(button, preset.Name);
                    if (isCurrent) AutomationProperties.SetHelpText(button, "Matches the saved airport configuration");
                    button.ToolTip = PresetSummary(preset);
                    presetRow.Children.Add(button);
                    StackPanel description = UI.Stack(); description.VerticalAlignment = VerticalAlignment.Center;
                    TextBlock summary = UI.Text(PresetSummary(preset), 14); summary.Margin = new Thickness(0); description.Children.Add(summary);
                    Grid.SetColumn(description, 1); presetRow.Children.Add(description);
                    presetList.Children.Add(presetRow);
                }
                body.Children.Add(new Border { Background = UI.Soft, BorderBrush = UI.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(18, 10, 18, 10), Margin = new Thickness(0), Child = presetList });
            }
            // Update runs after the rebuild so the notice shows errors or the pending message for
            // the restored state.
            Update();
            // Unrecognised files with no changes yet get a standing warning; after the first
            // change Update's pending message takes its place.
            if (scan.Selection == null && selectionHistory.Count == 0) Notify("The current files do not match a saved choice. Select a configuration to continue.", true);
        }
        /// <summary>
        /// Apply needs no selection errors, no running transaction, and either preview, a
        /// rename-only product or a verified simulator. The notice shows errors first, else the
        /// last change's message, and is hidden when there is nothing to undo.
        /// </summary>
        private void Update() {
            List<string> errors = Rules.SelectionErrors(p, selected);
            apply.IsEnabled = !busy && errors.Count == 0 && (preview || p.RenameOnly || p.SimulatorVerified);
            if (errors.Count > 0) Notify(String.Join("\n", errors), true);
            else if (selectionHistory.Count > 0) Notify(pendingMessage, false);
            else { noticeBox.Visibility = Visibility.Collapsed; deselect.Visibility = Visibility.Collapsed; }
        }
        /// <summary>
        /// async void so it can serve as a button action, and every failure is caught here. The
        /// no-change check compares resolved signatures and, outside preview, the layout
        /// Package.NewLayout computes, so equal signatures still proceed when the layout differs.
        /// </summary>
        private async void Apply() {
            if (busy || scan == null) return;
            try {
                Dictionary<string, bool> next = Rules.Resolve(p, selected);
                if (Rules.Signature(p, next) == Rules.Signature(p, scan.State) && (preview || scan.Layout == Package.NewLayout(p, scan, next))) {
                    Notify("No changes to apply.", false); return;
                }
                if (preview) { Notify("Preview only. No airport files were changed.", false); return; }
                // Checked before busy is set, so this refusal leaves the UI editable.
                if (Transaction.SimulatorRunning()) { Notify("Microsoft Flight Simulator is running. Close it before applying changes, then start it again to load the new configuration.", true); return; }
                busy = true; body.IsEnabled = false; apply.IsEnabled = false; apply.Content = "Applying...";
                Notify("Saving your configuration...", false);
                // A copy is handed to the worker thread so it never reads the dictionary the UI
                // thread may replace.
                Dictionary<string, string> chosen = new Dictionary<string, string>(selected);
                // The using block disposes the transaction on the worker thread before the await
                // resumes on the UI thread.
                await Task.Run(delegate() { using (Transaction t = new Transaction(p, root)) t.Apply(chosen); });
                // Load re-reads the files so scan and selection come from disk; it also clears the
                // notice, which is why the success message is set after it.
                Load();
                Notify("Changes applied successfully.", false);
                // These colours override the info colours Notify just set.
                noticeBox.Background = new SolidColorBrush(Color.FromRgb(230, 243, 234));
                notice.Foreground = new SolidColorBrush(Color.FromRgb(48, 112, 75));
                apply.Content = "Applied";
                SolidColorBrush successBrush = new SolidColorBrush(Color.FromRgb(55, 132, 88));
                apply.Background = successBrush;
                // The green fades over 1.5 seconds and the timer restores the label at 1.6
                // seconds, just after the fade ends.
                successBrush.BeginAnimation(SolidColorBrush.ColorProperty, new System.Windows.Media.Animation.ColorAnimation(Color.FromRgb(55, 132, 88), Color.FromRgb(42, 74, 123), new Duration(TimeSpan.FromSeconds(1.5))));
                if (pulse != null) pulse.Stop();
                pulse = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
                pulse.Tick += (_, __) => { pulse.Stop(); apply.Content = "Apply changes"; };
                pulse.Start();
            } catch (Exception error) { busy = false; Notify(error.Message, true); apply.Content = "Apply changes"; }
            finally { busy = false; body.IsEnabled = true; apply.IsEnabled = scan != null && Rules.SelectionErrors(p, selected).Count == 0; }
        }
    }
}
