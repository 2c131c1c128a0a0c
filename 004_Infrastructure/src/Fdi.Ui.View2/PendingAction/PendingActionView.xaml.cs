/*
 * Displays the view model's current pending action request, choosing a content template by the
 * request's runtime type. The template is chosen once at construction and again each time
 * CurrentActionRequest changes. The control's language comes from the view model's culture. The
 * content border thickness is a dependency property that defaults to 0.5.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Fdi.Ui.ViewModel;
using Fdi.Ui.ViewModel.PendingAction;

namespace Fdi.Ui.View.PendingAction
{
  /// <summary>
  /// Interaction logic for PendingActionView.xaml
  /// </summary>
  public partial class PendingActionView : UserControl
  {
    public static readonly DependencyProperty ContentBorderThicknessProperty =
      DependencyProperty.Register("ContentBorderThickness", typeof(Thickness), typeof(PendingActionView), new UIPropertyMetadata(new Thickness(0.5)));

    public Thickness ContentBorderThickness
    {  
      get { return (Thickness)GetValue(ContentBorderThicknessProperty); }
      set { SetValue(ContentBorderThicknessProperty, value); }
    }

    private const double WidthOfWindowFrame = 20.0;
    private const double WidthOfVerticalScrollbar = 20.0;


    private readonly IPendingActionViewModel _viewModel;

    public PendingActionView(IPendingActionViewModel viewModel)
    {
      // The null check comes first because the culture lookup below reads from the view model
      // right away.
      if (viewModel == null)
      {
        throw new ArgumentNullException("viewModel");
      }

      _viewModel = viewModel;

      // Setting the language before InitializeComponent means the loaded elements inherit it, and
      // it drives the culture that bindings use to format numbers and dates.
      XmlLanguage lang = XmlLanguage.GetLanguage(viewModel.CurrentCulture.Name);
      SetValue(LanguageProperty, lang);


      InitializeComponent();
      DataContext = viewModel;
      // This covers the request present at construction; the handler below repeats the choice on
      // every later change.
      ActionRequestContent.ContentTemplate = SelectContentTemplate();

      viewModel.PropertyChanged +=
        (sender, args) =>
          {
            if (args.PropertyName == "CurrentActionRequest")
            {
              ActionRequestContent.ContentTemplate = SelectContentTemplate();
            }
          };
    }

    private DataTemplate SelectContentTemplate()
    {
      var currentAction = _viewModel.CurrentActionRequest;
      // These are plain type tests run in order, so a request type that matches more than one
      // check gets the first template listed. Acknowledge, info, abort and error requests all
      // share one prompt template.
      if (currentAction is AcknowledgeRequestViewModel || 
        currentAction is InfoRequestViewModel || 
        currentAction is AbortRequestViewModel ||
        currentAction is ErrorRequestViewModel)
      {
        return FindResource("SimpleRequestWithPromptTemplate") as DataTemplate;
      }
      if (currentAction is DelayRequestViewModel)
      {
        return FindResource("DelayRequestTemplate") as DataTemplate;
      }
      if (currentAction is SelectionRequestViewModel)
      {
        return FindResource("SelectionRequestTemplate") as DataTemplate;
      }
      if (currentAction is NumericInputRequestViewModel)
      {
        // Numeric input and date/time input use the same template.
        return FindResource("NumericAndDateTimeInputRequestTemplate") as DataTemplate;
      }
      if (currentAction is StringInputRequestViewModel)
      {
        return FindResource("StringInputRequestTemplate") as DataTemplate;
      }
      if (currentAction is EnumInputRequestViewModel)
      {
        return FindResource("EnumerationInputRequestTemplate") as DataTemplate;
      }
      if (currentAction is BitEnumInputRequestViewModel)
      {
        return FindResource("BitEnumerationInputRequestTemplate") as DataTemplate;
      }
      if (currentAction is DateTimeInputRequestViewModel)
      {
        return FindResource("NumericAndDateTimeInputRequestTemplate") as DataTemplate;
      }
      if (currentAction is MenuDisplayRequestViewModel)
      {
        return FindResource("MenuDisplayTemplate") as DataTemplate;
      }
      if (currentAction is ParameterInputRequestViewModel)
      {
        return FindResource("ParameterInputRequestTemplate") as DataTemplate;
      }

      // Any other type, including a null request (for which every type test is false), gets this
      // fallback template.
      return FindResource("DefaulTemplate") as DataTemplate;
    }
  }
}
