/*
 * A Paint.NET GPU effect that draws the clipboard image over the canvas, zoomed, centred on a
 * chosen point and optionally tiled or mirrored, clipped to the selection bounds.
 * OnCreatePropertyCollection defines the four settings and OnCreateConfigUI tunes their controls.
 * OnSetToken copies the setting values into fields and fetches the clipboard bitmap, and OnDraw
 * reads only those fields, so a token must be set before drawing. OnWindowHelpButtonClicked builds
 * a modal help dialog from an embedded resource, which DecompressString unpacks into RTF, with its
 * title and button text loaded from user32 string resources.
 */
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Clipboard;
using PaintDotNet.Direct2D1;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using SDSize = System.Drawing.Size;
using SDPoint = System.Drawing.Point;
using IDeviceContext = PaintDotNet.Direct2D1.IDeviceContext;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Drawing;

namespace FillFromClipboardEffect
{
    /// <summary>
    /// Supplies the plugin's metadata by reading the assembly's attributes and version on every
    /// access rather than caching them.
    /// </summary>
    public class PluginSupportInfo
        : IPluginSupportInfo
    {
        public string Author => GetType().Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
        public string Copyright => GetType().Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description;
        public string DisplayName => GetType().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
        public Version Version => GetType().Assembly.GetName().Version;
        public Uri WebsiteUri => new Uri("https://ElvoZa.com/pdn");
    }

