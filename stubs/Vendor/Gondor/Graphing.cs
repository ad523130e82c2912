// Stand-in for the vendor graphing library (Agilent.Gondor.Base) and the CalTest graphing service
// (Agilent.CalTest.Common.Graphics) as the TBird2 calibration module (001) uses them: graphs and
// curves are kept in memory and each plotted curve is written to the log.
using System.Collections.Generic;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.Gondor.Base
{
    public enum LineType { None, Line }
    public enum SymbolType { None, Redcross }

    public interface IXYCurveProperties
    {
        string Name { get; }
        double[] XData { get; set; }
        double[] YData { get; set; }
        LineType LineType { get; set; }
        SymbolType SymbolType { get; set; }
    }

    public interface IXYGraphProperties
    {
        string Title { get; }
        string XLabel { get; }
        string YLabel { get; }
        double XMin { get; }
        double XMax { get; }
        List<IXYCurveProperties> Curves { get; }
    }

    public class XYCurveProperties : IXYCurveProperties
    {
        public XYCurveProperties(string name) { Name = name; }
        public string Name { get; }
        public double[] XData { get; set; } = new double[0];
        public double[] YData { get; set; } = new double[0];
        public LineType LineType { get; set; } = LineType.Line;
        public SymbolType SymbolType { get; set; }
    }

    public class XYGraphProperties : IXYGraphProperties
    {
        public XYGraphProperties(string title, string xLabel, string yLabel, double xMin, double xMax)
        {
            Title = title; XLabel = xLabel; YLabel = yLabel; XMin = xMin; XMax = xMax;
        }
        public string Title { get; }
        public string XLabel { get; }
        public string YLabel { get; }
        public double XMin { get; }
        public double XMax { get; }
        public List<IXYCurveProperties> Curves { get; } = new List<IXYCurveProperties>();
    }
}

namespace Agilent.CalTest.Common.Graphics
{
    using Agilent.Gondor.Base;

    /// <summary>Puts curves on graphs; with no display here, each plotted curve goes to the log.</summary>
    public class GraphingService
    {
        public void PlotCurveOnGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            if (!graph.Curves.Contains(curve)) graph.Curves.Add(curve);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                string.Format("Graph \"{0}\" ({1} vs {2}): curve \"{3}\", {4} points", graph.Title, graph.YLabel, graph.XLabel, curve.Name, curve.YData.Length));
        }
    }
}
