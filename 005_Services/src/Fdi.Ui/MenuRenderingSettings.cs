/*
 * Holds the default menu styles for child menus (one for non-empty, one for empty children) and
 * lookup tables from a child menu's style, or a child content's type, to the RenderingOption used
 * to draw it.
 */
using System.Collections.Generic;
using Fdi.Ui.DataModel;

namespace Fdi.Ui
{
    public class MenuRenderingSettings
    {
        /// <summary>
        /// Only code in this assembly can build it; both dictionaries are stored by reference, so
        /// later changes made by the creator show through the getters.
        /// </summary>
        internal MenuRenderingSettings(MenuStyleT defaultStyleOfChildMenu, MenuStyleT defaultStyleOfEmptyChildMenu, Dictionary<MenuStyleT, RenderingOption> childMenuRenderingOptions, Dictionary<ContentType, RenderingOption> childContentRenderingOptions)
        {
            this.DefaultStyleOfChildMenu = defaultStyleOfChildMenu;
            this.DefaultStyleOfEmptyChildMenu = defaultStyleOfEmptyChildMenu;
            this.ChildMenuRenderingOptions = childMenuRenderingOptions;
            this.ChildContentRenderingOptions = childContentRenderingOptions;
        }

        public MenuStyleT DefaultStyleOfChildMenu { get; }

        public MenuStyleT DefaultStyleOfEmptyChildMenu { get; }

        public Dictionary<MenuStyleT, RenderingOption> ChildMenuRenderingOptions { get; }

        public Dictionary<ContentType, RenderingOption> ChildContentRenderingOptions { get; }
    }
}
