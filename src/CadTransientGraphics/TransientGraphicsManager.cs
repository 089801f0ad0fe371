/*
 * Keeps one process-wide registry of transient markers drawn over the active drawing and sizes
 * each marker from the current view width. It rebuilds them all when that width changes by more
 * than five percent or when another document becomes active. The Add methods build a shape, push
 * its entities to the transient manager and record it. A shared timer blinks the shapes in a
 * separate list, either by hiding and re-adding them or by swapping two colours. The Stop methods
 * and document deactivation leave those shapes visible in their base colour.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTransientGraphics
{
    public class TransientGraphicsManager
    {
        /// <summary>
        /// Instance creates this lazily and Dispose resets it to null, so the next access builds a
        /// fresh manager with new event subscriptions.
        /// </summary>
        private static TransientGraphicsManager _instance;
        /// <summary>
        /// Holds every shape added and not yet removed. UpdateAllShapes rebuilds each one and
        /// ClearAll disposes them.
        /// </summary>
        private List<TransientShape> _shapes;
        private TransientManager _manager;
        /// <summary>
        /// Holds the view width at the last rebuild. It starts at zero, so the first point-monitor
        /// event with any positive width triggers a rebuild.
        /// </summary>
        private double _lastViewWidth;
        /// <summary>
        /// Its interval is the tick shared by all blinking shapes, not the blink period of any one
        /// shape.
        /// </summary>
        private System.Timers.Timer _flickerTimer;
        /// <summary>
        /// Holds the shapes currently blinking, each at most once. The timer handler walks only
        /// this list.
        /// </summary>
        private List<TransientShape> _flickeringShapes;

        public static TransientGraphicsManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new TransientGraphicsManager();
                return _instance;
            }
        }

        /// <summary>
        /// Subscribes to document activation, deactivation and idle events and attaches the point
        /// monitor to the active document, so tracking runs from the first access to Instance.
        /// </summary>
        private TransientGraphicsManager()
        {
            _shapes = new List<TransientShape>();
            _manager = TransientManager.CurrentTransientManager;
            _flickeringShapes = new List<TransientShape>();
            _flickerTimer = new System.Timers.Timer(500);
            _flickerTimer.Elapsed += FlickerTimer_Elapsed;
            AcApp.DocumentManager.DocumentActivated += OnDocumentActivated;
            AcApp.DocumentManager.DocumentToBeDeactivated += OnDocumentToBeDeactivated;
            AcApp.Idle += OnIdle;
            EnableViewTracking();
        }

        public TransientCircle AddCircle(Point3d center, double sizeRatio, short colorIndex = 1, string text = "", TextPosition textPosition = TextPosition.Bottom, double textHeightRatio = 0.01)
        {
            var circle = new TransientCircle(center, sizeRatio, colorIndex) { Text = text, TextPosition = textPosition, TextHeightRatio = textHeightRatio };
            // The shape is built for the current view before it is registered, so it appears at
            // the right size at once.
            circle.Create(GetCurrentViewWidth());
            circle.AddToTransientManager(_manager);
            _shapes.Add(circle);
            return circle;
        }

        public TransientDiamond AddDiamond(Point3d center, double sizeRatio, short colorIndex = 2, string text = "", TextPosition textPosition = TextPosition.Bottom, double textHeightRatio = 0.01)
        {
            var diamond = new TransientDiamond(center, sizeRatio, colorIndex) { Text = text, TextPosition = textPosition, TextHeightRatio = textHeightRatio };
            diamond.Create(GetCurrentViewWidth());
            diamond.AddToTransientManager(_manager);
            _shapes.Add(diamond);
            return diamond;
        }

        public TransientPlus AddPlus(Point3d center, double sizeRatio, short colorIndex = 3, string text = "", TextPosition textPosition = TextPosition.Bottom, double textHeightRatio = 0.01)
        {
            var plus = new TransientPlus(center, sizeRatio, colorIndex) { Text = text, TextPosition = textPosition, TextHeightRatio = textHeightRatio };
            plus.Create(GetCurrentViewWidth());
            plus.AddToTransientManager(_manager);
            _shapes.Add(plus);
            return plus;
        }

        public TransientLine AddLine(Point3d startPoint, Point3d endPoint, short colorIndex = 1, string text = "", TextPosition textPosition = TextPosition.Bottom, double textHeightRatio = 0.01)
        {
            // Endpoints closer than 1e-6 drawing units count as one point, so null is returned and
            // nothing is recorded.
            if (startPoint.DistanceTo(endPoint) < 0.000001)
                return null;
            var line = new TransientLine(startPoint, endPoint, colorIndex) { Text = text, TextPosition = textPosition, TextHeightRatio = textHeightRatio };
            line.Create(GetCurrentViewWidth());
            line.AddToTransientManager(_manager);
            _shapes.Add(line);
            return line;
        }

        public TransientPolyline AddPolyline(Point3dCollection points, short colorIndex = 3, string text = "", TextPosition textPosition = TextPosition.Bottom, double textHeightRatio = 0.01)
        {
            // Fewer than two vertices cannot form a path, so the call returns null.
            if (points == null || points.Count < 2)
                return null;
            var polyline = new TransientPolyline(points, colorIndex) { Text = text, TextPosition = textPosition, TextHeightRatio = textHeightRatio };
            polyline.Create(GetCurrentViewWidth());
            polyline.AddToTransientManager(_manager);
            _shapes.Add(polyline);
            return polyline;
        }

        public TransientText AddText(Point3d position, string text, double heightRatio = 0.01, short colorIndex = 7)
        {
            // Empty text would draw nothing, so null is returned.
            if (string.IsNullOrEmpty(text))
                return null;
            var transientText = new TransientText(position, text, heightRatio, colorIndex);
            transientText.Create(GetCurrentViewWidth());
            transientText.AddToTransientManager(_manager);
            _shapes.Add(transientText);
            return transientText;
        }

        private double GetCurrentViewWidth()
        {
            // Returns the current view width in drawing units. Each shape multiplies it by its
            // ratio, so when a zoom doubles the width, the marker's size in drawing units doubles
            // too.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            ViewTableRecord view = doc.Editor.GetCurrentView();
            return view.Width;
        }

        public void EnableViewTracking()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Editor ed = doc.Editor;
                ed.PointMonitor += Ed_PointMonitor;
            }
        }

        private void Ed_PointMonitor(object sender, Autodesk.AutoCAD.EditorInput.PointMonitorEventArgs e)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                ViewTableRecord view = doc.Editor.GetCurrentView();
                // Rebuilds only when the width moves by more than 5% of the new width. From 100, a
                // width of 104 differs by 4, under 5.2, so nothing happens; a width of 90 differs
                // by 10, over 4.5, so all shapes are rebuilt.
                if (Math.Abs(_lastViewWidth - view.Width) > view.Width * 0.05)
                {
                    _lastViewWidth = view.Width;
                    UpdateAllShapes();
                }
            }
        }

        private void UpdateAllShapes()
        {
            double viewWidth = GetCurrentViewWidth();
            foreach (var shape in _shapes)
            {
                // The shape is erased before Create runs, because Create clears the entity list
                // and the old entities could not be reached to erase them afterwards.
                shape.RemoveFromTransientManager(_manager);
                shape.Create(viewWidth);
                shape.AddToTransientManager(_manager);
            }
            // Forces a redraw so the rebuilt shapes appear at once.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StartVisibilityFlicker(TransientShape shape, int intervalMs = 500)
        {
            if (shape == null)
                return;
            // Starting a shape that already blinks keeps a single list entry and changes only its
            // mode and interval.
            if (!_flickeringShapes.Contains(shape))
            {
                _flickeringShapes.Add(shape);
            }
            shape.IsColorFlicker = false;
            StartFlickerTimer(shape, intervalMs);
        }

        /// <summary>
        /// The shared timer ticks at the greatest common divisor of the intervals in use, so each
        /// shape blinks at its own interval, e.g. 300 and 500 ms give a 100 ms tick.
        /// </summary>
        private void StartFlickerTimer(TransientShape shape, int intervalMs)
        {
            shape.FlickerIntervalMs = intervalMs;
            // A running timer's tick is combined with the new interval; a stopped timer starts
            // from the new interval alone.
            int tick = _flickerTimer.Enabled ? (int)_flickerTimer.Interval : intervalMs;
            // Euclid's loop: an existing 600 ms tick and a new 400 ms interval step to (400, 200),
            // then to (200, 0), leaving a 200 ms tick. An interval of zero or less skips the loop.
            // With the timer stopped, that value then reaches Interval, which System.Timers.Timer
            // rejects with an ArgumentException.
            while (intervalMs > 0)
            {
                (tick, intervalMs) = (intervalMs, tick % intervalMs);
            }
            _flickerTimer.Interval = tick;
            _flickerTimer.Start();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StartColorFlicker(TransientShape shape, short alternateColorIndex, int intervalMs = 500)
        {
            if (shape == null)
                return;
            // The true phase paints this alternate colour; the base colour is left unchanged.
            shape.AlternateColorIndex = alternateColorIndex;
            if (!_flickeringShapes.Contains(shape))
            {
                _flickeringShapes.Add(shape);
            }
            shape.IsColorFlicker = true;
            StartFlickerTimer(shape, intervalMs);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StopFlicker(TransientShape shape)
        {
            if (shape == null)
                return;
            // Remove does nothing for a shape that was not blinking, and the restore steps below
            // still run.
            _flickeringShapes.Remove(shape);
            // Resetting the phase means a later restart first switches away from the base state.
            shape.FlickerState = false;
            // A shape stopped while hidden is added back so it does not stay invisible.
            if (!shape.IsVisible)
            {
                shape.IsVisible = true;
                shape.AddToTransientManager(_manager);
            }
            foreach (var entity in shape.GetEntities())
            {
                // Each entity is repainted in the base colour and the change is pushed to the
                // display, which undoes a colour blink stopped on its alternate phase.
                entity.ColorIndex = (int)shape.ColorIndex;
                _manager.UpdateTransient(entity, new IntegerCollection());
            }
            if (_flickeringShapes.Count == 0)
            {
                _flickerTimer.Stop();
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StopAllFlicker()
        {
            // The timer stops first. Each listed shape is then restored as in StopFlicker, and
            // only after that is the list emptied.
            _flickerTimer.Stop();
            foreach (TransientShape flickeringShape in _flickeringShapes)
            {
                flickeringShape.FlickerState = false;
                if (!flickeringShape.IsVisible)
                {
                    flickeringShape.IsVisible = true;
                    flickeringShape.AddToTransientManager(_manager);
                }
                foreach (var entity in flickeringShape.GetEntities())
                {
                    entity.ColorIndex = (int)flickeringShape.ColorIndex;
                    _manager.UpdateTransient(entity, new IntegerCollection());
                }
            }
            _flickeringShapes.Clear();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
        }

        /// <summary>
        /// System.Timers.Timer raises this off the UI thread; it is synchronized with the start and
        /// stop methods and touches only the transient manager from there.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void FlickerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            foreach (TransientShape shape in _flickeringShapes)
            {
                // Each shape has its own phase: it turns once per its own interval. On the true
                // phase it shows the alternate colour or is hidden; on false, the base colour or
                // visible.
                shape.FlickerElapsedMs += (int)_flickerTimer.Interval;
                // The elapsed time adds up until the shape's own interval is reached. With a 200
                // ms tick and a 600 ms interval, the shape turns on every third tick.
                if (shape.FlickerElapsedMs < shape.FlickerIntervalMs)
                    continue;
                shape.FlickerElapsedMs = 0;
                shape.FlickerState = !shape.FlickerState;
                if (shape.IsColorFlicker)
                {
                    short color = shape.FlickerState ? shape.AlternateColorIndex : shape.ColorIndex;
                    foreach (Entity entity in shape.GetEntities())
                    {
                        entity.ColorIndex = color;
                        _manager.UpdateTransient(entity, new IntegerCollection());
                    }
                }
                else if (shape.FlickerState)
                {
                    // Hiding erases the entities. IsVisible records this so the stop methods know
                    // to add the shape back.
                    shape.RemoveFromTransientManager(_manager);
                    shape.IsVisible = false;
                }
                else
                {
                    shape.AddToTransientManager(_manager);
                    shape.IsVisible = true;
                }
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
        }

        public void ClearAll()
        {
            // Blinking ends first, so the timer has nothing left to touch once the shapes below
            // are disposed.
            StopAllFlicker();
            foreach (var shape in _shapes)
            {
                shape.RemoveFromTransientManager(_manager);
                shape.Dispose();
            }
            _shapes.Clear();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
        }

        public int GetShapeIndex(TransientShape shape)
        {
            // Returns -1 for a shape that is not in the registry, and RemoveShapeAt ignores that
            // index.
            return _shapes.IndexOf(shape);
        }

        /// <summary>
        /// An out-of-range index is ignored silently. A blinking shape also leaves the blink list,
        /// so the timer never touches it once it is disposed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveShapeAt(int index)
        {
            if (index >= 0 && index < _shapes.Count)
            {
                var s = _shapes[index];
                _flickeringShapes.Remove(s);
                s.RemoveFromTransientManager(_manager);
                s.Dispose();
                // Removing by index shifts the later shapes down, so indexes fetched earlier from
                // GetShapeIndex may no longer match.
                _shapes.RemoveAt(index);
            }
        }

        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                // Recording the new width here stops the point monitor from rebuilding again right
                // after the rebuild below.
                _lastViewWidth = doc.Editor.GetCurrentView().Width;
            }
            // The shapes are resized for the newly active view, and the monitor is then attached
            // to the new document's editor.
            UpdateAllShapes();
            EnableViewTracking();
        }

        private void OnDocumentToBeDeactivated(object sender, DocumentCollectionEventArgs e)
        {
            // Blinking stops, and every blinking shape is left visible in its base colour before
            // another document takes over.
            StopAllFlicker();
        }

        private void OnIdle(object sender, EventArgs e)
        {
            // While any shape exists, each idle pass forces a screen update.
            if (_shapes.Count > 0)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
            }
        }

        public void Dispose()
        {
            // The shapes are cleared first. The monitor is then detached only from the document
            // that is active at this moment.
            ClearAll();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                doc.Editor.PointMonitor -= Ed_PointMonitor;
            }
            _flickerTimer.Stop();
            _flickerTimer.Dispose();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDeactivated -= OnDocumentToBeDeactivated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            _instance = null;
        }
    }
}
