/*
 * Unit tests drive the plug-in as the host would, against the stubbed host API. Each drawing test
 * builds the effect with a shell service and a clipboard service, fills its property collection,
 * sets the token and then the environment, draws into a recording device context, and checks the
 * recorded calls. The stub context makes no pixels, so placement, tiling and sampling are checked
 * through each call's transform, clip, edge modes and interpolation mode. Other tests read the
 * about attribute, the menu entry, the dialog's controls and window properties, and the embedded
 * help resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Reflection;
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
using Xunit;
using static FillFromClipboardEffect.FillFromClipboardEffectPlugin;

public class FillFromClipboardTests
{
    /// <summary>
    /// Stands for a clipboard bitmap of fixed size 40x20 with no pixels. The stub context reads
    /// only the size when it makes a device image, so nothing more is needed here.
    /// </summary>
    sealed class ClipboardImage : IBitmapSource
    {
        public Size Size => new Size(40, 20);
    }

    /// <summary>
    /// With no argument the clipboard service holds null, which the effect meets as an empty
    /// clipboard.
    /// </summary>
    static FillFromClipboardEffectPlugin NewEffect(IBitmapSource clipboard = null) =>
        new FillFromClipboardEffectPlugin { Services = new ServiceProvider(new ShellService(), new ClipboardService(clipboard)) };

    /// <summary>
    /// Sets every property the drawing reads, then the token, then an environment on a 200x100
    /// canvas with the given selection. This is the same order the start program uses. Returns the
    /// calls the stub context recorded.
    /// </summary>
    static List<DrawCall> Draw(IBitmapSource clipboard, Rectangle selection, Vector2Double placement, double zoom, tilingOptions tiling, bool nearestNeighbor = false)
    {
        var effect = NewEffect(clipboard);
        PropertyCollection props = effect.CreatePropertyCollection();
        props[PropertyNames.Placement].Value = placement;
        props[PropertyNames.Zoom].Value = zoom;
        props[PropertyNames.Tiling].Value = tiling;
        props[PropertyNames.NearestNeighbor].Value = nearestNeighbor;
        effect.SetToken(new PropertyBasedEffectConfigToken(props));
        effect.Environment = new EffectEnvironment(new Size(200, 100), selection);
        var deviceContext = new DeviceContext();
        effect.Draw(deviceContext);
        return deviceContext.DrawCalls;
    }

    [Fact]
    public void AboutInfoIsReadFromTheAssemblyAttributes()
    {
        var about = typeof(FillFromClipboardEffectPlugin).GetCustomAttribute<PluginSupportInfoAttribute>();

        Assert.Equal("From Clipboard", about.DisplayName);
        Assert.Equal("ElvoZa", about.Author);
        Assert.Equal("Copyright © ElvoZa", about.Copyright);
        Assert.Equal(new Version(6, 0, 0, 0), about.Version);
        Assert.Equal("https://elvoza.com/pdn", about.WebsiteUri.AbsoluteUri);
    }

    [Fact]
    public void MenuEntryIsFillFromClipboardWithItsIcon()
    {
        var effect = NewEffect();

        Assert.Equal("Fill > From Clipboard", effect.SubMenuName + " > " + effect.Name);
        Assert.Equal(new System.Drawing.Size(16, 16), effect.Image.Size);
    }

    [Fact]
    public void DialogShowsTheControlsTheTilingNamesTheTitleAndTheHelp()
    {
        var effect = NewEffect();
        PropertyCollection props = effect.CreatePropertyCollection();
        ControlInfo configUI = effect.CreateConfigUI(props);
        PropertyCollection window = effect.CreateConfigUIWindowProperties();

        // The stub ControlInfo makes one control per property, in collection order, so this checks
        // the order of the plug-in's property collection.
        Assert.Equal(new[] { "Placement", "Zoom", "NearestNeighbor", "Tiling" }, configUI.Controls.Select(c => c.Property.Name));
        Assert.Equal(tilingOptions.None, props[PropertyNames.Tiling].Value);
        var tiling = configUI.FindControlForPropertyName(PropertyNames.Tiling);
        Assert.Equal(
            new[] { "No Tiling - One copy only", "Tiling - No Mirroring", "Tiling with Horizontal Mirror", "Tiling with Vertical Mirror", "Tiling and Mirror Both Directions" },
            ((StaticListChoiceProperty)tiling.Property).ValueChoices.Select(v => tiling.ValueDisplayNames[v]));
        Assert.Equal("ElvoZa's Fill From Clipboard v6.0", window[ControlInfoPropertyNames.WindowTitle].Value);
        Assert.Equal(WindowHelpContentType.CustomViaCallback, window[ControlInfoPropertyNames.WindowHelpContentType].Value);
    }

    [Fact]
    public void DrawingPutsTheZoomedMirroredClipboardImageOverTheSourceInsideTheSelection()
    {
        var calls = Draw(new ClipboardImage(), new Rectangle(0, 0, 200, 100), new Vector2Double(0.5, -0.5), 2, tilingOptions.BothMirror, true);

        Assert.Equal(2, calls.Count);
        Assert.Equal("source 200x100", calls[0].Image.ToString());
        // The source is drawn first and with no clip, so outside the selection the canvas stays as
        // it was.
        Assert.Null(calls[0].Clip);
        var border = Assert.IsType<BorderEffect>(calls[1].Image);
        Assert.Equal((BorderEdgeMode.Mirror, BorderEdgeMode.Mirror), (border.EdgeModeX, border.EdgeModeY));
        // The 40x20 image zoomed by 2 is 80x40. Placement (0.5,-0.5) moves its centre from the
        // selection centre (100,50) by that fraction of the half-size (100,50), to (150,25). Its
        // top-left therefore lands at (110,5).
        Assert.Equal(Matrix3x2.CreateScale(2) * Matrix3x2.CreateTranslation(110, 5), calls[1].Transform);
        Assert.Equal(new Rectangle(0, 0, 200, 100), calls[1].Clip);
        Assert.Equal(InterpolationMode.NearestNeighbor, calls[1].InterpolationMode);
    }

    [Fact]
    public void PlacementSpansTheSelectionBoundsAndZoomScalesAboutTheImageCentre()
    {
        var call = Draw(new ClipboardImage(), new Rectangle(10, 20, 100, 50), new Vector2Double(-1, 1), 0.5, tilingOptions.None)[1];

        // Selection centre (60,45) plus (-1,1) times half-size (50,25) gives centre (10,70). The
        // image zoomed by 0.5 is 20x10, so its top-left is (0,65). Placement -1 and 1 thus reach
        // the selection's edges.
        Assert.Equal(Matrix3x2.CreateScale(0.5f) * Matrix3x2.CreateTranslation(0, 65), call.Transform);
        Assert.Equal(new Rectangle(10, 20, 100, 50), call.Clip);
        Assert.Equal(InterpolationMode.Linear, call.InterpolationMode);
    }

    [Theory]
    [InlineData(tilingOptions.None, null)]
    [InlineData(tilingOptions.Tiling, "Wrap Wrap")]
    [InlineData(tilingOptions.HorizontalMirror, "Mirror Wrap")]
    [InlineData(tilingOptions.VirticalMirror, "Wrap Mirror")]
    public void EachTilingOptionPicksItsEdgeModes(tilingOptions tiling, string edgeModes)
    {
        var image = Draw(new ClipboardImage(), new Rectangle(0, 0, 200, 100), new Vector2Double(0, 0), 1, tiling)[1].Image;

        // Without tiling the drawn image is not a border effect, so the expected edge modes are
        // null.
        Assert.Equal(edgeModes, image is BorderEffect border ? border.EdgeModeX + " " + border.EdgeModeY : null);
    }

    [Fact]
    public void AnEmptyClipboardLeavesTheCanvasAsItIs()
    {
        var calls = Draw(null, new Rectangle(0, 0, 200, 100), new Vector2Double(0, 0), 1, tilingOptions.Tiling);

        // With a null clipboard bitmap the effect records only the source draw.
        Assert.Equal("source 200x100", Assert.Single(calls).Image.ToString());
    }

    [Fact]
    public void HelpNamedByTheWindowDecodesToRtfWithTheLinkAndTheWindowTextsFallBack()
    {
        // The help content named by the window is the name of an embedded resource, and
        // DecompressString turns that resource's text into RTF.
        var name = (string)NewEffect().CreateConfigUIWindowProperties()[ControlInfoPropertyNames.WindowHelpContent].Value;
        using (var reader = new StreamReader(typeof(FillFromClipboardEffectPlugin).Assembly.GetManifestResourceStream(name)))
        {
            string rtf = DecompressString(reader.ReadToEnd());
            Assert.StartsWith(@"{\rtf1", rtf);
            Assert.EndsWith("https://ElvoZa.com/pdn}", rtf);
        }
        // LoadLocalizedString is private and static, so the test reaches it by reflection. The
        // assertion expects the same text as the last argument passed.
        var loadLocalizedString = typeof(FillFromClipboardEffectPlugin).GetMethod("LoadLocalizedString", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal("Help", loadLocalizedString.Invoke(null, new object[] { "user32.dll", 808u, "Help" }));
    }
}
