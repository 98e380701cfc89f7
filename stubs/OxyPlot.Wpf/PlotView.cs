// Stand-in for OxyPlot.Wpf's PlotView, which no registry serves. It draws nothing: it only holds
// the Model and updates it (axes, series data) the way the real view does before drawing, so code
// reading the model's default axes works. Only the members that Wasabi uses are here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, (d, e) => ((PlotView)d).InvalidatePlot(true)));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public void InvalidatePlot(bool updateData = true)
        {
            if (Model != null)
                ((IPlotModel)Model).Update(updateData);
        }
    }
}
