/*
 * Runs one window whose shared body panel is cleared and rebuilt for three views: the
 * saved-airport library, the add or relocate form, and the list of search results. Saved entries
 * are read from the store on each redraw. A search runs AirportCatalog.Find on a background task,
 * and the chosen results go back through store.Add, replacing the saved root held in replacing
 * when one is being relocated. Configuring an airport opens either MarketplaceWindow or a bound
 * CustomerWindow, hiding this window until the child closes. The busy flag blocks navigation,
 * re-entry and closing while a background task is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Evtevik
{
  public sealed class LibraryWindow
  {
    public readonly Window Window;
    /// <summary>
    /// Copied to a list once at construction; Search and Open match entries against this snapshot.
    /// </summary>
    private readonly List<Product> catalog;
    private readonly AirportStore store;
    /// <summary>
    /// Every view clears and refills this panel, so whatever it holds is replaced on each
    /// navigation.
    /// </summary>
    private readonly StackPanel body = UI.Stack();
    /// <summary>
    /// True only while Search or Open awaits background work; ShowLibrary, ShowAdd, Search and Open
    /// return early, and the Closing handler cancels the close.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Simulator chosen on the add form; ShowAdd overwrites it from a relocated entry and the radio
    /// tiles overwrite it on selection.
    /// </summary>
    private string simulator = "MSFS2024";
    /// <summary>
    /// Root of the saved entry being relocated, or null when adding; set by ShowAdd, cleared by
    /// ShowLibrary, read by ShowResults.
    /// </summary>
    private string replacing;

    public LibraryWindow(IEnumerable<Product> profiles, AirportStore storage = null)
    {
      catalog = profiles.ToList();
      store = storage ?? new AirportStore();
      Window = UI.Window("Evtevik Configurator", 1060, 820);
      Window.MinWidth = 760;
      // Capped at 820 but kept 60 px below the work area, so a 768 px work area gives a 708 px
      // window.
      Window.Height = Math.Min(820, SystemParameters.WorkArea.Height - 60);
      UI.Shell(Window, "Airport Configurator", "", body, UI.Row(UI.Button("About", delegate () { UI.About(Window); })), "");
      Window.Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e) { if (busy) e.Cancel = true; };
      ShowLibrary();
    }

    /// <summary>
    /// Appends amber text to the end of the current view without clearing it, so it shows below
    /// everything already rendered.
    /// </summary>
    private void Message(string text)
    {
      TextBlock block = UI.Text(text, 14);
      block.Foreground = UI.Amber;
      body.Children.Add(block);
    }

    public void ShowLibrary()
    {
      if (busy) return;
      // Leaving for the library ends relocate mode; RenderAdd keeps replacing, so relocate mode
      // survives going back and forth between the form and its results.
      replacing = null;
      body.Children.Clear();
      DockPanel header = new DockPanel();
      Button add = UI.Button("+ Add airport", delegate () { ShowAdd(null); } , true);
      DockPanel.SetDock(add, Dock.Right);
      header.Children.Add(add);
      header.Children.Add(UI.Text("Your airports", 32));
      body.Children.Add(header);
      body.Children.Add(UI.Text("Your scenery, ready to configure. Choose an airport to get started.", 16));
      try
      {
        // Any failure reading the store is caught at the end and shown as a message under the
        // header.
        List<AirportEntry> saved = store.Read().Airports;
        if (saved.Count == 0)
        {
          StackPanel empty = UI.Stack();
          empty.Children.Add(UI.Text("Add your first airport", 29));
          empty.Children.Add(UI.Text("Choose your Community folder and we will find supported Evtevik airports. You can also select an airport folder directly.", 16));
          empty.Children.Add(UI.Button("+ Add airport", delegate () { ShowAdd(null); } , true));
          Border emptyCard = UI.Card(empty);
          emptyCard.Padding = new Thickness(32);
          emptyCard.Margin = new Thickness(0, 30, 0, 16);
          body.Children.Add(emptyCard);
          return;
        }
        WrapPanel grid = new WrapPanel();
        // The negative right margin cancels the 16 px right margin that every card carries.
        grid.Margin = new Thickness(0, 14, -16, 0);
        // Tiles are ordered by ICAO, then by simulator code.
        foreach (AirportEntry entry in saved.OrderBy(delegate (AirportEntry x) { return x.Icao; }).ThenBy(delegate (AirportEntry x) { return x.Simulator; }))
        {
          AirportEntry current = entry;
          StackPanel tile = UI.Stack();
          TextBlock icao = UI.Text(current.Icao, 38);
          icao.Foreground = UI.Blue;
          tile.Children.Add(icao);
          tile.Children.Add(UI.Text(current.Name, 23));
          // Decides whether the manifest is read, how the path is styled and whether Configure is
          // enabled.
          bool exists = Directory.Exists(current.Root);
          string version = current.Version;
          // Local copy that hides the field; it only changes the label on this tile, never the add
          // form's choice.
          string simulator = current.Simulator;
          if (exists)
            try
            {
              Dictionary<string, object> manifest = AirportCatalog.Manifest(current.Root);
              version = AirportCatalog.Value(manifest, "package_version");
              simulator = Profiles.SimulatorFromManifest(manifest ?? new Dictionary<string, object>());
            }
            catch
            {
            }
          tile.Children.Add(UI.Text(SimulatorLabel(simulator), 16));
          tile.Children.Add(UI.Text(string.IsNullOrEmpty(version) ? "Scenery version unavailable" : "Scenery v" + version, 14));
          TextBlock path = UI.Text(exists ? current.Root : "Folder not found · " + current.Root, 12);
          path.Height = 16;
          path.ToolTip = exists ? current.Root : "Folder not found. Locate it again to continue.\n" + current.Root;
          path.Foreground = exists ? UI.Muted : UI.Amber;
          tile.Children.Add(path);
          // Runs before the buttons are added, so only the text lines get no-wrap, ellipsis and a
          // tooltip of their full text; the path keeps its own tooltip.
          foreach (TextBlock text in tile.Children.OfType<TextBlock>())
          {
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            if (text.ToolTip == null) text.ToolTip = text.Text;
          }
          Button configure = UI.Button("Configure airport", delegate () { Open(current); } , true);
          // A missing folder disables Configure, but Locate folder stays available to repair the
          // entry.
          configure.IsEnabled = exists;
          configure.HorizontalAlignment = HorizontalAlignment.Stretch;
          tile.Children.Add(configure);
          // Two equal star columns with an 8 px gap; relocate stays in column 0 and remove is
          // moved to column 2.
          Grid footer = new Grid();
          footer.Margin = new Thickness(0, 0, 8, 0);
          footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
          footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
          footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
          Button relocate = UI.Button("Locate folder", delegate () { ShowAdd(current); } , false);
          Button remove = UI.Button("Remove", delegate ()
          {
            // Removes by root, then rebuilds the library from the store.
            store.Remove(current.Root);
            ShowLibrary();
          } , false);
          foreach (Button item in new Button[] { relocate, remove })
          {
            item.HorizontalAlignment = HorizontalAlignment.Stretch;
            item.Margin = new Thickness(0, 0, 0, 8);
            footer.Children.Add(item);
          }
          Grid.SetColumn(remove, 2);
          tile.Children.Add(footer);
          Border card = UI.Card(tile);
          card.Width = 304;
          card.Margin = new Thickness(0, 0, 16, 16);
          grid.Children.Add(card);
        }
        body.Children.Add(grid);
      }
      catch (Exception ex) { Message("Cannot load your saved airports. " + ex.Message); }
    }

    /// <summary>
    /// Only the two exact codes map to names; anything else, including null or empty, reads
    /// "Simulator not identified".
    /// </summary>
    public static string SimulatorLabel(string value)
    {
      if (value == "MSFS2020") return "MSFS 2020";
      if (value == "MSFS2024") return "MSFS 2024";
      return "Simulator not identified";
    }

    public void ShowAdd(AirportEntry existing = null)
    {
      if (busy) return;
      // A non-null entry switches to relocate mode; an entry with an empty simulator keeps the
      // current choice.
      replacing = existing == null ? null : existing.Root;
      if (existing != null && existing.Simulator != "") simulator = existing.Simulator;
      RenderAdd();
    }

    /// <summary>
    /// Rebuilds the form from the simulator field; used when the radio choice changes, from the
    /// results' back button and after a failed search.
    /// </summary>
    private void RenderAdd()
    {
      body.Children.Clear();
      body.Children.Add(UI.Button("‹ Your airports", ShowLibrary, false));
      body.Children.Add(UI.Text(replacing == null ? "Add an airport" : "Locate your airport again", 32));
      body.Children.Add(UI.Text("Select your simulator, then choose Community or an airport package. For MSFS 2020, the matching Official folder is also searched for Marketplace airports.", 16));
      WrapPanel simulatorRow = UI.Row();
      foreach (string choice in new string[] { "MSFS2020", "MSFS2024" })
      {
        RadioButton option = UI.ChoiceTile(SimulatorLabel(choice), "AddSimulator", simulator == choice);
        option.MinWidth = 210;
        // Re-rendering on selection refreshes the quick-folder cards for the newly chosen
        // simulator.
        option.Checked += delegate { simulator = choice; RenderAdd(); };
        simulatorRow.Children.Add(option);
      }
      body.Children.Add(simulatorRow);
      Button browse = UI.Button("Browse for Community or airport", delegate ()
      {
        // Starts the picker at the first typical folder for this simulator that exists, or at an
        // empty path when none does; a null selection starts no search.
        string start = CommunityPaths.For(simulator).Select(delegate (CommunityLocation x) { return x.Path; }).FirstOrDefault(Directory.Exists) ?? "";
        string selected = UI.PickFolder("Select Community or an Evtevik airport folder", start);
        if (selected != null) Search(selected);
      }, true);
      browse.Margin = new Thickness(0, 20, 0, 20);
      body.Children.Add(browse);
      body.Children.Add(UI.Text("Where is my Community folder?", 24));
      body.Children.Add(UI.Text("Typical airport location: Community\\evtevik-airport-lipz-venice\nThe package name may include a simulator suffix. Custom installations can be on another drive.", 13));
      // The negative right margin balances the 12 px right margin on each location card.
      UniformGrid quickFolders = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, -12, 0) };
      body.Children.Add(quickFolders);
      foreach (CommunityLocation location in CommunityPaths.For(simulator))
      {
        CommunityLocation current = location;
        StackPanel locationPanel = UI.Stack();
        locationPanel.Children.Add(UI.Text(current.Label, 16));
        TextBox typical = new TextBox
        {
          Text = current.Typical,
          IsReadOnly = true,
          TextWrapping = TextWrapping.Wrap,
          FontSize = 12,
          BorderThickness = new Thickness(0),
          Background = Brushes.Transparent,
          Margin = new Thickness(0),
          Padding = new Thickness(0, 0, 0, 8)
        };
        locationPanel.Children.Add(typical);
        // The search shortcut is offered only for folders that currently exist.
        if (Directory.Exists(current.Path))
        {
          Button find = UI.Button("Find airports here", delegate () { Search(current.Path); }, false);
          find.FontSize = 14;
          find.Margin = new Thickness(0);
          locationPanel.Children.Add(find);
        }
        Border locationCard = UI.Card(locationPanel);
        locationCard.Padding = new Thickness(16);
        locationCard.Margin = new Thickness(0, 0, 12, 10);
        quickFolders.Children.Add(locationCard);
      }
    }

    /// <summary>
    /// Disables the view and appends progress text; the background task reads a local copy of
    /// simulator instead of the field. busy is cleared before ShowResults, and a failure redraws
    /// the form with the error below it.
    /// </summary>
    private async void Search(string path)
    {
      if (busy) return;
      busy = true;
      body.IsEnabled = false;
      TextBlock progress = UI.Text("Looking for supported airports…", 16);
      body.Children.Add(progress);
      try
      {
        string chosenSimulator = simulator;
        Discovery found = await Task.Run(delegate ()
        {
          return AirportCatalog.Find(catalog, path, chosenSimulator);
        });
        busy = false;
        body.IsEnabled = true;
        ShowResults(found);
      }
      catch (Exception ex) { busy = false; body.IsEnabled = true; RenderAdd(); Message(ex.Message); }
    }

    public void ShowResults(Discovery found)
    {
      body.Children.Clear();
      body.Children.Add(UI.Button("‹ Choose another folder", RenderAdd, false));
      body.Children.Add(UI.Text("Airports found", 32));
      // With nothing found, only the notes below are shown, with no save button.
      if (found.Airports.Count == 0)
      {
        body.Children.Add(UI.Text("No supported airports found for " + SimulatorLabel(simulator) + ". Select Community or the installed airport package in Community or Official.", 16));
      }
      else
      {
        body.Children.Add(UI.Text(replacing == null ? "Select the airports to remember in your library." : "Select the airport that replaces this saved location.", 16));
        List<KeyValuePair<CheckBox, AirportEntry>> choices = new List<KeyValuePair<CheckBox, AirportEntry>>();
        foreach (AirportEntry entry in found.Airports)
        {
          StackPanel text = UI.Stack();
          text.Children.Add(UI.Text(entry.Icao + " · " + entry.Name, 23));
          text.Children.Add(UI.Text(SimulatorLabel(entry.Simulator) + " · Scenery " + (entry.Version == "" ? "version unavailable" : "v" + entry.Version), 14));
          TextBlock root = UI.Text(entry.Root, 12);
          root.Foreground = UI.Muted;
          text.Children.Add(root);
          CheckBox check = new CheckBox
          {
            Content = text,
            IsChecked = found.Airports.Count == 1,
            VerticalContentAlignment = VerticalAlignment.Center
          };
          choices.Add(new KeyValuePair<CheckBox, AirportEntry>(check, entry));
          body.Children.Add(UI.Card(check));
        }
        body.Children.Add(UI.Button(replacing == null ? "Add selected airports" : "Save new location", delegate ()
        {
          // At least one box must be checked, and exactly one in relocate mode.
          List<AirportEntry> selected = choices.Where(delegate (KeyValuePair<CheckBox, AirportEntry> x) { return x.Key.IsChecked == true; }).Select(delegate (KeyValuePair<CheckBox, AirportEntry> x) { return x.Value; }).ToList();
          if (selected.Count == 0) throw new Exception("Select an airport first.");
          if (replacing != null && selected.Count != 1) throw new Exception("Select one replacement airport.");
          if (replacing != null)
          {
            // If the relocated root is no longer in the store, current is null and the match check
            // is skipped.
            AirportEntry current = store.Read().Airports.FirstOrDefault(delegate (AirportEntry x) { return AirportStore.Same(x.Root, replacing); });
            // The replacement must have the same Profile and, when the saved simulator is
            // non-empty, the same simulator; for example, saved MSFS2020 against a found MSFS2024
            // is rejected.
            if (current != null && (current.Profile != selected[0].Profile || current.Simulator != "" && selected[0].Simulator != current.Simulator))
              throw new Exception("Choose the same airport and simulator. Use Add airport for another installation.");
          }
          // replacing is null for a plain add, otherwise the root the new entries replace.
          store.Add(selected, replacing);
          ShowLibrary();
        }, true));
      }
      // Notes are appended after the list whether or not any airport was found.
      foreach (string note in found.Notes) Message(note);
    }

    private async void Open(AirportEntry a)
    {
      if (busy) return;
      busy = true;
      body.IsEnabled = false;
      try
      {
        // Matches on the exact key, or on a product with no PackageVersion whose
        // id|icao|simulator| prefix starts the saved Profile, so one version-less product covers
        // saved entries of any version. SingleOrDefault throws on several matches, which becomes a
        // message.
        Product profile = catalog.SingleOrDefault(delegate (Product p)
        { return AirportCatalog.Key(p) == a.Profile || (string.IsNullOrEmpty(p.PackageVersion) && a.Profile.StartsWith(p.PackageId + "|" + p.Icao + "|" + p.Simulator + "|", StringComparison.Ordinal)); });
        if (profile == null) throw new Exception("This airport needs a newer Evtevik Configurator.");
        // Marketplace folders open their own window before any binding, and the saved entry is
        // left unchanged.
        if (Marketplace2020.IsMarketplace(a.Root))
        {
          MarketplaceWindow marketplace = new MarketplaceWindow(a.Root);
          marketplace.Window.Closed += delegate { Window.Show(); ShowLibrary(); };
          marketplace.Window.Show();
          // The return still passes through finally, which clears busy.
          Window.Hide();
          return;
        }
        BoundProfile profileBinding = await Task.Run(delegate ()
        {
          return Profiles.Bind(profile, a.Root);
        });
        // A saved non-empty simulator must equal the one detected in the folder now.
        if (a.Simulator != "" && profileBinding.DetectedSimulator != a.Simulator) throw new Exception("This folder now contains a different simulator version. Locate the correct folder again.");
        // Re-saves an entry built from the fresh binding.
        store.Add(new AirportEntry[] { AirportCatalog.Entry(profile, profileBinding) });
        CustomerWindow customerWindow = new CustomerWindow(profile, a.Root, false, true);
        customerWindow.Window.Title = "Evtevik Configurator · " + a.Icao + " · " + SimulatorLabel(profileBinding.DetectedSimulator);
        // Closing the child shows this window again with a rebuilt library.
        customerWindow.Window.Closed += delegate { Window.Show(); ShowLibrary(); };
        customerWindow.Window.Show();
        Window.Hide();
      }
      catch (Exception ex) { Message(ex.Message); }
      finally { busy = false; body.IsEnabled = true; }
    }
  }
}
