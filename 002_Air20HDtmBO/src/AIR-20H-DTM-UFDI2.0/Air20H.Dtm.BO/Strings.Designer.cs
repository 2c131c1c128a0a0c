namespace AIR20H.Bo.DTMBO
{
    using System.Globalization;
    using System.Resources;

    /// <summary>The BO's strings (Strings.resx): function labels and the Russian language id.</summary>
    internal static class Strings
    {
        /// <summary>The resource manager of Strings.resx.</summary>
        private static readonly ResourceManager _ResourceManager = new ResourceManager("AIR20H.Bo.DTMBO.Strings", typeof(Strings).Assembly);

        /// <summary>Gets or sets the culture the strings are looked up in.</summary>
        internal static CultureInfo Culture { get; set; }

        /// <summary>Gets the English label of the Maintenance function.</summary>
        internal static string ENMaintenance => _ResourceManager.GetString("ENMaintenance", Culture);

        /// <summary>Gets the Russian label of the Maintenance function.</summary>
        internal static string RUMaintenance => _ResourceManager.GetString("RUMaintenance", Culture);

        /// <summary>Gets the Russian label of the About function.</summary>
        internal static string RUAbout => _ResourceManager.GetString("RUAbout", Culture);

        /// <summary>Gets the language id of Russian (LCID).</summary>
        internal static string RussionLanguageCode => _ResourceManager.GetString("RussionLanguageCode", Culture);
    }
}
