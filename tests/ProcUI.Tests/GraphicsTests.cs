using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadTransientGraphics;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ProcUI.Tests
{
    public class GraphicsTests
    {
        private static string Run(string script)
        {
            string drawing = Path.GetTempFileName();
            var output = new StringWriter();
            AcadHost.Host.Run(drawing, new StringReader(script), output);
            File.Delete(drawing);
            return output.ToString();
        }

        private static int Count(string text, string part) => text.Split(part).Length - 1;

        [Fact]
        public void TestShapesDrawsEveryShapeWithItsLabelAndClearGraphicsErasesThem()
        {
            string output = Run("TestShapes\nClearGraphics\n");
            // Shapes other tests left are redrawn when the drawing opens, before the command runs.
            string[] parts = output.Substring(output.IndexOf("Command: TestShapes")).Split("Static test graphics created.");
            // Circle, diamond, plus, line and polyline with their labels, and the text: 12 entities.
            Assert.Equal(12, Count(parts[0], "[AddTransient]"));
            // The polyline's label sits below the centre of its outline, (2,-4), not below (0,0).
            Assert.Contains("[AddTransient] MText \"POLYLINE\" at (2,-6,0)", parts[0]);
            Assert.Equal(12, Count(parts[1], "[EraseTransient]"));
            Assert.Contains("All transient graphics cleared.", parts[1]);
        }

        [Fact]
        public void TestFlickerWithoutShapesAsksForTestShapes()
        {
            Assert.Contains("Create test shapes first using TestShapes command.", Run("ClearGraphics\nTestFlicker\n"));
        }

        private static TransientGraphicsManager OpenManager()
        {
            AcApp.DocumentManager.MdiActiveDocument = new Document("test", new Database(), new StringReader(""), new StringWriter());
            TransientGraphicsManager manager = TransientGraphicsManager.Instance;
            manager.ClearAll();
            return manager;
        }

        [Fact]
        public void ManagerSkipsEmptyShapesAndRemovesByIndex()
        {
            TransientGraphicsManager manager = OpenManager();
            Point3d p = new Point3d(1, 1, 0);
            Assert.Null(manager.AddLine(p, p));
            Assert.Null(manager.AddPolyline(new Point3dCollection { p }));
            Assert.Null(manager.AddText(p, ""));
            TransientCircle circle = manager.AddCircle(p, 0.02);
            TransientPlus plus = manager.AddPlus(p, 0.02);
            manager.RemoveShapeAt(7);
            manager.RemoveShapeAt(manager.GetShapeIndex(circle));
            Assert.Equal(-1, manager.GetShapeIndex(circle));
            Assert.Equal(0, manager.GetShapeIndex(plus));
            Assert.Empty(circle.GetEntities());
        }

        [Fact]
        public void CoordinatorDrawsACircleForAStyleWithoutAShape()
        {
            var output = new StringWriter();
            AcApp.DocumentManager.MdiActiveDocument = new Document("styles", new Database(), new StringReader(""), output);
            // The window saves its marker size before it draws.
            PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();
            PointPairing.PointCorrelationModels.ModelRegistry.SaveOptions(new System.Collections.Generic.Dictionary<string, object> { ["GraphicsSizeFactor"] = 0.01 });
            ProcUI.GraphicsCoordinator.Instance.DisplayPoint(new Point3d(1, 1, 0), "rut_measurement", "index_circle");
            Assert.Contains("[AddTransient] Circle center (1,1,0)", output.ToString());
        }

        [Fact]
        public void EachShapeBlinksInItsOwnModeAndIntervalUntilStopped()
        {
            TransientGraphicsManager manager = OpenManager();
            TransientCircle circle = manager.AddCircle(new Point3d(0, 0, 0), 0.02, 1);
            TransientDiamond diamond = manager.AddDiamond(new Point3d(5, 0, 0), 0.02, 2);
            TransientPlus plus = manager.AddPlus(new Point3d(9, 0, 0), 0.02, 3);
            manager.StartVisibilityFlicker(circle, 20);
            manager.StartColorFlicker(diamond, 4, 30);
            manager.StartColorFlicker(plus, 1, 60000);
            bool hidden = false, recoloured = false;
            for (int i = 0; i < 400 && !(hidden && recoloured); i++)
            {
                Thread.Sleep(5);
                hidden |= !circle.IsVisible;
                recoloured |= diamond.GetEntities()[0].ColorIndex == 4;
            }
            Assert.Equal(3, plus.GetEntities()[0].ColorIndex);
            manager.StopAllFlicker();
            Assert.True(hidden && recoloured);
            Assert.True(circle.IsVisible);
            Assert.Equal(2, diamond.GetEntities()[0].ColorIndex);
        }
    }
}
