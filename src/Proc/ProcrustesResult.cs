/*
 * Holds the outcome of one fit: scale, rotation, translation, transformed points, residual
 * statistics, removed point indices and the filter threshold of an iteration, starting from an
 * identity transform.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Proc_Data;

namespace Proc
{
    public class ProcrustesResult
    {
        public double Scale { get; set; }
        public double ScaleUsed { get; set; }  // The actual scale value used in transformation
        public double Rotation { get; set; }
        public Vector2d Translation { get; set; }
        public Vector2d TranslationUser { get; set; }
        public List<PointData> TransformedPoints { get; set; }
        public int IterationNumber { get; set; }
        public double Mean { get; set; }
        public double StdDev { get; set; }
        public double MaxResidual { get; set; }
        public List<int> RemovedPoints { get; set; }
        public double FilterThreshold { get; set; }

        public ProcrustesResult()
        {
            // The defaults give an identity transform and non-null empty lists, so callers can add
            // to the lists without null checks.
            Scale = 1.0;
            ScaleUsed = 1.0;  // Default to identity scale
            Rotation = 0.0;
            Translation = new Vector2d(0, 0);
            TranslationUser = new Vector2d(0, 0);
            TransformedPoints = new List<PointData>();
            RemovedPoints = new List<int>();
        }

        public string GetTransformationDescription()
        {
            // Rotation is held in radians and printed in degrees, so a Rotation of π/2 prints as
            // 90; TranslationUser and the statistics are not included.
            return $"{Scale}, {ScaleUsed}, {Rotation * 180.0 / Math.PI}, {Translation.X}, {Translation.Y}";
        }
    }
}
