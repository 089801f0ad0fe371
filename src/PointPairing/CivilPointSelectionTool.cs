/*
 * Gathers Civil 3D COGO points from the active drawing and turns them into PointData lists, either
 * by an on-screen pick limited to COGO points or by choosing a point group from a numbered list on
 * the command line. The constructor captures the AutoCAD document, its editor and the Civil
 * document, and every method then works through those shared fields. Both public methods read
 * points in a transaction, convert each through ConvertCivilCogoPointToPointData and echo its
 * number and X/Y. Errors are reported rather than rethrown, so callers always get a list, possibly
 * empty or partial. Only the group path also drops points with NaN or infinite coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CivilDocument = Autodesk.Civil.ApplicationServices.CivilDocument;
using CivilApplication = Autodesk.Civil.ApplicationServices.CivilApplication;
using Proc_Data;
using PointPairing;

namespace PointPairing
{
    public class CivilPointSelectionTool
    {
        private Document acadDoc;
        private Editor editor;
        private CivilDocument civilDoc;
        
        /// <summary>
        /// The active documents are read once here, so an instance stays bound to the drawing that
        /// was active when it was created, even if the user later switches drawings.
        /// </summary>
        public CivilPointSelectionTool()
        {
            acadDoc = Application.DocumentManager.MdiActiveDocument;
            editor = acadDoc?.Editor;
            civilDoc = CivilApplication.ActiveDocument;
            
            if (acadDoc == null || editor == null || civilDoc == null)
            {
                throw new InvalidOperationException("需要同时打开AutoCAD和Civil3D应用程序");
            }
        }
        
        /// <summary>
        /// 提供手动选择Civil 3D点的方法
        /// </summary>
        /// <returns>选定的点数据列表</returns>
        public List<PointData> SelectCivilPoints()
        {
            List<PointData> pointDataList = new List<PointData>();
            
            if (acadDoc == null || editor == null)
            {
                throw new InvalidOperationException("Civil 3D操作不可用");
            }
            
            try
            {
                // 设置选择过滤器
                TypedValue[] filterValue = { 
                    new TypedValue((int)DxfCode.Start, "ADSK_AECC_POINT") 
                };
                
                // The DXF start-code filter lets the prompt accept only entities whose DXF name is
                // ADSK_AECC_POINT, so lines or blocks cannot enter the selection set.
                SelectionFilter selectionFilter = new SelectionFilter(filterValue);
                
                // 设置选择选项
                PromptSelectionOptions options = new PromptSelectionOptions();
                options.MessageForAdding = "\n请选择其他测图软件的点（Civil 3D点）：";
                
                // 执行选择
                PromptSelectionResult result = editor.GetSelection(options, selectionFilter);
                
                // Cancel, Escape or an empty pick gives back an empty list instead of throwing, so
                // callers must read an empty list as "nothing chosen".
                if (result.Status != PromptStatus.OK)
                    return pointDataList;
                
                SelectionSet selection = result.Value;
                if (selection == null)
                    return pointDataList;
                
                // 提取选定点的数据
                using (Transaction tx = acadDoc.Database.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject selectedObj in selection)
                    {
                        if (selectedObj != null)
                        {
                            ObjectId pointId = selectedObj.ObjectId;
                            // The as-cast yields null for any object that is not a CogoPoint, and
                            // the check below skips it, which guards again behind the selection
                            // filter.
                            CogoPoint civilPoint = tx.GetObject(pointId, OpenMode.ForRead) as CogoPoint;
                            if (civilPoint != null)
                            {
                                // Unlike the point-group path, no IsValidPoint check is made here,
                                // so every selected COGO point is kept.
                                PointData pointData = ConvertCivilCogoPointToPointData(civilPoint);
                                pointDataList.Add(pointData);
                                
                                editor.WriteMessage(
                                    $"\n选定点: ID={pointData.Id}, " +
                                    $"X={pointData.Coordinates.X:F3}, " +
                                    $"Y={pointData.Coordinates.Y:F3}");
                            }
                        }
                    }
                    // The transaction only reads objects; committing just ends it cleanly before
                    // the summary message.
                    tx.Commit();
                }
                
                editor.WriteMessage($"\n成功选择 {pointDataList.Count} 个其他测图软件的点");
            }
            catch (System.Exception ex)
            {
                // The exception is swallowed, and because the list is returned after the catch,
                // any points converted before the failure still reach the caller.
                editor?.WriteMessage($"\n选择Civil 3D点时出错: {ex.Message}");
            }
            
            return pointDataList;
        }

        /// <summary>
        /// 从Civil 3D点编组中获取点
        /// 在命令行列出所有Civil 3D点编组，用户输入编号选择编组，然后加载该编组中的点
        /// </summary>
        /// <returns>点编组中的点数据列表</returns>
        public List<PointData> GetPointsFromPointGroup()
        {
            List<PointData> pointDataList = new List<PointData>();

            if (acadDoc == null || editor == null || civilDoc == null)
            {
                throw new InvalidOperationException("Civil 3D操作不可用");
            }

            try
            {
                // 获取所有Civil 3D点编组
                PointGroupCollection pointGroups = civilDoc.PointGroups;
                if (pointGroups == null || pointGroups.Count == 0)
                {
                    editor.WriteMessage("\n当前Civil 3D文档中没有点编组");
                    return pointDataList;
                }

                // 获取点编组名称列表
                List<string> pointGroupNames = GetPointGroupNames();
                // GetPointGroupNames skips groups with empty names, so this list can be empty even
                // when the collection is not; the numbers shown index this list, not the
                // collection.
                if (pointGroupNames.Count == 0)
                {
                    editor.WriteMessage("\n当前Civil 3D文档中没有点编组");
                    return pointDataList;
                }

                // 在命令行列出点编组
                editor.WriteMessage("\n\n可用的Civil 3D点编组：");
                // Numbers are printed one-based, so with three groups the user sees 1, 2 and 3.
                for (int i = 0; i < pointGroupNames.Count; i++)
                {
                    editor.WriteMessage($"\n  {i + 1}. {pointGroupNames[i]}");
                }

                // 提示用户选择点编组
                PromptIntegerOptions numSelectionOptions = new PromptIntegerOptions($"\n请输入点编组编号（1-{pointGroupNames.Count}）：")
                {
                    AllowNegative = false,
                    AllowZero = false,
                    UpperLimit = pointGroupNames.Count,
                    LowerLimit = 1
                };

                // LowerLimit and UpperLimit make the editor re-prompt on out-of-range input, so an
                // OK result always holds a value from 1 to the number of names.
                PromptIntegerResult numResult = editor.GetInteger(numSelectionOptions);
                if (numResult.Status != PromptStatus.OK)
                    return pointDataList;

                // The one-based answer becomes a list index, so entering 2 picks
                // pointGroupNames[1].
                string selectedGroupName = pointGroupNames[numResult.Value - 1];

                // 加载选定点编组中的点
                using (Transaction tx = acadDoc.Database.TransactionManager.StartTransaction())
                {
                    PointGroup selectedPointGroup = null;
                    
                    // 遍历点编组集合找到选定的点编组
                    foreach (ObjectId pointGroupId in pointGroups)
                    {
                        PointGroup pointGroup = tx.GetObject(pointGroupId, OpenMode.ForRead) as PointGroup;
                        // The group is found again by name and the first match wins, so if two
                        // groups shared a name, the first one in the collection would be loaded
                        // whichever of their numbers was entered.
                        if (pointGroup != null && pointGroup.Name == selectedGroupName)
                        {
                            selectedPointGroup = pointGroup;
                            break;
                        }
                    }

                    if (selectedPointGroup == null)
                    {
                        editor.WriteMessage($"\n未找到点编组: {selectedGroupName}");
                        return pointDataList;
                    }

                    // 获取点编组中的点号
                    uint[] pointNumbers = selectedPointGroup.GetPointNumbers();
                    if (pointNumbers == null || pointNumbers.Length == 0)
                    {
                        editor.WriteMessage($"\n点编组 {selectedGroupName} 中没有点");
                        return pointDataList;
                    }

                    // 获取点编组中的点
                    CogoPointCollection cogoPoints = civilDoc.CogoPoints;
                    if (cogoPoints == null)
                    {
                        editor.WriteMessage("\n无法获取Civil 3D点集合");
                        return pointDataList;
                    }

                    foreach (uint pointNumber in pointNumbers)
                    {
                        ObjectId pointId = cogoPoints.GetPointByPointNumber(pointNumber);
                        // Only ids that report IsValid are opened; point numbers that resolve to
                        // no valid id are passed over without a message.
                        if (pointId.IsValid)
                        {
                            CogoPoint cogoPoint = tx.GetObject(pointId, OpenMode.ForRead) as CogoPoint;
                            if (cogoPoint != null)
                            {
                                PointData pointData = ConvertCivilCogoPointToPointData(cogoPoint);
                                if (IsValidPoint(pointData)) // 排除无效点
                                {
                                    // Points rejected by IsValidPoint are neither added nor
                                    // echoed, so the final count reports only the points kept.
                                    pointDataList.Add(pointData);
                                    editor.WriteMessage(
                                        $"\n点编组中的点: ID={pointData.Id}, " +
                                        $"X={pointData.Coordinates.X:F3}, " +
                                        $"Y={pointData.Coordinates.Y:F3}");
                                }
                            }
                        }
                    }

                    tx.Commit();
                }

                // This summary is reached only when the whole load succeeds; the early returns
                // above report their own reason instead.
                editor.WriteMessage($"\n成功从点编组 '{selectedGroupName}' 加载 {pointDataList.Count} 个点");
            }
            catch (System.Exception ex)
            {
                editor?.WriteMessage($"\n从Civil 3D点编组获取点时出错: {ex.Message}");
            }

            return pointDataList;
        }

        /// <summary>
        /// 获取所有Civil 3D点编组的名称列表
        /// </summary>
        private List<string> GetPointGroupNames()
        {
            List<string> names = new List<string>();

            // With no document available, this gives back an empty list, which the caller reports
            // as "no point groups".
            if (civilDoc == null || acadDoc == null)
                return names;

            PointGroupCollection pointGroups = civilDoc.PointGroups;
            if (pointGroups == null)
                return names;

            // Each group is opened in its own short transaction, and names are added in the
            // collection's enumeration order, which GetPointsFromPointGroup relies on when mapping
            // the user's number back to a name.
            foreach (ObjectId pointGroupId in pointGroups)
            {
                using (Transaction tx = acadDoc.Database.TransactionManager.StartTransaction())
                {
                    PointGroup pointGroup = tx.GetObject(pointGroupId, OpenMode.ForRead) as PointGroup;
                    // Null objects and unnamed groups are left out, so the name count can be lower
                    // than the collection count.
                    if (pointGroup != null && !string.IsNullOrEmpty(pointGroup.Name))
                    {
                        names.Add(pointGroup.Name);
                    }
                    tx.Commit();
                }
            }

            return names;
        }
        
        /// <summary>
        /// 检查点是否为有效的点（用于过滤）
        /// </summary>
        private bool IsValidPoint(PointData pointData)
        {
            // 检查坐标是否有效
            if (double.IsNaN(pointData.Coordinates.X) || double.IsNaN(pointData.Coordinates.Y))
                return false;
                
            // 检查坐标是否为无穷大
            if (double.IsInfinity(pointData.Coordinates.X) || double.IsInfinity(pointData.Coordinates.Y))
                return false;
            
            // Only NaN and infinity are rejected; zero or very large finite coordinates pass.
            return true;
        }
        
        /// <summary>
        /// 将Civil 3D的CogoPoint转换为通用的PointData对象
        /// </summary>
        private PointData ConvertCivilCogoPointToPointData(CogoPoint cogoPoint)
        {
            // Both callers already skip null points, so this throw only fires on a direct misuse.
            if (cogoPoint == null)
                throw new ArgumentNullException(nameof(cogoPoint));
                
            // 获取Civil 3D点的坐标和属性
            Point3d location = cogoPoint.Location;
            // Elevation is dropped: only plan X and Y go into the 2D coordinates, so two points
            // differing only in Z become identical here.
            Point2d coordinates = new Point2d(location.X, location.Y);
            
            // 创建PointData对象
            PointData pointData = new PointData((int)cogoPoint.PointNumber, coordinates);
            
            // The Civil point number becomes the PointData Id that both public methods echo on the
            // command line.
            return pointData;
        }
    }
}
