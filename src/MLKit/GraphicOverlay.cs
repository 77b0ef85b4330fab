/*
 * Keeps a list of Graphic objects and draws each of them over the preview whenever the view
 * redraws. Add and Clear take the lock, so they may be called from threads other than the UI
 * thread. PostInval then asks for the redraw.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace CalvaTo.MLKit
{
    /// <summary>
    /// Draws the boxes of the codes found in the latest camera frame over the preview.
    /// </summary>
    public class GraphicOverlay : View
    {
        private readonly List<Graphic> graphics = new List<Graphic>();
        private readonly object lck = new object();

        public GraphicOverlay(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Subclasses implement Draw; the overlay calls it for each graphic on every redraw.
        /// </summary>
        public abstract class Graphic
        {
            protected Graphic(GraphicOverlay overlay)
            {
                Overlay = overlay;
            }

            public GraphicOverlay Overlay { get; }

            public abstract void Draw(Canvas canvas);
        }

        public void Add(Graphic graphic)
        {
            lock (lck)
            {
                graphics.Add(graphic);
            }
        }

        public void Clear()
        {
            lock (lck)
            {
                graphics.Clear();
            }
        }

        /// <summary>
        /// Asks for a redraw from any thread.
        /// </summary>
        public void PostInval()
        {
            PostInvalidate();
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);
            List<Graphic> toDraw;
            lock (lck)
            {
                // A copy is taken under the lock, so the graphics are drawn without holding the
                // lock. An Add or Clear made during drawing does not change the list being
                // iterated.
                toDraw = new List<Graphic>(graphics);
            }
            foreach (var graphic in toDraw)
            {
                graphic.Draw(canvas);
            }
        }
    }
}
