/*
 * Keeps a two-level table of marker styles, keyed first by a context name and then by a point or
 * line type, and turns Display calls into drawing calls on TransientGraphicsManager.Instance. The
 * table is filled from model options when the object is built, and again whenever
 * ReconfigureAllStyles runs. Between those rebuilds, SetStyleConfig can add or replace single
 * entries. DisplayPoint and DisplayLine both resolve their style through GetStyle, which answers a
 * missing entry with a blank StyleConfig rather than an error. The shared instance is created on
 * the first read of Instance.
 */
using System.Collections.Generic;
using CadTransientGraphics;
using Autodesk.AutoCAD.Geometry;
using PointPairing.PointCorrelationModels;

namespace ProcUI {
    /// <summary>
    /// 图形协调类
    /// 负责管理和协调不同上下文中的图形显示，包括点和线的渲染
    /// 提供单例访问实例
    /// </summary>
    public class GraphicsCoordinator {
        /// <summary>
        /// 图形样式配置类
        /// </summary>
        public class StyleConfig {
            // 基本尺寸比例
            public double SizeRatio { get; set; }

            // 颜色索引
            public short ColorIndex { get; set; }

            // 图形类型（如："circle", "diamond", "plus"）
            public string ShapeType { get; set; }

            // 文字位置
            public TextPosition TextPosition { get; set; } = TextPosition.Bottom;

            // 文字高度比例
            public double TextHeightRatio { get; set; }
        }

        // 单例实例
        private static GraphicsCoordinator _instance;

        /// <summary>
        /// 获取GraphicsCoordinator的单例实例
        /// </summary>
        public static GraphicsCoordinator Instance => _instance ?? (_instance = new GraphicsCoordinator());

        /// <summary>
        /// 样式配置字典
        /// 结构：[上下文 -> [点类型 -> 样式配置]]
        /// </summary>
        private Dictionary<string, Dictionary<string, StyleConfig>> _styles;

        /// <summary>
        /// 构造函数
        /// </summary>
        public GraphicsCoordinator() {
            // The table must exist before InitializeDefaultStyles writes into it; because the
            // constructor is public, any instance besides Instance gets its own separate table.
            _styles = new Dictionary<string, Dictionary<string, StyleConfig>>();
            // The same routine also runs from ReconfigureAllStyles after the table is cleared, so
            // entries added through SetStyleConfig do not survive a reconfigure.
            InitializeDefaultStyles();
        }

