// The start: does the host's part, as Paint.NET would, for the plug-in.
// Usage: example CANVAS.png [CLIPBOARD.png] [Name=Value ...], or example help: the dialog's help button.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FillFromClipboardEffect;
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Clipboard;
using PaintDotNet.Direct2D1;
using PaintDotNet.Effects;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;

static class Program
{
    static void Main(string[] args)
    {
        // The clipboard path is the first argument after the canvas that has no '=', so settings
        // and the path may come in any order. For example, "example a.png Zoom=2 b.png" gives
        // b.png. With no such argument the clipboard service holds null, and the effect sees an
        // empty clipboard.
        string clipboardPath = args.Skip(1).FirstOrDefault(a => !a.Contains("="));
        var effect = new FillFromClipboardEffectPlugin
        {
            Services = new ServiceProvider(new ShellService(), new ClipboardService(clipboardPath == null ? null : new BitmapSource(clipboardPath)))
        };

        Console.WriteLine($"Menu: {effect.SubMenuName} > {effect.Name} (icon {effect.Image.Width}x{effect.Image.Height})");
        var about = typeof(FillFromClipboardEffectPlugin).GetCustomAttribute<PluginSupportInfoAttribute>();
        Console.WriteLine($"About: {about.DisplayName} {about.Version}, author {about.Author}, {about.Copyright}, {about.WebsiteUri}");

        PropertyCollection props = effect.CreatePropertyCollection();
        foreach (string setting in args.Skip(1).Where(a => a.Contains("=")))
        {
            // The text is split at its first '=' only, so a value may itself contain '='.
            string[] nameValue = setting.Split(new[] { '=' }, 2);
            // The stub collection returns null for an unknown name, so a misspelt setting ends in
            // a NullReferenceException on the next line.
            Property property = props[nameValue[0]];
            // The type to parse into is taken from the property's default value.
            property.Value = Parse(property.DefaultValue, nameValue[1]);
        }

        ControlInfo configUI = effect.CreateConfigUI(props);
        PropertyCollection windowProps = effect.CreateConfigUIWindowProperties();
        Console.WriteLine($"Window: {windowProps[ControlInfoPropertyNames.WindowTitle].Value}" +
            $" (help {windowProps[ControlInfoPropertyNames.WindowHelpContentType].Value} {windowProps[ControlInfoPropertyNames.WindowHelpContent].Value})");
        foreach (PropertyControlInfo control in configUI.Controls)
        {
            Console.WriteLine($"Control {control.Property.Name}: display name \"{control.ControlProperties[ControlInfoPropertyNames.DisplayName]}\"," +
                $" description \"{control.ControlProperties[ControlInfoPropertyNames.Description]}\", value {control.Property.Value}");
            if (control.Property is StaticListChoiceProperty choice)
            {
                foreach (object value in choice.ValueChoices)
                {
                    Console.WriteLine($"  {value}: {control.ValueDisplayNames[value]}");
                }
            }
        }

        // This is checked after the dialog listing, so "help" still prints the controls. It comes
        // before the canvas is loaded, so "help" need not be a file. The private handler is called
        // as the host would on a help click, with no owner window.
        if (args[0] == "help")
        {
            typeof(FillFromClipboardEffectPlugin)
                .GetMethod("OnWindowHelpButtonClicked", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(IWin32Window), typeof(string) }, null)
                .Invoke(effect, new[] { null, windowProps[ControlInfoPropertyNames.WindowHelpContent].Value });
            return;
        }

        // The token and environment must both be set before Draw.
        effect.SetToken(new PropertyBasedEffectConfigToken(props));
        // Only the canvas size is read, and the selection is the whole canvas. The bitmap is
        // disposed before drawing.
        using (var canvas = new Bitmap(args[0]))
        {
            effect.Environment = new EffectEnvironment(canvas.Size, new Rectangle(Point.Empty, canvas.Size));
        }
        var deviceContext = new DeviceContext();
        effect.Draw(deviceContext);
        deviceContext.DrawCalls.ForEach(call => Console.WriteLine("Draw: " + call));
    }

    /// <summary>
    /// Vector values are written "x,y" in invariant culture, e.g. "0.5,-0.5". Enums are matched by
    /// member name, e.g. "Tiling". Any other value goes through Convert.ChangeType, e.g. "2" for a
    /// double or "true" for a bool.
    /// </summary>
    static object Parse(object defaultValue, string text)
    {
        if (defaultValue is Vector2Double)
        {
            double[] xy = text.Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            return new Vector2Double(xy[0], xy[1]);
        }
        return defaultValue is Enum ? Enum.Parse(defaultValue.GetType(), text) : Convert.ChangeType(text, defaultValue.GetType(), CultureInfo.InvariantCulture);
    }
}
