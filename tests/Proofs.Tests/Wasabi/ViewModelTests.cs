/*
 * Checks three view-model helpers. One turns an enum value into display text. One maps I/O
 * function strings to combo box indexes and back. The last fits an OxyPlot y axis to the series
 * points inside the visible time range. The axis test builds the real chart model through
 * MainViewModel.Init and adds a series keyed to its "Time" and "Voltage" axes.
 */
using System.ComponentModel;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Wasabi;
using Xunit;

namespace Proofs.Tests.Wasabi
{
    public class ViewModelTests
    {
        /// <summary>
        /// One member has a DescriptionAttribute and one does not, covering both branches of
        /// G.Enum.
        /// </summary>
        private enum TSample
        {
            [Description("24h Minimum")]
            Minimum24h,
            Snapshot,
        }

        [Fact]
        public void GEnum_GivesTheDescription_ElseTheName()
        {
            Assert.Equal("24h Minimum", G.Enum(TSample.Minimum24h));
            Assert.Equal("Snapshot", G.Enum(TSample.Snapshot));
        }

        [Fact]
        public void IoFunction_MapsDeviceStringsToComboIndexesAndBack_UnknownToTheFirst()
        {
            // The empty string is a valid function too and must round-trip through both the output
            // and the input maps.
            foreach (var s in new[] { "", "tamper", "vin_fail", "battery_low", "battery_forced" })
            {
                Assert.Equal(s, IoFunction.OutIndexToString(IoFunction.OutStringToIndex(s)));
                Assert.Equal(s, IoFunction.InIndexToString(IoFunction.InStringToIndex(s)));
            }
            Assert.Equal(2, IoFunction.OutStringToIndex("vin_fail"));
            // Unknown and null strings fall back to index 0.
            Assert.Equal((0, 0, 0), (IoFunction.OutStringToIndex("nonsense"), IoFunction.InStringToIndex("nonsense"), IoFunction.InStringToIndex(null)));
        }

        [Fact]
        public void ScaleYAxisToFit_And_AxisMinY_UseOnlyThePointsInTheVisibleTimeRange()
        {
            var context = new MainViewModel();
            // Init builds DataModel with the "Time" and "Voltage" axes looked up below.
            context.Init();
            var model = context.DataModel;
            var time = (DateTimeAxis)model.GetAxisOrDefault("Time", null);
            var voltage = (LinearAxis)model.GetAxisOrDefault("Voltage", null);

            var series = new LineSeries { XAxisKey = "Time", YAxisKey = "Voltage" };
            // Points outside x = 2..4 are 100, so any leak of them into the fit would show in the
            // limits.
            double[] y = { 100, 100, 24, 28, 26, 100 };
            for (int x = 0; x < y.Length; x++)
                series.Points.Add(new DataPoint(x, y[x]));
            model.Series.Add(series);
            time.Minimum = 2;
            time.Maximum = 4;
            ((IPlotModel)model).Update(true);

            // 24..28: half the span (2) on each side gives 22..30, a major step of 8 and minor 0.2
            MainViewModel.ScaleYAxisToFit(series, voltage, time, 1);
            Assert.Equal((22.0, 31.0, 8.0, 0.2), (voltage.Minimum, voltage.Maximum, voltage.MajorStep, voltage.MinorStep));

            // Over the visible values 24, 28 and 26, min is 24, max is 28, and mid, the least
            // value above 10, is also 24.
            MainViewModel.AxisMinY(series, voltage, time, out var min, out var mid, out var max);
            Assert.Equal((24.0, 24.0, 28.0), (min, mid, max));

            series.Points[3] = new DataPoint(3, 5);      // 5..26: the lower limit stops at zero; mid is the least above 10
            MainViewModel.ScaleYAxisToFit(series, voltage, time, 0);
            Assert.Equal(0.0, voltage.Minimum);
            MainViewModel.AxisMinY(series, voltage, time, out min, out mid, out max);
            Assert.Equal((5.0, 24.0, 26.0), (min, mid, max));

            var before = (voltage.Minimum, voltage.Maximum, voltage.MajorStep, voltage.MinorStep);
            time.Minimum = 10;      // no point in view: the axis stays as it is
            time.Maximum = 12;
            ((IPlotModel)model).Update(true);
            MainViewModel.ScaleYAxisToFit(series, voltage, time, 0);
            // The axis keeps its earlier limits and steps.
            Assert.Equal(before, (voltage.Minimum, voltage.Maximum, voltage.MajorStep, voltage.MinorStep));
        }
    }
}
