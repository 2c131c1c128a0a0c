using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.Charts.AxisChart
{
    /// <summary>
    /// An entry of an axis chart's legend: the parameter's label in the color of its line.
    /// </summary>
    public class Legends
    {
        public string Name { get; set; }

        /// <summary>The line color, as a brush string ("#FFRRGGBB").</summary>
        public string Color { get; set; }

        public ChangeState ChangeState { get; set; }

        public string StatusInfo { get; set; }

        /// <summary>The parameter the entry stands for.</summary>
        public object Tag { get; set; }
    }
}
