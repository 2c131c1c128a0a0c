using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Fdi.Ui.View
{
    /// <summary>
    /// The label and help of an item, shown by a CustomToolTip.
    /// </summary>
    public class LabelHelpToolTipViewModel
    {
        public LabelHelpToolTipViewModel(string label, string help)
        {
            Label = label;
            Help = help;
        }

        public string Label { get; }

        public string Help { get; }
    }

    /// <summary>
    /// A tool tip showing a LabelHelpToolTipViewModel: the label in bold, the help below it.
    /// </summary>
    public class CustomToolTip : ToolTip
    {
        public CustomToolTip()
        {
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new Binding(nameof(LabelHelpToolTipViewModel.Label)));
            label.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            var help = new FrameworkElementFactory(typeof(TextBlock));
            help.SetBinding(TextBlock.TextProperty, new Binding(nameof(LabelHelpToolTipViewModel.Help)));
            help.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            help.SetValue(FrameworkElement.MaxWidthProperty, 300.0);
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.AppendChild(label);
            panel.AppendChild(help);
            ContentTemplate = new DataTemplate(typeof(LabelHelpToolTipViewModel)) { VisualTree = panel };
        }
    }
}
