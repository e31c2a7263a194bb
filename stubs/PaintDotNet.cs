// Plain stand-in for the API of the host, the Paint.NET image editor, which no registry serves: only
// the members that the plug-in and the start (example/) call, each doing its plain work.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace PaintDotNet
{
    public interface IPluginSupportInfo
    {
        string Author { get; }
        string Copyright { get; }
        string DisplayName { get; }
        Version Version { get; }
        Uri WebsiteUri { get; }
    }

    /// <summary>The about info: read from the provider type, with DisplayName set on the attribute taking its place.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginSupportInfoAttribute : Attribute, IPluginSupportInfo
    {
        readonly IPluginSupportInfo info;
        string displayName;

        public PluginSupportInfoAttribute(Type pluginSupportInfoProvider) =>
            info = (IPluginSupportInfo)Activator.CreateInstance(pluginSupportInfoProvider);

        public string Author => info.Author;
        public string Copyright => info.Copyright;
        public string DisplayName { get => displayName ?? info.DisplayName; set => displayName = value; }
        public Version Version => info.Version;
        public Uri WebsiteUri => info.WebsiteUri;
    }

    public sealed class ImageResource
    {
        public Image Image { get; private set; }
        public static ImageResource FromImage(Image image) => new ImageResource { Image = image };
    }

    public sealed class ServiceProvider : IServiceProvider
    {
        readonly object[] services;
        public ServiceProvider(params object[] services) => this.services = services;
        public object GetService(Type serviceType) => services.FirstOrDefault(serviceType.IsInstanceOfType);
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider serviceProvider) => (T)serviceProvider.GetService(typeof(T));
    }
}

namespace PaintDotNet.AppModel
{
    public interface IShellService
    {
        void LaunchUrl(IWin32Window owner, string url);
    }

    public sealed class ShellService : IShellService
    {
        /// <summary>
        /// Prints the URL, where Paint.NET opens it in the browser.
        /// </summary>
        public void LaunchUrl(IWin32Window owner, string url) => Console.WriteLine("LaunchUrl: " + url);
    }
}

namespace PaintDotNet.Clipboard
{
    public interface IClipboardService
    {
        Imaging.IBitmapSource TryGetBitmap();
    }

    public sealed class ClipboardService : IClipboardService
    {
        readonly Imaging.IBitmapSource bitmap;
        public ClipboardService(Imaging.IBitmapSource bitmap) => this.bitmap = bitmap;
        /// <summary>
        /// Returns the bitmap given to the constructor, or null if none was given, rather than
        /// reading the system clipboard as the host does.
        /// </summary>
        public Imaging.IBitmapSource TryGetBitmap() => bitmap;
    }
}

namespace PaintDotNet.Imaging
{
    public interface IBitmapSource
    {
        Size Size { get; }
    }

    public sealed class BitmapSource : IBitmapSource
    {
        /// <summary>
        /// Keeps only the file's size. The file is opened and closed here, so no pixels are held.
        /// </summary>
        public BitmapSource(string path)
        {
            using (var bitmap = new Bitmap(path))
            {
                Size = bitmap.Size;
            }
        }

        public Size Size { get; }
    }
}

namespace PaintDotNet.Rendering
{
    public struct Vector2Double
    {
        public readonly double X, Y;
        public Vector2Double(double x, double y) => (X, Y) = (x, y);
        public override string ToString() => FormattableString.Invariant($"{X},{Y}");
    }
}

namespace PaintDotNet.PropertySystem
{
    public class Property
    {
        public Property(object name, object defaultValue)
        {
            Name = name.ToString();
            DefaultValue = Value = defaultValue;
        }

        public string Name { get; }
        public object DefaultValue { get; }
        public object Value { get; set; }
    }

    public abstract class Property<T> : Property
    {
        protected Property(object name, T defaultValue) : base(name, defaultValue) { }
        public new T Value { get => (T)base.Value; set => base.Value = value; }
    }

    public abstract class ScalarProperty<T> : Property<T>
    {
        protected ScalarProperty(object name, T defaultValue, T minValue, T maxValue) : base(name, defaultValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }
    }

    public sealed class DoubleProperty : ScalarProperty<double>
    {
        public DoubleProperty(object name, double defaultValue, double minValue, double maxValue)
            : base(name, defaultValue, minValue, maxValue) { }
    }

    public sealed class DoubleVectorProperty : ScalarProperty<Rendering.Vector2Double>
    {
        public DoubleVectorProperty(object name, Rendering.Vector2Double defaultValue, Rendering.Vector2Double minValue, Rendering.Vector2Double maxValue)
            : base(name, defaultValue, minValue, maxValue) { }
    }

    public sealed class BooleanProperty : Property<bool>
    {
        public BooleanProperty(object name, bool defaultValue) : base(name, defaultValue) { }
    }

    public sealed class StaticListChoiceProperty : Property<object>
    {
        StaticListChoiceProperty(object name, object[] valueChoices, object defaultValue) : base(name, defaultValue) =>
            ValueChoices = valueChoices;

        public object[] ValueChoices { get; }

