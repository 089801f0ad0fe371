/*
 * Collects 2D points for automatic connection-line generation from the active AutoCAD drawing.
 * Entities are gathered from the user's selection or from every model-space entity. Only entities
 * that are visible, on a layer that is neither frozen nor off, and accepted by IsWanted are kept,
 * and external-reference contents can be added on request. ExtractPointsFromEntities then gathers
 * endpoints, vertices and pairwise intersections, merges points closer than the tolerance and
 * numbers the survivors. GetXrefEntities must run before extraction so that the shared placement
 * map moves xref geometry into drawing coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using PointPairing.PointCorrelationModels;
using Proc_Data;

namespace PointPairing
{
    /// <summary>
    /// CAD에서 연결선을 자동으로 생성하기 위한 도면 요소 기반 점 추출기
    /// </summary>
    public class EntityPointExtraction
    {
        /// <summary>
        /// Error status checked in FindIntersectionPoints: a pair whose IntersectWith fails with
        /// this status is logged and skipped, while any other failure is rethrown to the outer
        /// handler.
        /// </summary>
        private const int IntersectNotSupportedStatus = 312;

        private Document m_doc;
        private Editor m_ed;
        private Database m_db;
        /// <summary>
        /// Keeps counting across calls on the same instance, so the second extraction continues
        /// numbering where the first stopped rather than restarting at 1.
        /// </summary>
        private int m_idCounter = 1; // 점 ID 생성을 위한 카운터
        /// <summary>
        /// Filled by GetXrefEntities and read by ExtractPointsFromEntities and
        /// FindIntersectionPoints. An id with no entry is used as stored, so xref entities without
        /// an insertion keep their block coordinates.
        /// </summary>
        private readonly Dictionary<ObjectId, Matrix3d> m_xrefTransforms = new Dictionary<ObjectId, Matrix3d>(); // XREF 요소의 삽입 변환

        /// <summary>
        /// 점 요소(DBPoint)를 추출에 포함할지 여부
        /// </summary>
        public bool IncludePoints { get; set; } = true;

        /// <summary>
        /// 점이 아닌 요소(선, 호, 폴리선 등)의 끝점, 정점, 교차점을 추출에 포함할지 여부
        /// </summary>
        public bool IncludeNonPoints { get; set; } = true;

        /// <summary>
        /// 활성 문서의 문서, 편집기, 데이터베이스로 추출기를 만든다
        /// </summary>
        public EntityPointExtraction()
        {
            // With no active document all three fields stay null, and each public extraction
            // method then throws before doing any work.
            m_doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            m_ed = m_doc?.Editor;
            m_db = m_doc?.Database;
        }

        /// <summary>
        /// 처리기가 있는 형식이고 점/비점 설정에 맞는 요소인지 확인
        /// </summary>
        private bool IsWanted(Entity ent)
        {
            // DBPoint entities are gated by IncludePoints and all others by IncludeNonPoints.
            // Either way, the type must also be in at least one of the three filter sets, so a
            // type in none is dropped even when both flags are true.
            return (ent is DBPoint ? IncludePoints : IncludeNonPoints) &&
                (EntityTypeFilter.IsTypeInFilter(ent, EntityTypeFilter.EndpointEntities) ||
                 EntityTypeFilter.IsTypeInFilter(ent, EntityTypeFilter.VertexEntities) ||
                 EntityTypeFilter.IsTypeInFilter(ent, EntityTypeFilter.IntersectableEntities));
        }

        /// <summary>
        /// 선택된 요소들에서 연결선 생성을 위한 점들을 추출
        /// </summary>
        public List<PointData> ExtractPointsFromSelection(bool includeXrefs = false, double tolerance = 0.001)
        {
            // This check sits outside the try, so a missing document surfaces as an exception
            // instead of the empty list returned for later failures.
            if (m_doc == null || m_ed == null || m_db == null)
            {
                throw new InvalidOperationException("AutoCAD 문서 정보가 필요합니다.");
            }

            List<ObjectId> allEntities = new List<ObjectId>();

            try
            {
                // 1. 현재 도면의 요소 선택
                PromptSelectionOptions opts = new PromptSelectionOptions
                {
                    MessageForAdding = "점을 추출할 요소들을 선택하세요:"
                };

                PromptSelectionResult psr = m_ed.GetSelection(opts);
                // A cancelled or empty prompt returns an empty list without touching the xref
                // step.
                if (psr.Status != PromptStatus.OK) return new List<PointData>();

                SelectionSet selSet = psr.Value;
                if (selSet != null)
                {
                    foreach (ObjectId id in selSet.GetObjectIds())
                    {
                        // Each selected id is opened in its own short transaction. Visibility,
                        // layer state and IsWanted are applied exactly as in the model-space scan.
                        using (Transaction tr = m_db.TransactionManager.StartTransaction())
                        {
                            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            // Only elements that are visible and on a layer that is neither frozen
                            // nor switched off are collected.
                            if (ent != null && ent.Visible) 
                            {
                                LayerTableRecord layer = tr.GetObject(ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                                if (layer != null && !layer.IsFrozen && !layer.IsOff) 
                                {
                                    if (IsWanted(ent))
                                    {
                                        allEntities.Add(id);
                                    }
                                }
                            }
                            tr.Commit();
                        }
                    }
                }

                // 2. XREF 포함 시 추가 요소 수집
                if (includeXrefs)
                {
                    var xrefEntities = GetXrefEntities();
                    allEntities.AddRange(xrefEntities);
                }

                // Any exception up to and including extraction is logged and turned into an empty
                // list, so callers cannot tell a failure from a selection that yielded no points.
                return ExtractPointsFromEntities(allEntities, tolerance);
            }
            catch (System.Exception ex)
            {
                m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 요소 기반 점 추출 중 오류 발생: {ex.Message}");
                return new List<PointData>();
            }
        }

        /// <summary>
        /// 모든 요소에서 도면 점 추출 (ExecuteGenerateLine에서 사용)
        /// </summary>
        public List<PointData> ExtractPointsFromAllVisible(bool includeXrefs = false, double tolerance = 0.001)
        {
            if (m_doc == null || m_ed == null || m_db == null)
            {
                throw new InvalidOperationException("AutoCAD 문서 정보가 필요합니다.");
            }

            // Both extraction entry points fill only the id list and leave geometry work to
            // ExtractPointsFromEntities.
            m_ed?.WriteMessage($"[DEBUG_GEN_LINE] ExtractPointsFromAllVisible 시작. includeXrefs: {includeXrefs}, tolerance: {tolerance}");
            List<ObjectId> visibleEntities = new List<ObjectId>();

            try
            {
                using (Transaction tr = m_db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(m_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (bt == null) return new List<PointData>();

                    BlockTableRecord modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (modelSpace == null) return new List<PointData>();

                    // Only direct children of model space are scanned; a block reference
                    // contributes its insertion point through GetVerticesOfEntity, not the
                    // geometry inside the block.
                    foreach (ObjectId id in modelSpace)
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent != null && ent.Visible) 
                        {
                            LayerTableRecord layer = tr.GetObject(ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                            if (layer != null && !layer.IsFrozen && !layer.IsOff) 
                            {
                                if (IsWanted(ent))
                                {
                                    visibleEntities.Add(id);
                                }
                            }
                        }
                    }
                    // The transaction is committed before the xref step, which opens its own
                    // transaction.
                    tr.Commit();
                }

                if (includeXrefs)
                {
                    var xrefEntities = GetXrefEntities();
                    visibleEntities.AddRange(xrefEntities);
                }

                return ExtractPointsFromEntities(visibleEntities, tolerance);
            }
            catch (System.Exception ex)
            {
                m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 모든 요소 기반 점 추출 중 오류 발생: {ex.Message}");
                return new List<PointData>();
            }
        }

        /// <summary>
        /// XREF 참조 요소들 수집
        /// </summary>
        private List<ObjectId> GetXrefEntities()
        {
            var xrefEntities = new List<ObjectId>();
            // The editor is not required here, so collection can proceed without one; messages are
            // simply dropped.
            if (m_doc == null || m_db == null)
            {
                return xrefEntities;
            }

            m_ed?.WriteMessage($"\n[DEBUG_GEN_LINE] GetXrefEntities 시작.");

            try
            {
                using (Transaction tr = m_db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(m_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (bt == null) return xrefEntities;

                    // Every block definition is scanned, but only those flagged as external
                    // references contribute elements. Entities inside them are in the block's own
                    // coordinates; the first insertion of the reference places them in the drawing.
                    m_xrefTransforms.Clear();
                    foreach (ObjectId btrId in bt)
                    {
                        BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                        if (btr != null && btr.IsFromExternalReference)
                        {
                            Matrix3d? placement = null;
                            // GetBlockReferenceIds is asked for direct references only. The loop
                            // breaks after the first one, so with several insertions of the same
                            // xref, every entity is placed by the first insertion only.
                            foreach (ObjectId refId in btr.GetBlockReferenceIds(true, false))
                            {
                                // BlockTransform maps block coordinates to drawing coordinates.
                                // For example, an insertion at (100,50) with unit scale moves a
                                // block point (1,2) to (101,52).
                                placement = ((BlockReference)tr.GetObject(refId, OpenMode.ForRead)).BlockTransform;
                                break;
                            }
                            // XREF 블록의 요소들 수집
                            foreach (ObjectId entityId in btr)
                            {
                                Entity entity = tr.GetObject(entityId, OpenMode.ForRead) as Entity;
                                if (entity != null && entity.Visible) // 요소 레벨에서 Visible 검사
                                {
                                    LayerTableRecord layer = tr.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord;
                                    if (layer != null && !layer.IsFrozen && !layer.IsOff) // 레이어 가시성 검사
                                    {
                                        if (IsWanted(entity))
                                        {
                                            xrefEntities.Add(entityId);
                                            // The placement is stored only for ids that passed the
                                            // filters. An xref with no insertion leaves placement
                                            // null, and its entities are added without a
                                            // transform.
                                            if (placement.HasValue) m_xrefTransforms[entityId] = placement.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // A failure partway through returns whatever ids were already collected, and the
                // transform map stays partly filled.
                m_ed?.WriteMessage($"[DEBUG_GEN_LINE] XREF 요소 수집 중 오류: {ex.Message}");
            }

            return xrefEntities;
        }

        /// <summary>
        /// 선택된 도면 요소들(Entity)로부터 점 데이터 추출
        /// </summary>
        public List<PointData> ExtractPointsFromEntities(IEnumerable<ObjectId> entityIds, double tolerance)
        {
            List<Point3d> cadPoints = new List<Point3d>();
            // A null id list gives an empty result rather than an exception; an empty list
            // proceeds normally and returns an empty result.
            if (m_doc == null || m_db == null || entityIds == null)
                return new List<PointData>();

            try
            {
                using (Transaction tr = m_db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId entityId in entityIds)
                    {
                        Entity entity = tr.GetObject(entityId, OpenMode.ForRead) as Entity;
                        // For xref entities a transformed in-memory copy replaces the opened
                        // entity, so endpoints and vertices come out in drawing coordinates.
                        if (entity != null && m_xrefTransforms.TryGetValue(entityId, out Matrix3d placement))
                            entity = entity.GetTransformedCopy(placement);
                        if (entity != null)
                        {
                            // Get endpoints
                            List<Point3d> endpoints = GetEndpointsOfEntity(entity);
                            // Polylines add their first and last vertex here and again among the
                            // vertices. The repeats are merged later by RemoveDuplicatePoints.
                            cadPoints.AddRange(endpoints);

                            // Get vertices
                            List<Point3d> vertices = GetVerticesOfEntity(entity);
                            cadPoints.AddRange(vertices);
                        }
                    }

                    // Intersections reopen the ids in the same transaction and apply the same
                    // transforms, so they share one coordinate space with the endpoints.
                    List<Point3d> intersections = FindIntersectionPoints(entityIds, tr);
                    cadPoints.AddRange(intersections);

                    tr.Commit();
                }

                // Merging happens on the full 3D list before the Z value is dropped in conversion.
                List<Point3d> processedCadPoints = RemoveDuplicatePoints(cadPoints, tolerance);
                return ConvertCadToPointData(processedCadPoints);
            }
            catch (System.Exception ex)
            {
                m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 요소 기반 점 추출 중 오류: {ex.Message}");
                return new List<PointData>();
            }
        }

        /// <summary>
        /// Returns the open ends of a curve. Closed polylines, closed splines, circles and ellipses
        /// give none, and types not listed fall through to an empty list.
        /// </summary>
        private List<Point3d> GetEndpointsOfEntity(Entity ent)
        {
            List<Point3d> endpoints = new List<Point3d>();
            try
            {
                switch (ent)
                {
                    case Line line:
                        endpoints.Add(line.StartPoint);
                        endpoints.Add(line.EndPoint);
                        break;

                    // The arc ends are taken from the arc's own start and end points, so they
                    // match the real ends whatever the arc's normal is.
                    case Arc arc:
                        Point3d arcStart = arc.StartPoint;
                        Point3d arcEnd = arc.EndPoint;
                        endpoints.Add(arcStart);
                        endpoints.Add(arcEnd);
                        break;

                    case Circle circle: 
                        break;

                    case Polyline poly: 
                        // A closed polyline still contributes every vertex through
                        // GetVerticesOfEntity; only the separate end entries are skipped.
                        if (poly.Closed) break;
                        endpoints.Add(poly.GetPoint3dAt(0));
                        endpoints.Add(poly.GetPoint3dAt(poly.NumberOfVertices - 1));
                        break;

                    case Polyline3d poly3D: 
                        if (poly3D.Closed) break;
                        // Vertices of a 3D polyline are separate database objects, so a
                        // transaction is needed to open each one and read its position.
                        using (Transaction tr = m_db.TransactionManager.StartTransaction())
                        {
                            PolylineVertex3d first = null;
                            PolylineVertex3d last = null;
                            foreach (ObjectId vertId in poly3D)
                            {
                                PolylineVertex3d v = tr.GetObject(vertId, OpenMode.ForRead) as PolylineVertex3d;
                                if (v != null)
                                {
                                    if (first == null) first = v;
                                    last = v;
                                }
                            }
                            if (first != null) endpoints.Add(first.Position);
                            // The reference check keeps a single-vertex polyline from reporting
                            // the same vertex twice.
                            if (last != null && last != first) endpoints.Add(last.Position);
                            tr.Commit();
                        }
                        break;

                    case Ellipse ellipse: 
                        break;

                    case Spline spline: 
                        if (spline.Closed) break; 
                        endpoints.Add(spline.StartPoint);
                        endpoints.Add(spline.EndPoint);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // A failure is logged and the points gathered before it are still returned, so one
                // bad entity does not stop the rest.
                m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 엔드포인트 측정 중 오류: {ex.Message}");
            }
            return endpoints;
        }

        /// <summary>
        /// Returns the defining points of an entity: polyline vertices, spline fit points, a block
        /// insertion point or a point's position. Other types give an empty list.
        /// </summary>
        private List<Point3d> GetVerticesOfEntity(Entity ent)
        {
            List<Point3d> vertices = new List<Point3d>();
            try
            {
                switch (ent)
                {
                    case Polyline poly: 
                        // Both open and closed polylines add every vertex, from index 0 to
                        // NumberOfVertices − 1.
                        for (int i = 0; i < poly.NumberOfVertices; i++)
                        {
                            vertices.Add(poly.GetPoint3dAt(i));
                        }
                        break;

                    case Polyline3d poly3D: 
                        using (Transaction tr = m_db.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId vertId in poly3D)
                            {
                                PolylineVertex3d vertex = tr.GetObject(vertId, OpenMode.ForRead) as PolylineVertex3d;
                                if (vertex != null)
                                {
                                    vertices.Add(vertex.Position);
                                }
                            }
                            tr.Commit();
                        }
                        break;

                    case Spline spline: 
                        // Only fit points are used, so a spline defined without fit points adds no
                        // vertices here and is left with its endpoints alone.
                        for (int i = 0; i < spline.NumFitPoints; i++)
                        {
                            vertices.Add(spline.GetFitPointAt(i));
                        }
                        break;

                    case BlockReference blockRef: 
                        vertices.Add(blockRef.Position);
                        break;

                    case DBPoint point: 
                        vertices.Add(point.Position);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 버텍스 측정 중 오류: {ex.Message}");
            }
            return vertices;
        }

        /// <summary>
        /// Tests each unordered pair once, so n intersectable entities give n(n−1)/2 tests. The
        /// result is the crossings on both entities' own extents; a pair with none falls back to an
        /// extended test.
        /// </summary>
        private List<Point3d> FindIntersectionPoints(IEnumerable<ObjectId> entityIds, Transaction tr)
        {
            List<Point3d> intersections = new List<Point3d>();
            // A point found by extending both entities is kept only if it lies within this
            // distance of each entity measured without extension.
            double maxDistance = 1.0;

            if (entityIds == null || tr == null)
                return intersections;

            try
            {
                List<Entity> entities = new List<Entity>();
                foreach (ObjectId id in entityIds)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // The same xref placement as in endpoint extraction is applied, so the
                    // intersections of an xref and a local entity are computed in drawing
                    // coordinates.
                    if (ent != null && m_xrefTransforms.TryGetValue(id, out Matrix3d placement))
                        ent = ent.GetTransformedCopy(placement);
                    if (ent != null && EntityTypeFilter.IsTypeInFilter(ent, EntityTypeFilter.IntersectableEntities))
                    {
                        entities.Add(ent);
                    }
                }

                for (int i = 0; i < entities.Count; i++)
                {
                    for (int j = i + 1; j < entities.Count; j++)
                    {
                        Entity ent1 = entities[i];
                        Entity ent2 = entities[j];

                        Point3dCollection intersPts = new Point3dCollection();
                        try
                        {
                            ent1.IntersectWith(ent2, Intersect.OnBothOperands, intersPts, IntPtr.Zero, IntPtr.Zero);
                            foreach (Point3d pt in intersPts)
                            {
                                intersections.Add(pt);
                            }

                            // The extended test runs only when the direct test found nothing. A
                            // pair that truly crosses never has near-miss points added.
                            if (intersPts.Count == 0)
                            {
                                Point3dCollection visiblePts = new Point3dCollection();
                                try
                                {
                                    // ExtendBoth lets two lines that stop just short of each other
                                    // meet. For example, lines ending 0.4 apart give a point 0.4
                                    // from one line and 0 from the other, and that point is
                                    // accepted.
                                    ent1.IntersectWith(ent2, Intersect.ExtendBoth, visiblePts, IntPtr.Zero, IntPtr.Zero);
                                    foreach (Point3d pt in visiblePts)
                                    {
                                        double dist1 = GetDistanceToEntity(pt, ent1);
                                        double dist2 = GetDistanceToEntity(pt, ent2);

                                        bool isValidIntersection = true;
                                        if (ent1 is Autodesk.AutoCAD.DatabaseServices.Curve curve1 &&
                                            ent2 is Autodesk.AutoCAD.DatabaseServices.Curve curve2)
                                        {
                                            Point3d start1 = curve1.StartPoint;
                                            Point3d end1 = curve1.EndPoint;
                                            Point3d start2 = curve2.StartPoint;
                                            Point3d end2 = curve2.EndPoint;

                                            // Takes the smallest distance from the candidate to
                                            // any of the four curve ends. A candidate more than 10
                                            // units from every end is rejected even if it passes
                                            // the distance test.
                                            double minEndpointDist = System.Math.Min(
                                                System.Math.Min(pt.DistanceTo(start1), pt.DistanceTo(end1)),
                                                System.Math.Min(pt.DistanceTo(start2), pt.DistanceTo(end2)));

                                            isValidIntersection = (minEndpointDist <= 10.0);
                                        }

                                        // All three conditions must hold. For example, distances
                                        // 0.3 and 0.0 with an end 0.3 away are accepted, while a
                                        // distance of 1.5 to either entity is rejected.
                                        if (dist1 <= maxDistance && dist2 <= maxDistance && isValidIntersection)
                                        {
                                            intersections.Add(pt);
                                            m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 가시 교차점 발견 (거리: {dist1:F3}, {dist2:F3})");
                                        }
                                        else
                                        {
                                            m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 가시 교차점 제외됨 (원거리 또는 무효함) (거리: {dist1:F3}, {dist2:F3}, 유효함: {isValidIntersection})");
                                        }
                                    }
                                }
                                catch (Autodesk.AutoCAD.Runtime.Exception exInner)
                                { 
                                    // Only the named status is swallowed for the extended test.
                                    // Any other runtime error rethrows to the outer handler for
                                    // this pair, which applies the same rule.
                                    if ((int)exInner.ErrorStatus == IntersectNotSupportedStatus)
                                    {
                                        m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 요소 간 가시 교차점 검사 불가 (NotApplicable): {ent1.GetType().Name}({ent1.ObjectId}) vs {ent2.GetType().Name}({ent2.ObjectId})");
                                    }
                                    else throw; 
                                }
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception exOuter)
                        { 
                            if ((int)exOuter.ErrorStatus == IntersectNotSupportedStatus)
                            {
                                m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 요소 간 직접 교차점 검사 불가 (NotApplicable): {ent1.GetType().Name}({ent1.ObjectId}) vs {ent2.GetType().Name}({ent2.ObjectId})");
                            }
                            else throw; 
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An error that escapes the per-pair handlers ends the whole search, and the
                // intersections found so far are returned.
                m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 교차점 찾기 중 오류: {ex.Message}");
            }

            return intersections;
        }

        /// <summary>
        /// Gives the distance from a point to an entity. Curves use the true nearest point without
        /// extension, points and block references use their position, and other entities use the
        /// centre of their bounding box.
        /// </summary>
        private double GetDistanceToEntity(Point3d pt, Entity ent)
        {
            try
            {
                switch (ent)
                {
                    case Autodesk.AutoCAD.DatabaseServices.Curve curve:
                        // The false argument measures against the curve as drawn, which is what
                        // filters extended intersections that fall past the ends.
                        Point3d closestPoint = curve.GetClosestPointTo(pt, false);
                        return pt.DistanceTo(closestPoint);

                    case DBPoint dbPoint:
                        return pt.DistanceTo(dbPoint.Position);

                    case Autodesk.AutoCAD.DatabaseServices.BlockReference blockRef:
                        return pt.DistanceTo(blockRef.Position);

                    default:
                        if (ent.Bounds.HasValue)
                        {
                            Point3d center = new Point3d(
                                (ent.Bounds.Value.MinPoint.X + ent.Bounds.Value.MaxPoint.X) / 2,
                                (ent.Bounds.Value.MinPoint.Y + ent.Bounds.Value.MaxPoint.Y) / 2,
                                (ent.Bounds.Value.MinPoint.Z + ent.Bounds.Value.MaxPoint.Z) / 2);
                            return pt.DistanceTo(center);
                        }
                        // An entity with no bounds returns the largest double, which always fails
                        // the distance test in FindIntersectionPoints.
                        return double.MaxValue;
                }
            }
            catch (System.Exception ex)
            {
                m_ed?.WriteMessage($"[DEBUG_GEN_LINE] 거리 계산 중 오류: {ex.Message}");
                return double.MaxValue;
            }
        }

        #region 내부 헬퍼 메서드


        /// <summary>
        /// Keeps the first point of each cluster, comparing each candidate with the points kept so
        /// far, not with points already dropped. Comparing squared distances avoids a square root.
        /// For example, tolerance 0.001 squares to 1e-6, and points (0,0,0) and (0.0005,0.0005,0)
        /// differ by 5e-7, so the second is dropped.
        /// </summary>
        private List<Point3d> RemoveDuplicatePoints(List<Point3d> cadPoints, double tolerance)
        {
            if (cadPoints == null || cadPoints.Count == 0) return new List<Point3d>();

            List<Point3d> uniquePoints = new List<Point3d>();
            double toleranceSquared = tolerance * tolerance;

            foreach (var point in cadPoints)
            {
                bool isDuplicate = false;
                // The scan is quadratic: each candidate is compared with every point kept so far.
                foreach (var uniquePoint in uniquePoints)
                {
                    double dx = point.X - uniquePoint.X;
                    double dy = point.Y - uniquePoint.Y;
                    double dz = point.Z - uniquePoint.Z; 

                    if ((dx * dx + dy * dy + dz * dz) <= toleranceSquared)
                    {
                        isDuplicate = true;
                        break;
                    }
                }

                if (!isDuplicate)
                {
                    uniquePoints.Add(point);
                }
            }
            return uniquePoints;
        }

        private List<PointData> ConvertCadToPointData(List<Point3d> cadPoints)
        {
            var pointDataList = new List<PointData>();
            if (cadPoints == null) return pointDataList;

            foreach (var p in cadPoints)
            {
                // The Z value is discarded here. Because merging used 3D distance, points that
                // differ only in Z beyond the tolerance become separate entries with equal 2D
                // coordinates.
                var point2d = new Point2d(p.X, p.Y);
                // Ids follow list order, which is endpoints and vertices by entity, then
                // intersections, after merging.
                var pointData = new PointData(m_idCounter++, point2d); 
                pointDataList.Add(pointData);
            }
            return pointDataList;
        }

        #endregion
        /// <summary>
        /// Returns the tolerance typed in the UI when it parses to a positive number. For example,
        /// "0.5" gives 0.5, while "0", "-1", an empty string or unparsable text fall back to the
        /// registry value for the given key.
        /// </summary>
        public static double GetToleranceForPointSet(string uiToleranceText, string modelRegistryKey)
        {
            // double.TryParse here uses the current culture, so the decimal separator the user
            // types must match that culture.
            if (!string.IsNullOrEmpty(uiToleranceText) && double.TryParse(uiToleranceText, out double explicitTolerance) && explicitTolerance > 0)
            {
                return explicitTolerance;
            }
            // The registry is initialized before it is read, so the fallback works even when
            // nothing else has touched the model registry yet.
            ModelInitializer.EnsureInitialized();
            return ModelRegistry.GetOption<double>(modelRegistryKey);
        }
    }
}
