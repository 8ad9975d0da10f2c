/*
 * Builds the app's themed WPF pieces in code: text blocks, pill borders, buttons, checkboxes,
 * sliders, segmented choices, the search field, the theme switch, tooltips, version badges, the
 * logo and picture tiles. Every colour is read from Pal at the moment a piece or template is
 * built, and nothing here listens for a theme change, so anything already built keeps its old
 * colours until it is built again. The templates are built by FrameworkElementFactory or by
 * parsing XAML text, and each call returns a new template. Picture keeps a static cache of decoded
 * bitmaps that Thumb and other callers share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Xml;

namespace Evtevik
{
    /// <summary>Small style constructors shared by the controls.</summary>
    public static class Look
    {
        /// <summary>
        /// Passes the element's own ActualHeight through HalfHeightRadius.Instance to produce a
        /// corner radius, so the rounding follows the height whenever layout changes it; Pill and
        /// the pill-shaped templates all use this binding.
        /// </summary>
        public static Binding PillRadius()
        {
            return new Binding("ActualHeight")
            {
                RelativeSource = RelativeSource.Self,
                Converter = HalfHeightRadius.Instance,
            };
        }

        /// <summary>
        /// Returns the same border so the call can be chained inside an expression.
        /// </summary>
        public static Border Pill(this Border b) { b.SetBinding(Border.CornerRadiusProperty, PillRadius()); return b; }

        /// <summary>
        /// A null text becomes an empty string. Single-line text is trimmed with an ellipsis rather
        /// than wrapped, and the colour falls back to Pal.Ink1.
        /// </summary>
        public static TextBlock Text(string text, double size = 15, Brush brush = null, bool condensed = false)
        {
            return new TextBlock
            {
                Text = text ?? "",
                FontSize = size,
                Foreground = brush ?? Pal.Ink1,
                FontFamily = condensed ? Pal.Condensed : Pal.Sans,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// Builds on Text, then turns wrapping on and trimming off, because trimming is not wanted
        /// on text that can take as many lines as it needs.
        /// </summary>
        public static TextBlock Wrap(string text, double size = 15, Brush brush = null)
        {
            var t = Text(text, size, brush);
            t.TextWrapping = TextWrapping.Wrap;
            t.TextTrimming = TextTrimming.None;
            return t;
        }

        /// <summary>
        /// Glyphs are drawn with Pal.Icons, and the colour falls back to Pal.Ink2, which is one
        /// step quieter than the Ink1 used by Text.
        /// </summary>
        public static TextBlock Icon(string glyph, double size = 14, Brush brush = null)
        {
            return new TextBlock
            {
                Text = glyph,
                FontFamily = Pal.Icons,
                FontSize = size,
                Foreground = brush ?? Pal.Ink2,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// Themes every tooltip in the app from one place: surface fill,
        /// hairline edge, tokenised text, measure-driven width. Dark mode
        /// inverts the tooltip but never pools it into the navy ground.
        /// </summary>
        public static void ToolTips()
        {
            // The style goes into the application's resources, so with no running Application
            // there is nowhere to put it.
            var app = Application.Current;
            if (app == null) return;
            var fill = Pal.Dark ? Pal.Surface2 : Pal.Ink1;
            var ink = Pal.Dark ? Pal.Ink1 : Pal.Surface0;
            var edge = Pal.Dark ? Pal.Line2 : Pal.Ink1;
            // High contrast rests on the operator's own system colours.
            if (Pal.HighContrast)
            {
                fill = SystemColors.InfoBrush;
                ink = SystemColors.InfoTextBrush;
                edge = SystemColors.WindowTextBrush;
            }
            // The template replaces the default ToolTip chrome with a single bordered box. The 340
            // maximum width only limits the layout when the text inside is allowed to wrap.
            var shell = new FrameworkElementFactory(typeof(Border));
            shell.SetValue(Border.BackgroundProperty, fill);
            shell.SetValue(Border.BorderBrushProperty, edge);
            shell.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            shell.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            shell.SetValue(Border.PaddingProperty, new Thickness(9, 5, 9, 6));
            shell.SetValue(FrameworkElement.MaxWidthProperty, 340.0);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            shell.AppendChild(content);
            var template = new ControlTemplate(typeof(ToolTip)) { VisualTree = shell };
            // A string placed in a ToolTip is shown through a TextBlock that the ContentPresenter
            // creates. This implicit style in the tooltip's resources makes those TextBlocks wrap
            // at the 340 limit instead of running off in one line.
            var wrap = new Style(typeof(TextBlock));
            wrap.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            var style = new Style(typeof(ToolTip));
            style.Resources.Add(typeof(TextBlock), wrap);
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            style.Setters.Add(new Setter(Control.ForegroundProperty, ink));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, Pal.Sans));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
            style.Setters.Add(new Setter(ToolTip.HasDropShadowProperty, false));
            style.Setters.Add(new Setter(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display));
            style.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));
            // Stored under the ToolTip type key, so it becomes the implicit style for every
            // tooltip in the app. Calling the method again after a theme change replaces the
            // stored style.
            app.Resources[typeof(ToolTip)] = style;
        }

        public static Border Card(UIElement child, double radius = 14)
        {
            return new Border
            {
                Background = Pal.Surface0,
                BorderBrush = Pal.Line1,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(radius),
                Padding = new Thickness(18, 14, 18, 14),
                Child = child,
            };
        }

        /// <summary>
        /// Centred vertically so it lines up with text when it sits in a Row.
        /// </summary>
        public static Ellipse Dot(Brush fill, double size = 8)
        {
            return new Ellipse { Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center };
        }

        public static StackPanel Row(params UIElement[] items)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Null items are skipped, so a caller can pass an optional element in place without a
            // branch.
            foreach (var i in items) if (i != null) p.Children.Add(i);
            return p;
        }

        public static Border Version(string year, bool small = false, bool large = false)
        {
            // Small badges show only the text from index 2 on, so "2024" becomes "24"; the other
            // sizes show the full year after a prefix. Font size is 17 when large, otherwise 11
            // when small and 13 for the default. When both flags are set, small wins for the text
            // and padding but large wins for the font size.
            var t = Text(small ? year.Substring(2) : "MSFS " + year, large ? 17 : small ? 11 : 13, Pal.SimColor(year), true);
            var host = new Border
            {
                Background = Pal.SimFill(year),
                BorderBrush = Pal.SimColor(year),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(small ? 4 : (large ? 12 : 8), 0, small ? 4 : (large ? 12 : 8), 0),
                Height = small ? 18 : (large ? 28 : 22),
                Margin = new Thickness(small ? 4 : 0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = t,
                ToolTip = "Microsoft Flight Simulator " + year,
            };
            // Small badges keep their fixed 4-pixel corners and their 4-pixel left margin; the
            // other sizes become fully rounded pills.
            return small ? host : Pill(host);
        }

        /// <summary>
        /// When no border brush is given, the border takes the background brush. The 1-pixel edge
        /// then blends in, and the badge stays the same size whether or not a border brush was
        /// passed.
        /// </summary>
        public static Border Tag(string text, Brush fg, Brush bg, Brush border = null)
        {
            return Pill(new Border
            {
                Background = bg,
                BorderBrush = border ?? bg,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 8, 0),
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Child = Text(text, 12, fg, true),
            });
        }

        /// <summary>The shared oval drawing: a centred label with a clear focus halo.</summary>
        static ControlTemplate PillTemplate()
        {
            // The name "Pill" lets the focus trigger below target this border directly. The
            // template binds background, border and padding to the button, so per-button values
            // set by the caller flow through.
            var root = new FrameworkElementFactory(typeof(Border));
            root.Name = "Pill";
            root.SetBinding(Border.CornerRadiusProperty, PillRadius());
            root.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            root.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            root.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
            root.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            var face = new FrameworkElementFactory(typeof(ContentPresenter));
            face.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            face.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(face);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
            // Triggers that name "Pill" as their target override the template bindings on that
            // border while they are active. When keyboard focus leaves, the bound button brush and
            // thickness return.
            var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            template.Triggers.Add(off);
            var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Pal.Focus, "Pill"));
            focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Pill"));
            template.Triggers.Add(focus);
            return template;
        }

        /// <summary>
        /// Kind "primary" gives a filled button with the OnPrimary label colour. Kind "ghost", the
        /// default, gives a transparent button with a 1-pixel Line2 edge. Any other string gives a
        /// transparent button with no edge. A string content is wrapped in a themed TextBlock; any
        /// other content is used as it is.
        /// </summary>
        public static Button Button(object content, Action click, string kind = "ghost", bool small = false)
        {
            var text = content as string;
            var b = new Button
            {
                // Themed buttons keep their oval drawing and centred label
                // even when a caller puts an icon plus label in this lane.
                Content = text != null ? Text(text, small ? 13 : 15, kind == "primary" ? Pal.OnPrimary : Pal.Ink1) : content,
                Template = PillTemplate(),
                Height = small ? 32 : 40,
                Margin = new Thickness(0),
                Padding = new Thickness(small ? 14 : 18, 0, small ? 14 : 18, 0),
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Brush bg = kind == "primary" ? Pal.Primary : Brushes.Transparent;
            Brush hover = kind == "primary" ? Pal.PrimaryHover : Pal.Surface2;
            b.Background = bg;
            b.BorderBrush = kind == "ghost" ? Pal.Line2 : bg;
            b.BorderThickness = new Thickness(kind == "ghost" ? 1 : 0);
            // Hover sets the button's local Background, which the template shows through its
            // binding. Leaving restores the brush captured at creation, so a Background set later
            // by a caller is lost after the first hover.
            b.MouseEnter += delegate { b.Background = hover; };
            b.MouseLeave += delegate { b.Background = bg; };
            b.Click += delegate { if (click != null) click(); };
            // A screen-reader name is only set for string content. For element content, the caller
            // has to name the button.
            if (text != null) AutomationProperties.SetName(b, text);
            return b;
        }

        /// <summary>The rounded square checkbox with a soft focus halo.</summary>
        static ControlTemplate CheckTemplate()
        {
            // The 18 by 18 box is named "Box" and the mark is named "Mark", so the triggers can
            // reach into the template. The mark starts collapsed and is only shown while the box
            // is checked.
            var root = new FrameworkElementFactory(typeof(Border));
            root.Name = "Box";
            root.SetValue(FrameworkElement.WidthProperty, 18.0);
            root.SetValue(FrameworkElement.HeightProperty, 18.0);
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            root.SetValue(Border.BackgroundProperty, Pal.Surface1);
            root.SetValue(Border.BorderBrushProperty, Pal.Line2);
            root.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
            var mark = new FrameworkElementFactory(typeof(TextBlock));
            mark.Name = "Mark";
            mark.SetValue(TextBlock.TextProperty, "\uE73E");
            mark.SetValue(TextBlock.FontFamilyProperty, Pal.Icons);
            mark.SetValue(TextBlock.FontSizeProperty, 11.0);
            mark.SetValue(TextBlock.ForegroundProperty, Pal.OnPrimary);
            mark.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            mark.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            mark.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            root.AppendChild(mark);
            var template = new ControlTemplate(typeof(CheckBox)) { VisualTree = root };
            // Trigger order matters: when two active triggers set the same property, the later one
            // wins. A checked box under the mouse keeps its Primary edge because "on" comes after
            // "over", and a focused box shows the Focus edge because "focus" comes after "on".
            var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(Border.BorderBrushProperty, Pal.Focus, "Box"));
            template.Triggers.Add(over);
            var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(Border.BackgroundProperty, Pal.Primary, "Box"));
            on.Setters.Add(new Setter(Border.BorderBrushProperty, Pal.Primary, "Box"));
            on.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Mark"));
            template.Triggers.Add(on);
            var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Pal.Focus, "Box"));
            focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Box"));
            template.Triggers.Add(focus);
            var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            template.Triggers.Add(off);
            return template;
        }

        /// <summary>
        /// FocusVisualStyle is cleared because the template draws its own focus state through the
        /// keyboard-focus trigger.
        /// </summary>
        public static CheckBox Check(bool isChecked, bool enabled)
        {
            return new CheckBox
            {
                Template = CheckTemplate(),
                IsChecked = isChecked,
                IsEnabled = enabled,
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
            };
        }

        /// <summary>
        /// Turns a brush into a colour string that can go into XAML text. A brush that is not a
        /// SolidColorBrush becomes a fixed fallback colour.
        /// </summary>
        static string Hex(Brush b)
        {
            var s = b as SolidColorBrush;
            return s == null ? "#FF808080" : s.Color.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The themed slider: a thin rail in the page-margin tone, a filled
        /// portion in the single primary accent, and a round thumb ringed in
        /// the card surface. Keyboard arrows, Home and End keep working.
        /// </summary>
        public static void StyleSlider(Slider s)
        {
            // The rail is inset 9 pixels on each side, which is half the 18-pixel thumb, so the
            // rail runs from the thumb's centre at one end to its centre at the other. The
            // decrease RepeatButton draws the filled part, and its -9 right margin stretches the
            // fill under the thumb to its centre. Both repeat buttons cannot take focus, so
            // keyboard focus stays on the Slider itself.
            string xaml =
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Slider\">" +
                "<Grid Background=\"Transparent\" MinHeight=\"24\">" +
                "<Border Height=\"6\" CornerRadius=\"3\" Background=\"RAIL\" VerticalAlignment=\"Center\" Margin=\"9,0\"/>" +
                "<Track x:Name=\"PART_Track\">" +
                "<Track.DecreaseRepeatButton>" +
                "<RepeatButton Command=\"Slider.DecreaseLarge\" Focusable=\"False\" IsTabStop=\"False\">" +
                "<RepeatButton.Template><ControlTemplate TargetType=\"RepeatButton\"><Grid Background=\"Transparent\">" +
                "<Border Height=\"6\" CornerRadius=\"3,0,0,3\" Background=\"FILL\" VerticalAlignment=\"Center\" Margin=\"9,0,-9,0\"/>" +
                "</Grid></ControlTemplate></RepeatButton.Template></RepeatButton>" +
                "</Track.DecreaseRepeatButton>" +
                "<Track.IncreaseRepeatButton>" +
                "<RepeatButton Command=\"Slider.IncreaseLarge\" Focusable=\"False\" IsTabStop=\"False\">" +
                "<RepeatButton.Template><ControlTemplate TargetType=\"RepeatButton\"><Grid Background=\"Transparent\"/></ControlTemplate></RepeatButton.Template></RepeatButton>" +
                "</Track.IncreaseRepeatButton>" +
                "<Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType=\"Thumb\">" +
                "<Ellipse Width=\"18\" Height=\"18\" Fill=\"FILL\" Stroke=\"RING\" StrokeThickness=\"3\"/>" +
                "</ControlTemplate></Thumb.Template></Thumb></Track.Thumb>" +
                "</Track></Grid>" +
                "<ControlTemplate.Triggers><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger></ControlTemplate.Triggers>" +
                "</ControlTemplate>";
            // RAIL, FILL and RING are upper-case tokens that appear nowhere else in the markup,
            // and Replace matches case exactly, so only the placeholders change. FILL appears
            // twice and both copies get the primary colour.
            xaml = xaml.Replace("RAIL", Hex(Pal.Line2)).Replace("FILL", Hex(Pal.Primary)).Replace("RING", Hex(Pal.Surface0));
            // Each call parses a new template with the current colours written in, so a slider
            // built before a theme change keeps its old colours until this method runs again on
            // it.
            s.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            s.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The shell's themed switch: a soft pill holding a sun and a
        /// moon, with the toggle disc gliding between them. One click anywhere
        /// on it switches the theme.
        /// </summary>
        public static Button ThemeSwitch(bool dark, Action toggle)
        {
            // The track is 48 wide with a 1-pixel border on each side, leaving 46 inside. The
            // 20-pixel disc starts 2 pixels in, so it spans 2 to 22. Moving it by 22 places it at
            // 24 to 44, which leaves the same 2-pixel gap on the right.
            const double run = 22;
            var disc = new Ellipse
            {
                Width = 20,
                Height = 20,
                Fill = Pal.Primary,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0),
                RenderTransform = new TranslateTransform(dark ? run : 0, 0),
            };
            // The icon under the disc takes the OnPrimary colour so it stands out on the Primary
            // fill; the other icon stays Ink2.
            var sun = Icon("\uE706", 12, dark ? Pal.Ink2 : Pal.OnPrimary);
            var moon = Icon("\uE708", 11, dark ? Pal.OnPrimary : Pal.Ink2);
            sun.HorizontalAlignment = HorizontalAlignment.Center;
            moon.HorizontalAlignment = HorizontalAlignment.Center;
            // With the icons left out of hit testing, clicks pass through to the button.
            sun.IsHitTestVisible = false;
            moon.IsHitTestVisible = false;
            // After the 2-pixel margins, the two equal columns are 21 pixels each, so each icon is
            // centred roughly where the disc sits at that end.
            var holes = new Grid { Margin = new Thickness(2, 0, 2, 0) };
            holes.ColumnDefinitions.Add(new ColumnDefinition());
            holes.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(moon, 1);
            holes.Children.Add(sun);
            holes.Children.Add(moon);
            var stack = new Grid();
            stack.Children.Add(disc);
            stack.Children.Add(holes);
            var track = Pill(new Border
            {
                Width = 48,
                Height = 26,
                Background = Pal.Surface2,
                BorderBrush = Pal.Line2,
                BorderThickness = new Thickness(1),
                Child = stack,
            });
            // A bare ContentPresenter template removes the standard button chrome, leaving only
            // the track to draw.
            var template = new ControlTemplate(typeof(Button));
            template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
            var b = new Button
            {
                Template = template,
                Content = track,
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = dark ? "Switch to light mode" : "Switch to dark mode",
            };
            AutomationProperties.SetName(b, dark ? "Switch to light mode" : "Switch to dark mode");
            // Lets the switch take clicks when it is placed in the caption area of a window that
            // uses WindowChrome.
            WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            b.MouseEnter += delegate { track.BorderBrush = Pal.Focus; };
            // When the mouse leaves, the focus border stays if the switch still has keyboard
            // focus, so a keyboard user does not lose the highlight.
            b.MouseLeave += delegate { track.BorderBrush = b.IsKeyboardFocused ? Pal.Focus : Pal.Line2; };
            b.GotKeyboardFocus += delegate { track.BorderBrush = Pal.Focus; };
            b.LostKeyboardFocus += delegate { track.BorderBrush = Pal.Line2; };
            // The disc position and icon colours are fixed from the dark argument when the switch
            // is built. A click only calls toggle, so the switch shows the new state only if it is
            // built again.
            b.Click += delegate { if (toggle != null) toggle(); };
            return b;
        }

        /// <summary>A secondary-hierarchy icon and label pair.</summary>
        public static StackPanel IconLabel(string glyph, string text, Brush brush, double size = 13)
        {
            // The icon is drawn one point smaller than the label so the glyph and the text look
            // the same height.
            var icon = Icon(glyph, size - 1, brush);
            icon.Margin = new Thickness(0, 0, 7, 0);
            return Row(icon, Text(text, size, brush));
        }

        static ControlTemplate SegmentTemplate()
        {
            // The border brush is always Focus, but the thickness is 0 until keyboard focus raises
            // it to 2. The halo therefore appears without the layout changing size.
            var root = new FrameworkElementFactory(typeof(Border));
            root.Name = "Seg";
            root.SetBinding(Border.CornerRadiusProperty, PillRadius());
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(Border.BorderThicknessProperty, new Thickness(0));
            root.SetValue(Border.BorderBrushProperty, Pal.Focus);
            root.SetValue(Border.PaddingProperty, new Thickness(10, 0, 10, 0));
            var face = new FrameworkElementFactory(typeof(ContentPresenter));
            face.Name = "Label";
            face.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            face.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            face.SetValue(TextElement.ForegroundProperty, Pal.Ink1);
            root.AppendChild(face);
            var template = new ControlTemplate(typeof(RadioButton)) { VisualTree = root };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, Pal.Selected, "Seg"));
            template.Triggers.Add(hover);
            // Checked comes after hover, so a selected option keeps the Primary fill under the
            // mouse. The Label foreground setter only reaches content that inherits its colour.
            var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(Border.BackgroundProperty, Pal.Primary, "Seg"));
            on.Setters.Add(new Setter(TextElement.ForegroundProperty, Pal.OnPrimary, "Label"));
            template.Triggers.Add(on);
            var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Seg"));
            template.Triggers.Add(focus);
            var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            template.Triggers.Add(off);
            return template;
        }

        /// <summary>The seamless pill control: one surface holding every option, the choice set apart by its halo.</summary>
        public static Border Segmented(string group, IList<OptionChoice> choices, string selected, bool enabled, Action<string> choose)
        {
            // Math.Max keeps at least one column, so an empty list still gives a valid single-row
            // grid.
            var row = new UniformGrid { Rows = 1, Columns = Math.Max(1, choices.Count) };
            foreach (var choice in choices)
            {
                // The label's Foreground is set locally, which blocks the colour the template
                // trigger passes down. That is why the Checked and Unchecked handlers below
                // recolour the label themselves.
                var label = new TextBlock
                {
                    Text = choice.Name,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = choice.Name,
                    Foreground = choice.Id == selected ? Pal.OnPrimary : Pal.Ink1,
                };
                // All options share the GroupName, so checking one unchecks the others. Two
                // Segmented controls in the same window that use the same group name would clear
                // each other's choices.
                var option = new RadioButton
                {
                    GroupName = group,
                    Template = SegmentTemplate(),
                    FontFamily = Pal.Sans,
                    FontSize = 14,
                    Height = 34,
                    IsChecked = choice.Id == selected,
                    IsEnabled = enabled,
                    Cursor = Cursors.Hand,
                    FocusVisualStyle = null,
                    Tag = group + "|" + choice.Id,
                    Content = label,
                };
                AutomationProperties.SetName(option, choice.Name);
                option.Unchecked += delegate { label.Foreground = Pal.Ink1; };
                // IsChecked is set in the initializer before this handler is attached, so building
                // the control never calls choose for the option that starts selected; only later
                // changes do.
                option.Checked += delegate { label.Foreground = Pal.OnPrimary; choose(choice.Id); };
                row.Children.Add(option);
            }
            return Pill(new Border { Background = Pal.Surface2, Padding = new Thickness(3), Child = row });
        }

        /// <summary>Placeholder-backed search field; the hint clears the moment anything is typed.</summary>
        public static TextBox Search(out Border box, out TextBlock placeholder)
        {
            // The TextBox has no border or background of its own; the surrounding pill border
            // draws the field.
            var input = new TextBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Pal.Ink1,
                CaretBrush = Pal.Ink1,
                FontFamily = Pal.Sans,
                FontSize = 14,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
            };
            AutomationProperties.SetName(input, "Search airports");
            // The hint sits in the same grid cell as the input but is added first, so the input
            // draws on top of it. Because the hint ignores hit testing, clicks on it reach the
            // TextBox. Nothing here shows or hides the hint; the caller gets it through
            // placeholder to do that.
            var hint = Text("Search airports", 14, Pal.Ink2);
            hint.IsHitTestVisible = false;
            placeholder = hint;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var glyph = Icon("\uE721", 13);
            glyph.Margin = new Thickness(0, 0, 10, 0);
            grid.Children.Add(glyph);
            Grid.SetColumn(input, 1);
            Grid.SetColumn(hint, 1);
            grid.Children.Add(hint);
            grid.Children.Add(input);
            // The shortcut badge is only a label; no key binding is attached here.
            var kbd = new Border
            {
                BorderBrush = Pal.Line2,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 0, 5, 0),
                Height = 20,
                Child = Text("Ctrl F", 11, Pal.Ink2),
            };
            Grid.SetColumn(kbd, 2);
            grid.Children.Add(kbd);
            box = Pill(new Border
            {
                Background = Pal.Surface1,
                BorderBrush = Pal.Line2,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 0, 10, 0),
                Height = 40,
                Child = grid,
            });
            return input;
        }

        /// <summary>
        /// Holds decoded pictures keyed by resource name and decode width, matched without regard
        /// to case. Only successful loads are stored, so a missing picture is looked up again on
        /// every call.
        /// </summary>
        static readonly Dictionary<string, BitmapImage> images = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The wordmark drawn from the embedded SVG: its paths in the letter brush, its rounded squares in the brand colours.</summary>
        public static DrawingImage Logo(Brush letters)
        {
            // With a null XmlResolver, loading the SVG never fetches external DTDs or entities.
            var doc = new XmlDocument { XmlResolver = null };
            using (var shape = Assembly.GetExecutingAssembly().GetManifestResourceStream("Evtevik-logo.svg"))
            {
                doc.Load(shape);
            }
            var group = new DrawingGroup();
            // Every path's "d" data is parsed as a WPF path geometry and filled with the caller's
            // brush. Other SVG attributes, such as transforms, are not applied.
            foreach (XmlElement path in doc.GetElementsByTagName("path"))
            {
                var geo = Geometry.Parse(path.GetAttribute("d"));
                geo.Freeze();
                group.Children.Add(new GeometryDrawing(letters, null, geo));
            }
            foreach (XmlElement node in doc.GetElementsByTagName("rect"))
            {
                // A missing attribute counts as 0, so a rect without rx or ry gets square corners.
                // Numbers are read with the invariant culture to match SVG's decimal point.
                Func<string, double> num = k => node.HasAttribute(k) ? double.Parse(node.GetAttribute(k), CultureInfo.InvariantCulture) : 0;
                var cls = node.GetAttribute("class");
                Brush fill = cls == "cls-3" ? Pal.BrandNavy : cls == "cls-2" ? Pal.BrandSky : Pal.BrandBlue;
                // In dark mode, rects of class cls-3 switch from BrandNavy to BrandBlue.
                if (Pal.Dark && cls == "cls-3") fill = Pal.BrandBlue;
                group.Children.Add(new GeometryDrawing(fill, null, new RectangleGeometry(new Rect(num("x"), num("y"), num("width"), num("height")), num("rx"), num("ry"))));
            }
            // Freezing makes the drawing read-only, so it can be shared and drawn without change
            // tracking.
            group.Freeze();
            return new DrawingImage(group);
        }

        /// <summary>A scene image from the assembly resources, falling back to a base64 copy, and decoded once per size.</summary>
        public static BitmapImage Picture(string resource, string base64 = null, int decodeWidth = 1600)
        {
            // Each decode width is cached separately, so the same resource at 240 and 480 pixels
            // gives two entries.
            var key = resource + "|" + decodeWidth;
            BitmapImage cached;
            if (images.TryGetValue(key, out cached)) return cached;
            try
            {
                byte[] buffer = null;
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream != null)
                    {
                        using (var memory = new System.IO.MemoryStream())
                        {
                            stream.CopyTo(memory);
                            buffer = memory.ToArray();
                        }
                    }
                }
                // When the resource is not embedded, a folder named by the EVTEVIK_SNAPSHOT_ART
                // environment variable is tried next. Only the file name part of the resource name
                // is used there, and the base64 copy comes last.
                var snapshots = Environment.GetEnvironmentVariable("EVTEVIK_SNAPSHOT_ART");
                if (buffer == null && !string.IsNullOrEmpty(snapshots) && System.IO.File.Exists(System.IO.Path.Combine(snapshots, System.IO.Path.GetFileName(resource))))
                {
                    buffer = System.IO.File.ReadAllBytes(System.IO.Path.Combine(snapshots, System.IO.Path.GetFileName(resource)));
                }
                if (buffer == null && !string.IsNullOrEmpty(base64)) buffer = Convert.FromBase64String(base64);
                if (buffer == null) return null;
                var image = new BitmapImage();
                using (var stream = new System.IO.MemoryStream(buffer))
                {
                    // OnLoad decodes the whole stream during EndInit, which is why the
                    // MemoryStream can be disposed right after. DecodePixelWidth scales the image
                    // down as it decodes, so large sources do not keep their full size in memory.
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = decodeWidth;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                // The frozen image is read-only, so one cached instance can be handed to many
                // callers.
                image.Freeze();
                images[key] = image;
                return image;
            }
            catch { return null; }
        }

        /// <summary>Clips an element's content to a rounded square as it resizes.</summary>
        public static void Round(FrameworkElement e, double radius)
        {
            // The clip is rebuilt on every size change so the corners follow the element. Until
            // the first layout pass there is no clip.
            e.SizeChanged += delegate
            {
                e.Clip = new RectangleGeometry(new Rect(0, 0, e.ActualWidth, e.ActualHeight), radius, radius);
            };
        }

        /// <summary>A thumbnail tile: the real photograph when bundled, else an airport-code placeholder.</summary>
        public static FrameworkElement Thumb(string icao, string fallbackBase64, double w, double h, double radius)
        {
            // The gradient stays as the background in both cases and shows behind the photo or the
            // code text.
            var tile = new Grid
            {
                Width = w,
                Height = h,
                Background = new LinearGradientBrush(((SolidColorBrush)Pal.BrandBlue).Color, ((SolidColorBrush)Pal.BrandNavy).Color, 45),
            };
            // The small thumbnail is tried first at 240 pixels. Failing that, the larger picture
            // is tried at 480 pixels, and only that attempt falls back to the base64 copy.
            var photo = Picture("art/" + icao + "-thumb.jpg", null, 240) ?? Picture("art/" + icao + "-hero.jpg", fallbackBase64, 480);
            if (photo != null)
                tile.Children.Add(new Image { Source = photo, Stretch = Stretch.UniformToFill });
            else
            {
                // The code text is scaled to 28% of the tile height, but never below 10: a
                // 60-pixel tile gives 16.8, and a 30-pixel tile gives 8.4, which is raised to 10.
                var mark = Text(icao, Math.Max(10, h * 0.28), Pal.OnBrand, true);
                mark.HorizontalAlignment = HorizontalAlignment.Center;
                tile.Children.Add(mark);
            }
            Round(tile, radius);
            return tile;
        }
    }
}
