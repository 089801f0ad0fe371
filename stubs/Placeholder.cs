// Stand-in for the CAD host API: placeholder until the stubs land.
namespace Autodesk.AutoCAD.Runtime { }
