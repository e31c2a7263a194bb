using System;
using System.Linq;
using System.Reflection;
using FillFromClipboardEffect;
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Clipboard;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using Xunit;
using static FillFromClipboardEffect.FillFromClipboardEffectPlugin;

public class FillFromClipboardTests
{
    static FillFromClipboardEffectPlugin NewEffect() =>
        new FillFromClipboardEffectPlugin { Services = new ServiceProvider(new ShellService(), new ClipboardService(null)) };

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

        Assert.Equal(new[] { "Placement", "Zoom", "NearestNeighbor", "Tiling" }, configUI.Controls.Select(c => c.Property.Name));
        Assert.Equal(1.0, props[PropertyNames.Zoom].Value);
        Assert.Equal(tilingOptions.None, props[PropertyNames.Tiling].Value);
        Assert.IsType<ImageResource>(configUI.FindControlForPropertyName(PropertyNames.Placement).ControlProperties[ControlInfoPropertyNames.StaticImageUnderlay]);
        Assert.Equal("Nearest neighbor sampling", configUI.FindControlForPropertyName(PropertyNames.NearestNeighbor).ControlProperties[ControlInfoPropertyNames.Description]);
        var tiling = configUI.FindControlForPropertyName(PropertyNames.Tiling);
        Assert.Equal(
            new[] { "No Tiling - One copy only", "Tiling - No Mirroring", "Tiling with Horizontal Mirror", "Tiling with Vertical Mirror", "Tiling and Mirror Both Directions" },
            ((StaticListChoiceProperty)tiling.Property).ValueChoices.Select(v => tiling.ValueDisplayNames[v]));
        Assert.Equal("ElvoZa's Fill From Clipboard v6.0", window[ControlInfoPropertyNames.WindowTitle].Value);
        Assert.Equal(WindowHelpContentType.CustomViaCallback, window[ControlInfoPropertyNames.WindowHelpContentType].Value);
        Assert.Equal("FillFromClipboardEffect.FillFromClipboard.rtz", window[ControlInfoPropertyNames.WindowHelpContent].Value);
    }
}
