// Plain stand-in for the host's renderer (Direct2D), which is not rebuilt: the device context records
// each draw call (the image, the transform, the clip, the sampling) and makes no pixels.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using PaintDotNet.Imaging;

namespace PaintDotNet.Direct2D1
{
    public enum BorderEdgeMode
    {
        Clamp,
        Wrap,
        Mirror
    }

    public enum InterpolationMode
    {
        NearestNeighbor,
        Linear
    }

    public interface IDeviceImage { }

    public sealed class DeviceImage : IDeviceImage
    {
        readonly string name;
        public DeviceImage(string name) => this.name = name;
        public override string ToString() => name;
    }

    /// <summary>Extends its input endlessly, along each axis by that axis's edge mode.</summary>
    public sealed class BorderEffect : IDeviceImage
    {
        public BorderEffect(IDeviceImage input, BorderEdgeMode edgeModeX, BorderEdgeMode edgeModeY)
        {
            Input = input;
            EdgeModeX = edgeModeX;
            EdgeModeY = edgeModeY;
        }

        public IDeviceImage Input { get; }
        public BorderEdgeMode EdgeModeX { get; }
        public BorderEdgeMode EdgeModeY { get; }
        public override string ToString() => $"{Input}, edge modes X {EdgeModeX}, Y {EdgeModeY}";
    }

    public interface IDeviceContext
    {
        Matrix3x2 Transform { get; set; }
        IDeviceImage CreateImageFromBitmap(IBitmapSource bitmap);
        void PushAxisAlignedClip(Rectangle clipRect);
        void PopAxisAlignedClip();
        void DrawImage(IDeviceImage image, InterpolationMode interpolationMode = InterpolationMode.Linear);
    }

    public sealed class DrawCall
    {
        public IDeviceImage Image { get; set; }
        public Matrix3x2 Transform { get; set; }
        public Rectangle? Clip { get; set; }
        public InterpolationMode InterpolationMode { get; set; }

        public override string ToString() => FormattableString.Invariant(
            $"{Image}; scale {Transform.M11},{Transform.M22}, top-left at ({Transform.M31},{Transform.M32}); clip {Clip?.ToString() ?? "none"}; {InterpolationMode}");
    }

    public sealed class DeviceContext : IDeviceContext
    {
        readonly Stack<Rectangle> clips = new Stack<Rectangle>();

        public List<DrawCall> DrawCalls { get; } = new List<DrawCall>();
        public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

        /// <summary>
        /// Unlike Direct2D, which makes an image from the bitmap's pixels, this only names the
        /// bitmap's size.
        /// </summary>
        public IDeviceImage CreateImageFromBitmap(IBitmapSource bitmap) =>
            new DeviceImage($"clipboard image {bitmap.Size.Width}x{bitmap.Size.Height}");

        /// <summary>As in Direct2D, the clip is given in the coordinates of the transform at the time.</summary>
        public void PushAxisAlignedClip(Rectangle clipRect)
        {
            Vector2 topLeft = Vector2.Transform(new Vector2(clipRect.Left, clipRect.Top), Transform);
            Vector2 bottomRight = Vector2.Transform(new Vector2(clipRect.Right, clipRect.Bottom), Transform);
            // Each clip is pushed as given here, and DrawImage reads only the top one. Direct2D
            // instead clips to the intersection of all pushed clips.
            clips.Push(Rectangle.FromLTRB((int)topLeft.X, (int)topLeft.Y, (int)bottomRight.X, (int)bottomRight.Y));
        }

        public void PopAxisAlignedClip() => clips.Pop();

        public void DrawImage(IDeviceImage image, InterpolationMode interpolationMode = InterpolationMode.Linear) =>
            DrawCalls.Add(new DrawCall { Image = image, Transform = Transform, Clip = clips.Count == 0 ? (Rectangle?)null : clips.Peek(), InterpolationMode = interpolationMode });
    }
}