        public static StaticListChoiceProperty CreateForEnum<TEnum>(object propertyName, TEnum defaultValue, bool reverseOrder)
            where TEnum : struct, Enum
        {
            IEnumerable<object> choices = Enum.GetValues(typeof(TEnum)).Cast<object>();
            return new StaticListChoiceProperty(propertyName, (reverseOrder ? choices.Reverse() : choices).ToArray(), defaultValue);
        }
    }

    public sealed class PropertyCollection
    {
        public PropertyCollection(IEnumerable<Property> properties) => Properties = properties.ToList();
        public List<Property> Properties { get; }
        public Property this[object propertyName] => Properties.Find(p => p.Name == propertyName.ToString());
    }
}

namespace PaintDotNet.IndirectUI
{
    public enum ControlInfoPropertyNames
    {
        DisplayName, Description, DecimalPlaces, ShowHeaderLine, StaticImageUnderlay, UseExponentialScale,
        SliderSmallChange, SliderLargeChange, UpDownIncrement,
        SliderSmallChangeX, SliderLargeChangeX, UpDownIncrementX,
        SliderSmallChangeY, SliderLargeChangeY, UpDownIncrementY,
        WindowTitle, WindowHelpContentType, WindowHelpContent
    }

    public enum WindowHelpContentType
    {
        None,
        CustomViaCallback
    }

    public class ControlInfo
    {
        public ControlInfo(PropertyCollection props) => Controls = props.Properties.Select(p => new PropertyControlInfo(p)).ToList();

        public List<PropertyControlInfo> Controls { get; }

        public PropertyControlInfo FindControlForPropertyName(object propertyName) =>
            Controls.Find(c => c.Property.Name == propertyName.ToString());

        public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlPropertyName, object value) =>
            FindControlForPropertyName(propertyName).ControlProperties[controlPropertyName] = value;
    }

    public class PropertyControlInfo
    {
        public PropertyControlInfo(Property property)
        {
            Property = property;
            ControlProperties[ControlInfoPropertyNames.DisplayName] = property.Name;
            ControlProperties[ControlInfoPropertyNames.Description] = "";
        }

        public Property Property { get; }
        public Dictionary<ControlInfoPropertyNames, object> ControlProperties { get; } = new Dictionary<ControlInfoPropertyNames, object>();
        public Dictionary<object, string> ValueDisplayNames { get; } = new Dictionary<object, string>();

        public void SetValueDisplayName(object value, string displayName) => ValueDisplayNames[value] = displayName;
    }
}

namespace PaintDotNet.Effects
{
    public class PropertyBasedEffectConfigToken
    {
        readonly PropertyCollection props;
        public PropertyBasedEffectConfigToken(PropertyCollection props) => this.props = props;
        public T GetProperty<T>(object propertyName) where T : Property => (T)props[propertyName];
    }

    public sealed class EffectEnvironment
    {
        public EffectEnvironment(Size canvasSize, Rectangle selectionBounds)
        {
            // The source image is only a name carrying the canvas size, where the host's holds the
            // canvas pixels.
            SourceImage = new Direct2D1.DeviceImage($"source {canvasSize.Width}x{canvasSize.Height}");
            SelectionBounds = selectionBounds;
        }

        public Direct2D1.IDeviceImage SourceImage { get; }
        public Rectangle SelectionBounds { get; }
    }
}

namespace PaintDotNet.Effects.Gpu
{
    public abstract class PropertyBasedGpuDrawingEffect
    {
        protected PropertyBasedGpuDrawingEffect(string name, Image image, string subMenuName)
        {
            Name = name;
            Image = image;
            SubMenuName = subMenuName;
        }

        public string Name { get; }
        public Image Image { get; }
        public string SubMenuName { get; }
        public IServiceProvider Services { get; set; }
        public EffectEnvironment Environment { get; set; }

        public PropertyCollection CreatePropertyCollection() => OnCreatePropertyCollection();
        public ControlInfo CreateConfigUI(PropertyCollection props) => OnCreateConfigUI(props);

        public PropertyCollection CreateConfigUIWindowProperties()
        {
            var props = new PropertyCollection(new[]
            {
                new Property(ControlInfoPropertyNames.WindowTitle, Name),
                new Property(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None),
                new Property(ControlInfoPropertyNames.WindowHelpContent, "")
            });
            OnCustomizeConfigUIWindowProperties(props);
            return props;
        }

        public void SetToken(PropertyBasedEffectConfigToken token) => OnSetToken(token);
        public void Draw(Direct2D1.IDeviceContext deviceContext) => OnDraw(deviceContext);

        protected static ControlInfo CreateDefaultConfigUI(PropertyCollection props) => new ControlInfo(props);

        protected abstract PropertyCollection OnCreatePropertyCollection();
        protected virtual ControlInfo OnCreateConfigUI(PropertyCollection props) => CreateDefaultConfigUI(props);
        protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props) { }
        protected virtual void OnSetToken(PropertyBasedEffectConfigToken token) { }
        protected abstract void OnDraw(Direct2D1.IDeviceContext deviceContext);
    }
}