        /// <summary>
        /// 初始化默认样式
        /// 创建基于点模型的样式配置
        /// </summary>
        private void InitializeDefaultStyles() {
            // 确保模型已初始化
            ModelInitializer.EnsureInitialized();
            
            // 从冲击n和冲击n+1模型加载配置
            double sizeRatio = ModelRegistry.GetOption<double>("GraphicsSizeFactor");
            // GraphicsSizeFactor is read directly rather than through GetOptionOrDefault, so any
            // exception from that lookup leaves the constructor; for example a factor of 0.5 gives
            // a text height ratio of 0.6, shared by every style built here.
            double textHeightRatio = sizeRatio * 1.2;  // 文字高度比例为标记点的1.2倍
            
            // 从模型加载颜色索引和形状类型
            short initialColorIndex = GetOptionOrDefault<short>("GraphicsCoordinator.InitialImpactColorIndex", (short)3);
            // Every colour and shape below comes through GetOptionOrDefault, so a failed registry
            // lookup yields the literal shown; for example next_impact falls back to colour 1 and
            // a diamond.
            short nextColorIndex = GetOptionOrDefault<short>("GraphicsCoordinator.NextImpactColorIndex", (short)1);
            short extrudeColorIndex = GetOptionOrDefault<short>("GraphicsCoordinator.ExtrudeColorIndex", (short)5);
            short extendLineColorIndex = GetOptionOrDefault<short>("GraphicsCoordinator.ExtendLineColorIndex", (short)7);
            short calibrationColorIndex = GetOptionOrDefault<short>("GraphicsCoordinator.CalibrationColorIndex", (short)2);
            short indexCircleColorIndex = GetOptionOrDefault<short>("GraphicsCoordinator.IndexCircleColorIndex", (short)3);
            short roadCenterLineColorIndex = GetOptionOrDefault<short>("GraphicsCoordinator.RoadCenterLineColorIndex", (short)4);
            
            string initialShapeType = GetOptionOrDefault<string>("GraphicsCoordinator.InitialImpactShapeType", "circle");
            string nextShapeType = GetOptionOrDefault<string>("GraphicsCoordinator.NextImpactShapeType", "diamond");
            string extrudeShapeType = GetOptionOrDefault<string>("GraphicsCoordinator.ExtrudeShapeType", "plus");
            string extendLineShapeType = GetOptionOrDefault<string>("GraphicsCoordinator.ExtendLineShapeType", "plus");
            string calibrationShapeType = GetOptionOrDefault<string>("GraphicsCoordinator.CalibrationShapeType", "circle");
            
            // N冲击/N冲击+1上下文
            var nextContext = new Dictionary<string, StyleConfig>
            {
                ["initial_impact"] = new StyleConfig
                {
                    SizeRatio = sizeRatio,
                    ColorIndex = initialColorIndex,
                    ShapeType = initialShapeType,
                    TextHeightRatio = textHeightRatio
                },
                ["next_impact"] = new StyleConfig
                {
                    SizeRatio = sizeRatio,
                    ColorIndex = nextColorIndex,
                    ShapeType = nextShapeType,
                    TextHeightRatio = textHeightRatio
                },
                ["extrude"] = new StyleConfig
                {
                    SizeRatio = sizeRatio,
                    ColorIndex = extrudeColorIndex,
                    ShapeType = extrudeShapeType,
                    TextHeightRatio = textHeightRatio
                },
                ["extend_line"] = new StyleConfig
                {
                    SizeRatio = sizeRatio,
                    ColorIndex = extendLineColorIndex,
                    ShapeType = extendLineShapeType,
                    TextHeightRatio = textHeightRatio,
                    TextPosition = TextPosition.Top
                }
            };
            _styles["impact_measurement"] = nextContext;
            
            // 车辙测量上下文
            var rutContext = new Dictionary<string, StyleConfig>
            {
                ["extend_line"] = new StyleConfig {
                    SizeRatio = sizeRatio,
                    ColorIndex = extendLineColorIndex,
                    ShapeType = extendLineShapeType,
                    TextHeightRatio = textHeightRatio,
                    TextPosition = TextPosition.Top
                },
                ["calibration"] = new StyleConfig {
                    SizeRatio = sizeRatio,
                    ColorIndex = calibrationColorIndex,
                    ShapeType = calibrationShapeType,
                    TextHeightRatio = textHeightRatio
                },
                ["index_circle"] = new StyleConfig {
                    SizeRatio = sizeRatio,
                    ColorIndex = indexCircleColorIndex,
                    TextHeightRatio = textHeightRatio
                }
            };
            // The extend_line entries here and under impact_measurement are separate objects, so
            // SetStyleConfig on one context leaves the other unchanged; lookups on these keys are
            // case-sensitive, as with any default string dictionary.
            _styles["rut_measurement"] = rutContext;
            
            // 通用上下文
            var commonContext = new Dictionary<string, StyleConfig>
            {
                ["road_center_line"] = new StyleConfig
                {
                    SizeRatio = sizeRatio,
                    ColorIndex = roadCenterLineColorIndex,
                    ShapeType = "plus",
                    TextHeightRatio = textHeightRatio
                }
            };
            // road_center_line is the only style in this context, and its shape is fixed to plus
            // rather than read from an option.
            _styles["common"] = commonContext;
        }
        
        /// <summary>
        /// 安全获取配置项值，如果不存在则返回默认值
        /// </summary>
        private T GetOptionOrDefault<T>(string key, T defaultValue) {
            // The catch takes every exception type, so whatever the registry throws, the default
            // is returned with nothing logged or rethrown.
            try {
                return ModelRegistry.GetOption<T>(key);
            } catch {
                return defaultValue;
            }
        }

        /// <summary>
        /// 公开方法，用于在模型参数更新后重新配置样式
        /// </summary>
        public void ReconfigureAllStyles() {
            // 清空现有样式
            _styles.Clear();
            // 重新初始化样式
            InitializeDefaultStyles();
        }

