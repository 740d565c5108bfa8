/*
 * Turns a list of battery entries into an OxyPlot model with three parts. A red line plots
 * measured percentage against cycle count. A blue dashed prediction line bends at the last entry's
 * DefaultBatteryCycles. A gray vertical line and a red dot mark the last entry. Both axes get
 * fixed ranges and are then locked against zoom and pan.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery.UI
{
    using OxyPlot;
    using OxyPlot.Annotations;
    using OxyPlot.Axes;
    using OxyPlot.Series;
    using System.Collections.Generic;

    public class BatteryHealthGraph
    {
        public PlotModel PlotArea { get; private set; }

        /// <summary>
        /// The model is built once, here; later changes to the list do not rebuild PlotArea.
        /// </summary>
        public BatteryHealthGraph(List<BatteryCapacity> batteryEntries)
        {
            this.PlotArea = LineGraph(batteryEntries);
        }

        /// <summary>
        /// The list must be non-empty, because its last element is indexed directly and an empty
        /// list throws ArgumentOutOfRangeException. Points follow list order, not cycle order.
        /// </summary>
        public static PlotModel LineGraph(List<BatteryCapacity> batteryEntries)
        {
            PlotModel plotModel = new PlotModel();
            plotModel.PlotAreaBorderThickness = new OxyThickness(0, 0, 0, 0);
            plotModel.PlotMargins = new OxyThickness(35, 35, 50, 60);
            
            LinearAxis horizontalAxis = new LinearAxis();
            horizontalAxis.Position = AxisPosition.Bottom;
            horizontalAxis.IsAxisVisible = true;
            horizontalAxis.AxislineStyle = LineStyle.Solid;
            horizontalAxis.MajorGridlineStyle = LineStyle.Solid;
            horizontalAxis.MinorGridlineStyle = LineStyle.None;
            horizontalAxis.TickStyle = TickStyle.None;
            horizontalAxis.TicklineColor = OxyColors.LightGray;
            horizontalAxis.AxislineColor = OxyColors.Gray;
            horizontalAxis.MajorStep = 120;
            horizontalAxis.AxisTickToLabelDistance = 5;
            horizontalAxis.Font = "IXVEVO Simplified";
            horizontalAxis.FontSize = 10.5;
            horizontalAxis.TextColor = OxyColors.Gray;

            // No Position is set, so this axis takes OxyPlot's default placement for a linear
            // axis, the left side.
            LinearAxis verticalAxis = new LinearAxis();
            verticalAxis.IsAxisVisible = true;
            verticalAxis.AxislineStyle = LineStyle.Solid;
            verticalAxis.MajorGridlineStyle = LineStyle.Solid;
            verticalAxis.MinorGridlineStyle = LineStyle.None;
            verticalAxis.TickStyle = TickStyle.None;
            verticalAxis.MajorStep = 25;
            verticalAxis.AxisTickToLabelDistance = 8;
            verticalAxis.Font = "IXVEVO Simplified";
            verticalAxis.FontSize = 10.5;
            verticalAxis.TextColor = OxyColors.Gray;
            verticalAxis.AxislineColor = OxyColors.Gray;
            verticalAxis.TicklineColor = OxyColors.LightGray;

            LineSeries batteryHealthLine = new LineSeries();
            // The canonical spline smooths the curve between points instead of joining them with
            // straight segments.
            batteryHealthLine.InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline;
            batteryHealthLine.MarkerType = MarkerType.Circle;
            batteryHealthLine.LineStyle = LineStyle.Automatic;
            batteryHealthLine.Color = OxyColor.Parse("#FF0000");
            // Each entry adds a point at (CycleCount, Percentage), e.g. 250 cycles at 84 percent
            // gives (250, 84).
            foreach (var batteryEntry in batteryEntries)
            {
                batteryHealthLine.Points.Add(new DataPoint(batteryEntry.CycleCount, batteryEntry.Percentage));
            }

            LineSeries predictionLine = new LineSeries();
            predictionLine.InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline;
            predictionLine.MarkerType = MarkerType.None;
            predictionLine.LineStyle = LineStyle.Dash;
            predictionLine.Color = OxyColor.Parse("#0000FF");
            // The prediction has three points: 100 percent at cycle 0, a knee at the default cycle
            // count, then 0 percent. With DefaultBatteryCycles 300 they are (0,100), (300,80),
            // (480,0); with 1000 they are (0,100), (1000,60), (1450,0).
            predictionLine.Points.Add(new DataPoint(0, 100));
            BatteryCapacity lastBatteryEntry = batteryEntries[batteryEntries.Count - 1];
            int cycleCount = lastBatteryEntry.DefaultBatteryCycles;
            // Any value other than 300 selects 60, and the final point's cycle count is then
            // chosen from the percentage, not from the default cycles.
            int percentage = lastBatteryEntry.DefaultBatteryCycles == 300 ? 80 : 60;
            int shortExpectation = 480;
            int longExpectation = 1450;
            predictionLine.Points.Add(new DataPoint(cycleCount, percentage));
            predictionLine.Points.Add(new DataPoint(percentage == 80 ? shortExpectation : longExpectation, 0));

            LineAnnotation verticalMarkerLine = new LineAnnotation();
            verticalMarkerLine.Type = LineAnnotationType.Vertical;
            // The vertical line and the dot both sit at the list's last entry, which need not have
            // the highest cycle count.
            verticalMarkerLine.X = lastBatteryEntry.CycleCount;
            verticalMarkerLine.Color = OxyColors.Gray;
            verticalMarkerLine.LineStyle = LineStyle.Automatic;
            verticalMarkerLine.StrokeThickness = 2;

            PointAnnotation batteryHealthMarker = new PointAnnotation();
            batteryHealthMarker.X = lastBatteryEntry.CycleCount;
            batteryHealthMarker.Y = lastBatteryEntry.Percentage;
            batteryHealthMarker.Shape = MarkerType.Circle;
            batteryHealthMarker.Fill = OxyColors.Red;
            batteryHealthMarker.Stroke = OxyColors.Red;
            batteryHealthMarker.StrokeThickness = 1;

            int horizontalZoom = 1;
            // Fixes the bottom axis to 1..541 and the left axis to 5..115, so prediction points at
            // cycle 1000 or 1450 fall outside the visible range.
            horizontalAxis.Zoom(horizontalZoom, horizontalZoom + 540);

            int verticalZoom = 5;
            verticalAxis.Zoom(verticalZoom, verticalZoom + 110);

            // The prediction series is added first, so OxyPlot draws the measured line over it.
            plotModel.Series.Add(predictionLine);
            plotModel.Series.Add(batteryHealthLine);
            plotModel.Axes.Add(horizontalAxis);
            plotModel.Axes.Add(verticalAxis);
            plotModel.Annotations.Add(verticalMarkerLine);
            plotModel.Annotations.Add(batteryHealthMarker);

            // Turning off zoom and pan after the Zoom calls keeps those ranges fixed against user
            // input.
            horizontalAxis.IsZoomEnabled = false;
            horizontalAxis.IsPanEnabled = false;
            verticalAxis.IsZoomEnabled = false;
            verticalAxis.IsPanEnabled = false;

            return plotModel;
        }
    }
}
