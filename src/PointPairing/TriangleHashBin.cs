using System;
using System.Collections.Generic;
using System.Linq;
using Proc_Data;

namespace PointPairing
{
    /// <summary>
    /// Implements geometric hashing for triangles
    /// </summary>
    public class TriangleHashBin : GeometricHashBin<Triangle, int>
    {
        /// <summary>
        /// Property used for binning triangles
        /// </summary>
        public TriangleComparisonProperty BinningProperty { get; set; } = TriangleComparisonProperty.APRatio;
        
        /// <summary>
        /// Threshold for minimum angle similarity to consider a match
        /// </summary>
        public double AngleSimilarityThreshold { get; set; } = 0.85;
        
        /// <summary>
        /// Weight given to property similarity in match quality calculation
        /// </summary>
        public double PropertyQualityWeight { get; set; } = 0.4;
        
        /// <summary>
        /// Weight given to angle similarity in match quality calculation
        /// </summary>
        public double AngleSimilarityWeight { get; set; } = 0.6;
        
        /// <summary>
        /// Calculates the bin key for a triangle based on the current binning property
        /// </summary>
        protected override int CalculateBinKey(Triangle triangle)
        {
            double value;
            
            switch (BinningProperty)
            {
                case TriangleComparisonProperty.APRatio:
                    value = triangle.APRatio;
                    break;
                case TriangleComparisonProperty.Area:
                    value = triangle.Area;
                    break;
                case TriangleComparisonProperty.Perimeter:
                    value = triangle.Perimeter;
                    break;
                case TriangleComparisonProperty.CircumcircleRadius:
                    // The circumcircle is computed on first use and left on the triangle for later
                    // calls.
                    if (!triangle.HasCircumcircle)
                        triangle.CalculateCircumcircle();
                    value = triangle.CircumcircleRadius;
                    break;
                // Unknown property values fall back to APRatio, the same as the default.
                default:
                    value = triangle.APRatio;
                    break;
            }
            
            // Use integer division to get bin key
            return (int)(value / BinSize);
        }
        
        /// <summary>
        /// Gets adjacent bin keys for a given bin key
        /// </summary>
        public override List<int> GetAdjacentBinKeys(int binKey)
        {
            return new List<int> { binKey - 1, binKey + 1 };
        }
        
        /// <summary>
        /// Finds potential matches between reference and test triangles
        /// </summary>
        /// <param name="referenceTriangles">List of reference triangles</param>
        /// <param name="testTriangles">List of test triangles</param>
        /// <param name="tolerance">Tolerance for matching the binning property</param>
        /// <returns>List of triangle pairs with similarity scores</returns>
        public List<(Triangle Reference, Triangle Test, double Similarity)> FindPotentialMatches(
            List<Triangle> referenceTriangles, 
            List<Triangle> testTriangles, 
            double tolerance)
        {
            var matches = new List<(Triangle Reference, Triangle Test, double Similarity)>();
            
            // Bin both sets of triangles
            var binnedRefTriangles = BinItems(referenceTriangles);
            var binnedTestTriangles = BinItems(testTriangles);
            
            // For each bin in the reference set
            foreach (var refBin in binnedRefTriangles)
            {
                // The loop goes over reference bins rather than single triangles, so each bin pair
                // is visited once per neighbouring key.
                var refBinKey = refBin.Key;
                var refBinTriangles = refBin.Value;
                
                // Create a list of bin keys to check (this bin and possibly adjacent bins)
                var binKeysToCheck = new List<int> { refBinKey };
                if (CheckAdjacentBins)
                {
                    binKeysToCheck.AddRange(GetAdjacentBinKeys(refBinKey));
                }
                
                // Check each bin
                foreach (var binKey in binKeysToCheck)
                {
                    // Skip if this bin doesn't exist in the test data
                    if (!binnedTestTriangles.ContainsKey(binKey))
                        continue;
                    
                    var testBinTriangles = binnedTestTriangles[binKey];
                    
                    // Compare triangles in these bins
                    foreach (var refTriangle in refBinTriangles)
                    {
                        foreach (var testTriangle in testBinTriangles)
                        {
                            // Check if the binning property values are similar
                            var propDifference = refTriangle.CompareTo(testTriangle, BinningProperty);
                            
                            // Pairs outside the tolerance are dropped before the more costly angle
                            // comparison. With a tolerance of 0, only pairs with no difference
                            // pass.
                            if (propDifference <= tolerance)
                            {
                                // Calculate angle similarity
                                var angleSimilarity = refTriangle.CalculateAngleSimilarity(testTriangle);
                                
                                // A pair must also pass the angle threshold, so a close property
                                // value alone is never enough.
                                if (angleSimilarity >= AngleSimilarityThreshold)
                                {
                                    // Calculate overall similarity score (higher is better)
                                    // Normalize the property difference to 0-1 range (0 is perfect match)
                                    var propSimilarity = tolerance > 0 ? 1.0 - (propDifference / tolerance) : 1.0;
                                    
                                    // Combine property similarity and angle similarity with weights
                                    var similarity = (PropertyQualityWeight * propSimilarity) + 
                                                     (AngleSimilarityWeight * angleSimilarity);
                                    
                                    // Store the match quality in the test triangle for later use
                                    testTriangle.MatchQuality = similarity;
                                    
                                    // One test triangle can pair with several references. Its
                                    // MatchQuality keeps whichever score was written last, not the
                                    // highest.
                                    matches.Add((refTriangle, testTriangle, similarity));
                                }
                            }
                        }
                    }
                }
            }
            
            // Sort matches by similarity (highest first)
            return matches.OrderByDescending(m => m.Similarity).ToList();
        }
        