    /// <summary>
    /// Links the support-info class to the effect and sets the name shown for the plugin.
    /// </summary>
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "From Clipboard")]
    public class FillFromClipboardEffectPlugin : PropertyBasedGpuDrawingEffect
    {
        /// <summary>
        /// Keys shared by the property collection, the config UI calls and the token reads in
        /// OnSetToken.
        /// </summary>
        public enum PropertyNames
        {
            Placement,
            Zoom,
            Tiling,
            NearestNeighbor
        }

        /// <summary>
        /// None draws a single copy. The other values make OnDraw wrap or mirror the image: Tiling
        /// wraps on both axes, HorizontalMirror mirrors only X, VirticalMirror mirrors only Y, and
        /// BothMirror mirrors both.
        /// </summary>
        public enum tilingOptions
        {
            None,
            Tiling,
            HorizontalMirror,
            VirticalMirror,
            BothMirror
        }

        /// <summary>
        /// Both controls are created anew each time the help dialog opens. rtb_LinkClicked reaches
        /// the button through this field.
        /// </summary>
        RichTextBox rtb_HelpBox;
        Button btn_HelpBoxOKButton;
        /// <summary>
        /// The fields from here down are written in OnSetToken and read in OnDraw. tilingOption
        /// holds a tilingOptions value as a byte.
        /// </summary>
        float zoom;
        Vector2Double placement;
        byte tilingOption;
        bool nearestNeighbor;
        /// <summary>
        /// Null means the clipboard held no image, and OnDraw then draws only the source.
        /// </summary>
        IBitmapSource clipboardBitmapSource;

        /// <summary>
        /// Used by LoadLocalizedString. GetModuleHandle finds only modules already loaded in the
        /// process and does not load one.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);
        /// <summary>
        /// Frees the icon handle that the help dialog creates with GetHicon.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);

        public static string StaticName =>
            "From Clipboard";

        public static System.Drawing.Image StaticIcon =>
            new System.Drawing.Bitmap(typeof(FillFromClipboardEffectPlugin), "FillFromClipboard.png");

        public static string SubmenuName =>
            "Fill";

        public FillFromClipboardEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName)
        {
        }

        /// <summary>
        /// Opens the clicked link through the host's shell service, then moves focus back to the OK
        /// button so the text box does not keep it.
        /// </summary>
        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            Services.GetService<IShellService>().LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton.Focus();
        }

        /// <summary>
        /// Returns the string resource with the given id from an already loaded module. It falls
        /// back to defaultText when the module isn't loaded or LoadString returns 0, as for a
        /// missing id. The 1024-character buffer bounds the text; LoadString truncates longer
        /// strings to fit.
        /// </summary>
        private static string LoadLocalizedString(string libraryName, uint ident, string defaultText)
        {
            string textOut = string.Empty;
            var hInstance = GetModuleHandle(libraryName);

            if (hInstance != IntPtr.Zero)
            {
                var sb = new StringBuilder(1024);

                if (LoadString(hInstance, ident, sb, sb.Capacity) > 0)
                {
                    textOut = sb.ToString();
                }
                else
                {
                    textOut = defaultText;
                }
            }
            else
            {
                textOut = defaultText;
            }

            return textOut;
        }
        /// <summary>
        /// Expects Base64 text whose first 4 bytes give the decoded length as an Int32 in the
        /// machine's byte order, followed by a GZip stream. Invalid Base64 throws FormatException,
        /// and fewer than 4 bytes makes BitConverter throw.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                // Only the bytes after the length prefix go into the stream, and the position is
                // reset so GZipStream starts reading at the GZip header.
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                byte[] buffer = new byte[msgLength];

                var buf = buffer.AsSpan();
                ms.Position = 0;
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    // Read may return fewer bytes than asked, so the loop keeps filling until the
                    // prefixed length is reached. If the stream ends early, the unfilled tail
                    // stays zero and decodes as NUL characters.
                    for (int total = 0; total < buffer.Length;)
                    {
                        int bytesRead = zip.Read(buf.Slice(total));
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        total += bytesRead;
                    }

                }
                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// helpContent is a manifest resource name. A missing resource gives a null stream, which
        /// StreamReader rejects with an exception before any form is built.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            Assembly a = Assembly.GetExecutingAssembly();
            string resourceText = "";
            using (Stream stream = a.GetManifestResourceStream(helpContent))
            using (StreamReader reader = new StreamReader(stream))
            {
                resourceText = reader.ReadToEnd();
            }

            IntPtr hIcon = IntPtr.Zero;
            using (var helpForm = new Form())
            {
                helpForm.SuspendLayout();
                // The layout is designed at 96 DPI, and Dpi scaling enlarges every size and
                // position below on higher-DPI displays.
                helpForm.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
                helpForm.AutoScaleMode = AutoScaleMode.Dpi;
                helpForm.Text = StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help"); // 808=Help in user32.dll in Windows
                helpForm.AutoSize = false;
                helpForm.ClientSize = new SDSize(564, 392);
                helpForm.MinimumSize = new SDSize(330, 282); // Try to avoid vertical scrollbar
                helpForm.FormBorderStyle = FormBorderStyle.Sizable;
                helpForm.ShowInTaskbar = false;
                helpForm.MinimizeBox = false;
                helpForm.StartPosition = FormStartPosition.CenterParent;
                // StaticIcon builds a new bitmap on every access, so it is read once and disposed.
                System.Drawing.Image icon = StaticIcon;
                if (icon != null)
                {
                    // GetHicon makes a separate Win32 icon from the bitmap, so the bitmap can be
                    // disposed at once; the handle is freed after the dialog closes.
                    hIcon = ((Bitmap)icon).GetHicon();
                    icon.Dispose();
                    helpForm.Icon = Icon.FromHandle(hIcon);
                }
                else
                {
                    helpForm.ShowIcon = false;
                }

                btn_HelpBoxOKButton = new Button();
                btn_HelpBoxOKButton.AutoSize = true;
                btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 800, "OK"); // 800=OK in user32.dll in Windows
                // Cancel closes the dialog; as the form's CancelButton, set below, the button also
                // answers the Escape key.
                btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
                btn_HelpBoxOKButton.Size = new SDSize(84, 24);
                // Places the button near the bottom-right of the 564x392 client area: 472+84=556
                // leaves an 8px right margin, and 359+24=383 leaves a 9px bottom margin. The
                // anchor keeps these margins when the form is resized.
                btn_HelpBoxOKButton.Location = new SDPoint(472, 359);
                btn_HelpBoxOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                helpForm.Controls.Add(btn_HelpBoxOKButton);
                helpForm.CancelButton = btn_HelpBoxOKButton;

                rtb_HelpBox = new RichTextBox();
                // Covers the top 350px and leaves a 42px strip for the button. Anchoring on all
                // sides makes it grow with the form.
                rtb_HelpBox.Size = new SDSize(564, 350);
                rtb_HelpBox.Location = new SDPoint(0, 0);
                rtb_HelpBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
                rtb_HelpBox.DetectUrls = true;
                rtb_HelpBox.WordWrap = true;
                rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
                rtb_HelpBox.BorderStyle = BorderStyle.None;
                // Keeps the box's current font family but sets it to 10 points.
                rtb_HelpBox.Font = new System.Drawing.Font(rtb_HelpBox.SelectionFont.Name, 10);
                rtb_HelpBox.LinkClicked += new LinkClickedEventHandler(rtb_LinkClicked);
                // Set Read/Write ability before the content is loaded/set
                rtb_HelpBox.ReadOnly = false;
                // Set Rtf Content
                rtb_HelpBox.Rtf = DecompressString(resourceText);
                // Reset back to read-only so user can't change the content
                rtb_HelpBox.ReadOnly = true;
                helpForm.Controls.Add(rtb_HelpBox);

                helpForm.ResumeLayout();
                // Blocks until the dialog closes through the button, Escape or the close box.
                helpForm.ShowDialog();
            }
            // Icon.FromHandle does not own the handle, so it is destroyed once the form is gone.
            DestroyIcon(hIcon);
        }
    
        /// <summary>
        /// Placement ranges from -1 to 1 per axis with 0 meaning the centre; Zoom ranges from 0.06
        /// to 16 with a default of 1. Tiling defaults to None and NearestNeighbor to off.
        /// </summary>
        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>()
            {
                new DoubleVectorProperty(PropertyNames.Placement, new Vector2Double(-0.0, -0.0), new Vector2Double(-1.0, -1.0), new Vector2Double(1.0, 1.0)),
                new DoubleProperty(PropertyNames.Zoom, 1.0, 0.06, 16.0),
                new BooleanProperty(PropertyNames.NearestNeighbor, false),
                StaticListChoiceProperty.CreateForEnum<tilingOptions>(PropertyNames.Tiling,tilingOptions.None, false),
            };

            return new PropertyCollection(props);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            // Starts from the default controls and overrides only labels, step sizes, the underlay
            // image and the tiling choice names.
            ControlInfo configUI = CreateDefaultConfigUI(props);

            // Set delta sizes for the custom control
            configUI.SetPropertyControlValue(PropertyNames.Placement, ControlInfoPropertyNames.DisplayName, "");
            configUI.SetPropertyControlValue(PropertyNames.Placement, ControlInfoPropertyNames.SliderSmallChangeX, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Placement, ControlInfoPropertyNames.SliderLargeChangeX, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Placement, ControlInfoPropertyNames.UpDownIncrementX, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Placement, ControlInfoPropertyNames.SliderSmallChangeY, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Placement, ControlInfoPropertyNames.SliderLargeChangeY, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Placement, ControlInfoPropertyNames.UpDownIncrementY, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Placement, ControlInfoPropertyNames.DecimalPlaces, 3);
            // The blank canvas image is shown behind the placement pan control.
            var icon = ImageResource.FromImage(new System.Drawing.Bitmap(typeof(FillFromClipboardEffectPlugin), "BlankCanvas.png"));
            configUI.SetPropertyControlValue(PropertyNames.Placement, ControlInfoPropertyNames.StaticImageUnderlay, icon);
            configUI.SetPropertyControlValue(PropertyNames.Placement, ControlInfoPropertyNames.Description, "");

            // And for the Zoom
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.DisplayName, "Zoom");
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.UseExponentialScale, false);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.SliderLargeChange, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.SliderSmallChange, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.UpDownIncrement, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.DecimalPlaces, 3);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.ShowHeaderLine, true);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.Description, "");

            //And NearestNeighbor
            configUI.SetPropertyControlValue(PropertyNames.NearestNeighbor, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.NearestNeighbor, ControlInfoPropertyNames.Description, "Nearest neighbor sampling");

            configUI.SetPropertyControlValue(PropertyNames.Tiling, ControlInfoPropertyNames.DisplayName, "");
            // The tiling list's control is looked up so each enum value gets a readable name
            // instead of its identifier.
            PropertyControlInfo typeControl = configUI.FindControlForPropertyName(PropertyNames.Tiling);

            typeControl.SetValueDisplayName(tilingOptions.None, "No Tiling - One copy only");
            typeControl.SetValueDisplayName(tilingOptions.Tiling, "Tiling - No Mirroring");
            typeControl.SetValueDisplayName(tilingOptions.VirticalMirror, "Tiling with Vertical Mirror");
            typeControl.SetValueDisplayName(tilingOptions.HorizontalMirror, "Tiling with Horizontal Mirror");
            typeControl.SetValueDisplayName(tilingOptions.BothMirror, "Tiling and Mirror Both Directions");

            return configUI;
        }

        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Change the effect's window title
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Fill From Clipboard v6.0";

            // Add Help
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;
            // Names the embedded compressed RTF help, in the form GetManifestResourceStream takes.
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "FillFromClipboardEffect.FillFromClipboard.rtz";

            base.OnCustomizeConfigUIWindowProperties(props);
        }

        protected override void OnSetToken(PropertyBasedEffectConfigToken token)
        {
            // The choice value arrives as a boxed enum. Unboxing it to int, its underlying type,
            // then narrowing to byte gives the form OnDraw compares against.
            tilingOption = (byte)(int)token.GetProperty<StaticListChoiceProperty>(PropertyNames.Tiling).Value;
            zoom = (float)token.GetProperty<DoubleProperty>(PropertyNames.Zoom).Value;
            placement = token.GetProperty<DoubleVectorProperty>(PropertyNames.Placement).Value;
            // The clipboard is read each time a token is set, not on each draw. OnDraw then uses
            // the image captured here.
            clipboardBitmapSource = Services.GetService<IClipboardService>().TryGetBitmap();
            nearestNeighbor = token.GetProperty<BooleanProperty>(PropertyNames.NearestNeighbor).Value;
            base.OnSetToken(token);
        }

        protected override void OnDraw(IDeviceContext deviceContext)
        {
            // The source stays wherever the clipboard image does not cover it, and is all that is
            // drawn when the clipboard holds no image.
            deviceContext.DrawImage(Environment.SourceImage);
            if (clipboardBitmapSource == null)
            {
                return;
            }

            // Placement -1 to 1 spans the selection's bounds on each axis; the centre of the zoomed
            // image goes to that point.
            Rectangle bounds = Environment.SelectionBounds;
            // Unzoomed pixel size, used to centre the scaled image.
            SDSize size = clipboardBitmapSource.Size;
            // Example: with bounds X=100 and Width=400, placement 0 gives 100+1*400/2=300,
            // placement -1 gives 100 (left edge) and placement 1 gives 500 (right edge).
            float centerX = (float)(bounds.X + (placement.X + 1.0) * bounds.Width / 2.0);
            float centerY = (float)(bounds.Y + (placement.Y + 1.0) * bounds.Height / 2.0);

            IDeviceImage image = deviceContext.CreateImageFromBitmap(clipboardBitmapSource);
            // BorderEffect extends the image beyond its edges by wrapping or mirroring, so the
            // zoomed copy fills the whole clip instead of one rectangle.
            if (tilingOption != (byte)tilingOptions.None)
            {
                bool mirrorX = tilingOption == (byte)tilingOptions.HorizontalMirror || tilingOption == (byte)tilingOptions.BothMirror;
                bool mirrorY = tilingOption == (byte)tilingOptions.VirticalMirror || tilingOption == (byte)tilingOptions.BothMirror;
                image = new BorderEffect(image, mirrorX ? BorderEdgeMode.Mirror : BorderEdgeMode.Wrap, mirrorY ? BorderEdgeMode.Mirror : BorderEdgeMode.Wrap);
            }

            // The clip is pushed before the transform is set, so it stays in canvas coordinates.
            deviceContext.PushAxisAlignedClip(bounds);
            // Scales around the origin, then translates so the image centre lands on the centre
            // point. Example: a 200px-wide image at zoom 2 is 400px wide, so the X offset is
            // 300-200=100 and the image covers 100 to 500.
            deviceContext.Transform = Matrix3x2.CreateScale(zoom) * Matrix3x2.CreateTranslation(centerX - size.Width * zoom / 2, centerY - size.Height * zoom / 2);
            // Nearest neighbor keeps hard pixel edges when zoomed; linear smooths them.
            deviceContext.DrawImage(image, nearestNeighbor ? InterpolationMode.NearestNeighbor : InterpolationMode.Linear);
            // Restores the identity transform before the clip is popped, so any drawing afterwards
            // uses canvas coordinates again.
            deviceContext.Transform = Matrix3x2.Identity;
            deviceContext.PopAxisAlignedClip();
        }

    }
}
