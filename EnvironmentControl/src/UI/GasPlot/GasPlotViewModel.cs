/*
 * Samples the CO2 and O2 concentrations from an environment controller at most once per second and
 * keeps the last 3600 samples of each. It republishes those samples as plot points. The owner must
 * call Update repeatedly. Each call that passes the one-second check appends one value per gas,
 * replaces both series' item sources with fresh point lists and asks the plot to re-read its data
 * and redraw.
 */
using System.Diagnostics;
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.UI.GasPlot.Models;
using OxyPlot.Series;
using SoftwareCommon.UI.Core;

namespace EnvironmentControl.UI.GasPlot {
    public class GasPlotViewModel : BaseViewModel {
        /// <summary>
        /// 3600 samples at one per second fill the 60-minute time axis of the plot.
        /// </summary>
        private const int MaxDataPoints = 3600;
        private const int TimeInterval = 1;
        
        private readonly EnvironmentController _environmentController;
        private readonly DataQueue _measurementsO2;
        private readonly DataQueue _measurementsCO2;

        private readonly Stopwatch _stopwatch = new Stopwatch();

        public GasPlotModel GasPlotModel { get; } = new GasPlotModel();

        public GasPlotViewModel(EnvironmentController environmentController) {
            _environmentController = environmentController;
            _measurementsCO2 = new DataQueue(MaxDataPoints);
            _measurementsO2 = new DataQueue(MaxDataPoints);
            _stopwatch.Start();
        }

        public void Update() {
            // To avoid wasting cycles.
            if (_stopwatch.Elapsed.TotalSeconds < TimeInterval)
                return;
            
            _stopwatch.Restart();

            // A missing reading is stored as NaN instead of being skipped, so each accepted call
            // still takes one slot in the timeline.
            _measurementsCO2.Add(_environmentController.ConcentrationCO2.GetValueOrDefault(double.NaN));
            _measurementsO2.Add(_environmentController.ConcentrationO2.GetValueOrDefault(double.NaN));

            GasPlotModel.DataSeriesCO2.ItemsSource = _measurementsCO2.GetDataPoints(TimeInterval);
            GasPlotModel.DataSeriesO2.ItemsSource = _measurementsO2.GetDataPoints(TimeInterval);
            GasPlotModel.InvalidatePlot(true);
        }
    }
}
