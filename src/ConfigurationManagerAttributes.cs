using System;
using BepInEx.Configuration;

namespace OutwardFSR
{
    /// <summary>
    /// Display settings for one entry of the F5 settings window (Configuration Manager). Handed
    /// to ConfigDescription as a tag; the window finds it by type name and reads the fields by
    /// name, so a null field keeps the window's own default.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Higher values are drawn first within a category.</summary>
        public int? Order;
        /// <summary>Shown only when the window's advanced settings are on.</summary>
        public bool? IsAdvanced;
        /// <summary>Draws the entry instead of the window's own editor.</summary>
        public Action<ConfigEntryBase> CustomDrawer;
        public bool? HideDefaultButton;
        /// <summary>Name, description and category shown in place of the config file's.</summary>
        public string DispName;
        public string Description;
        public string Category;
        /// <summary>False hides the entry from the window.</summary>
        public bool? Browsable;
    }
}
