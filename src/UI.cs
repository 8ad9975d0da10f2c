/*
 * Keeps user settings, scans simulator folders and turns the airports found into display rows.
 * AppSettings reads settings.json defensively, falling back to defaults on any problem and capping
 * each list. It saves through a temporary file swapped into place. LibraryScan calls the finder
 * once for each existing folder, drops airports whose root was already seen and turns failures
 * into notes. LibraryModel.Group merges entries that share an ICAO and marks missing, marketplace
 * and new installs. Arrange and Filter then order and narrow those rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Evtevik {
public sealed class SimFolder {
  public string Simulator="";
  public string Path="";
}
public sealed class AppSettingsData {
  public int SchemaVersion=1;
  public bool SetupDone;
  public List<SimFolder> Folders=new List<SimFolder>();
  public List<string> Seen=new List<string>();
  public string Theme="";
  public List<string> Order=new List<string>();
}
public sealed class AppSettings {
  public readonly string PathName;
  public AppSettings(string path=null) {
    PathName=path??System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Evtevik","Configurator","settings.json");
  }
  /// <summary>
  /// A missing file, a file over 1 MiB, a wrong SchemaVersion or any exception yields fresh
  /// defaults rather than an error.
  /// </summary>
  public AppSettingsData Read() {
    try {
      if(!File.Exists(PathName)||new FileInfo(PathName).Length>1024*1024) return new AppSettingsData();
      var d=Data.Load<AppSettingsData>(PathName);
      if(d==null||d.SchemaVersion!=1) return new AppSettingsData();
      d.Folders=(d.Folders??new List<SimFolder>()).Where(f=>f!=null
        &&(f.Simulator=="MSFS2020"||f.Simulator=="MSFS2024")
        &&!string.IsNullOrWhiteSpace(f.Path)&&System.IO.Path.IsPathRooted(f.Path)).Take(32).ToList();
      d.Seen=(d.Seen??new List<string>()).Where(s=>!string.IsNullOrEmpty(s)).Take(1024).ToList();
      d.Theme=d.Theme=="light"||d.Theme=="dark"?d.Theme:"";
      // Order entries longer than 16 characters are dropped, and the rest are uppercased before
      // deduplication, so "egll" and "EGLL" collapse into one.
      d.Order=(d.Order??new List<string>()).Where(s=>!string.IsNullOrWhiteSpace(s)&&s.Length<=16)
        .Select(s=>s.ToUpperInvariant()).Distinct().Take(1024).ToList();
      return d;
    } catch { return new AppSettingsData(); }
  }
  /// <summary>
  /// Writes UTF-8 without BOM to a uniquely named temp file, then replaces the old file and keeps
  /// it as .bak. The finally block removes the temp file if the replace or move failed.
  /// </summary>
  public void Save(AppSettingsData d) {
    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathName));
    var tmp=PathName+"."+Guid.NewGuid().ToString("N")+".tmp";
    try {
      File.WriteAllText(tmp,Data.Json(d),new System.Text.UTF8Encoding(false));
      if(File.Exists(PathName)) File.Replace(tmp,PathName,PathName+".bak");
      else File.Move(tmp,PathName);
    } finally { if(File.Exists(tmp)) File.Delete(tmp); }
  }
}
public sealed class InstallItem {
  public AirportEntry Entry;
  public bool Marketplace,Missing;
  public string Simulator { get { return Entry.Simulator; } }
  public string Source { get { return Marketplace?"Marketplace":"Community"; } }
  public string Year { get { return Entry.Simulator=="MSFS2024"?"2024":Entry.Simulator=="MSFS2020"?"2020":""; } }
  public string Label { get { return "MSFS "+Year+" · "+Source; } }
}
public sealed class AirportItem {
  public string Icao="", Name="", Profile="";
  public List<InstallItem> Installs=new List<InstallItem>();
  public bool IsNew;
  public bool AnyMissing { get { return Installs.Any(i=>i.Missing); } }
  public bool AllMissing { get { return Installs.All(i=>i.Missing); } }
  public IEnumerable<string> Years {
    get { return Installs.Select(i=>i.Year).Where(y=>y!="").Distinct().OrderBy(y=>y,StringComparer.Ordinal); }
  }
}
public static class LibraryModel {
  /// <summary>
  /// Slashes are normalized first, so "C:/x/Official/Steam/a" counts as Marketplace; any path
  /// without either segment is Community.
  /// </summary>
  public static string Kind(string root) {
    var p=root.Replace('/','\\');
    return p.IndexOf("\\Official\\OneStore\\",StringComparison.OrdinalIgnoreCase)>=0
      ||p.IndexOf("\\Official\\Steam\\",StringComparison.OrdinalIgnoreCase)>=0?"Marketplace":"Community";
  }
  /// <summary>
  /// Entries without a Root are skipped, and grouping uses the uppercased ICAO, with null treated
  /// as "". For folders that no longer exist, the source comes from Kind on the path instead of
  /// isMarketplace. Installs sort by year, then Community before Marketplace, then root. IsNew is
  /// set only when a seen list is given.
  /// </summary>
  public static List<AirportItem> Group(IEnumerable<AirportEntry> entries,Func<string,bool> folderExists,Func<string,bool> isMarketplace,ICollection<string> seen) {
    var output=new List<AirportItem>();
    foreach(var group in entries.Where(e=>e!=null&&!string.IsNullOrEmpty(e.Root)).GroupBy(e=>(e.Icao??"").ToUpperInvariant())) {
      var first=group.First();
      var item=new AirportItem { Icao=group.Key, Name=first.Name, Profile=first.Profile };
      foreach(var entry in group) {
        bool present=folderExists(entry.Root), market=present?isMarketplace(entry.Root):Kind(entry.Root)=="Marketplace";
        item.Installs.Add(new InstallItem { Entry=entry, Marketplace=market, Missing=!present });
      }
      item.Installs=item.Installs.OrderBy(i=>i.Year).ThenBy(i=>i.Marketplace).ThenBy(i=>i.Entry.Root).ToList();
      item.IsNew=seen!=null&&!seen.Contains(item.Icao);
      output.Add(item);
    }
    return output.OrderBy(a=>a.Icao,StringComparer.Ordinal).ToList();
  }
  /// <summary>
  /// ICAOs listed in order come first in that order, and the rest follow alphabetically: with order
  /// ["KJFK"], EGLL and KJFK arrange as KJFK, EGLL.
  /// </summary>
  public static List<AirportItem> Arrange(List<AirportItem> items,IList<string> order) {
    if(order==null||order.Count==0) return items;
    return items.OrderBy(a=>{ int i=order.IndexOf(a.Icao); return i<0?int.MaxValue:i; })
      .ThenBy(a=>a.Icao,StringComparer.Ordinal).ToList();
  }
  /// <summary>
  /// A blank query returns the same list instance; otherwise it matches a case-insensitive
  /// substring of the ICAO or the name.
  /// </summary>
  public static List<AirportItem> Filter(List<AirportItem> items,string query) {
    query=(query??"").Trim(); if(query=="") return items;
    return items.Where(a=>a.Icao.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0
      ||(a.Name??"").IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0).ToList();
  }
  /// <summary>
  /// Adds the folder name only when another install shares the year and source, e.g. two 2024
  /// Community installs each show "MSFS 2024 · Community · &lt;folder&gt;".
  /// </summary>
  public static string Distinct(AirportItem a,InstallItem i) {
    if(a.Installs.Count(x=>x.Year==i.Year&&x.Marketplace==i.Marketplace)<=1) return i.Label;
    return i.Label+" · "+Path.GetFileName(i.Entry.Root.TrimEnd(new[]{'\\','/'}));
  }
}
public sealed class ScanResult {
  public List<AirportEntry> Found=new List<AirportEntry>();
  public List<string> Notes=new List<string>();
  public List<string> MissingFolders=new List<string>();
}
public static class LibraryScan {
  /// <summary>
  /// find can be replaced for testing, and otherwise calls AirportCatalog.Find. Missing folders are
  /// listed and skipped, and a folder that throws becomes a "path: message" note without stopping
  /// the scan. Roots are compared ignoring case and trailing slashes, and the first one seen wins.
  /// </summary>
  public static ScanResult Run(IList<Product> catalog,IEnumerable<SimFolder> folders,Func<IList<Product>,string,string,Discovery> find=null) {
    if(find==null) find=(c,p,s)=>AirportCatalog.Find(c,p,s);
    var result=new ScanResult();
    var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var folder in folders) {
      if(!Directory.Exists(folder.Path)) { result.MissingFolders.Add(folder.Path); continue; }
      try {
        var found=find(catalog,folder.Path,folder.Simulator);
        foreach(var entry in found.Airports) if(seen.Add(entry.Root.TrimEnd(new[] {'\\','/'}))) result.Found.Add(entry);
        result.Notes.AddRange(found.Notes);
      } catch(Exception caught) { result.Notes.Add(folder.Path+": "+caught.Message); }
    }
    return result;
  }
}
/// <summary>
/// The shared pieces of the classic windows (LibraryWindow, CustomerWindow, MarketplaceWindow),
/// built in code on top of Look and Pal. Brushes are read from Pal when asked for, so a piece
/// built after Pal.Apply takes the new palette. A click handler that throws shows its message
/// instead of ending the program.
/// </summary>
public static class UI {
  public static Brush Amber { get { return Pal.Changed; } }
  public static Brush Blue { get { return Pal.Primary; } }
  public static Brush Ink { get { return Pal.Ink1; } }
  public static Brush Muted { get { return Pal.Ink2; } }
  public static Brush Line { get { return Pal.Line1; } }
  public static Brush Soft { get { return Pal.Surface2; } }
  public static StackPanel Stack() { return new StackPanel(); }
  public static TextBlock Text(string text,double size) {
    var t=Look.Wrap(text,size,Pal.Ink1); t.Margin=new Thickness(0,0,0,6); return t;
  }
  public static WrapPanel Row(params UIElement[] items) {
    var row=new WrapPanel();
    foreach(var i in items) if(i!=null) row.Children.Add(i);
    return row;
  }
  public static Border Card(UIElement child) { return Look.Card(child); }
  /// <summary>
  /// Shows an error from a click or a picker over the window that holds the element, or alone
  /// when there is none.
  /// </summary>
  static void Show(DependencyObject from,Exception e) {
    var owner=from==null?null:System.Windows.Window.GetWindow(from);
    if(owner!=null) MessageBox.Show(owner,e.Message,"Evtevik",MessageBoxButton.OK,MessageBoxImage.Warning);
    else MessageBox.Show(e.Message,"Evtevik",MessageBoxButton.OK,MessageBoxImage.Warning);
  }
  /// <summary>
  /// A bordered face whose fill, edge, padding and content alignment follow the control, so a
  /// caller's later Background, BorderBrush, Padding or Content shows; hover and focus colour the
  /// edge by trigger.
  /// </summary>
  static ControlTemplate Face(Type type,double radius,bool checkable) {
    var face=new FrameworkElementFactory(typeof(Border)); face.Name="Face";
    face.SetValue(Border.CornerRadiusProperty,new CornerRadius(radius));
    foreach(var p in new[]{Border.BackgroundProperty,Border.BorderBrushProperty,Border.BorderThicknessProperty,Border.PaddingProperty})
      face.SetBinding(p,new Binding(p.Name){RelativeSource=RelativeSource.TemplatedParent});
    var content=new FrameworkElementFactory(typeof(ContentPresenter));
    content.SetBinding(FrameworkElement.HorizontalAlignmentProperty,new Binding("HorizontalContentAlignment"){RelativeSource=RelativeSource.TemplatedParent});
    content.SetBinding(FrameworkElement.VerticalAlignmentProperty,new Binding("VerticalContentAlignment"){RelativeSource=RelativeSource.TemplatedParent});
    face.AppendChild(content);
    var template=new ControlTemplate(type){VisualTree=face};
    var over=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};
    over.Setters.Add(new Setter(Border.BorderBrushProperty,Pal.Focus,"Face"));
    template.Triggers.Add(over);
    if(checkable) {
      var on=new Trigger{Property=System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,Value=true};
      on.Setters.Add(new Setter(Border.BackgroundProperty,Pal.Selected,"Face"));
      on.Setters.Add(new Setter(Border.BorderBrushProperty,Pal.Primary,"Face"));
      on.Setters.Add(new Setter(Border.BorderThicknessProperty,new Thickness(2),"Face"));
      template.Triggers.Add(on);
    }
    var focus=new Trigger{Property=UIElement.IsKeyboardFocusedProperty,Value=true};
    focus.Setters.Add(new Setter(Border.BorderBrushProperty,Pal.Focus,"Face"));
    focus.Setters.Add(new Setter(Border.BorderThicknessProperty,new Thickness(2),"Face"));
    template.Triggers.Add(focus);
    var off=new Trigger{Property=UIElement.IsEnabledProperty,Value=false};
    off.Setters.Add(new Setter(UIElement.OpacityProperty,0.45));
    template.Triggers.Add(off);
    return template;
  }
  public static Button Button(string text,Action click,bool primary=false) {
    var b=new Button{Content=text,Template=Face(typeof(Button),8,false),FontFamily=Pal.Sans,FontSize=15,
      Foreground=primary?Pal.OnPrimary:Pal.Ink1,Background=primary?Pal.Primary:Pal.Surface0,BorderBrush=primary?Pal.Primary:Pal.Line2,
      BorderThickness=new Thickness(1),Padding=new Thickness(16,8,16,8),Margin=new Thickness(0,4,8,4),MinHeight=36,
      HorizontalAlignment=HorizontalAlignment.Left,HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center,
      Cursor=Cursors.Hand,FocusVisualStyle=null};
    AutomationProperties.SetName(b,text);
    b.Click+=delegate { if(click==null) return; try { click(); } catch(Exception e) { Show(b,e); } };
    return b;
  }
  public static RadioButton ChoiceTile(string label,string group,bool isChecked) {
    var r=new RadioButton{Content=label,GroupName=group,IsChecked=isChecked,Template=Face(typeof(RadioButton),8,true),FontFamily=Pal.Sans,FontSize=14,
      Foreground=Pal.Ink1,Background=Pal.Surface0,BorderBrush=Pal.Line2,BorderThickness=new Thickness(1),Padding=new Thickness(12,8,12,8),
      Margin=new Thickness(0,0,9,9),MinHeight=44,HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center,
      Cursor=Cursors.Hand,FocusVisualStyle=null};
    AutomationProperties.SetName(r,label);
    return r;
  }
  public static Expander More(string header,UIElement content) {
    return new Expander{Header=header,Content=content,IsExpanded=false,Foreground=Pal.Ink2};
  }
  public static Window Window(string title,double width,double height) {
    return new Window{Title=title,Width=width,Height=height,WindowStartupLocation=WindowStartupLocation.CenterScreen,Icon=AppIcon(),
      FontFamily=Pal.Sans,Background=Pal.Surface1,Foreground=Pal.Ink1,UseLayoutRounding=true};
  }
  const string ContextKey="Evtevik.UI.PackageContext";
  /// <summary>
  /// The content is a grid whose first child is left free for PhotoBackground; above it the
  /// header, an optional note and package-context line, the scrolling body and the footer.
  /// </summary>
  public static void Shell(Window w,string title,string subtitle,UIElement body,UIElement footer,string simulator="",string note="",bool context=false) {
    var header=new DockPanel{Margin=new Thickness(0,0,0,12)};
    var badges=Look.Row(simulator=="MSFS2020"||simulator=="MSFSBoth"?Look.Version("2020"):null,simulator=="MSFSBoth"?new Border{Width=6}:null,simulator=="MSFS2024"||simulator=="MSFSBoth"?Look.Version("2024"):null);
    DockPanel.SetDock(badges,Dock.Right);
    header.Children.Add(badges);
    var logo=new Image{Source=Look.Logo(Pal.Ink1),Height=24,Margin=new Thickness(0,0,12,0)};
    var sub=string.IsNullOrEmpty(subtitle)?null:Look.Text(subtitle,14,Pal.Ink2);
    if(sub!=null) sub.Margin=new Thickness(12,0,0,0);
    header.Children.Add(Look.Row(logo,Look.Text(title,20,Pal.Ink1,true),sub));
    var top=new StackPanel();
    top.Children.Add(header);
    if(!string.IsNullOrEmpty(note)) top.Children.Add(Text(note,13));
    if(context) { var line=new Border{Margin=new Thickness(0,0,0,12)}; w.Resources[ContextKey]=line; top.Children.Add(line); }
    var layout=new DockPanel();
    var head=new Border{Padding=new Thickness(28,18,28,0),Child=top};
    DockPanel.SetDock(head,Dock.Top);
    layout.Children.Add(head);
    var foot=new Border{Background=Pal.Surface0,BorderBrush=Pal.Line1,BorderThickness=new Thickness(0,1,0,0),Padding=new Thickness(28,12,28,12),Child=footer};
    DockPanel.SetDock(foot,Dock.Bottom);
    layout.Children.Add(foot);
    layout.Children.Add(new ScrollViewer{Content=body,Padding=new Thickness(28,0,28,20),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Focusable=false});
    var root=new Grid();
    root.Children.Add(new Border());
    root.Children.Add(layout);
    w.Content=root;
  }
  public static void PackageContext(Window w,string label,string root,Action action,string actionText) {
    var line=w.Resources[ContextKey] as Border; if(line==null) return;
    var row=new DockPanel();
    if(action!=null) { var b=Button(actionText,action); b.Margin=new Thickness(12,0,0,0); DockPanel.SetDock(b,Dock.Right); row.Children.Add(b); }
    var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
    text.Children.Add(Look.Text(label,14,Pal.Ink1));
    if(root!=null) { var path=Look.Text(root,12,Pal.Ink2); path.ToolTip=root; text.Children.Add(path); }
    row.Children.Add(text);
    line.Child=row;
  }
  public static void PhotoBackground(Window w,Product p) {
    var root=w.Content as Grid; var photo=Look.Picture("art/"+p.Icao+"-hero.jpg",p.BackgroundJpeg);
    if(root==null||photo==null) return;
    root.Children[0]=new Image{Source=photo,Stretch=Stretch.UniformToFill,Opacity=p.BackgroundOpacity/100.0,IsHitTestVisible=false};
  }
  public static string AirportTitle(Product p) { return string.IsNullOrEmpty(p.Icao)?p.Name:p.Icao+" · "+p.Name; }
  public static UIElement AirportHero(Product p) {
    var hero=new Grid{Margin=new Thickness(0,0,0,14)};
    var photo=Look.Picture("art/"+p.Icao+"-hero.jpg",p.BackgroundJpeg);
    var text=new StackPanel{Margin=new Thickness(0,12,0,12)};
    if(photo!=null) {
      var image=new Image{Source=photo,Stretch=Stretch.UniformToFill,Height=220};
      Look.Round(image,14); hero.Children.Add(image);
      hero.Children.Add(new Border{Background=Pal.Scrim,CornerRadius=new CornerRadius(14)});
      text.Margin=new Thickness(24,0,24,20); text.VerticalAlignment=VerticalAlignment.Bottom;
    }
    text.Children.Add(Look.Text(p.Icao,38,photo!=null?Pal.OnBrand:Pal.Primary,true));
    text.Children.Add(Look.Wrap(p.Name,23,photo!=null?Pal.OnBrand:Pal.Ink1));
    if(!string.IsNullOrWhiteSpace(p.Description)) { var d=Look.Wrap(p.Description,14,photo!=null?Pal.OnScrimMuted:Pal.Ink2); d.Margin=new Thickness(0,6,0,0); text.Children.Add(d); }
    hero.Children.Add(text);
    return hero;
  }
  public static Window PerformanceNoticeWindow(string text,Window owner) {
    var w=new Window{Title="Performance notice",Owner=owner,Width=460,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,
      WindowStartupLocation=owner==null?WindowStartupLocation.CenterScreen:WindowStartupLocation.CenterOwner,ShowInTaskbar=false,
      Icon=AppIcon(),FontFamily=Pal.Sans,Background=Pal.Surface1,Foreground=Pal.Ink1};
    var panel=new StackPanel{Margin=new Thickness(24)};
    panel.Children.Add(Text(text,14));
    var ok=Button("OK",delegate { w.Close(); },true); ok.IsDefault=true; ok.MinWidth=100; ok.HorizontalAlignment=HorizontalAlignment.Right;
    panel.Children.Add(ok);
    w.Content=panel;
    return w;
  }
  /// <summary>
  /// Null when the picker is cancelled or fails; a failure is shown to the user.
  /// </summary>
  public static string PickFolder(string title,string initial) {
    var owner=Application.Current==null?null:Application.Current.Windows.OfType<Window>().FirstOrDefault(x=>x.IsActive);
    try { return Native.PickFolder(title,initial,owner==null?IntPtr.Zero:new WindowInteropHelper(owner).Handle); }
    catch(Exception e) { Show(owner,e); return null; }
  }
  public static void About(Window owner) {
    var w=new Window{Title="About Evtevik Configurator",Owner=owner,Width=560,Height=560,ResizeMode=ResizeMode.NoResize,
      WindowStartupLocation=owner==null?WindowStartupLocation.CenterScreen:WindowStartupLocation.CenterOwner,ShowInTaskbar=false,
      Icon=AppIcon(),FontFamily=Pal.Sans,Background=Pal.Surface1,Foreground=Pal.Ink1};
    var panel=new DockPanel{Margin=new Thickness(24)};
    var top=new StackPanel();
    top.Children.Add(new Image{Source=Look.Logo(Pal.Ink1),Height=28,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,16)});
    top.Children.Add(Look.Text("Evtevik Configurator",26,Pal.Ink1,true));
    top.Children.Add(Text("Version "+System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3),13));
    top.Children.Add(Look.Text("Third-party licenses",16,Pal.Ink1,true));
    DockPanel.SetDock(top,Dock.Top); panel.Children.Add(top);
    var close=Button("Close",delegate { w.Close(); },true); close.IsCancel=true; close.HorizontalAlignment=HorizontalAlignment.Right;
    DockPanel.SetDock(close,Dock.Bottom); panel.Children.Add(close);
    panel.Children.Add(new ScrollViewer{Content=Look.Wrap(LicenseText(),12,Pal.Ink2),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Focusable=false});
    w.Content=panel;
    w.ShowDialog();
  }
  public static string LicenseText() {
    return "SharpCompress 1.0.0 (LZMA decoding of the built-in Marketplace data)\n"+
      "Copyright (c) 2025 Adam Hathcock\n\n"+
      "Microsoft.Bcl.AsyncInterfaces 10.0.0, System.Buffers 4.6.1, System.Memory 4.6.3, System.Numerics.Vectors 4.6.1, "+
      "System.Runtime.CompilerServices.Unsafe 6.1.2, System.Text.Encoding.CodePages 10.0.0, System.Threading.Tasks.Extensions 4.6.3 (used by SharpCompress)\n"+
      "© Microsoft Corporation. All rights reserved.\n\n"+
      "The packages above are licensed under the MIT License (MIT):\n\n"+
      "Permission is hereby granted, free of charge, to any person obtaining a copy of this software and associated documentation files (the \"Software\"), to deal in the Software without restriction, including without limitation the rights to use, copy, modify, merge, publish, distribute, sublicense, and/or sell copies of the Software, and to permit persons to whom the Software is furnished to do so, subject to the following conditions:\n\n"+
      "The above copyright notice and this permission notice shall be included in all copies or substantial portions of the Software.\n\n"+
      "THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE SOFTWARE.\n\n"+
      "Barlow and Barlow Condensed fonts (@expo-google-fonts/barlow 0.4.1, @expo-google-fonts/barlow-condensed 0.4.1)\n"+
      @"Copyright 2017 The Barlow Project Authors (https://github.com/jpt/barlow)

This Font Software is licensed under the SIL Open Font License, Version 1.1.
This license is copied below, and is also available with a FAQ at:
http://scripts.sil.org/OFL


-----------------------------------------------------------
SIL OPEN FONT LICENSE Version 1.1 - 26 February 2007
-----------------------------------------------------------

PREAMBLE
The goals of the Open Font License (OFL) are to stimulate worldwide
development of collaborative font projects, to support the font creation
efforts of academic and linguistic communities, and to provide a free and
open framework in which fonts may be shared and improved in partnership
with others.

The OFL allows the licensed fonts to be used, studied, modified and
redistributed freely as long as they are not sold by themselves. The
fonts, including any derivative works, can be bundled, embedded, 
redistributed and/or sold with any software provided that any reserved
names are not used by derivative works. The fonts and derivatives,
however, cannot be released under any other type of license. The
requirement for fonts to remain under this license does not apply
to any document created using the fonts or their derivatives.

DEFINITIONS
""Font Software"" refers to the set of files released by the Copyright
Holder(s) under this license and clearly marked as such. This may
include source files, build scripts and documentation.

""Reserved Font Name"" refers to any names specified as such after the
copyright statement(s).

""Original Version"" refers to the collection of Font Software components as
distributed by the Copyright Holder(s).

""Modified Version"" refers to any derivative made by adding to, deleting,
or substituting -- in part or in whole -- any of the components of the
Original Version, by changing formats or by porting the Font Software to a
new environment.

""Author"" refers to any designer, engineer, programmer, technical
writer or other person who contributed to the Font Software.

PERMISSION & CONDITIONS
Permission is hereby granted, free of charge, to any person obtaining
a copy of the Font Software, to use, study, copy, merge, embed, modify,
redistribute, and sell modified and unmodified copies of the Font
Software, subject to the following conditions:

1) Neither the Font Software nor any of its individual components,
in Original or Modified Versions, may be sold by itself.

2) Original or Modified Versions of the Font Software may be bundled,
redistributed and/or sold with any software, provided that each copy
contains the above copyright notice and this license. These can be
included either as stand-alone text files, human-readable headers or
in the appropriate machine-readable metadata fields within text or
binary files as long as those fields can be easily viewed by the user.

3) No Modified Version of the Font Software may use the Reserved Font
Name(s) unless explicit written permission is granted by the corresponding
Copyright Holder. This restriction only applies to the primary font name as
presented to the users.

4) The name(s) of the Copyright Holder(s) or the Author(s) of the Font
Software shall not be used to promote, endorse or advertise any
Modified Version, except to acknowledge the contribution(s) of the
Copyright Holder(s) and the Author(s) or with their explicit written
permission.

5) The Font Software, modified or unmodified, in part or in whole,
must be distributed entirely under this license, and must not be
distributed under any other license. The requirement for fonts to
remain under this license does not apply to any document created
using the Font Software.

TERMINATION
This license becomes null and void if any of the above conditions are
not met.

DISCLAIMER
THE FONT SOFTWARE IS PROVIDED ""AS IS"", WITHOUT WARRANTY OF ANY KIND,
EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO ANY WARRANTIES OF
MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT
OF COPYRIGHT, PATENT, TRADEMARK, OR OTHER RIGHT. IN NO EVENT SHALL THE
COPYRIGHT HOLDER BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY,
INCLUDING ANY GENERAL, SPECIAL, INDIRECT, INCIDENTAL, OR CONSEQUENTIAL
DAMAGES, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING
FROM, OUT OF THE USE OR INABILITY TO USE THE FONT SOFTWARE OR FROM
OTHER DEALINGS IN THE FONT SOFTWARE.";
  }
  public static ImageSource AppIcon() { return Look.Logo(Pal.BrandNavy); }
  /// <summary>
  /// Gives every window the app font and themes the tooltips.
  /// </summary>
  public static void Theme(Application app) {
    var style=new Style(typeof(Window));
    style.Setters.Add(new Setter(Control.FontFamilyProperty,Pal.Sans));
    app.Resources[typeof(Window)]=style;
    Look.ToolTips();
  }
}
}
