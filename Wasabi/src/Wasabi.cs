/*
 * Keeps a capped in-memory history of timestamped measurement snapshots that can be paused,
 * cleared and saved as semicolon-separated text, and sets up four OxyPlot charts with fixed axis
 * ranges. AddSnapshot puts DateTime.Now ticks in front of each list of ints and pushes the result
 * into a FixedSizedQueue, which drops its oldest entry once the limit is passed. Save writes one
 * line per stored entry, oldest first. Static helpers fit or measure a Y axis using only the
 * points inside the X axis's visible range. The plot model properties stay null until Init runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using UsbHid;
using System.IO;
using System.Windows.Threading;

using Newtonsoft.Json;
using System.Windows.Media.Animation;
using System.Windows.Automation.Peers;

using OxyPlot;
using Minenex.Miscellaneous;
using OxyPlot.Series;

namespace Wasabi
{
    #region Data Logger

    /// <summary>
    /// Enqueue hides the base method rather than overriding it, so the cap applies only to calls
    /// made through a FixedSizedQueue reference.
    /// </summary>
    public class FixedSizedQueue<T> : Queue<T>
    {
        private int m_size;

        public FixedSizedQueue(int size) :
            base()
        {
            this.m_size = size;
        }

        /// <summary>
        /// Example: with size 3 holding a, b, c, Enqueue(d) raises Count to 4, so a is dequeued and
        /// b, c, d remain. A size of 0 leaves the queue empty after each call.
        /// </summary>
        public new void Enqueue(T item)
        {
            base.Enqueue(item);
            if (this.Count > m_size)
                this.Dequeue();
        }
    }

    public class FileDataLogger
    {
        private DateTime m_starttime;
        private String m_Filename = "";
        private FileStream m_File = null;
        private StreamWriter m_Writer = null;
        private int m_LinesWritten = 0;
        /// <summary>
        /// Each entry is ticks followed by the ints passed to AddSnapshot; it is replaced by Start
        /// and emptied by Clear.
        /// </summary>
        private FixedSizedQueue<long[]> m_q = null;
        private bool m_enabled = true;

        /// <summary>
        /// Calls Start so the queue exists from construction on; the limit caps the number of
        /// stored snapshots, not their age.
        /// </summary>
        public FileDataLogger(int limit = 345600)   //24 hours worth of data. Assumed interval is one second!
        {
            Start(limit);
        }

        public String State
        {
            get
            {
                if (!m_enabled)
                    return "Paused";
                return "";
            }
        }

        public String ReadableSize
        {
            get
            {
                // The size is an estimate that assumes 80 bytes per snapshot. Example: 20
                // snapshots give 1600, which takes the KB branch and shows "1.56 KB". Exactly 1024
                // matches no branch and prints "1024.00 bytes".
                var c = this.Count * 80;
                var div = 1.0f;
                var str = "bytes";
                if (c > 1024 * 1024 * 1024)
                {
                    str = "GB";
                    div = 1024.0f * 1024.0f * 1024.0f;
                }
                else if (c > 1024 * 1024)
                {
                    str = "MB";
                    div = 1024.0f * 1024.0f;
                }
                else if (c > 1024)
                {
                    str = "KB";
                    div = 1024.0f;
                }
                if (c < 1024)
                    return String.Format("{0} bytes", c);
                return String.Format("{0:F2} {1}", c / div, str);
            }
        }

        /// <summary>
        /// Toggles, so a second call resumes. While paused, AddSnapshot drops incoming data, but
        /// stored snapshots are kept.
        /// </summary>
        public void Pause()
        {
            m_enabled = !m_enabled;
        }

        public int Count
        {
            get
            { return this.m_q.Count; }
        }

        public DateTime StartTime
        {
            get
            { return m_starttime; }
        }

        /// <summary>
        /// Replaces the queue with a new empty one at the given limit, discarding all stored
        /// snapshots, and restarts the clock.
        /// </summary>
        public void Start(int limit = 345600)   //24 hours worth of data. Assumed interval is one second!
        {
            this.m_q = new FixedSizedQueue<long[]>(limit);
            ResetStartTime();
        }

        private void ResetStartTime()
        {
            this.m_starttime = DateTime.Now;
        }

        /// <summary>
        /// Unlike Start, keeps the current queue and its limit.
        /// </summary>
        public void Clear()
        {
            this.m_q.Clear();
            ResetStartTime();
        }

        public void Save(String filename)
        {
            // File.Create overwrites any existing file with that name.
            m_File = File.Create(filename);
            using (m_Writer = new StreamWriter(m_File))
            {
                m_Writer.WriteLine("Datetime (ÅÅÅÅ-MM-DD tt:mm:ss,0);VSite;Asite;VBat;ABat;Vin;Temp;VBackupBattery");
                // Works on an array copy of the queue, so the loop reads a fixed set of entries.
                var snapshots = m_q.ToArray();
                for (var c = 0; c < snapshots.Length; c++)
                {
                    var d = snapshots[c];
                    // Index 0 holds ticks from DateTime.Now, so the local time is rebuilt; ",f"
                    // writes tenths of a second.
                    var sDate = new DateTime(d[0]).ToString("yyyy-MM-dd HH:mm:ss,f");
                    // Reads indexes 1 to 7, so every snapshot must have come from a list of at
                    // least 7 ints, matching the seven header columns after the datetime.
                    var sVal = String.Format("{0};{1};{2};{3};{4};{5};{6};{7}", sDate, d[1], d[2], d[3], d[4], d[5], d[6], d[7]);
                    m_Writer.WriteLine(sVal);
                }
            }
            m_File.Close();
        }

        /// <summary>
        /// Example: data [24, 2, 26] becomes [ticks, 24, 2, 26]. Nothing is stored while paused.
        /// </summary>
        public void AddSnapshot(List<int> data)
        {
            if (!m_enabled)
                return;

            if (this.m_q != null)
            {
                int[] d = new int[data.Count];
                data.CopyTo(d);

                long[] values = new long[d.Length + 1];
                values[0] = DateTime.Now.Ticks;
                d.CopyTo(values, 1);
                
                this.m_q.Enqueue(values);
            }
        }
    }
    
    #endregion

    #region Model

    public class MainViewModel
    {
        public PlotModel DataModel { get; private set; }

        public PlotModel DataModelTemperature { get; private set; }

        public PlotModel MovingModel { get; private set; }

        public PlotModel MovingModelCurrent { get; private set; }

        private void CurrentData_AxisChangedX(object sender, OxyPlot.Axes.AxisChangedEventArgs args)
        {
        }

        private void CurrentData_AxisChangedY(object sender, OxyPlot.Axes.AxisChangedEventArgs args)
        {
            
        }

        /// <summary>
        /// Fits the axis to the points inside the visible X range only. If that range holds no
        /// points, the axis is left as it is.
        /// </summary>
        public static void ScaleYAxisToFit(LineSeries series, OxyPlot.Axes.LinearAxis axis, OxyPlot.Axes.DateTimeAxis axisX, double bottomOffset)
        {
            if (series != null && axis != null && axisX != null)
            {
                var percent = 0.5;
                var start = axisX.ActualMinimum;
                var end = axisX.ActualMaximum;
                var l = series.Points.FindAll(p => p.X >= start && p.X <= end);
                if (l.Count == 0) return;

                double min = double.MaxValue;
                double max = double.MinValue;
                for (var i = 0; i < l.Count; i++)
                {
                    min = Math.Min(min, l[i].Y);
                    max = Math.Max(max, l[i].Y);
                }

                // Example: visible Y values from 24 to 26 give diff 2 and padding 1, so newMin 23,
                // newMax 27 and newDiff 4. MajorStep = max(0.5, round(8)/2) = 4, Maximum = 27 +
                // bottomOffset, Minimum = 23, and MinorStep is 0.2.
                var diff = max - min;
                var padding = diff * percent;

                // Clamped so padding never pushes the axis below zero; negative values fall
                // outside the fitted range.
                var newMin = Math.Max(0,min - padding);
                var newMax = max + padding;
                var newDiff = newMax - newMin;

                var calc = Math.Abs(newDiff);

                // The step is the padded span rounded to the nearest 0.5, and never less than 0.5.
                // A flat series gives newDiff 0 and a step of 0.5.
                axis.MajorStep = Math.Max(0.5, Math.Round(calc * 2, MidpointRounding.AwayFromZero) / 2);

                axis.Maximum = Math.Max(axis.MajorStep,newMax) + bottomOffset;
                axis.Minimum = newMin;
                // Example: values 0.2 to 0.3 give newMin 0.15 and a step of 0.5, so with
                // bottomOffset 0 the span of 0.35 is widened by setting Maximum to 0.5.
                if ((axis.Maximum - axis.Minimum) < axis.MajorStep)
                {
                    axis.Maximum = (axis.MajorStep);
                }

                if (newDiff > 1)
                    axis.MinorStep = 0.2;
                else
                    axis.MinorStep = 0.1;
            }
        }

        /// <summary>
        /// Example: visible Y values 5, 12 and 25 give min 5, mid 12 (the smallest value above 10)
        /// and max 25. All three are 0 when any argument is null. With no visible points, min and
        /// mid stay at double.MaxValue and max at double.MinValue.
        /// </summary>
        public static void AxisMinY(LineSeries series, OxyPlot.Axes.LinearAxis axis, OxyPlot.Axes.DateTimeAxis axisX, out double min, out double mid, out double max)
        {
            min = 0;
            max = 0;
            mid = 0;
            if (series != null && axis != null && axisX != null)
            {
                var percent = 0.5;
                var start = axisX.ActualMinimum;
                var end = axisX.ActualMaximum;
                var l = series.Points.FindAll(p => p.X >= start && p.X <= end);

                min = double.MaxValue;
                mid = double.MaxValue;
                max = double.MinValue;
                for (var i = 0; i < l.Count; i++)
                {
                    min = Math.Min(min, l[i].Y);
                    max = Math.Max(max, l[i].Y);
                    if (l[i].Y > 10)
                        mid = Math.Min(mid, l[i].Y);
                }
            }
        }

        /// <summary>
        /// Builds the battery chart with a shared time axis, voltage from 20 to 31 V on the left
        /// and current from 0 to 5 A on the right. The Time, Voltage and Current keys are what
        /// series use to pick their axes through XAxisKey and YAxisKey.
        /// </summary>
        private void InitData()
        {
            this.DataModel = new PlotModel { Title = "Battery" };
            DataModel.LegendPlacement = LegendPlacement.Inside;
            DataModel.LegendPosition = LegendPosition.TopLeft;
            var timeAxis = new OxyPlot.Axes.DateTimeAxis()
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                StringFormat = "HH:mm:ss",
                Key = "Time",
            };

            var voltageAxis = new OxyPlot.Axes.LinearAxis()
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                Title = "Voltage (V)",
                Minimum = 20,
                Maximum = 31.0,
                MajorStep = 5,
                MinorStep = 1,
                IsZoomEnabled = false,
                Key = "Voltage",
            };

            var currentAxis = new OxyPlot.Axes.LinearAxis()
            {
                Position = OxyPlot.Axes.AxisPosition.Right,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                Title = "Current (A)",
                Minimum = 0,
                Maximum = 5.0,
                MajorStep = 1,
                MinorStep = 0.1,
                IsZoomEnabled = false,
                Key = "Current",
            };

            DataModel.Axes.Add(timeAxis);
            DataModel.Axes.Add(voltageAxis);
            DataModel.Axes.Add(currentAxis);
        }

        /// <summary>
        /// No axis keys are set, so series on this chart use its default axes. The voltage range is
        /// fixed at 20 to 32 V with zoom turned off on that axis.
        /// </summary>
        private void InitMoving()
        {
            this.MovingModel = new PlotModel { Title = "Site Voltage" };
            MovingModel.LegendPlacement = LegendPlacement.Inside;
            MovingModel.LegendPosition = LegendPosition.TopLeft;
            var timeAxis = new OxyPlot.Axes.DateTimeAxis()
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                StringFormat = "HH:mm",
            };

            var voltageAxis = new OxyPlot.Axes.LinearAxis()
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                Title = "Voltage (V)",
                Minimum = 20,
                Maximum = 32,
                MajorStep = 5,
                MinorStep = 1,
                IsZoomEnabled = false,
            };

            MovingModel.Axes.Add(timeAxis);
            MovingModel.Axes.Add(voltageAxis);
        }

        /// <summary>
        /// Same layout as the site voltage chart, with one current axis from 0 to 15 A.
        /// </summary>
        private void InitMovingCurrent()
        {
            this.MovingModelCurrent = new PlotModel { Title = "Site Current" };
            MovingModelCurrent.LegendPlacement = LegendPlacement.Inside;
            MovingModelCurrent.LegendPosition = LegendPosition.TopLeft;
            var timeAxis = new OxyPlot.Axes.DateTimeAxis()
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                StringFormat = "HH:mm",
            };

            var currentAxis = new OxyPlot.Axes.LinearAxis()
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                Title = "Current (A)",
                Minimum = 0.0,
                Maximum = 15,
                MajorStep = 2,
                MinorStep = 0.5,
                IsZoomEnabled = false,
            };

            MovingModelCurrent.Axes.Add(timeAxis);
            MovingModelCurrent.Axes.Add(currentAxis);
        }

        /// <summary>
        /// The model has no title; temperature runs from 10 to 50 C.
        /// </summary>
        private void InitDataTemperature()
        {
            this.DataModelTemperature = new PlotModel { };
            DataModelTemperature.LegendPlacement = LegendPlacement.Inside;
            DataModelTemperature.LegendPosition = LegendPosition.TopLeft;
            var timeAxis = new OxyPlot.Axes.DateTimeAxis()
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                StringFormat = "HH:mm",
            };

            var temperatureAxis = new OxyPlot.Axes.LinearAxis()
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                Title = "Temperature (C)",
                Minimum = 10,
                Maximum = 50,
                MajorStep = 10,
                MinorStep = 5,
                IsZoomEnabled = false,
            };

            DataModelTemperature.Axes.Add(timeAxis);
            DataModelTemperature.Axes.Add(temperatureAxis);
        }

        /// <summary>
        /// Each call creates four new models, so views still bound to the earlier instances keep
        /// showing those.
        /// </summary>
        public void Init()
        {
            InitData();
            InitDataTemperature();
            InitMoving();
            InitMovingCurrent();
        }
    }
    #endregion

}
