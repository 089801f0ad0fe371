// Stand-in for the CAD host's API (Autodesk.AutoCAD.DatabaseServices): an in-memory drawing database
// with transactions, symbol tables, model space and the entities the plug-in reads, with their
// geometry. Only the members the plug-in calls are public, plus what the host example needs to
// load a drawing and the tests to attach an external reference. Entities are numbered 1, 2, 3, ...;
// tables, layers and other objects from 10000 (hex).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public enum Intersect
    {
        OnBothOperands,
        ExtendBoth
    }

    public enum DxfCode
    {
        Start = 0
    }

    public enum AttachmentPoint
    {
        TopCenter,
        MiddleLeft,
        MiddleRight,
        BottomCenter,
        BaseLeft
    }

    public struct Handle
    {
        internal Handle(long value)
        {
            Value = value;
        }

        internal long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Value = handle;
        }

        internal Database Database { get; }
        internal long Value { get; }

        public Handle Handle => new Handle(Value);

        public bool IsValid => Database != null && Database.Contains(this);

        public bool Equals(ObjectId other) => ReferenceEquals(Database, other.Database) && Value == other.Value;

        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => "(" + Handle + ")";
    }

    public class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> _items = new List<ObjectId>();

        internal void Add(ObjectId value) => _items.Add(value);

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public struct Extents3d
    {
        internal Extents3d(Point3d minPoint, Point3d maxPoint)
        {
            MinPoint = minPoint;
            MaxPoint = maxPoint;
        }

        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = typeCode;
            Value = value;
        }

        internal int TypeCode { get; }
        internal object Value { get; }
    }

    /// <summary>An in-memory drawing: objects by handle, a block table with model space, a layer table.</summary>
    public class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextEntityHandle = 1;
        private long _nextOtherHandle = 0x10000;

        /// <summary>Stand-in only: an empty drawing with model space and layer "0".</summary>
        public Database()
        {
            TransactionManager = new TransactionManager(this);
            var blockTable = new BlockTable();
            BlockTableId = AddObject(blockTable);
            blockTable.Insert(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var layerTable = new LayerTable();
            LayerTableId = AddObject(layerTable);
            layerTable.Insert(new LayerTableRecord { Name = "0" });
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public TransactionManager TransactionManager { get; }

        /// <summary>
        /// An external-reference block of that name. The stand-in has no external drawings to
        /// read: the file is not opened, and the caller appends the block's entities.
        /// </summary>
        public ObjectId AttachXref(string fileName, string blockName)
        {
            var blockTable = (BlockTable)GetObject(BlockTableId);
            return blockTable.Insert(new BlockTableRecord { Name = blockName, IsFromExternalReference = true });
        }

        /// <summary>The Civil 3D document of this drawing, made on first use.</summary>
        internal object CivilDocument { get; set; }

        internal BlockTableRecord ModelSpaceRecord
        {
            get
            {
                var blockTable = (BlockTable)GetObject(BlockTableId);
                return (BlockTableRecord)GetObject(blockTable[BlockTableRecord.ModelSpace]);
            }
        }

        /// <summary>Stand-in only: the entity or object with this handle, or null.</summary>
        public DBObject GetObjectByHandle(long handle)
        {
            return _objects.TryGetValue(handle, out DBObject obj) ? obj : null;
        }

        internal ObjectId AddObject(DBObject obj)
        {
            long handle = obj is Entity ? _nextEntityHandle++ : _nextOtherHandle++;
            obj.ObjectId = new ObjectId(this, handle);
            _objects.Add(handle, obj);
            TransactionManager.Top?.Added(obj);
            return obj.ObjectId;
        }

        internal void RemoveObject(DBObject obj) => _objects.Remove(obj.ObjectId.Value);

        internal bool Contains(ObjectId id) => ReferenceEquals(id.Database, this) && _objects.ContainsKey(id.Value);

        internal DBObject GetObject(ObjectId id)
        {
            if (id.Database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NullObjectId);
            }
            if (!Contains(id))
            {
                throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            }
            return _objects[id.Value];
        }

        /// <summary>Entities of model space in handle order.</summary>
        internal IEnumerable<Entity> ModelSpaceEntities()
        {
            foreach (ObjectId id in ModelSpaceRecord)
            {
                yield return (Entity)GetObject(id);
            }
        }
    }

    public class TransactionManager
    {
        private readonly Database _database;
        private readonly List<Transaction> _open = new List<Transaction>();

        internal TransactionManager(Database database)
        {
            _database = database;
        }

        internal Transaction Top => _open.Count > 0 ? _open[_open.Count - 1] : null;

        public Transaction StartTransaction()
        {
            var transaction = new Transaction(_database, this);
            _open.Add(transaction);
            return transaction;
        }

        internal void Ended(Transaction transaction) => _open.Remove(transaction);
    }

    /// <summary>
    /// Objects opened for write are copied when first opened; disposing without Commit puts the
    /// copies back and removes the objects added meanwhile, as an aborted transaction does.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Database _database;
        private readonly TransactionManager _manager;
        private readonly List<KeyValuePair<DBObject, DBObject>> _copies = new List<KeyValuePair<DBObject, DBObject>>();
        private readonly List<DBObject> _added = new List<DBObject>();
        private bool _ended;

        internal Transaction(Database database, TransactionManager manager)
        {
            _database = database;
            _manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            DBObject obj = _database.GetObject(id);
            if (mode == OpenMode.ForWrite)
            {
                OpenForWrite(obj);
            }
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && !_added.Contains(obj))
            {
                Added(obj);
            }
        }

        public void Commit()
        {
            End(true);
        }

        public void Dispose()
        {
            End(false);
        }

        internal void OpenForWrite(DBObject obj)
        {
            if (!obj.WriteEnabled)
            {
                _copies.Add(new KeyValuePair<DBObject, DBObject>(obj, obj.Copy()));
                obj.WriteEnabled = true;
            }
        }

        internal void Added(DBObject obj)
        {
            _added.Add(obj);
            obj.WriteEnabled = true;
        }

        private void End(bool commit)
        {
            if (_ended)
            {
                return;
            }
            _ended = true;
            _manager.Ended(this);
            Transaction outer = _manager.Top;
            if (commit && outer != null)
            {
                outer._copies.AddRange(_copies);
                outer._added.AddRange(_added);
                return;
            }
            if (!commit)
            {
                for (int i = _copies.Count - 1; i >= 0; i--)
                {
                    _copies[i].Key.RestoreFrom(_copies[i].Value);
                }
                foreach (DBObject obj in _added)
                {
                    _database.RemoveObject(obj);
                }
            }
            foreach (var pair in _copies)
            {
                pair.Key.WriteEnabled = false;
            }
            foreach (DBObject obj in _added)
            {
                obj.WriteEnabled = false;
            }
        }
    }

    public abstract class DBObject : Drawable
    {
        public ObjectId ObjectId { get; internal set; }

        internal bool WriteEnabled { get; set; }

        internal Database Database => ObjectId.Database;

        /// <summary>The DXF type name that selection filters test (DxfCode.Start).</summary>
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        public void UpgradeOpen()
        {
            Transaction top = Database?.TransactionManager.Top;
            if (top != null)
            {
                top.OpenForWrite(this);
            }
        }

        /// <summary>A change to an object of the drawing needs it opened for write.</summary>
        internal void CheckWrite()
        {
            if (Database != null && !WriteEnabled)
            {
                throw new Runtime.Exception(ErrorStatus.NotOpenForWrite);
            }
        }

        internal DBObject Copy() => (DBObject)MemberwiseClone();

        internal void RestoreFrom(DBObject copy)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(this, field.GetValue(copy));
                }
            }
        }
    }

    public abstract class Entity : DBObject
    {
        private string _layer = "0";
        private int _colorIndex = 256;

        public string Layer
        {
            get => _layer;
            set
            {
                CheckWrite();
                _layer = value;
            }
        }

        public ObjectId LayerId
        {
            get
            {
                if (Database == null)
                {
                    return default;
                }
                var layers = (LayerTable)Database.GetObject(Database.LayerTableId);
                return layers.Has(_layer) ? layers[_layer] : default;
            }
        }

        public int ColorIndex
        {
            get => _colorIndex;
            set
            {
                CheckWrite();
                _colorIndex = value;
            }
        }

        public bool Visible => true;

        public override Extents3d? Bounds
        {
            get
            {
                List<Point3d> points = ExtremePoints();
                if (points == null || points.Count == 0)
                {
                    return null;
                }
                return new Extents3d(new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                                     new Point3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
            }
        }

        public void TransformBy(Matrix3d transform)
        {
            CheckWrite();
            Transform(transform);
        }

        /// <summary>A moved copy that belongs to no database.</summary>
        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = (Entity)Copy();
            copy.ObjectId = default;
            copy.Transform(transform);
            return copy;
        }

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            bool extend = intersectType == Intersect.ExtendBoth;
            List<CurvePiece> mine = Pieces(extend);
            List<CurvePiece> theirs = entityPointer.Pieces(extend);
            if (mine == null || theirs == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotApplicable);
            }
            var found = new List<Point3d>();
            foreach (CurvePiece a in mine)
            {
                foreach (CurvePiece b in theirs)
                {
                    foreach (Point3d p in CurvePiece.Intersections(a, b))
                    {
                        if (!found.Any(q => q.DistanceTo(p) < 1e-9))
                        {
                            found.Add(p);
                            points.Add(p);
                        }
                    }
                }
            }
        }

        /// <summary>The entity as straight and circular pieces, or null where it has none.</summary>
        internal virtual List<CurvePiece> Pieces(bool extend) => null;

        /// <summary>Points whose box is the entity's bounds.</summary>
        internal virtual List<Point3d> ExtremePoints()
        {
            List<CurvePiece> pieces = Pieces(false);
            return pieces?.SelectMany(p => p.ExtremePoints()).ToList();
        }

        internal virtual void Transform(Matrix3d m)
        {
            throw new Runtime.Exception(ErrorStatus.NotApplicable);
        }

        /// <summary>Kind and position, as the transient manager reports them.</summary>
        internal virtual string Describe()
        {
            Extents3d? bounds = Bounds;
            return GetType().Name + (bounds.HasValue ? " " + bounds.Value.MinPoint + "-" + bounds.Value.MaxPoint : "");
        }
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint => Pieces(false)[0].Start;

        public virtual Point3d EndPoint
        {
            get
            {
                List<CurvePiece> pieces = Pieces(false);
                return pieces[pieces.Count - 1].End;
            }
        }

        public virtual bool Closed => StartPoint.DistanceTo(EndPoint) < 1e-10;

        public virtual Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            List<CurvePiece> pieces = Pieces(extend);
            if (pieces == null || pieces.Count == 0)
            {
                throw new Runtime.Exception(ErrorStatus.NotApplicable);
            }
            return pieces.Select(p => p.ClosestPoint(givenPoint)).OrderBy(p => p.DistanceTo(givenPoint)).First();
        }
    }

    public class Line : Curve
    {
        private Point3d _start;
        private Point3d _end;

        public Line(Point3d pointer1, Point3d pointer2)
        {
            _start = pointer1;
            _end = pointer2;
        }

        public override Point3d StartPoint => _start;
        public override Point3d EndPoint => _end;

        internal override List<CurvePiece> Pieces(bool extend) => new List<CurvePiece> { CurvePiece.Segment(_start, _end, extend, extend) };

        internal override void Transform(Matrix3d m)
        {
            _start = _start.TransformBy(m);
            _end = _end.TransformBy(m);
        }

        internal override string Describe() => "Line " + _start + " to " + _end;
    }

    public class Arc : Curve
    {
        private Point3d _center;
        private double _radius;
        private double _startAngle;
        private double _endAngle;

        /// <summary>Stand-in only: an arc counter-clockwise from startAngle to endAngle (radians).</summary>
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            _center = center;
            _radius = radius;
            _startAngle = startAngle;
            _endAngle = endAngle;
        }

        public Point3d Center => _center;
        public double Radius => _radius;
        public double StartAngle => _startAngle;
        public double EndAngle => _endAngle;

        internal override List<CurvePiece> Pieces(bool extend) => new List<CurvePiece> { CurvePiece.CircularArc(_center, _radius, _startAngle, _endAngle, extend) };

        internal override void Transform(Matrix3d m)
        {
            _center = _center.TransformBy(m);
            _radius *= m.ScaleFactor;
            _startAngle += m.RotationAngle;
            _endAngle += m.RotationAngle;
        }
    }

    public class Circle : Curve
    {
        private Point3d _center;
        private double _radius;

        public Circle(Point3d center, Vector3d normal, double radius)
        {
            _center = center;
            _radius = radius;
        }

        internal override List<CurvePiece> Pieces(bool extend) => new List<CurvePiece> { CurvePiece.CircularArc(_center, _radius, 0, 2 * Math.PI, true) };

        internal override void Transform(Matrix3d m)
        {
            _center = _center.TransformBy(m);
            _radius *= m.ScaleFactor;
        }

        internal override string Describe() => "Circle center " + _center + " radius " + Math.Round(_radius, 6);
    }

    public class Ellipse : Curve
    {
    }

    public class Spline : Curve
    {
        private readonly List<Point3d> _fitPoints = new List<Point3d>();

        public int NumFitPoints => _fitPoints.Count;

        public Point3d GetFitPointAt(int index) => _fitPoints[index];
    }

    /// <summary>A lightweight polyline. Bulges are kept but segments are taken as straight.</summary>
    public class Polyline : Curve
    {
        internal override string DxfName => "LWPOLYLINE";

        private List<Point2d> _vertices;
        private List<double> _bulges = new List<double>();

        public Polyline(int vertices)
        {
            _vertices = new List<Point2d>(vertices);
        }

        public int NumberOfVertices => _vertices.Count;

        public override bool Closed => false;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            CheckWrite();
            _vertices = new List<Point2d>(_vertices);
            _vertices.Insert(index, pt);
            _bulges = new List<double>(_bulges);
            _bulges.Insert(index, bulge);
        }

        public Point3d GetPoint3dAt(int value) => new Point3d(_vertices[value].X, _vertices[value].Y, 0);

        internal override List<CurvePiece> Pieces(bool extend)
        {
            var pieces = new List<CurvePiece>();
            for (int i = 0; i + 1 < _vertices.Count; i++)
            {
                pieces.Add(CurvePiece.Segment(GetPoint3dAt(i), GetPoint3dAt(i + 1), extend && i == 0, extend && i == _vertices.Count - 2));
            }
            if (_vertices.Count == 1)
            {
                pieces.Add(CurvePiece.Segment(GetPoint3dAt(0), GetPoint3dAt(0), false, false));
            }
            return pieces;
        }

        internal override void Transform(Matrix3d m)
        {
            _vertices = _vertices.Select(v => m.Apply(v.X, v.Y, 0, 1)).Select(p => new Point2d(p.X, p.Y)).ToList();
        }

        internal override string Describe() => "Polyline " + string.Join(" ", _vertices);
    }

    public class Polyline2d : Curve
    {
        internal override string DxfName => "POLYLINE";
    }

    public class Polyline3d : Curve, IEnumerable
    {
        internal override string DxfName => "POLYLINE";

        private readonly List<ObjectId> _vertices = new List<ObjectId>();

        public override bool Closed => false;

        public IEnumerator GetEnumerator() => _vertices.GetEnumerator();
    }

    public class PolylineVertex3d : Entity
    {
        public Point3d Position { get; internal set; }
    }

    public class DBPoint : Entity
    {
        private Point3d _position;

        /// <summary>Stand-in only: a point entity.</summary>
        public DBPoint(Point3d position)
        {
            _position = position;
        }

        public Point3d Position => _position;

        internal override string DxfName => "POINT";

        internal override List<Point3d> ExtremePoints() => new List<Point3d> { _position };

        internal override void Transform(Matrix3d m) => _position = _position.TransformBy(m);

        internal override string Describe() => "Point " + _position;
    }

    public class BlockReference : Entity
    {
        private Point3d _position;
        private double _rotation;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            _position = position;
            BlockTableRecord = blockTableRecord;
        }

        public virtual Point3d Position => _position;

        public ObjectId BlockTableRecord { get; }

        public double Rotation
        {
            get => _rotation;
            set
            {
                CheckWrite();
                _rotation = value;
            }
        }

        /// <summary>Places the block's own coordinates in the drawing: rotated, then moved to the position.</summary>
        public Matrix3d BlockTransform => Matrix3d.Displacement(new Vector3d(_position.X, _position.Y, _position.Z)) * Matrix3d.Rotation(_rotation, Vector3d.ZAxis, Point3d.Origin);

        internal override string DxfName => "INSERT";

        internal override List<Point3d> ExtremePoints() => new List<Point3d> { _position };

        internal override void Transform(Matrix3d m)
        {
            _position = _position.TransformBy(m);
            _rotation += m.RotationAngle;
        }
    }

    public class DBText : Entity
    {
        private Point3d _position;
        private double _height;
        private string _textString = "";

        public Point3d Position
        {
            get => _position;
            set
            {
                CheckWrite();
                _position = value;
            }
        }

        public double Height
        {
            get => _height;
            set
            {
                CheckWrite();
                _height = value;
            }
        }

        public string TextString
        {
            get => _textString;
            set
            {
                CheckWrite();
                _textString = value;
            }
        }

        internal override string DxfName => "TEXT";

        internal override List<Point3d> ExtremePoints() => new List<Point3d> { _position };

        internal override void Transform(Matrix3d m)
        {
            _position = _position.TransformBy(m);
            _height *= m.ScaleFactor;
        }

        internal override string Describe() => "Text \"" + _textString + "\" at " + _position;
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public Point3d Location { get; set; }
        public double TextHeight { get; set; }
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; }

        internal override List<Point3d> ExtremePoints() => new List<Point3d> { Location };

        internal override void Transform(Matrix3d m)
        {
            Location = Location.TransformBy(m);
            TextHeight *= m.ScaleFactor;
            Width *= m.ScaleFactor;
            Rotation += m.RotationAngle;
        }

        internal override string Describe() => "MText \"" + Contents + "\" at " + Location + " " + Attachment;
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> _records = new List<ObjectId>();

        public ObjectId this[string key]
        {
            get
            {
                ObjectId id = Find(key);
                if (id.Database == null)
                {
                    throw new Runtime.Exception(ErrorStatus.KeyNotFound);
                }
                return id;
            }
        }

        public bool Has(string key) => Find(key).Database != null;

        public ObjectId Add(SymbolTableRecord value)
        {
            CheckWrite();
            if (Has(value.Name))
            {
                throw new Runtime.Exception(ErrorStatus.DuplicateRecordName);
            }
            return Insert(value);
        }

        public IEnumerator GetEnumerator() => Live().GetEnumerator();

        internal ObjectId Insert(SymbolTableRecord record)
        {
            ObjectId id = Database.AddObject(record);
            _records.Add(id);
            return id;
        }

        private List<ObjectId> Live() => _records.Where(id => id.IsValid).ToList();

        private ObjectId Find(string key)
        {
            return Live().FirstOrDefault(id => string.Equals(((SymbolTableRecord)Database.GetObject(id)).Name, key, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class BlockTable : SymbolTable
    {
    }

    public class LayerTable : SymbolTable
    {
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public static readonly string ModelSpace = "*Model_Space";

        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public bool IsFromExternalReference { get; internal set; }

        /// <summary>The references in the drawing that insert this block.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var references = new ObjectIdCollection();
            foreach (ObjectId id in Database.ModelSpaceRecord)
            {
                if (Database.GetObject(id) is BlockReference reference && reference.BlockTableRecord.Equals(ObjectId))
                {
                    references.Add(id);
                }
            }
            return references;
        }

        public ObjectId AppendEntity(Entity entity)
        {
            CheckWrite();
            return Append(entity);
        }

        internal ObjectId Append(Entity entity)
        {
            ObjectId id = Database.AddObject(entity);
            _entities.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => _entities.Where(id => id.IsValid).ToList().GetEnumerator();
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; }
        public bool IsFrozen => false;
        public bool IsOff => false;
    }

    public class AbstractViewTableRecord : SymbolTableRecord
    {
        public double Width { get; internal set; }
    }

    public class ViewTableRecord : AbstractViewTableRecord
    {
    }

    /// <summary>A straight segment or a circular arc, each possibly extended, in the XY plane.</summary>
    internal sealed class CurvePiece
    {
        private const double Tol = 1e-9;

        private bool _isArc;
        private Point3d _a;
        private Point3d _b;
        private bool _extendA;
        private bool _extendB;
        private Point3d _center;
        private double _radius;
        private double _startAngle;
        private double _sweep;
        private bool _full;

        internal Point3d Start => _isArc ? At(_startAngle) : _a;
        internal Point3d End => _isArc ? At(_startAngle + _sweep) : _b;

        internal static CurvePiece Segment(Point3d a, Point3d b, bool extendA, bool extendB)
        {
            return new CurvePiece { _a = a, _b = b, _extendA = extendA, _extendB = extendB };
        }

        internal static CurvePiece CircularArc(Point3d center, double radius, double startAngle, double endAngle, bool full)
        {
            double sweep = Normalize(endAngle - startAngle);
            return new CurvePiece { _isArc = true, _center = center, _radius = radius, _startAngle = startAngle, _sweep = sweep == 0 ? 2 * Math.PI : sweep, _full = full };
        }

        internal Point3d ClosestPoint(Point3d p)
        {
            if (!_isArc)
            {
                double dx = _b.X - _a.X, dy = _b.Y - _a.Y, dz = _b.Z - _a.Z;
                double len2 = dx * dx + dy * dy + dz * dz;
                double t = len2 == 0 ? 0 : ((p.X - _a.X) * dx + (p.Y - _a.Y) * dy + (p.Z - _a.Z) * dz) / len2;
                return OnSegment(ClampSegment(t));
            }
            double angle = Math.Atan2(p.Y - _center.Y, p.X - _center.X);
            if (InSweep(angle))
            {
                return At(angle);
            }
            return Start.DistanceTo(p) <= End.DistanceTo(p) ? Start : End;
        }

        internal IEnumerable<Point3d> ExtremePoints()
        {
            yield return Start;
            yield return End;
            if (_isArc)
            {
                for (int k = 0; k < 4; k++)
                {
                    if (InSweep(k * Math.PI / 2))
                    {
                        yield return At(k * Math.PI / 2);
                    }
                }
            }
        }

        internal static IEnumerable<Point3d> Intersections(CurvePiece p, CurvePiece q)
        {
            if (p._isArc && !q._isArc)
            {
                return Intersections(q, p);
            }
            var result = new List<Point3d>();
            if (!p._isArc && !q._isArc)
            {
                double d1x = p._b.X - p._a.X, d1y = p._b.Y - p._a.Y, d2x = q._b.X - q._a.X, d2y = q._b.Y - q._a.Y;
                double den = d1x * d2y - d1y * d2x;
                if (Math.Abs(den) > 1e-12)
                {
                    double ex = q._a.X - p._a.X, ey = q._a.Y - p._a.Y;
                    double t = (ex * d2y - ey * d2x) / den, u = (ex * d1y - ey * d1x) / den;
                    if (p.SegmentAllows(t) && q.SegmentAllows(u))
                    {
                        result.Add(p.OnSegment(t));
                    }
                }
            }
            else if (!p._isArc)
            {
                double dx = p._b.X - p._a.X, dy = p._b.Y - p._a.Y, fx = p._a.X - q._center.X, fy = p._a.Y - q._center.Y;
                double a = dx * dx + dy * dy, b = 2 * (fx * dx + fy * dy), c = fx * fx + fy * fy - q._radius * q._radius;
                double disc = b * b - 4 * a * c;
                if (a > 0 && disc >= -Tol)
                {
                    double root = Math.Sqrt(Math.Max(0, disc));
                    foreach (double t in root == 0 ? new[] { -b / (2 * a) } : new[] { (-b - root) / (2 * a), (-b + root) / (2 * a) })
                    {
                        Point3d pt = p.OnSegment(t);
                        if (p.SegmentAllows(t) && q.InSweep(Math.Atan2(pt.Y - q._center.Y, pt.X - q._center.X)))
                        {
                            result.Add(pt);
                        }
                    }
                }
            }
            else
            {
                double dx = q._center.X - p._center.X, dy = q._center.Y - p._center.Y, d = Math.Sqrt(dx * dx + dy * dy);
                if (d > Tol && d <= p._radius + q._radius + Tol && d >= Math.Abs(p._radius - q._radius) - Tol)
                {
                    double a = (p._radius * p._radius - q._radius * q._radius + d * d) / (2 * d);
                    double h = Math.Sqrt(Math.Max(0, p._radius * p._radius - a * a));
                    double mx = p._center.X + a * dx / d, my = p._center.Y + a * dy / d;
                    foreach (int sign in h < Tol ? new[] { 1 } : new[] { 1, -1 })
                    {
                        var pt = new Point3d(mx + sign * h * dy / d, my - sign * h * dx / d, p._center.Z);
                        if (p.InSweep(Math.Atan2(pt.Y - p._center.Y, pt.X - p._center.X)) && q.InSweep(Math.Atan2(pt.Y - q._center.Y, pt.X - q._center.X)))
                        {
                            result.Add(pt);
                        }
                    }
                }
            }
            return result;
        }

        private static double Normalize(double angle)
        {
            double a = angle % (2 * Math.PI);
            return a < 0 ? a + 2 * Math.PI : a;
        }

        private bool InSweep(double angle)
        {
            double offset = Normalize(angle - _startAngle);
            return _full || offset <= _sweep + Tol || offset >= 2 * Math.PI - Tol;
        }

        private Point3d At(double angle) => new Point3d(_center.X + _radius * Math.Cos(angle), _center.Y + _radius * Math.Sin(angle), _center.Z);

        private bool SegmentAllows(double t) => (_extendA || t >= -Tol) && (_extendB || t <= 1 + Tol);

        private double ClampSegment(double t) => Math.Max(_extendA ? double.NegativeInfinity : 0, Math.Min(_extendB ? double.PositiveInfinity : 1, t));

        private Point3d OnSegment(double t) => new Point3d(_a.X + t * (_b.X - _a.X), _a.Y + t * (_b.Y - _a.Y), _a.Z + t * (_b.Z - _a.Z));
    }
}
