/*
 * OxyPlot model with a shared time axis and two value axes, CO2 on the right and O2 on the left.
 * Each series is tied to its axes by key, so the key strings must match between the axes and the
 * series. Both series start empty; the view model fills them by replacing their ItemsSource.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace EnvironmentControl.UI.GasPlot.Models {
    public class GasPlotModel : PlotModel {
        public DataPointSeries DataSeriesCO2 { get; private set; }
        public DataPointSeries DataSeriesO2 { get; private set; }

        public GasPlotModel() {
            IsLegendVisible = false;

            var CO2Axis = new LinearAxis {
                Position = AxisPosition.Right,
                Key = "CO2",
                Minimum = -0.25,
                Maximum = 10.25,
                MajorStep = 2,
                MinorStep = 0.5
            };
            var O2Axis = new LinearAxis {
                Position = AxisPosition.Left,
                Key = "O2",
                Minimum = -0.652,
                Maximum = 25.625,
                MajorStep = 5,
                MinorStep = 1
            };
            // Shows the last 60 minutes, with 0 as now, matching the x values in minutes that
            // DataQueue produces.
            var timeAxis = new LinearAxis {
                Position = AxisPosition.Bottom,
                Key = "Time",
                Minimum = -60,
                Maximum = 0,
                MajorStep = 10,
                MinorStep = 1
            };

            // Ensures that only these three axes are in the collection.
            Axes.Clear();
            Axes.Add(CO2Axis);
            Axes.Add(O2Axis);
            Axes.Add(timeAxis);

            DataSeriesCO2 = new LineSeries() {
                Color = OxyColor.FromRgb(255, 0, 0)
            };
            DataSeriesCO2.YAxisKey = "CO2";
            DataSeriesCO2.XAxisKey = "Time";
            Series.Add(DataSeriesCO2);

            DataSeriesO2 = new LineSeries() {
                Color = OxyColor.FromRgb(0, 0, 255)
            };
            DataSeriesO2.YAxisKey = "O2";
            DataSeriesO2.XAxisKey = "Time";
            Series.Add(DataSeriesO2);
        }
    }
}
