using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Fdi.Ui.DataModel;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Brings the views of a layout's items in line with an updated layout: an item still in the layout keeps its view
  /// and takes the update, a new item gets its view model and view, an item no longer in the layout is removed.
  /// </summary>
  public abstract class LayoutUpdateHandlerBase
  {
    /// <summary>
    /// A layout item as it is rendered: its key in the layout, its view model and its view.
    /// </summary>
    public sealed class RenderedItem
    {
      internal RenderedItem(string key, IViewModelBase viewModel, UIElement view)
      {
        Key = key;
        ViewModel = viewModel;
        View = view;
      }

      public string Key { get; private set; }

      public IViewModelBase ViewModel { get; private set; }

      public UIElement View { get; private set; }
    }

    private readonly MenuT _layout;
    private readonly IEnumerable<RenderedItem> _renderedItems;

    protected LayoutUpdateHandlerBase(MenuT layout, IEnumerable<RenderedItem> renderedItems)
    {
      _layout = layout;
      _renderedItems = renderedItems;
    }

    /// <summary>
    /// Renders the layout; returns its items as they are rendered now, in the order of the layout.
    /// </summary>
    public IEnumerable<RenderedItem> Execute()
    {
      // A layout without items renders as empty, and all previous items are removed.
      var layoutItems = _layout.ItemList ?? new object[0];
      var previousItems = _renderedItems.ToList();
      var keptItems = new RenderedItem[layoutItems.Length];
      for (int i = 0; i < layoutItems.Length; i++)
      {
        var key = GetKey(layoutItems[i]);
        // The first match by key is taken and removed from the previous list. Two items with the
        // same key, such as two texts "A", each reuse a distinct earlier entry in order.
        keptItems[i] = previousItems.FirstOrDefault(item => item.Key == key);
        previousItems.Remove(keptItems[i]);
      }

      // Removals happen before insertions, so the indexes given to InsertView count only surviving
      // views.
      foreach (var removedItem in previousItems)
        RemoveChild(removedItem);

      var renderedItems = new List<RenderedItem>();
      var viewIndex = 0;
      for (int i = 0; i < layoutItems.Length; i++)
      {
        var renderedItem = keptItems[i];
        if (renderedItem != null)
        {
          ((ViewModelBase)renderedItem.ViewModel).Update(layoutItems[i]);
        }
        else
        {
          IViewModelBase viewModel;
          UIElement view;
          CreateChildViewModelAndView(layoutItems[i], out viewModel, out view);
          // An item without a view model is neither rendered nor tracked, so it is tried again at
          // the next update.
          if (viewModel == null)
            continue;

          renderedItem = new RenderedItem(GetKey(layoutItems[i]), viewModel, view);
          if (view != null)
            InsertView(viewIndex, view);
        }

        // Only items with a view take a panel slot. With A (view), B (no view) and a new C, C is
        // inserted at index 1.
        if (renderedItem.View != null)
          viewIndex++;
        renderedItems.Add(renderedItem);
      }

      return renderedItems;
    }

    /// <summary>
    /// An item is known by its kind and node path (or label); a text by itself.
    /// </summary>
    private static string GetKey(object layoutItem)
    {
      var item = layoutItem as ItemBaseT;
      // The key is the type name, then ":", then the node path, or the label when the node path is
      // null.
      return item != null ? item.GetType().Name + ":" + (item.NodePath ?? item.Label) : layoutItem.ToString();
    }

    protected abstract void CreateChildViewModelAndView(object layoutItem, out IViewModelBase viewModel, out UIElement view);

    protected abstract void InsertView(int index, UIElement view);

    /// <summary>
    /// Removes the view of an item no longer in the layout and releases its view model.
    /// </summary>
    protected abstract void RemoveChild(RenderedItem renderedItem);
  }
}