        /// <summary>
        /// 显示点
        /// </summary>
        /// <param name="point">点坐标</param>
        /// <param name="context">渲染上下文</param>
        /// <param name="pointType">点类型</param>
        /// <param name="label">标签文本，可选</param>
        public void DisplayPoint(Point3d point, string context, string pointType, string label = "") {
            // An unknown context or type still draws, using a blank StyleConfig with SizeRatio 0,
            // ColorIndex 0, a null shape and bottom text; for example context common with type
            // calibration finds nothing, because calibration exists only under rut_measurement.
            var style = GetStyle(context, pointType);

            // 根据图形类型选择绘制方法
            switch (style.ShapeType?.ToLower()) {
                // Shape names are compared after ToLower, so Diamond or PLUS also match; a null
                // shape, as in the index_circle entry which never sets one, makes the switch value
                // null and falls to the default circle.
                case "circle":
                    TransientGraphicsManager.Instance.AddCircle(point, style.SizeRatio, style.ColorIndex, label,
                        style.TextPosition, style.TextHeightRatio);
                    break;
                case "diamond":
                    TransientGraphicsManager.Instance.AddDiamond(point, style.SizeRatio, style.ColorIndex, label,
                        style.TextPosition, style.TextHeightRatio);
                    break;
                case "plus":
                    TransientGraphicsManager.Instance.AddPlus(point, style.SizeRatio, style.ColorIndex, label,
                        style.TextPosition, style.TextHeightRatio);
                    break;
                default:
                    // 默认绘制圆形
                    TransientGraphicsManager.Instance.AddCircle(point, style.SizeRatio, style.ColorIndex, label,
                        style.TextPosition, style.TextHeightRatio);
                    break;
            }
        }

        /// <summary>
        /// 显示线段
        /// </summary>
        /// <param name="start">起点</param>
        /// <param name="end">终点</param>
        /// <param name="context">渲染上下文</param>
        /// <param name="lineType">线类型</param>
        /// <param name="label">标签文本，可选</param>
        public void DisplayLine(Point3d start, Point3d end, string context, string lineType, string label = "") {
            // Lines reuse the point style table but use only colour, text position and text
            // height, ignoring SizeRatio and ShapeType; for example extend_line under
            // impact_measurement draws in the ExtendLineColorIndex colour (7 by default) with its
            // label on top.
            var style = GetStyle(context, lineType);
            TransientGraphicsManager.Instance.AddLine(start, end, style.ColorIndex, label, style.TextPosition,
                style.TextHeightRatio);
        }

        /// <summary>
        /// 清除所有渲染的图形
        /// </summary>
        public void ClearGraphics() {
            // The call only delegates; the style table is left as it is, so later Display calls
            // keep the same styles.
            TransientGraphicsManager.Instance.ClearAll();
        }

        /// <summary>
        /// 获取样式配置
        /// </summary>
        /// <param name="context">上下文名称</param>
        /// <param name="type">类型名称</param>
        /// <returns>样式配置对象</returns>
        private StyleConfig GetStyle(string context, string type) {
            // Both keys must match exactly, and a missing context or a missing type within a known
            // context gives the same fallback; each miss builds a new blank StyleConfig, so no
            // caller shares a fallback object.
            if (_styles.TryGetValue(context, out var contextStyles)) {
                if (contextStyles.TryGetValue(type, out var style)) {
                    // The stored object itself is returned, not a copy.
                    return style;
                }
            }

            // 返回默认样式
            return new StyleConfig();
        }

        /// <summary>
        /// 设置特定上下文和类型的样式配置
        /// </summary>
        /// <param name="context">上下文名称</param>
        /// <param name="type">类型名称</param>
        /// <param name="config">样式配置</param>
        public void SetStyleConfig(string context, string type, StyleConfig config) {
            if (!_styles.ContainsKey(context)) {
                _styles[context] = new Dictionary<string, StyleConfig>();
            }

            // An existing entry of the same type is replaced, and the reference is stored as
            // given, so later changes to that object show in later Display calls until
            // ReconfigureAllStyles rebuilds the table.
            _styles[context][type] = config;
        }
    }
}
