// Plain stand-in for the WinForms charting namespace (System.Windows.Forms.DataVisualization.Charting);
// Mono's copy throws NotImplementedException. Used by PelvaNix's charts: enumerations and event data.
using System;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Point, Line, Column }
    public enum ChartValueType { Auto, Double, Int32, DateTime }
    public enum ChartDashStyle { Solid, Dash }
    public enum MarkerStyle { None, Circle }
    public enum Docking { Top, Right, Bottom, Left }
    public enum AxisName { X, Y }
    public enum DateTimeIntervalType { Auto, Seconds }
    public enum ChartImageFormat { Png }

    /// <summary>Raised after the user changed the visible range of an axis (zoom or scroll).</summary>
    public class ViewEventArgs : EventArgs
    {
        public ViewEventArgs(Axis axis) => Axis = axis;

        public Axis Axis { get; }
        public ChartArea ChartArea => Axis?.Area;
    }

    /// <summary>Raised when the user finished selecting a range with the cursor.</summary>
    public class CursorEventArgs : EventArgs
    {
        public CursorEventArgs(ChartArea chartArea, Axis axis, double newSelectionStart, double newSelectionEnd)
        {
            ChartArea = chartArea;
            Axis = axis;
            NewSelectionStart = newSelectionStart;
            NewSelectionEnd = newSelectionEnd;
        }

        public ChartArea ChartArea { get; }
        public Axis Axis { get; }
        public double NewSelectionStart { get; }
        public double NewSelectionEnd { get; }
    }
}
