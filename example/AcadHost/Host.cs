// Host example: does AutoCAD's part for the plug-in, with the stand-in CAD API (stubs/). It loads the
// plug-in ("NETLOAD"), creates the class its ExtensionApplication attribute names and calls
// Initialize, opens a drawing text file and runs a script: a line read while no prompt waits is a
// command name, run through the plug-in's [CommandMethod]s; the commands' prompts read the next lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace AcadHost
{
    public static class Host
    {
        private static Dictionary<string, MethodInfo> _commands;
        private static IExtensionApplication _application;

        /// <summary>AcadHost drawing.txt &lt; script.scr: runs the script on the drawing, writing to standard output.</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AcadHost <drawing file> < <script>");
                return 2;
            }
            Run(args[0], Console.In, Console.Out);
            Application.Quit();
            _application?.Terminate();
            return 0;
        }

        /// <summary>
        /// Opens the drawing as the active document and runs the script on it. The first call loads
        /// the plug-in. Command classes get one instance per document, made when first needed.
        /// </summary>
        public static void Run(string drawingPath, TextReader script, TextWriter output)
        {
            var document = new Document(Path.GetFileName(drawingPath), new Database(), script, output);
            Application.DocumentManager.MdiActiveDocument = document;
            Editor editor = document.Editor;
            LoadDrawing(drawingPath, document.Database);
            if (_commands == null)
            {
                Load(editor);
            }
            var instances = new Dictionary<Type, object>();
            while (true)
            {
                Application.RaiseIdle();
                string line = editor.ReadLine();
                if (line == null)
                {
                    break;
                }
                string name = line.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                editor.WriteMessage("\nCommand: " + name + "\n");
                if (!_commands.TryGetValue(name, out MethodInfo method))
                {
                    editor.WriteMessage("Unknown command \"" + name.ToUpperInvariant() + "\".\n");
                    continue;
                }
                try
                {
                    object target = null;
                    if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType, out target))
                    {
                        target = Activator.CreateInstance(method.DeclaringType);
                        instances[method.DeclaringType] = target;
                    }
                    method.Invoke(target, null);
                }
                catch (System.Exception ex)
                {
                    editor.WriteMessage("\n" + Describe(ex, "command " + name.ToUpperInvariant()) + "\n");
                }
            }
            editor.WriteMessage("\n");
        }

        /// <summary>NETLOAD: finds the commands, then creates the extension application and calls Initialize.</summary>
        private static void Load(Editor editor)
        {
            Assembly plugin = Assembly.Load(new AssemblyName("ProcUI"));
            Type[] types;
            try
            {
                types = plugin.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types built on WPF do not load here; their commands are left out.
                types = ex.Types.Where(t => t != null).ToArray();
            }
            _commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in types)
            {
                try
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        foreach (CommandMethodAttribute command in method.GetCustomAttributes<CommandMethodAttribute>())
                        {
                            _commands.TryAdd(command.GlobalName, method);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    editor.WriteMessage("\n" + Describe(ex, "loading " + type.FullName) + "\n");
                }
            }
            Type applicationType = ExtensionApplicationType(plugin);
            if (applicationType == null)
            {
                return;
            }
            try
            {
                _application = (IExtensionApplication)Activator.CreateInstance(applicationType);
                _application.Initialize();
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage("\n" + Describe(ex, applicationType.FullName + ".Initialize") + "\n");
            }
        }

        /// <summary>
        /// The type the assembly's ExtensionApplication attribute names, read from the metadata:
        /// reflection over the assembly's attributes would load WPF for its ThemeInfo attribute.
        /// </summary>
        private static Type ExtensionApplicationType(Assembly plugin)
        {
            using (var pe = new PEReader(File.OpenRead(plugin.Location)))
            {
                MetadataReader reader = pe.GetMetadataReader();
                foreach (CustomAttributeHandle handle in reader.GetAssemblyDefinition().GetCustomAttributes())
                {
                    CustomAttribute attribute = reader.GetCustomAttribute(handle);
                    if (attribute.Constructor.Kind != HandleKind.MemberReference)
                    {
                        continue;
                    }
                    EntityHandle parent = reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent;
                    if (parent.Kind == HandleKind.TypeReference && reader.GetString(reader.GetTypeReference((TypeReferenceHandle)parent).Name) == nameof(ExtensionApplicationAttribute))
                    {
                        BlobReader blob = reader.GetBlobReader(attribute.Value);
                        blob.ReadUInt16();
                        string name = blob.ReadSerializedString();
                        return plugin.GetType(name) ?? Type.GetType(name, true);
                    }
                }
            }
            return null;
        }

        private static string Describe(System.Exception ex, string where)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return "Exception in " + where + ": " + ex.GetType().FullName + ": " + ex.Message;
        }

        /// <summary>
        /// Reads the drawing file, one entity a line: POINT x y [z], LINE x1 y1 x2 y2,
        /// ARC cx cy r startDeg endDeg, CIRCLE cx cy r, PLINE x1 y1 x2 y2 ..., COGO number x y z
        /// [description], GROUP name number number ... Entities get handles 1, 2, 3, ... in order.
        /// </summary>
        private static void LoadDrawing(string path, Database database)
        {
            CivilDocument civil = CivilApplication.ActiveDocument;
            var groups = new List<string[]>();
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                int lineNumber = 0;
                foreach (string text in File.ReadLines(path))
                {
                    lineNumber++;
                    string[] w = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        string kind = w[0].ToUpperInvariant();
                        if (kind == "GROUP" && w.Length > 1)
                        {
                            groups.Add(w);
                            continue;
                        }
                        if (kind == "COGO" && w.Length >= 5)
                        {
                            uint number = uint.Parse(w[1], CultureInfo.InvariantCulture);
                            if (civil.CogoPoints.Contains(number))
                            {
                                throw new InvalidDataException("point number " + number + " is used twice");
                            }
                            ObjectId id = civil.CogoPoints.Add(new Point3d(N(w, 2), N(w, 3), N(w, 4)), true);
                            var point = (CogoPoint)tr.GetObject(id, OpenMode.ForWrite);
                            point.PointNumber = number;
                            point.RawDescription = string.Join(" ", w.Skip(5));
                            continue;
                        }
                        Entity entity = NewEntity(kind, w);
                        if (entity == null)
                        {
                            throw new InvalidDataException("unknown entity line");
                        }
                        modelSpace.AppendEntity(entity);
                        tr.AddNewlyCreatedDBObject(entity, true);
                    }
                    catch (System.Exception ex) when (ex is FormatException || ex is InvalidDataException || ex is IndexOutOfRangeException)
                    {
                        throw new InvalidDataException(path + ":" + lineNumber + ": " + ex.Message + ": " + text);
                    }
                }
                foreach (string[] w in groups)
                {
                    var group = (PointGroup)tr.GetObject(civil.PointGroups.Add(w[1]), OpenMode.ForWrite);
                    group.SetQuery(new StandardPointGroupQuery { IncludeNumbers = string.Join(",", w.Skip(2)) });
                    group.Update();
                }
                tr.Commit();
            }
        }

        private static Entity NewEntity(string kind, string[] w)
        {
            switch (kind)
            {
                case "POINT" when w.Length == 3 || w.Length == 4:
                    return new DBPoint(new Point3d(N(w, 1), N(w, 2), w.Length == 4 ? N(w, 3) : 0));
                case "LINE" when w.Length == 5:
                    return new Line(new Point3d(N(w, 1), N(w, 2), 0), new Point3d(N(w, 3), N(w, 4), 0));
                case "ARC" when w.Length == 6:
                    return new Arc(new Point3d(N(w, 1), N(w, 2), 0), N(w, 3), N(w, 4) * Math.PI / 180, N(w, 5) * Math.PI / 180);
                case "CIRCLE" when w.Length == 4:
                    return new Circle(new Point3d(N(w, 1), N(w, 2), 0), Vector3d.ZAxis, N(w, 3));
                case "PLINE" when w.Length >= 5 && w.Length % 2 == 1:
                    var polyline = new Polyline(w.Length / 2);
                    for (int i = 0; i < w.Length / 2; i++)
                    {
                        polyline.AddVertexAt(i, new Point2d(N(w, 1 + 2 * i), N(w, 2 + 2 * i)), 0, 0, 0);
                    }
                    return polyline;
                default:
                    return null;
            }
        }

        private static double N(string[] w, int index) => double.Parse(w[index], NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