        /// <summary>
        /// Generates triangles from a set of point lines
        /// </summary>
        public List<Triangle> GenerateTrianglesFromLines(List<PointLine> lines)
        {
            var triangles = new List<Triangle>();
            var uniqueTriangles = new HashSet<string>();
            
            // Lookup of points by their IDs
            var pointsById = new Dictionary<int, Proc_Data.PointData>();
            
            foreach (var line in lines)
            {
                // The first PointData seen for an ID is kept. Later objects with the same ID are
                // ignored.
                if (!pointsById.ContainsKey(line.Point1.Id))
                    pointsById[line.Point1.Id] = line.Point1;
                
                if (!pointsById.ContainsKey(line.Point2.Id))
                    pointsById[line.Point2.Id] = line.Point2;
            }
            
            // Create a lookup of lines by their points for efficient triangle formation
            var pointToLines = new Dictionary<int, List<PointLine>>();
            
            // Each line is listed under both of its endpoints, so every line shared by a point can
            // be found from that point.
            foreach (var line in lines)
            {
                if (!pointToLines.ContainsKey(line.Point1.Id))
                    pointToLines[line.Point1.Id] = new List<PointLine>();
                
                if (!pointToLines.ContainsKey(line.Point2.Id))
                    pointToLines[line.Point2.Id] = new List<PointLine>();
                
                pointToLines[line.Point1.Id].Add(line);
                pointToLines[line.Point2.Id].Add(line);
            }
            
            // For each point with at least 2 lines
            foreach (var pointId in pointToLines.Keys)
            {
                var pointLines = pointToLines[pointId];
                
                // A point needs two lines meeting at it to form a corner.
                if (pointLines.Count < 2)
                    continue;
                
                // For each pair of lines connected to this point
                for (int i = 0; i < pointLines.Count - 1; i++)
                {
                    for (int j = i + 1; j < pointLines.Count; j++)
                    {
                        var line1 = pointLines[i];
                        var line2 = pointLines[j];
                        
                        // Find the two points that are not the common point
                        Proc_Data.PointData point2 = line1.Point1.Id == pointId ? line1.Point2 : line1.Point1;
                        // The third side between point2 and point3 does not have to be in the
                        // input lines.
                        Proc_Data.PointData point3 = line2.Point1.Id == pointId ? line2.Point2 : line2.Point1;
                        
                        // Skip if the other points are the same
                        if (point2.Id == point3.Id)
                            continue;
                        
                        // Create a unique hash for this triangle
                        var pointIds = new List<int> { pointId, point2.Id, point3.Id };
                        // Sorting makes the same three points give one key from any corner. For
                        // example, 7, 2 and 5 become "2-5-7".
                        pointIds.Sort(); // Normalize by sorting IDs
                        var triangleHash = string.Join("-", pointIds);
                        
                        // The same triangle is reached from each of its corners, and only the
                        // first is built.
                        if (uniqueTriangles.Contains(triangleHash))
                            continue;
                        
                        // Create the triangle
                        var point1 = pointsById[pointId];
                            
                        var triangle = new Triangle(point1, point2, point3, true);
                        triangles.Add(triangle);
                        uniqueTriangles.Add(triangleHash);
                    }
                }
            }
            
            return triangles;
        }
        
        /// <summary>
        /// Determines an appropriate bin size based on the triangles
        /// </summary>
        public double DetermineBestBinSize(List<Triangle> triangles)
        {
            // The same default as the base BinSize is not used here; an empty set returns 0.001.
            if (triangles.Count == 0)
                return 0.001; // Default
            
            var values = new List<double>();
            
            // Collect values based on the binning property
            foreach (var triangle in triangles)
            {
                double value;
                
                switch (BinningProperty)
                {
                    case TriangleComparisonProperty.APRatio:
                        value = triangle.APRatio;
                        break;
                    case TriangleComparisonProperty.Area:
                        value = triangle.Area;
                        break;
                    case TriangleComparisonProperty.Perimeter:
                        value = triangle.Perimeter;
                        break;
                    case TriangleComparisonProperty.CircumcircleRadius:
                        if (!triangle.HasCircumcircle)
                            triangle.CalculateCircumcircle();
                        value = triangle.CircumcircleRadius;
                        break;
                    default:
                        value = triangle.APRatio;
                        break;
                }
                
                values.Add(value);
            }
            
            // Calculate mean and standard deviation
            var avg = values.Average();
            // Population deviation, divided by n. Example: values 1, 2 and 3 give about 0.816, so
            // the bin size is about 0.0816.
            var stdDev = CalculateStandardDeviation(values);
            
            // Use 10% of the standard deviation as the bin size
            // This should create a good distribution of bins
            return Math.Max(0.0001, stdDev * 0.1);
        }
        
        private double CalculateStandardDeviation(List<double> values)
        {
            double avg = values.Average();
            double sumOfSquaresOfDifferences = values.Sum(val => Math.Pow(val - avg, 2));
            double stdDev = Math.Sqrt(sumOfSquaresOfDifferences / values.Count);
            
            return stdDev;
        }
    }
}
