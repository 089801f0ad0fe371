/*
 * Holds three fixed lists of AutoCAD entity classes (endpoint, vertex and intersectable) and tests
 * an entity against one of them by its runtime type rather than by name. Matching uses
 * IsAssignableFrom, so subclasses of a listed type also match.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace PointPairing
{
    /// <summary>
    /// 实体类型过滤器 - 用于基于实体类型而不是名称进行过滤
    /// </summary>
    public static class EntityTypeFilter
    {
        /// <summary>
        /// 可以作为字符串编辑端点的实体类型
        /// </summary>
        public static readonly Type[] EndpointEntities = 
        {
            typeof(Line),
            typeof(Arc),
            typeof(Polyline),
            typeof(Polyline3d),
            typeof(Spline)
        };
        
        /// <summary>
        /// 可以作为字符串编辑顶点的实体类型
        /// </summary>
        public static readonly Type[] VertexEntities =
        {
            typeof(Polyline),
            typeof(Polyline3d),
            typeof(Spline),
            typeof(BlockReference),
            typeof(DBPoint)
        };
        
        /// <summary>
        /// 支持相交操作的实体类型
        /// </summary>
        public static readonly Type[] IntersectableEntities =
        {
            typeof(Line),
            typeof(Arc),
            typeof(Circle),
            typeof(Ellipse),
            typeof(Polyline),
            typeof(Polyline2d),
            typeof(Polyline3d),
            typeof(Spline)
        };
        
        /// <summary>
        /// 检查实体类型是否在过滤列表中
        /// </summary>
        public static bool IsTypeInFilter(Entity entity, Type[] filter)
        {
            var entityType = entity.GetType();
            // For example, a Polyline matches both EndpointEntities and VertexEntities, while a
            // Circle matches only IntersectableEntities; a null entity throws at GetType.
            return filter.Any(t => t.IsAssignableFrom(entityType));
        }
    }
}
