// Stand-in for Android.Gestures: the gesture overlay that the signature pad is. The host's `draw`
// command puts touch strokes on it; it keeps them and draws them like the real one.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Util;
using SkiaSharp;

namespace Android.Gestures
{
    public partial class GestureOverlayView : Android.Widget.FrameLayout
    {
        readonly List<List<(float x, float y)>> strokes = new List<List<(float, float)>>();

        public GestureOverlayView(Context context) : this(context, null)
        {
        }

        public GestureOverlayView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            // No layout pass here: the pad has the size of a landscape signature area.
            Width = 1200;
            Height = 500;
        }

        public partial class GestureEventArgs : EventArgs
        {
            public GestureEventArgs(GestureOverlayView overlay)
            {
                Overlay = overlay;
            }

            public GestureOverlayView Overlay { get; }
        }

        /// <summary>Raised for each movement of a stroke in progress.</summary>
        public event EventHandler<GestureEventArgs> GestureEvent;

        // The real overlay's default gesture colour (yellow) and stroke width.
        const uint GestureColor = 0xFFFFFF00;
        const float GestureStrokeWidth = 12;

        /// <summary>A touch stroke through the points, as a finger drawing it.</summary>
        public void Stroke(IList<(float x, float y)> points)
        {
            var stroke = new List<(float, float)> { points[0] };
            strokes.Add(stroke);
            for (int i = 1; i < points.Count; i++)
            {
                stroke.Add(points[i]);
                GestureEvent?.Invoke(this, new GestureEventArgs(this));
            }
        }

        public void Clear(bool animated) => strokes.Clear();

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);
            using (var paint = new SKPaint
            {
                Color = new SKColor(GestureColor),
                StrokeWidth = GestureStrokeWidth,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
                IsAntialias = true
            })
            {
                foreach (var s in strokes)
                {
                    canvas.Sk.DrawPoints(SKPointMode.Polygon, s.ConvertAll(p => new SKPoint(p.x, p.y)).ToArray(), paint);
                }
            }
        }

        public override string Describe() => strokes.Count > 0 ? $"{strokes.Count} stroke(s)" : "empty";
    }
}
