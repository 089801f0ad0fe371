/*
 * Holds the state that every transient marker shares: placement, base and alternate colours, label
 * settings, visibility and blink phase. It also holds a protected entity list, which each subclass
 * refills in Create from a view width. The add and remove methods push exactly the entities now in
 * that list, and CreateTextEntity builds the label placed outside the shape.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;

namespace CadTransientGraphics
{
    public abstract class TransientShape
    {
        public Point3d Center { get; set; }
        public short ColorIndex { get; set; }
        public short AlternateColorIndex { get; set; }
        public string Text { get; set; } = "";
        public TextPosition TextPosition { get; set; } = TextPosition.Bottom;
        public double TextHeightRatio { get; set; } = 0.01;
        public bool IsVisible { get; set; } = true;
        public string Tag { get; set; } = "";
        // Blink settings and phase, kept per shape by TransientGraphicsManager.
        public bool IsColorFlicker { get; set; }
        public int FlickerIntervalMs { get; set; } = 500;
        public int FlickerElapsedMs { get; set; }
        public bool FlickerState { get; set; }
        /// <summary>
        /// Each Create call rebuilds this list. The manager reads it through GetEntities to
        /// recolour entities in place.
        /// </summary>
        protected List<Entity> Entities { get; set; } = new List<Entity>();

        public IReadOnlyList<Entity> GetEntities() => Entities.AsReadOnly();

        public abstract void Create(double viewWidth);

        public void AddToTransientManager(TransientManager manager)
        {
            foreach (var entity in Entities)
            {
                // The entities are drawn on top of the drawing. The same entity objects must be
                // passed again later to erase or update them.
                manager.AddTransient(entity, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
            }
        }

        public void RemoveFromTransientManager(TransientManager manager)
        {
            foreach (var entity in Entities)
            {
                manager.EraseTransient(entity, new IntegerCollection());
            }
        }

        /// <summary>
        /// Changes the base colour that the stop methods restore and recolours the current
        /// entities. This method makes no transient-manager call itself.
        /// </summary>
        public void UpdateColor(short colorIndex)
        {
            ColorIndex = colorIndex;
            foreach (var entity in Entities)
            {
                entity.ColorIndex = colorIndex;
            }
        }

        protected MText CreateTextEntity(double viewWidth, double shapeSize)
        {
            // With a view width of 200 and a ratio of 0.01, the height is 2 and the minimum offset
            // is 2.5. A shape size of 5 gives an offset of 5, and a size of 1 or 0 gives 2.5.
            double textHeight = viewWidth * TextHeightRatio;
            double minOffset = textHeight * 1.25;
            double shapeOffset = shapeSize > 0.0 ? shapeSize : minOffset;
            double offset = Math.Max(shapeOffset, minOffset);
            MText mText = new MText();
            mText.Contents = Text;
            mText.TextHeight = textHeight;
            mText.ColorIndex = ColorIndex;
            mText.Width = textHeight * 20.0;
            mText.Rotation = 0.0;
            AttachmentPoint attachment;
            Point3d location;
            switch (TextPosition)
            {
                // Each anchor sits on the side that faces the shape, so the label extends away
                // from it.
                case TextPosition.Bottom:
                    attachment = AttachmentPoint.TopCenter;
                    location = new Point3d(Center.X, Center.Y - offset, Center.Z);
                    break;
                case TextPosition.Top:
                    attachment = AttachmentPoint.BottomCenter;
                    location = new Point3d(Center.X, Center.Y + offset, Center.Z);
                    break;
                case TextPosition.Left:
                    attachment = AttachmentPoint.MiddleRight;
                    location = new Point3d(Center.X - offset, Center.Y, Center.Z);
                    break;
                case TextPosition.Right:
                    attachment = AttachmentPoint.MiddleLeft;
                    location = new Point3d(Center.X + offset, Center.Y, Center.Z);
                    break;
                // Any other TextPosition anchors the label's base-left corner at the centre, with
                // no offset.
                default:
                    attachment = AttachmentPoint.BaseLeft;
                    location = Center;
                    break;
            }
            mText.Attachment = attachment;
            mText.Location = location;
            return mText;
        }

        /// <summary>
        /// Disposes the entities and empties the list, so adding the shape afterwards adds nothing
        /// until Create rebuilds it.
        /// </summary>
        public virtual void Dispose()
        {
            foreach (var entity in Entities)
            {
                entity.Dispose();
            }
            Entities.Clear();
        }
    }
}
