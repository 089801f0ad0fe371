// Stand-in for the CAD host's API (Civil 3D: Autodesk.Civil.ApplicationServices and
// .DatabaseServices): COGO points, which are entities of model space, and point groups, with
// only the members the plug-in calls plus the point number the host example sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        public static CivilDocument ActiveDocument
        {
            get
            {
                Database database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
                if (database == null)
                {
                    return null;
                }
                if (database.CivilDocument == null)
                {
                    database.CivilDocument = new CivilDocument(database);
                }
                return (CivilDocument)database.CivilDocument;
            }
        }
    }

    public class CivilDocument
    {
        internal CivilDocument(Database database)
        {
            CogoPoints = new CogoPointCollection(database);
            PointGroups = new PointGroupCollection(database);
        }

        public CogoPointCollection CogoPoints { get; }
        public PointGroupCollection PointGroups { get; }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public class DBObject : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
        private string _description = "";

        public string Name { get; internal set; }

        public string Description
        {
            get => _description;
            set
            {
                CheckWrite();
                _description = value;
            }
        }
    }

    public class Alignment : Autodesk.AutoCAD.DatabaseServices.Entity
    {
    }

    public class CogoPoint : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        private Point3d _location;
        private uint _pointNumber;
        private string _pointName = "";
        private string _rawDescription = "";

        internal CogoPoint(Point3d location, uint pointNumber)
        {
            _location = location;
            _pointNumber = pointNumber;
        }

        public Point3d Location => _location;

        /// <summary>Settable, as the host example loads numbered points and the plug-in numbers the points it creates.</summary>
        public uint PointNumber
        {
            get => _pointNumber;
            set
            {
                CheckWrite();
                _pointNumber = value;
            }
        }

        public string PointName
        {
            get => _pointName;
            set
            {
                CheckWrite();
                _pointName = value;
            }
        }

        public string RawDescription
        {
            get => _rawDescription;
            set
            {
                CheckWrite();
                _rawDescription = value;
            }
        }

        /// <summary>The DXF type name the plug-in's selection filter asks for.</summary>
        internal override string DxfName => "ADSK_AECC_POINT";

        internal override List<Point3d> ExtremePoints() => new List<Point3d> { _location };

        internal override void Transform(Matrix3d m) => _location = _location.TransformBy(m);

        internal override string Describe() => "CogoPoint " + _pointNumber + " " + _location;
    }

    public class CogoPointCollection : IEnumerable<ObjectId>
    {
        private readonly Database _database;

        internal CogoPointCollection(Database database)
        {
            _database = database;
        }

        /// <summary>Adds a point to model space with the next free point number.</summary>
        public ObjectId Add(Point3d location, bool useNextPointNumSetting)
        {
            uint next = Points().Select(p => p.PointNumber).DefaultIfEmpty(0u).Max() + 1;
            return _database.ModelSpaceRecord.Append(new CogoPoint(location, next));
        }

        public ObjectId GetPointByPointNumber(uint pointNumber)
        {
            CogoPoint point = Points().FirstOrDefault(p => p.PointNumber == pointNumber);
            return point == null ? default : point.ObjectId;
        }

        public bool Contains(uint pointNumber) => Points().Any(p => p.PointNumber == pointNumber);

        public IEnumerator<ObjectId> GetEnumerator() => Points().Select(p => p.ObjectId).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal IEnumerable<CogoPoint> Points() => _database.ModelSpaceEntities().OfType<CogoPoint>();
    }

    public abstract class PointGroupQuery
    {
        /// <summary>Whether the query takes the point number.</summary>
        internal abstract bool Includes(uint pointNumber);
    }

    /// <summary>IncludeNumbers: numbers and ranges separated by commas, such as "1,4-7".</summary>
    public class StandardPointGroupQuery : PointGroupQuery
    {
        public string IncludeNumbers { get; set; } = "";

        internal override bool Includes(uint pointNumber)
        {
            foreach (string part in IncludeNumbers.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ends = part.Split('-');
                if (uint.TryParse(ends[0], NumberStyles.None, CultureInfo.InvariantCulture, out uint low)
                    && uint.TryParse(ends[ends.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out uint high)
                    && pointNumber >= low && pointNumber <= high)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>A point group; its members are worked out from the query when Update is called.</summary>
    public class PointGroup : DBObject
    {
        private PointGroupQuery _query;
        private uint[] _pointNumbers = new uint[0];

        public PointGroupQuery SetQuery(PointGroupQuery query)
        {
            CheckWrite();
            PointGroupQuery previous = _query;
            _query = query;
            return previous;
        }

        public void Update()
        {
            CheckWrite();
            var points = new CogoPointCollection(Database).Points();
            _pointNumbers = _query == null ? new uint[0] : points.Select(p => p.PointNumber).Where(_query.Includes).OrderBy(n => n).ToArray();
        }

        public uint[] GetPointNumbers() => (uint[])_pointNumbers.Clone();
    }

    public class PointGroupCollection : IEnumerable<ObjectId>
    {
        private readonly Database _database;
        private readonly List<ObjectId> _groups = new List<ObjectId>();

        internal PointGroupCollection(Database database)
        {
            _database = database;
        }

        public int Count => Live().Count;

        public ObjectId Add(string name)
        {
            if (Live().Any(id => string.Equals(((PointGroup)_database.GetObject(id)).Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DuplicateRecordName);
            }
            ObjectId groupId = _database.AddObject(new PointGroup { Name = name });
            _groups.Add(groupId);
            return groupId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Live().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private List<ObjectId> Live() => _groups.Where(id => id.IsValid).ToList();
    }
}
