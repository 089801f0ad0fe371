// Stand-in for the CAD host's API (Autodesk.AutoCAD.GraphicsInterface): there is no screen, so the
// transient manager keeps what is drawn and writes one line per change to the command line.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : DisposableWrapper
    {
        public virtual Extents3d? Bounds => null;
    }

    public enum TransientDrawingMode
    {
        DirectTopmost
    }

    /// <summary>Keeps what is drawn; calls may come from a timer's thread, so they take a lock.</summary>
    public class TransientManager
    {
        private readonly List<Drawable> _drawn = new List<Drawable>();

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            lock (_drawn)
            {
                if (drawable == null || _drawn.Contains(drawable))
                {
                    return false;
                }
                _drawn.Add(drawable);
                Report("AddTransient", drawable);
                return true;
            }
        }

        public void UpdateTransient(Drawable drawable, IntegerCollection viewportNumbers)
        {
            lock (_drawn)
            {
                if (_drawn.Contains(drawable))
                {
                    Report("UpdateTransient", drawable);
                }
            }
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers)
        {
            lock (_drawn)
            {
                if (!_drawn.Remove(drawable))
                {
                    return false;
                }
                Report("EraseTransient", drawable);
                return true;
            }
        }

        private static void Report(string change, Drawable drawable)
        {
            string what = drawable is Entity entity ? entity.Describe() : drawable.GetType().Name;
            ApplicationServices.Core.Application.Write("\n[" + change + "] " + what + "\n");
        }
    }
}
