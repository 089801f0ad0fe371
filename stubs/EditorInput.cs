// Stand-in for the CAD host's API (Autodesk.AutoCAD.EditorInput): the editor answers prompts from the
// script, one line per answer, and writes each prompt and the answer to the output as the command
// history shows them. An empty line is Enter; "*Cancel*" or the end of input is Esc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        None,
        Cancel,
        Error
    }

    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    public class PointMonitorEventArgs : EventArgs
    {
    }

    public class KeywordCollection
    {
        private readonly List<string[]> _keywords = new List<string[]>();

        public string Default { get; set; }

        public void Add(string globalName)
        {
            Add(globalName, globalName, globalName);
        }

        public void Add(string globalName, string localName, string displayName)
        {
            _keywords.Add(new[] { globalName, localName, displayName });
        }

        internal int Count => _keywords.Count;

        internal string Display => string.Join("/", _keywords.Select(k => k[2].Replace("&", "")));

        /// <summary>The global name of the keyword whose global or local name is the text, or null.</summary>
        internal string Match(string text)
        {
            string[] found = _keywords.FirstOrDefault(k => string.Equals(k[0], text, StringComparison.OrdinalIgnoreCase) || string.Equals(k[1], text, StringComparison.OrdinalIgnoreCase));
            return found?[0];
        }
    }

    public class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;

        /// <summary>
        /// The prompt as shown: the keywords in brackets and the default in angle brackets, where the
        /// message does not already show them, then ": ".
        /// </summary>
        internal string Text(string defaultValue)
        {
            string message = Message ?? "";
            string keywords = AppendKeywordsToMessage && Keywords.Count > 0 && !message.Contains("[" + Keywords.Display + "]") ? " [" + Keywords.Display + "]" : "";
            string shownDefault = defaultValue != null && !message.Contains("<" + defaultValue + ">") ? " <" + defaultValue + ">" : "";
            if (keywords.Length == 0 && shownDefault.Length == 0)
            {
                return message;
            }
            return message.TrimEnd().TrimEnd(':', '：').TrimEnd() + keywords + shownDefault + ": ";
        }
    }

    public class PromptEditorOptions : PromptOptions
    {
        protected PromptEditorOptions(string message)
            : base(message)
        {
        }
    }

    public class PromptCornerOptions : PromptEditorOptions
    {
        protected PromptCornerOptions(string message)
            : base(message)
        {
        }

        public bool AllowNone { get; set; }
    }

    public class PromptPointOptions : PromptCornerOptions
    {
        public PromptPointOptions(string message)
            : base(message)
        {
        }
    }

    public class PromptNumericalOptions : PromptEditorOptions
    {
        protected PromptNumericalOptions(string message)
            : base(message)
        {
        }

        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public bool UseDefaultValue { get; set; }

        /// <summary>Null when the value is allowed, else the message that rejects it.</summary>
        internal string Reject(double value)
        {
            if (!AllowNegative && value < 0)
            {
                return "Value must be positive.";
            }
            return !AllowZero && value == 0 ? "Value must be nonzero." : null;
        }
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message)
            : base(message)
        {
        }

        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message)
            : base(message)
        {
        }

        public double DefaultValue { get; set; }
    }

    public class PromptDistanceOptions : PromptNumericalOptions
    {
        public PromptDistanceOptions(string message)
            : base(message)
        {
        }
    }

    public class PromptKeywordOptions : PromptEditorOptions
    {
        public PromptKeywordOptions(string message)
            : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public class PromptEntityOptions : PromptEditorOptions
    {
        private readonly List<KeyValuePair<Type, bool>> _allowed = new List<KeyValuePair<Type, bool>>();

        public PromptEntityOptions(string message)
            : base(message)
        {
        }

        internal string RejectMessage { get; private set; } = "\nInvalid object type.";

        public void SetRejectMessage(string message)
        {
            RejectMessage = message;
        }

        public void AddAllowedClass(Type type, bool exactMatch)
        {
            _allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));
        }

        internal bool Allows(Entity entity)
        {
            return _allowed.Count == 0 || _allowed.Any(a => a.Value ? entity.GetType() == a.Key : a.Key.IsInstanceOfType(entity));
        }
    }

    public class PromptFileOptions : PromptEditorOptions
    {
        protected PromptFileOptions(string message)
            : base(message)
        {
        }

        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public string InitialFileName { get; set; }
    }

    public class PromptSaveFileOptions : PromptFileOptions
    {
        public PromptSaveFileOptions(string message)
            : base(message)
        {
        }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value)
            : base(status, null)
        {
            Value = value;
        }

        public int Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value)
            : base(status, null)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value)
            : base(status, null)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId)
            : base(status, null)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string path)
            : base(status, path)
        {
        }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId objectId)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            _ids = ids.ToArray();
        }

        public int Count => _ids.Length;

        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();

        public IEnumerator GetEnumerator() => _ids.Select(id => new SelectedObject(id)).GetEnumerator();
    }

    /// <summary>Keeps only entities whose DXF type name (DxfCode.Start) is in the filter's lists.</summary>
    public class SelectionFilter
    {
        private readonly TypedValue[] _values;

        public SelectionFilter(TypedValue[] value)
        {
            _values = value ?? new TypedValue[0];
        }

        internal bool Passes(Entity entity)
        {
            return _values.Where(v => v.TypeCode == (int)DxfCode.Start)
                          .All(v => Convert.ToString(v.Value).Split(',').Any(n => string.Equals(n.Trim(), entity.DxfName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class Editor
    {
        private readonly TextReader _script;
        private readonly TextWriter _output;
        private readonly Queue<string> _sent = new Queue<string>();
        private bool _atLineStart = true;

        internal Editor(Document document, TextReader script, TextWriter output)
        {
            Document = document;
            _script = script;
            _output = output;
        }

        public event PointMonitorEventHandler PointMonitor;

        public Document Document { get; }

        /// <summary>Stand-in only: the next command-line input (queued text first), or null at the end.</summary>
        public string ReadLine()
        {
            return _sent.Count > 0 ? _sent.Dequeue() : _script.ReadLine();
        }

        public void WriteMessage(string message, params object[] parameter)
        {
            Write(parameter != null && parameter.Length > 0 ? string.Format(message, parameter) : message);
        }

        /// <summary>There is no screen to regenerate.</summary>
        public void Regen()
        {
        }

        /// <summary>There is no screen to refresh.</summary>
        public void UpdateScreen()
        {
        }

        /// <summary>A view that shows the drawing's extents, with a margin; 100 units wide when empty.</summary>
        public ViewTableRecord GetCurrentView()
        {
            double width = 0;
            List<Extents3d> boxes = Document.Database.ModelSpaceEntities().Select(e => e.Bounds).Where(b => b.HasValue).Select(b => b.Value).ToList();
            if (boxes.Count > 0)
            {
                width = Math.Max(boxes.Max(b => b.MaxPoint.X) - boxes.Min(b => b.MinPoint.X), boxes.Max(b => b.MaxPoint.Y) - boxes.Min(b => b.MinPoint.Y)) * 1.1;
            }
            return new ViewTableRecord { Width = width > 0 ? width : 100 };
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string line = Ask(options.Text(options.Keywords.Default));
                if (line == null)
                {
                    return new PromptResult(PromptStatus.Cancel, null);
                }
                if (line.Length == 0 && options.Keywords.Default != null)
                {
                    return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                }
                if (line.Length == 0 && options.AllowNone)
                {
                    return new PromptResult(PromptStatus.None, "");
                }
                string keyword = line.Length > 0 ? options.Keywords.Match(line) : null;
                if (keyword != null || (line.Length > 0 && options.AllowArbitraryInput))
                {
                    return new PromptResult(PromptStatus.OK, keyword ?? line);
                }
                Write("\nInvalid option keyword.\n");
            }
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string line = Ask(options.Text(options.UseDefaultValue ? options.DefaultValue.ToString(CultureInfo.InvariantCulture) : null));
                if (line == null)
                {
                    return new PromptIntegerResult(PromptStatus.Cancel, 0);
                }
                if (line.Length == 0 && options.UseDefaultValue)
                {
                    return new PromptIntegerResult(PromptStatus.OK, options.DefaultValue);
                }
                string reject = "Requires an integer value.";
                if (int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    reject = options.Reject(value);
                    if (reject == null && (value < options.LowerLimit || value > options.UpperLimit))
                    {
                        reject = "Value must be between " + options.LowerLimit + " and " + options.UpperLimit + ".";
                    }
                    if (reject == null)
                    {
                        return new PromptIntegerResult(PromptStatus.OK, value);
                    }
                }
                Write("\n" + reject + "\n");
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string line = Ask(options.Text(options.UseDefaultValue ? options.DefaultValue.ToString(CultureInfo.InvariantCulture) : null));
                if (line == null)
                {
                    return new PromptDoubleResult(PromptStatus.Cancel, 0);
                }
                if (line.Length == 0 && options.UseDefaultValue)
                {
                    return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue);
                }
                string reject = "Requires a numeric value.";
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    reject = options.Reject(value);
                    if (reject == null)
                    {
                        return new PromptDoubleResult(PromptStatus.OK, value);
                    }
                }
                Write("\n" + reject + "\n");
            }
        }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string line = Ask(options.Text(null));
                if (line == null)
                {
                    return new PromptPointResult(PromptStatus.Cancel, default);
                }
                if (line.Length == 0 && options.AllowNone)
                {
                    return new PromptPointResult(PromptStatus.None, default);
                }
                Point3d? point = ParsePoint(line);
                if (point.HasValue)
                {
                    return new PromptPointResult(PromptStatus.OK, point.Value);
                }
                Write("\nInvalid point.\n");
            }
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string line = Ask(options.Text(null));
                if (line == null)
                {
                    return new PromptEntityResult(PromptStatus.Cancel, default);
                }
                Entity entity = FindEntity(line);
                if (entity == null)
                {
                    Write("\n*Invalid selection*\n");
                }
                else if (!options.Allows(entity))
                {
                    Write(options.RejectMessage + "\n");
                }
                else
                {
                    return new PromptEntityResult(PromptStatus.OK, entity.ObjectId);
                }
            }
        }

        public PromptSelectionResult GetSelection()
        {
            return GetSelection(null, null);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            return GetSelection(options, null);
        }

        /// <summary>Answers: ALL, "W x1,y1 x2,y2" (entities inside the window), or handles separated by spaces.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            while (true)
            {
                string line = Ask(options?.MessageForAdding ?? "\nSelect objects: ");
                if (line == null)
                {
                    return new PromptSelectionResult(PromptStatus.Cancel, null);
                }
                List<Entity> candidates = Document.Database.ModelSpaceEntities().Where(e => filter == null || filter.Passes(e)).ToList();
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                List<Entity> picked = null;
                if (words.Length == 1 && string.Equals(words[0], "ALL", StringComparison.OrdinalIgnoreCase))
                {
                    picked = candidates;
                }
                else if (words.Length == 3 && string.Equals(words[0], "W", StringComparison.OrdinalIgnoreCase) && ParsePoint(words[1]).HasValue && ParsePoint(words[2]).HasValue)
                {
                    Point3d a = ParsePoint(words[1]).Value, b = ParsePoint(words[2]).Value;
                    picked = candidates.Where(e => e.Bounds.HasValue && Inside(e.Bounds.Value, a, b)).ToList();
                }
                else if (words.All(w => FindEntity(w) != null))
                {
                    picked = words.Select(FindEntity).Distinct().Where(candidates.Contains).ToList();
                }
                if (picked == null)
                {
                    Write("\n*Invalid selection*\n");
                    continue;
                }
                Write(picked.Count + " found\n");
                return picked.Count == 0
                    ? new PromptSelectionResult(PromptStatus.Error, null)
                    : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(picked.Select(e => e.ObjectId)));
            }
        }

        /// <summary>A path; Enter takes the initial directory and file name when there is one.</summary>
        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options)
        {
            string initial = string.IsNullOrEmpty(options.InitialFileName) ? null : Path.Combine(options.InitialDirectory ?? "", options.InitialFileName);
            while (true)
            {
                string line = Ask(options.Text(initial));
                if (line == null)
                {
                    return new PromptFileNameResult(PromptStatus.Cancel, null);
                }
                if (line.Length > 0 || initial != null)
                {
                    return new PromptFileNameResult(PromptStatus.OK, line.Length > 0 ? line : initial);
                }
            }
        }

        internal void Queue(string text)
        {
            foreach (string part in text.Split('\n'))
            {
                if (part.Trim().Length > 0)
                {
                    _sent.Enqueue(part.Trim());
                }
            }
        }

        /// <summary>Writes to the command line; a leading newline is dropped where a line has just ended.</summary>
        internal void Write(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (_atLineStart && text[0] == '\n')
            {
                text = text.Substring(1);
            }
            _output.Write(text);
            _atLineStart = text.Length > 0 ? text[text.Length - 1] == '\n' : _atLineStart;
            _output.Flush();
        }

        /// <summary>Shows the prompt and reads its answer; null for Esc ("*Cancel*" or the end of input).</summary>
        private string Ask(string prompt)
        {
            Write(prompt);
            string line = ReadLine();
            if (line == null || line.Trim() == "*Cancel*")
            {
                Write("*Cancel*\n");
                return null;
            }
            Write(line + "\n");
            return line.Trim();
        }

        private Entity FindEntity(string handle)
        {
            if (!long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value))
            {
                return null;
            }
            var entity = Document.Database.GetObjectByHandle(value) as Entity;
            return entity != null && Document.Database.ModelSpaceEntities().Contains(entity) ? entity : null;
        }

        private static Point3d? ParsePoint(string text)
        {
            string[] parts = text.Split(',');
            var values = new double[3];
            if (parts.Length < 2 || parts.Length > 3)
            {
                return null;
            }
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return null;
                }
            }
            return new Point3d(values[0], values[1], values[2]);
        }

        private static bool Inside(Extents3d box, Point3d a, Point3d b)
        {
            return box.MinPoint.X >= Math.Min(a.X, b.X) && box.MaxPoint.X <= Math.Max(a.X, b.X)
                && box.MinPoint.Y >= Math.Min(a.Y, b.Y) && box.MaxPoint.Y <= Math.Max(a.Y, b.Y);
        }
    }
}
