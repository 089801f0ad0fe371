/*
 * Declares an empty public class with no fields, properties or methods.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Windows;
using System.Windows.Controls;
using System.Windows;
using Autodesk.AutoCAD.GraphicsInterface;
using System.Reflection.Emit;

public class Class1
{
}
