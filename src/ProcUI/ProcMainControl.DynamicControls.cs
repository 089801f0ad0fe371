/*
 * Builds three WPF option panels for the main control, each a Grid filled with labelled inputs
 * whose starting values come from ModelRegistry after ModelInitializer.EnsureInitialized is
 * called. Every input's Name is the same string as the registry key its value was read from, so
 * the key can be recovered from the control itself. The arrow and dynamic accuracy builders catch
 * exceptions, log them and append a red message to the grid they return. The missing-prefix
 * builder has no handler, so its exceptions reach the caller. The dynamic accuracy panel also
 * hooks the custom tolerance checkbox to a toggle handler and sets the tolerance box's starting
 * enabled state.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using PointPairing.PointCorrelationModels;
using Proc_Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ProcUI
{
    public partial class ProcMainControl
    {
        /// <summary>
        /// Lays out four auto-height rows holding, top to bottom, the prefix label, prefix box,
        /// digits label and digits box in a single column. Nothing here catches exceptions, so a
        /// failing registry read propagates to whoever builds the panel.
        /// </summary>
        private Grid CreateMissingPrefixControl()
        {
            Grid grid = new Grid();
            grid.Margin = new Thickness(5);

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Called before the option reads, in the same order as the other two builders.
            ModelInitializer.EnsureInitialized();
            // Both options are read as double and shown through ToString, which uses the current
            // culture, so a value of 0.5 can appear as "0,5" on some systems.
            var prefix = ModelRegistry.GetOption<double>("MissingPointPrefix");
            var digits = ModelRegistry.GetOption<double>("MissingPointDigits");

            // Prefix label
            var prefixLabel = new Label
            {
                Content = "Missing Point Prefix:",
                Margin = new Thickness(0, 5, 0, 0)
            };
            Grid.SetRow(prefixLabel, 0);
            grid.Children.Add(prefixLabel);

            // Prefix textbox
            var prefixTextBox = new TextBox
            {
                Margin = new Thickness(0, 0, 0, 5),
                Text = prefix.ToString(),
                Name = "MissingPointPrefix"
            };
            // Row index fixes the vertical order: the label sits in row 0 and its box directly
            // under it in row 1.
            Grid.SetRow(prefixTextBox, 1);
            grid.Children.Add(prefixTextBox);

            // Digits label
            var digitsLabel = new Label
            {
                Content = "Point Number Digits:",
                Margin = new Thickness(0, 5, 0, 0)
            };
            // Digits label and box take rows 2 and 3, following the prefix pair.
            Grid.SetRow(digitsLabel, 2);
            grid.Children.Add(digitsLabel);

            // Digits textbox
            var digitsTextBox = new TextBox
            {
                Margin = new Thickness(0, 0, 0, 5),
                Text = digits.ToString(),
                Name = "MissingPointDigits"
            };
            Grid.SetRow(digitsTextBox, 3);
            grid.Children.Add(digitsTextBox);

            return grid;
        }

        /// <summary>
        /// Two equal star columns split the width in half: the arrow scale input is in column 0 and
        /// the checkbox in column 1, both in row 0.
        /// </summary>
        private Grid ArrowsControl()
        {

            Grid grid = new Grid();
            grid.Margin = new Thickness(5);
            try
            {
                // Define rows and columns

                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // The initializer runs inside the try, so an exception from it or from either read
                // ends in the red message rather than reaching the caller.
                ModelInitializer.EnsureInitialized();
                var arrowScale = ModelRegistry.GetOption<double>("ArrowScale");
                var isDynamicSheets = ModelRegistry.GetOption<bool>("IsDynamicSheets");


                // Add controls
                var arrowscalestack = new StackPanel { Margin = new Thickness(5) };
                arrowscalestack.Children.Add(new Label { Content = "Arrow scale:", Margin = new Thickness(0, 0, 0, 2) });
                // The right margin of 5 leaves a gap between this box and the checkbox column.
                arrowscalestack.Children.Add(new TextBox { Text = arrowScale.ToString(), Name = "ArrowScale", Margin = new Thickness(0, 0, 5, 0) });
                Grid.SetRow(arrowscalestack, 0);
                Grid.SetColumn(arrowscalestack, 0);
                grid.Children.Add(arrowscalestack);

                var checkBoxStack = new StackPanel { Margin = new Thickness(5) };
                // The empty label takes the same height as "Arrow scale:", which lowers the
                // checkbox so it lines up with the text box in the next column.
                checkBoxStack.Children.Add(new Label { Content = "", Margin = new Thickness(0, 0, 0, 2) });
                // The bool option converts implicitly to the nullable IsChecked, so the box starts
                // checked or unchecked and never indeterminate.
                checkBoxStack.Children.Add(new CheckBox { Content = "Calculate Dynamic Accuracies", IsChecked = isDynamicSheets, Name = "IsDynamicSheets" });
                Grid.SetRow(checkBoxStack, 0);
                Grid.SetColumn(checkBoxStack, 1);
                grid.Children.Add(checkBoxStack);





            }
            catch (System.Exception ex)
            {
                Log.Error("Error in DynamicAccuracyControl: " + ex.Message, "ProcMainControl");
                var errorText = new System.Windows.Controls.TextBlock
                {
                    Text = "An error occurred while loading dynamic accuracy parameters.",
                    Foreground = Brushes.Red,
                    Margin = new Thickness(10),
                    TextWrapping = TextWrapping.Wrap
                };
                // No row or column is set, so the message lands in row 0, column 0, on top of any
                // controls already added before the exception.
                grid.Children.Add(errorText);
            }
            return grid;
        }

        /// <summary>
        /// Places controls in a 4-row, 2-column grid: easting and elevation in row 0,
        /// northing/southing and the square-root checkbox in row 1, the two confidence scales in
        /// row 2, and custom tolerance across both columns in row 3. Controls are added out of row
        /// order; Grid.SetRow alone decides where each appears.
        /// </summary>
        private Grid DynamicAccuracyControl()
        {
            var grid = new Grid();
            grid.Margin = new Thickness(5);
            try
            {
                // Define rows and columns
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                ModelInitializer.EnsureInitialized();
                double northingAccuracy, southingAccuracy, eastingAccuracy, eleavationAccuracy, leveluncertantieConfidenceScale, horzuncertantieConfidenceScale, customTolerance;
                bool isNonSquareTraverse, useCustomTolerance;
                // All nine options are read before any control is created, so a single failed read
                // leaves the grid with no inputs at all.
                try
                {
                    eastingAccuracy = ModelRegistry.GetOption<double>("DynamicEastingAccuracy");
                    eleavationAccuracy = ModelRegistry.GetOption<double>("DynamicElevationAccuracy");
                    northingAccuracy = ModelRegistry.GetOption<double>("DynamicNorthingAccuracy");
                    southingAccuracy = ModelRegistry.GetOption<double>("DynamicSouthingAccuracy");
                    isNonSquareTraverse = ModelRegistry.GetOption<bool>("isNonSquareTraverse");
                    horzuncertantieConfidenceScale = ModelRegistry.GetOption<double>("HorzUncertantieConfivence");
                    leveluncertantieConfidenceScale = ModelRegistry.GetOption<double>("LevelUncertantieConfivence");
                    useCustomTolerance = ModelRegistry.GetOption<bool>("UseCustomTolerance");
                    customTolerance = ModelRegistry.GetOption<double>("CustomTolerance");
                }
                catch (System.Exception ex)
                {
                    Log.Error("Error retrieving dynamic accuracy control: " + ex.Message, "ProcMainControl");
                    // Rethrowing sends the exception to the outer catch, so one failure writes two
                    // log entries and still shows the red message.
                    throw;
                }

                // Add controls
                var horzuncertantieConfidenceScalecStack = new StackPanel { Margin = new Thickness(5) };
                horzuncertantieConfidenceScalecStack.Children.Add(new Label { Content = "Horzontal Uncertantie Confidence Scale (sigma)", Margin = new Thickness(0, 0, 0, 2) });
                horzuncertantieConfidenceScalecStack.Children.Add(new TextBox { Text = horzuncertantieConfidenceScale.ToString(), Name = "HorzUncertantieConfivence", Margin = new Thickness(0, 0, 5, 0) });
                // Row 2 is filled before rows 0 and 1 in code, but display follows the row
                // indices.
                Grid.SetRow(horzuncertantieConfidenceScalecStack, 2);
                Grid.SetColumn(horzuncertantieConfidenceScalecStack, 0);
                grid.Children.Add(horzuncertantieConfidenceScalecStack);

                var leveluncertantieConfidenceScaleStack = new StackPanel { Margin = new Thickness(5) };
                leveluncertantieConfidenceScaleStack.Children.Add(new Label { Content = "Leveling Uncertantie Confidence Scale (sigma)", Margin = new Thickness(0, 0, 0, 2) });
                leveluncertantieConfidenceScaleStack.Children.Add(new TextBox { Text = leveluncertantieConfidenceScale.ToString(), Name = "LevelUncertantieConfivence", Margin = new Thickness(0, 0, 5, 0) });
                Grid.SetRow(leveluncertantieConfidenceScaleStack, 2);
                Grid.SetColumn(leveluncertantieConfidenceScaleStack, 1);
                grid.Children.Add(leveluncertantieConfidenceScaleStack);

                var easingStack = new StackPanel { Margin = new Thickness(5) };
                easingStack.Children.Add(new Label { Content = "Easting", Margin = new Thickness(0, 0, 0, 2) });
                easingStack.Children.Add(new TextBox { Text = eastingAccuracy.ToString(), Name = "DynamicEastingAccuracy", Margin = new Thickness(0, 0, 5, 0) });
                Grid.SetRow(easingStack, 0);
                Grid.SetColumn(easingStack, 0);
                grid.Children.Add(easingStack);

                var elevationStack = new StackPanel { Margin = new Thickness(5) };
                elevationStack.Children.Add(new Label { Content = "Elevation", Margin = new Thickness(0, 0, 0, 2) });
                elevationStack.Children.Add(new TextBox { Text = eleavationAccuracy.ToString(), Name = "DynamicElevationAccuracy", Margin = new Thickness(0, 0, 5, 0) });
                Grid.SetRow(elevationStack, 0);
                Grid.SetColumn(elevationStack, 1);
                grid.Children.Add(elevationStack);

                var northingSouthingStack = new StackPanel();
                northingSouthingStack.Margin = new Thickness(5);
                northingSouthingStack.Children.Add(new Label { Content = "Northing and Southing", Margin = new Thickness(0, 0, 0, 2) });

                // The horizontal inner stack puts the northing box, the "+/-" text and the
                // southing box on one line under a shared label.
                var northingSouthingInnerStack = new StackPanel { Orientation = Orientation.Horizontal };
                // The fixed width of 40 keeps both boxes and the separator within half the grid
                // width.
                northingSouthingInnerStack.Children.Add(new TextBox { Text = northingAccuracy.ToString(), Name = "DynamicNorthingAccuracy", Width = 40, Margin = new Thickness(0, 0, 5, 0) });
                northingSouthingInnerStack.Children.Add(new TextBlock { Text = "+/-", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
                northingSouthingInnerStack.Children.Add(new TextBox { Text = southingAccuracy.ToString(), Name = "DynamicSouthingAccuracy", Width = 40 });

                northingSouthingStack.Children.Add(northingSouthingInnerStack);

                Grid.SetRow(northingSouthingStack, 1);
                Grid.SetColumn(northingSouthingStack, 0);
                grid.Children.Add(northingSouthingStack);

                var isNonSquareTraverseStack = new StackPanel { Margin = new Thickness(5) };
                isNonSquareTraverseStack.Children.Add(new Label { Content = "Ratio the horizontal V.T. by the claim method of:", Margin = new Thickness(0, 0, 0, 2) });
                // Unlike the other checkboxes, this one has no event handlers; its value is only
                // set here.
                isNonSquareTraverseStack.Children.Add(new CheckBox { Content = "Square Root of Claim Ratio", IsChecked = isNonSquareTraverse, Name = "isNonSquareTraverse" });
                Grid.SetRow(isNonSquareTraverseStack, 1);
                Grid.SetColumn(isNonSquareTraverseStack, 1);
                grid.Children.Add(isNonSquareTraverseStack);

                var customToleranceStack = new StackPanel { Margin = new Thickness(5) };
                customToleranceStack.Children.Add(new Label { Content = "Custom Tolerance", Margin = new Thickness(0, 0, 0, 2) });
                var useCustomToleranceCheckBox = new CheckBox
                {
                    Content = "Use custom tolerance",
                    Name = "UseCustomTolerance",
                    IsChecked = useCustomTolerance,
                    ToolTip = "Use the tolerance entered below."
                };
                // Both events go to one handler so it runs on every toggle in either direction.
                useCustomToleranceCheckBox.Checked += UseCustomTolerance_CheckedChanged;
                // IsChecked was already set in the initializer before these subscriptions, so no
                // event fires for the starting value; the enabled state is set by hand below.
                useCustomToleranceCheckBox.Unchecked += UseCustomTolerance_CheckedChanged;
                customToleranceStack.Children.Add(useCustomToleranceCheckBox);

                var customToleranceInnerStack = new StackPanel { Orientation = Orientation.Horizontal };
                customToleranceInnerStack.Children.Add(new TextBlock { Text = "Tolerance:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
                customToleranceInnerStack.Children.Add(new TextBox { Text = customTolerance.ToString(), Name = "CustomTolerance", Width = 50, ToolTip = "Tolerance value" });
                customToleranceStack.Children.Add(customToleranceInnerStack);

                // Index 1 relies on the order of the Add calls above: the TextBlock is child 0 and
                // the TextBox child 1. If that order changes, the cast yields null and the
                // starting enabled state is silently skipped.
                var customToleranceTextBox = customToleranceInnerStack.Children[1] as TextBox;
                if (customToleranceTextBox != null)
                {
                    // Comparing with true treats a null (indeterminate) IsChecked as unchecked, so
                    // the tolerance box starts disabled unless the option is true.
                    customToleranceTextBox.IsEnabled = useCustomToleranceCheckBox.IsChecked == true;
                }

                Grid.SetRow(customToleranceStack, 3);
                Grid.SetColumn(customToleranceStack, 0);
                // Spanning both columns lets the tolerance section use the full width of the last
                // row.
                Grid.SetColumnSpan(customToleranceStack, 2);
                grid.Children.Add(customToleranceStack);


            }
            catch (System.Exception ex)
            {
                Log.Error("Error in DynamicAccuracyControl: " + ex.Message, "ProcMainControl");
                var errorText = new System.Windows.Controls.TextBlock
                {
                    Text = "An error occurred while loading dynamic accuracy parameters.",
                    Foreground = Brushes.Red,
                    Margin = new Thickness(10),
                    TextWrapping = TextWrapping.Wrap
                };
                // As in the arrow panel, the message has no row or column and may overlap controls
                // created before the failure.
                grid.Children.Add(errorText);
            }
            // A grid is returned in every case; after a failure it holds whatever was added before
            // the exception plus the error message.
            return grid;
        }
    }
}
