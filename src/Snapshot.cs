/*
 * Renders the configurator window for screenshots. Run builds a throwaway settings folder and
 * opens the main window with one product. After a set delay it optionally applies a preset,
 * captures the window content to a PNG and writes a text report beside it. Demo can rewrite a
 * session's option list per airport code from a JSON file named by an environment variable.
 * Capture draws the window background and a brush of the content into a bitmap, and Walk collects
 * visible text blocks near the bottom edge for the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Evtevik {
    /// <summary>
    /// Per-airport overrides keyed by option id: ids to remove, and replacement names and
    /// descriptions.
    /// </summary>
    public sealed class DemoOptions {
        public List<string> Hide = new List<string>();
        public Dictionary<string, string> Names = new Dictionary<string, string>();
        public Dictionary<string, string> Descriptions = new Dictionary<string, string>();
    }

    public static class Snapshot {
        /// <summary>
        /// Returns silently when the session is null, the variable is unset, the file is missing or
        /// no entry exists for icao; otherwise it edits the session's Options in place.
        /// </summary>
        public static void Demo(string icao, ConfigSession s) {
            string file = Environment.GetEnvironmentVariable("EVTEVIK_SNAPSHOT_OPTIONS");
            if (s == null || string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            Dictionary<string, DemoOptions> all = Data.Read<Dictionary<string, DemoOptions>>(File.ReadAllText(file));
            DemoOptions demo;
            if (all == null || icao == null || !all.TryGetValue(icao, out demo) || demo == null) return;
            s.Options.RemoveAll(delegate(OptionModel o) { return demo.Hide != null && demo.Hide.Contains(o.Id); });
            foreach (OptionModel o in s.Options) {
                string text;
                if (demo.Names != null && demo.Names.TryGetValue(o.Id, out text)) o.Name = text;
                if (demo.Descriptions != null && demo.Descriptions.TryGetValue(o.Id, out text)) o.Description = text;
            }
        }

        /// <summary>
        /// args[1] is the PNG path; optional positional arguments follow: theme, state, a WxH size
        /// such as "1024x768", a wait in seconds (default 8) and a preset id. Numbers are parsed
        /// with the invariant culture.
        /// </summary>
        public static int Run(Product product, string[] args) {
            string png = Path.GetFullPath(args[1]);
            string theme = args.Length>2 ? args[2] : "";
            string state = args.Length>3 ? args[3] : "main";
            double w = 1280, h = 820;
            if (args.Length>4) { string[] d = args[4].Split('x'); w=double.Parse(d[0],System.Globalization.CultureInfo.InvariantCulture); h=double.Parse(d[1],System.Globalization.CultureInfo.InvariantCulture); }
            double wait = args.Length>5 ? double.Parse(args[5],System.Globalization.CultureInfo.InvariantCulture) : 8;
            string presetId = args.Length>6 ? args[6] : null;
            string original = Environment.GetEnvironmentVariable("EVTEVIK_SNAPSHOT_SETTINGS");
            // A theme other than "light" or "dark" becomes empty; state "setup" clears the setup
            // flag and folders so the window opens in setup.
            AppSettingsData data = new AppSettings(string.IsNullOrEmpty(original)?null:original).Read(); data.Theme = theme=="light"||theme=="dark" ? theme : ""; if (state=="setup"){ data.SetupDone=false; data.Folders.Clear(); }
            // A new folder per run, named with a GUID, so the settings saved here never overwrite
            // the settings file that was read.
            string temp = Path.Combine(Path.GetTempPath(),"evtevik-snapshot-"+Guid.NewGuid().ToString("N"),"settings.json");
            AppSettings snapshotSettings = new AppSettings(temp); snapshotSettings.Save(data);
            Application app = new Application(); UI.Theme(app);
            // The airport store exists only when a settings file was given; the file named by the
            // airports variable is copied into the temp folder, replacing any existing copy.
            AirportStore snapshotAirports = string.IsNullOrEmpty(original) ? null : new AirportStore(Path.Combine(Path.GetDirectoryName(temp),"airports.json"));
            string existingAirports = Environment.GetEnvironmentVariable("EVTEVIK_SNAPSHOT_AIRPORTS"); if (snapshotAirports!=null && !string.IsNullOrEmpty(existingAirports) && File.Exists(existingAirports)) File.Copy(existingAirports, Path.Combine(Path.GetDirectoryName(temp),"airports.json"), true);
            MainWindow mw = new MainWindow(new[]{product}, snapshotAirports, snapshotSettings); Window win = mw.Window;
            win.WindowStartupLocation=WindowStartupLocation.Manual; win.Left=-32000; win.Top=0; win.Width=w; win.Height=h; win.MinWidth=0; win.MinHeight=0; win.ShowInTaskbar=false; win.ShowActivated=false;
            // The timer starts after Loaded so the layout exists, and stops on its first tick so
            // it fires once. Capture writes the report before LayoutInfo is appended to it. Any
            // exception sets exit code 1, and Environment.Exit ends the process from the tick, so
            // the cleanup and return after app.Run are reached only if the application stops some
            // other way.
            int code = 0; win.Loaded += delegate {
                System.Windows.Threading.DispatcherTimer t = new System.Windows.Threading.DispatcherTimer { Interval=TimeSpan.FromSeconds(wait) };
                t.Tick += delegate { t.Stop(); try { if (!string.IsNullOrEmpty(presetId)) { mw.SnapshotPreset(presetId); win.UpdateLayout(); } Capture(win,png); File.AppendAllText(Path.ChangeExtension(png,".txt"),mw.LayoutInfo()+Environment.NewLine); } catch(Exception e){ Console.Error.WriteLine(e); code=1; } try { Directory.Delete(Path.GetDirectoryName(temp),true); } catch { } Environment.Exit(code); }; t.Start(); }; app.Run(win); try { Directory.Delete(Path.GetDirectoryName(temp),true); } catch { } return code;
        }
        /// <summary>
        /// Size is rounded up, so a width of 1279.2 gives 1280. The background is drawn first so
        /// transparent areas keep the window colour. An absolute viewbox with no stretch copies the
        /// content 1:1 at 96 DPI.
        /// </summary>
        private static void Capture(Window win,string png) {
            FrameworkElement content = (FrameworkElement)win.Content; content.UpdateLayout();
            int w=(int)Math.Ceiling(content.ActualWidth), h=(int)Math.Ceiling(content.ActualHeight);
            System.Windows.Media.DrawingVisual dv=new System.Windows.Media.DrawingVisual();
            using (System.Windows.Media.DrawingContext dc=dv.RenderOpen()) { dc.DrawRectangle(win.Background,null,new Rect(0,0,w,h)); System.Windows.Media.VisualBrush vb=new System.Windows.Media.VisualBrush(content){ViewboxUnits=System.Windows.Media.BrushMappingMode.Absolute,Viewbox=new Rect(0,0,w,h),Stretch=System.Windows.Media.Stretch.None,AlignmentX=System.Windows.Media.AlignmentX.Left,AlignmentY=System.Windows.Media.AlignmentY.Top}; dc.DrawRectangle(vb,null,new Rect(0,0,w,h)); }
            System.Windows.Media.Imaging.RenderTargetBitmap bmp=new System.Windows.Media.Imaging.RenderTargetBitmap(w,h,96,96,System.Windows.Media.PixelFormats.Pbgra32); bmp.Render(dv);
            System.Windows.Media.Imaging.PngBitmapEncoder enc=new System.Windows.Media.Imaging.PngBitmapEncoder(); enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp)); using(FileStream fs=File.Create(png)) enc.Save(fs);
            // The fixed-width y values make the ordinal sort follow vertical position, so the
            // report keeps the same order across runs.
            System.Text.StringBuilder report=new System.Text.StringBuilder(); report.AppendLine("size "+w+"x"+h); List<string> rows=new List<string>(); Walk(content,content,h,rows); rows.Sort(StringComparer.Ordinal); foreach(string r in rows) report.AppendLine(r);
            // Overwrites any earlier report; Run then appends to it.
            File.WriteAllText(Path.ChangeExtension(png,".txt"),report.ToString(),System.Text.Encoding.UTF8);
        }
        private static void Walk(System.Windows.DependencyObject node,FrameworkElement root,double ph,List<string> rows) {
            // A hidden or collapsed element skips its whole subtree.
            UIElement el=node as UIElement; if(el!=null && el.Visibility!=System.Windows.Visibility.Visible) return;
            System.Windows.Controls.TextBlock tb=node as System.Windows.Controls.TextBlock;
            if(tb!=null && !string.IsNullOrWhiteSpace(tb.Text) && tb.ActualHeight>0) {
                // Keeps only text whose top lies within 80 units of the bottom edge; with a height
                // of 820 that means y above 740.
                Point p=tb.TransformToAncestor(root).Transform(new Point(0,0)); if(p.Y>ph-80){
                    // The baseline is the top plus the font size times the family's baseline
                    // ratio.
                    double b=p.Y+tb.FontSize*tb.FontFamily.Baseline;
                    rows.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,"y={0,7:0.00} base={1,7:0.00} mid={2,7:0.00} h={3,5:0.0} x={4,7:0.0} size={5,4:0.#} font={6} text={7}",p.Y,b,p.Y+tb.ActualHeight/2,tb.ActualHeight,p.X,tb.FontSize,
                        tb.FontFamily.Source.Replace("pack://application:,,,/",""),
                        tb.Text.Replace("\n"," ")));
                }
            }
            int n=System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); for(int i=0;i<n;i++) Walk(System.Windows.Media.VisualTreeHelper.GetChild(node,i),root,ph,rows);
        }
    }
}
