using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Proc_Data;
using System.Xml.Serialization;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace C3DUtil
{
    /// <summary>
    /// Specialized utilities for Civil 3D point operations
    /// </summary>
    public static class Civil3DPointUtilities
    {
        #region Advanced Point Number Management

        /// <summary>
        /// Represents a conflicting point discovered during point number range validation
        /// Used to identify existing points that would conflict with new point creation
        /// </summary>
        public class ConflictingPoint
        {
            public Point2d NewPointCoordinates { get; set; }
            public int ExistingPointNumber { get; set; }
        }

        /// <summary>
        /// Validates if the required number of consecutive point numbers are available
        /// </summary>
        /// <param name="cogoPoints">Civil 3D point collection</param>
        /// <param name="pointCount">Number of consecutive points needed</param>
        /// <returns>Tuple: (isValid, startingNumber, conflictingNumbers)</returns>
        public static (bool isValid, uint startingNumber, List<uint> conflictingNumbers) ValidatePointNumberRange(CogoPointCollection cogoPoints, int pointCount)
        {
            // A failed check returns this list holding the starting number, so callers testing
            // only the count still see a conflict.
            var conflictingNumbers = new List<uint>();
            // Set before the try so the catch block can report it even if the search below throws.
            uint startingNumber = 1; // ðŸ”§ INITIALIZE: Prevent "Use of unassigned local variable" error
            
            try
            {
                Log.Info($"[C3DPointUtil] Validating {pointCount} consecutive point numbers", "PointNumbers");
                
                // Find first available starting number
                startingNumber = GetFirstAvailablePoint(cogoPoints);
                // The start is the lowest free number, but numbers above it may still be taken.
                // For example, with 1, 2 and 5 in use the start is 3, and a request for 4 points
                // (3 to 6) reports 5 as a conflict. With a pointCount of 0 the end falls one below
                // the start, the loop never runs and the range counts as valid.
                uint endingNumber = startingNumber + (uint)pointCount - 1;
                
                Log.Debug($"[C3DPointUtil] Range check: {startingNumber} to {endingNumber}", "PointNumbers");
                
                // Check for conflicts in the range
                for (uint i = startingNumber; i <= endingNumber; i++)
                {
                    // Only numbers inside the range are checked. Existing points numbered above
                    // the range do not matter here.
                    if (cogoPoints.Contains(i))
                    {
                        conflictingNumbers.Add(i);
                        Log.Debug($"[C3DPointUtil] Point number conflict found: {i}", "PointNumbers");
                    }
                }
                
                bool isValid = conflictingNumbers.Count == 0;
                
                if (isValid)
                {
                    Log.Info($"[C3DPointUtil] Validation passed: {startingNumber}-{endingNumber}", "PointNumbers");
                }
                else
                {
                    Log.Warning($"[C3DPointUtil] Validation failed: {conflictingNumbers.Count} conflicts found", "PointNumbers");
                }
                
                return (isValid, startingNumber, conflictingNumbers);
            }
            catch (Exception ex)
            {
                Log.Error($"[C3DPointUtil] Error validating point number range: {ex.Message}", "PointNumbers");
                // The range is reported invalid with the start as its one conflict, so an error
                // can never pass as a free range.
                return (false, startingNumber, new List<uint>() { startingNumber });
            }
        }

        #endregion

        #region Existing Point Detection

        /// <summary>
        /// Checks for existing points within tolerance of new points
        /// </summary>
        /// <param name="points">List of points to check</param>
        /// <param name="tolerance">Tolerance distance in meters</param>
        /// <returns>List of conflicting points found</returns>
        public static List<ConflictingPoint> CheckForExistingPoints(List<PointData> points, double tolerance)
        {
            var conflictingPoints = new List<ConflictingPoint>();
            
            try
            {
                Log.Info($"[C3DPointUtil] Checking {points.Count} points for conflicts within {tolerance}m tolerance", "PointConflicts");
                
                var civilDoc = CivilApplication.ActiveDocument;
                var acDoc = Application.DocumentManager.MdiActiveDocument;
                var database = acDoc.Database;
                
                // Without a Civil document there is nothing to compare against, so an empty list
                // is returned rather than an error.
                if (civilDoc?.CogoPoints == null)
                {
                    Log.Warning("[C3DPointUtil] No Civil document or CogoPoints available for conflict checking", "PointConflicts");
                    return conflictingPoints;
                }
                
                // Opened only to read existing points. The commit changes nothing in the drawing.
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    // Every new point is compared with every existing point, so the work grows
                    // with the product of the two counts.
                    foreach (var point in points)
                    {
                        // Check against all existing CogoPoints
                        foreach (ObjectId pointId in civilDoc.CogoPoints)
                        {
                            var existingPoint = tr.GetObject(pointId, OpenMode.ForRead) as CogoPoint;
                            if (existingPoint != null)
                            {
                                var existingLocation = existingPoint.Location;
                                // The test is a square box, not a circle. Each axis is compared
                                // separately, so a point 0.1 off in both X and Y counts as within
                                // a tolerance of 0.1, even though its straight-line distance is
                                // about 0.141.
                                var dx = Math.Abs(existingLocation.X - point.Coordinates.X);
                                var dy = Math.Abs(existingLocation.Y - point.Coordinates.Y);
                                
                                // Check if within tolerance
                                if (dx <= tolerance && dy <= tolerance)
                                {
                                    conflictingPoints.Add(new ConflictingPoint
                                    {
                                        NewPointCoordinates = point.Coordinates,
                                        ExistingPointNumber = (int)existingPoint.PointNumber
                                    });
                                    
                                    Log.Debug($"[C3DPointUtil] Conflict found: New point at ({point.Coordinates.X:F3}, {point.Coordinates.Y:F3}) conflicts with existing point {existingPoint.PointNumber}", "PointConflicts");
                                }
                            }
                        }
                    }
                    
                    tr.Commit();
                }
                
                Log.Info($"[C3DPointUtil] Conflict check complete: Found {conflictingPoints.Count} conflicts", "PointConflicts");
            }
            catch (Exception ex)
            {
                Log.Error($"[C3DPointUtil] Error checking for existing points: {ex.Message}", "PointConflicts");
                // Any failure is rethrown wrapped in InvalidOperationException, with the original
                // kept as the inner exception.
                throw new InvalidOperationException($"Error checking for existing points: {ex.Message}", ex);
            }
            
            return conflictingPoints;
        }

        #endregion

        #region Point Creation and Grouping

        /// <summary>
        /// Creates Civil 3D points and adds them to a point group using proper transaction handling
        /// DATABASE APPROACH: Uses Database.TransactionManager to ensure proper space context
        /// </summary>
        /// <param name="points">List of points to create</param>
        /// <param name="pointSetType">Type of point set ("GROUND" or "FEATURE")</param>
        /// <param name="startNumber">Starting point number</param>
        /// <returns>Number of points successfully created</returns>
        public static int CreatePointsAndGroup(List<PointData> points, string pointSetType, uint startNumber)
        {
            int createdCount = 0;
            var pointObjectIds = new List<ObjectId>();
            
            try
            {
                Log.Info($"[C3DPointUtil] Creating {points.Count} points of type '{pointSetType}'", "PointCreation");
                Log.Info($"[C3DPointUtil] ===== STARTING C3D POINT CREATION (DATABASE APPROACH) =====", "PointCreation");
                
                // STEP 1: Get Civil 3D document and collections
                var civilDoc = CivilApplication.ActiveDocument;
                var acDoc = Application.DocumentManager.MdiActiveDocument;
                var database = acDoc.Database;
                
                // Throws here, unlike CheckForExistingPoints, which returns an empty result for
                // the same case.
                if (civilDoc?.CogoPoints == null)
                {
                    Log.Error("[C3DPointUtil] No valid Civil 3D CogoPoints collection available", "PointCreation");
                    throw new InvalidOperationException("No valid Civil 3D CogoPoints collection available");
                }
                
                Log.Info("[C3DPointUtil] Document active", "PointCreation");
                Log.Info($"[C3DPointUtil] Using Database.TransactionManager approach for proper space context", "PointCreation");
                
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    Log.Info($"[C3DPointUtil] Creating temporary transaction and objects", "PointCreation");
                    var cogoPoints = civilDoc.CogoPoints;
                    Log.Info($"[C3DPointUtil] Setting point number to: {startNumber}", "PointCreation");
                    
                    // STEP 2: Check point number range availability (handles existing points)
                    Log.Info($"[C3DPointUtil] Validating point number range availability", "PointCreation");
                    
                    // Start range check from requested startNumber, not from 1
                    var conflictingNumbers = CheckPointRangeAvailability(cogoPoints, startNumber, points.Count);
                    
                    // If this check itself throws, it returns the conflicts found so far, which
                    // may be none. In that case creation goes ahead.
                    if (conflictingNumbers.Count > 0)
                    {
                        // FAIL CATEGORICALLY - User said this is not acceptable
                        var endNumber = startNumber + (uint)points.Count - 1;
                        var conflictList = string.Join(", ", conflictingNumbers);
                        
                        string errorMessage = $"Requested Point Numbers are Taken.\n\n" +
                                            $"Range {startNumber}-{endNumber} contains a total of {points.Count} points, but these already exist:\n\n" +
                                            $"{conflictList}\n\n" +
                                            $"Please select a different starting number or remove the conflicting points from the Civil 3D document.";
                        
                        Log.Warning("[C3DPointUtil] Point numbers already taken, aborting point creation: " + conflictList, "PointCreation");
                        // Shows a modal WPF message box, so the call blocks until the user closes
                        // it.
                        MessageBox.Show(errorMessage, "Point Numbers Taken", MessageBoxButton.OK, MessageBoxImage.Warning);
                        
                        // Leaves the using block without Commit, so the transaction is rolled back
                        // when disposed. No points have been added at this point.
                        return 0;
                    }
                    
                    Log.Info($"[C3DPointUtil] Point numbers available - creating points in sequence", "PointCreation");
                    
                    // STEP 3: Create each point individually
                    Log.Info($"[C3DPointUtil] Starting point creation loop", "PointCreation");
                    uint nextPointNumber = startNumber;
                    foreach (var point in points)
                    {
                        uint requestedPointNumber = nextPointNumber++;
                        try
                        {
                            Log.Debug($"[C3DPointUtil] Preparing point {point.Id}: ({point.Coordinates.X:F3}, {point.Coordinates.Y:F3})", "PointCreation");
                            
                            // Create Point3d for Civil 3D (Z=0 for 2D survey points)
                            var location = new Point3d(point.Coordinates.X, point.Coordinates.Y, 0);
                            
                            Log.Debug($"[C3DPointUtil] Adding to Civil 3D collection point {point.Id}", "PointCreation");
                            
                            // Create point using Civil 3D collection
                            var pointObjectId = cogoPoints.Add(location, true);
                            
                            if (pointObjectId.IsValid)
                            {
                                Log.Debug($"[C3DPointUtil] Successfully created CogoPoint object: {pointObjectId.Handle}", "PointCreation");
                                Log.Debug($"[C3DPointUtil] Opening CogoPoint for property assignment...", "PointCreation");
                                
                                // Open the created CogoPoint for property assignment
                                var cogoPoint = tr.GetObject(pointObjectId, OpenMode.ForWrite) as CogoPoint;
                                if (cogoPoint != null)
                                {
                                    // Set Civil 3D point properties
                                    cogoPoint.PointNumber = requestedPointNumber;
                                    cogoPoint.PointName = $"{pointSetType}{point.Id}";
                                    
                                    // Only the exact text "GROUND" gives "CP". Any other type,
                                    // including a different case, gives "FEATURE".
                                    string descriptionCode = pointSetType == "GROUND" ? "CP" : "FEATURE";
                                    cogoPoint.RawDescription = "Station-" + descriptionCode;
                                    
                                    // Only points that were opened and named are collected, so the
                                    // group holds exactly the points counted in createdCount.
                                    pointObjectIds.Add(pointObjectId);
                                    createdCount++;
                                    
                                    Log.Debug($"[C3DPointUtil] Created and configured point {cogoPoint.PointNumber}: {pointSetType}{point.Id} with code {descriptionCode}", "PointCreation");
                                }
                                else
                                {
                                    Log.Warning($"[C3DPointUtil] Could not open created CogoPoint for editing", "PointCreation");
                                }
                            }
                            else
                            {
                                Log.Warning($"[C3DPointUtil] Failed to create CogoPoint - invalid ObjectId returned", "PointCreation");
                            }
                        }
                        catch (Exception pointEx)
                        {
                            Log.Error($"[C3DPointUtil] Error creating individual point {point.Id}: {pointEx.Message}", "PointCreation");
                        }
                    }
                    
                    // STEP 4: Create point group if any points were created
                    if (pointObjectIds.Count > 0)
                    {
                        Log.Info($"[C3DPointUtil] Creating point group from successfully created points", "PointCreation");
                        
                        // The timestamp goes down to the second. Two runs of the same type within
                        // the same second get the same name, and the second run reuses the group
                        // found by name.
                        var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                        var groupName = "Station-" + pointSetType + "-" + timestamp;
                        
                        Log.Info("[C3DPointUtil] Point group name: " + groupName, "PointCreation");
                        
                        // Get or create point group using Database.TransactionManager approach
                        ObjectId pointGroupId = GetOrCreatePointGroupWithDatabase(groupName, tr, civilDoc);
                        
                        if (pointGroupId.IsValid)
                        {
                            Log.Info($"[C3DPointUtil] Adding {pointObjectIds.Count} points to group", "PointCreation");
                            
                            // Add all point numbers to the group using existing logic
                            UpdatePointGroupWithDatabase(pointObjectIds, pointGroupId, tr);
                            
                            Log.Info($"[C3DPointUtil] {pointObjectIds.Count} points added to group '{groupName}'", "PointCreation");
                        }
                        else
                        {
                            Log.Warning($"[C3DPointUtil] Failed to create point group", "PointCreation");
                        }
                    }
                    
                    Log.Info($"[C3DPointUtil] Committing database transaction", "PointCreation");
                    // Points, names, descriptions and the group query are all committed together.
                    // An exception before this line discards all of them.
                    tr.Commit();
                    Log.Info($"[C3DPointUtil] Transaction committed successfully", "PointCreation");
                }
                
                Log.Info($"[C3DPointUtil] Successfully created {createdCount} of {points.Count} Civil 3D points using Database.TransactionManager", "PointCreation");
            }
            catch (Exception ex)
            {
                Log.Error("[C3DPointUtil] Critical error creating points: " + ex.Message, "PointCreation");
                Log.Error("[C3DPointUtil] Stack trace: " + ex.StackTrace, "PointCreation");
                throw new InvalidOperationException("Error creating Civil 3D points: " + ex.Message, ex);
            }
            
            return createdCount;
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Gets or creates a point group for the specified point set type
        /// DATABASE APPROACH: Uses Database.TransactionManager for proper space context
        /// </summary>
        /// <param name="groupName">Name of the point group to get or create</param>
        /// <param name="transaction">Active database transaction</param>
        /// <param name="civilDoc">Civil 3D document</param>
        /// <returns>ObjectId of the point group, or invalid ObjectId if failed</returns>
        private static ObjectId GetOrCreatePointGroupWithDatabase(string groupName, Transaction transaction, CivilDocument civilDoc)
        {
            try
            {
                Log.Debug($"[C3DPointUtil] Getting or creating point group '{groupName}'", "PointGroups");
                
                // Check if group already exists
                var pointGroups = civilDoc.PointGroups;
                foreach (ObjectId groupId in pointGroups)
                {
                    var group = transaction.GetObject(groupId, OpenMode.ForRead) as PointGroup;
                    if (group != null && group.Name == groupName)
                    {
                        Log.Debug($"[C3DPointUtil] Found existing point group '{groupName}'", "PointGroups");
                        return groupId;
                    }
                }
                
                // Create new point group using Civil 3D API
                var newGroupId = pointGroups.Add(groupName);
                
                if (newGroupId.IsValid)
                {
                    // Open the new group for configuration
                    var newGroup = transaction.GetObject(newGroupId, OpenMode.ForWrite) as PointGroup;
                    if (newGroup != null)
                    {
                        // Extract point type and the part after the last '-' from the group name
                        var pointTypePart = groupName.Contains("GROUND") ? "GROUND" : "FEATURE";
                        // Keeps only the text after the last '-'. Because the timestamp is itself
                        // separated by dashes, this is just the seconds field: a name ending
                        // "-14-30-05" yields "05".
                        var timestampPart = groupName.Substring(groupName.LastIndexOf('-') + 1);
                        newGroup.Description = $"Ground points {pointTypePart} - {timestampPart}";
                        
                        Log.Info($"[C3DPointUtil] Created point group '{groupName}'", "PointGroups");
                    }
                }
                
                // If Add returns an invalid id, that id is passed back and the caller skips
                // filling the group.
                return newGroupId;
            }
            catch (Exception ex)
            {
                Log.Error($"[C3DPointUtil] Error getting or creating point group '{groupName}': {ex.Message}", "PointGroups");
                throw new InvalidOperationException($"Error managing point group '{groupName}': {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Updates a point group with new point numbers
        /// DATABASE APPROACH: Converts ObjectIds to point numbers and creates query
        /// </summary>
        /// <param name="pointObjectIds">List of ObjectIds to add to group</param>
        /// <param name="pointGroupId">ObjectId of the point group</param>
        /// <param name="transaction">Active database transaction</param>
        private static void UpdatePointGroupWithDatabase(List<ObjectId> pointObjectIds, ObjectId pointGroupId, Transaction transaction)
        {
            try
            {
                Log.Debug($"[C3DPointUtil] Adding {pointObjectIds.Count} points to group query", "PointGroupQuery");
                
                var pointGroup = transaction.GetObject(pointGroupId, OpenMode.ForWrite) as PointGroup;
                if (pointGroup == null)
                {
                    throw new InvalidOperationException("Could not open point group for writing");
                }
                
                var pointNumbers = new List<uint>();
                foreach (var objectId in pointObjectIds)
                {
                    // Point numbers are read back from the created objects.
                    var cogoPoint = transaction.GetObject(objectId, OpenMode.ForRead) as CogoPoint;
                    if (cogoPoint != null)
                    {
                        pointNumbers.Add(cogoPoint.PointNumber);
                        Log.Debug($"[C3DPointUtil] Collected point number {cogoPoint.PointNumber} for group", "PointGroupQuery");
                    }
                }
                
                if (pointNumbers.Count > 0)
                {
                    var standardQuery = new StandardPointGroupQuery();
                    var includeNumbers = CreateNumberRangeString(pointNumbers);
                    standardQuery.IncludeNumbers = includeNumbers;
                    pointGroup.SetQuery(standardQuery);
                    // Update makes the group pick up the new query's members in this transaction.
                    pointGroup.Update();
                    
                    Log.Info($"[C3DPointUtil] {pointNumbers.Count} points set in group query: {includeNumbers}", "PointGroupQuery");
                }
                else
                {
                    Log.Warning("[C3DPointUtil] No valid point numbers to add to point group", "PointGroupQuery");
                }
            }
            catch (Exception ex)
            {
                Log.Error("[C3DPointUtil] Error updating point group: " + ex.Message, "PointGroupQuery");
                throw new InvalidOperationException("Error updating point group: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// Creates a number range string for Civil 3D point group queries
        /// Ensures proper format and handles non-sequential numbers
        /// </summary>
        private static string CreateNumberRangeString(List<uint> pointNumbers)
        {
            // An empty list gives an empty string. The only caller never passes an empty list.
            if (pointNumbers.Count == 0) return string.Empty;
            
            pointNumbers.Sort();
            var ranges = new List<string>();
            int i = 0;
            
            while (i < pointNumbers.Count)
            {
                uint start = pointNumbers[i];
                uint end = start;
                
                // Adding 1 to uint.MaxValue wraps to 0, so a number at the top of the range never
                // joins a run with a following number.
                while (i + 1 < pointNumbers.Count && pointNumbers[i + 1] == pointNumbers[i] + 1)
                {
                    i++;
                    end = pointNumbers[i];
                }
                
                if (start == end)
                {
                    ranges.Add(start.ToString());
                }
                else if (end == start + 1)
                {
                    ranges.Add($"{start},{end}");
                }
                else
                {
                    ranges.Add($"{start}-{end}");
                }
                
                // Moves past the last number of the run just written, so each number is emitted
                // once.
                i++;
            }
            
            var result = string.Join(",", ranges);
            Log.Debug("[C3DPointUtil] Number range string: " + result, "PointGroupQuery");
            return result;
        }
        
        /// <summary>
        /// Checks if ALL of the required point number range is available (all-or-nothing approach)
        /// Returns list of conflicting numbers if ANY conflicts found - FAIL CATEGORICALLY
        /// </summary>
        /// <param name="cogoPoints">Civil 3D point collection</param>
        /// <param name="startNumber">Starting point number of requested range</param>
        /// <param name="pointCount">Number of consecutive points needed</param>
        /// <returns>List of conflicting point numbers (empty list if all numbers available)</returns>
        private static List<uint> CheckPointRangeAvailability(CogoPointCollection cogoPoints, uint startNumber, int pointCount)
        {
            var conflictingNumbers = new List<uint>();
            
            try
            {
                // Uses uint arithmetic. A start of 10 with 5 points checks 10 to 14.
                uint endNumber = startNumber + (uint)pointCount - 1;
                
                Log.Debug($"[C3DPointUtil] Checking range: {startNumber} to {endNumber}", "PointNumbers");
                
                // Check for conflicts in the rangeft
                for (uint i = startNumber; i <= endNumber; i++)
                {
                    if (cogoPoints.Contains(i))
                    {
                        conflictingNumbers.Add(i);
                        Log.Debug($"[C3DPointUtil] Point number conflict found: {i}", "PointNumbers");
                    }
                }
                
                if (conflictingNumbers.Count == 0)
                {
                    Log.Info($"[C3DPointUtil] All point numbers available in range {startNumber}-{endNumber}", "PointNumbers");
                }
                else
                {
                    Log.Warning($"[C3DPointUtil] Found {conflictingNumbers.Count} conflicts - FAILING CATEGORICALLY", "PointNumbers");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[C3DPointUtil] Error checking point range availability: {ex.Message}", "PointNumbers");
            }
            
            return conflictingNumbers;
        }

        /// <summary>
        /// Gets the first available Civil 3D point number (simple detection)
        /// </summary>
        /// <param name="cogoPoints">Civil 3D point collection</param>
        /// <returns>First available point number</returns>
        private static uint GetFirstAvailablePoint(CogoPointCollection cogoPoints)
        {
            try
            {
                // Point numbers are searched from 1 upward, one lookup per taken number, so a
                // dense collection makes this slower.
                uint candidateNumber = 1;
                
                // Check starting from point 1 until we find an available number
                while (cogoPoints.Contains(candidateNumber))
                {
                    candidateNumber++;
                    // The search stops above 999999 and throws instead of scanning further.
                    if (candidateNumber > 999999) // Reasonable upper limit
                    {
                        throw new InvalidOperationException("Unable to find available point number below 999999");
                    }
                }
                
                Log.Debug($"[C3DPointUtil] First available point number: {candidateNumber}", "PointNumbers");
                return candidateNumber;
            }
            catch (Exception ex)
            {
                Log.Error($"[C3DPointUtil] Error getting first available point number: {ex.Message}", "PointNumbers");
                // A bare throw keeps the original stack trace. ValidatePointNumberRange catches
                // this and reports the range as invalid.
                throw;
            }
        }
        #endregion
    }
}
