namespace uFdiDtm.DeviceUI.Model
{
    using System;

    /// <summary>
    /// Class:EditContextManager holds the edit context of the menu shown and tells who follows it when the shown menu changes.
    /// </summary>
    public class EditContextManager
    {
        /// <summary>
        /// Field to store the edit context of the menu shown
        /// </summary>
        private EditContext _ActiveEditContext;

        /// <summary>
        /// Raised with the old and the new edit context when the shown menu changes.
        /// </summary>
        public event Action<EditContext, EditContext> ActiveEditContextChanged;

        /// <summary>
        /// Gets or sets the edit context of the menu shown.
        /// </summary>
        public EditContext ActiveEditContext
        {
            get
            {
                return this._ActiveEditContext;
            }

            set
            {
                EditContext oldContext = this._ActiveEditContext;
                if (oldContext == value)
                {
                    return;
                }

                this._ActiveEditContext = value;
                this.ActiveEditContextChanged?.Invoke(oldContext, value);
            }
        }
    }
}
