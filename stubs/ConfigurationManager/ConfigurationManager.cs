// Stand-in for the settings window plugin (ConfigurationManager.ConfigurationManager): F5 shows
// every plugin's settings as plain GUILayout labels, honouring the ConfigurationManagerAttributes
// found in each entry's description tags.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "1.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        /// <summary>
        /// One line of the window, taken from an entry and its attributes object.
        /// </summary>
        private sealed class Setting
        {
            public ConfigEntryBase Entry;
            public string DispName, Description, Category;
            public int Order;
            public bool IsAdvanced, HideDefaultButton;
            public Action<ConfigEntryBase> CustomDrawer;
        }

        private List<Setting> _settings = new List<Setting>();
        private bool _displayingWindow;

        /// <summary>
        /// Opening the window builds the list anew.
        /// </summary>
        public bool DisplayingWindow
        {
            get { return _displayingWindow; }
            set
            {
                if (value == _displayingWindow) return;
                _displayingWindow = value;
                if (value) BuildSettingList();
            }
        }

        /// <summary>
        /// Reads every plugin's entries; the list is kept until this runs again.
        /// </summary>
        public void BuildSettingList()
        {
            var settings = new List<Setting>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info.Instance == null) continue;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in info.Instance.Config)
                {
                    object attrs = kv.Value.Description.Tags
                        .FirstOrDefault(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes");
                    if (Read<bool?>(attrs, "Browsable") == false) continue;
                    settings.Add(new Setting
                    {
                        Entry = kv.Value,
                        DispName = Read<string>(attrs, "DispName") ?? kv.Key.Key,
                        Description = Read<string>(attrs, "Description") ?? kv.Value.Description.Description,
                        Category = Read<string>(attrs, "Category") ?? kv.Key.Section,
                        Order = Read<int?>(attrs, "Order") ?? 0,
                        IsAdvanced = Read<bool?>(attrs, "IsAdvanced") ?? false,
                        HideDefaultButton = Read<bool?>(attrs, "HideDefaultButton") ?? false,
                        CustomDrawer = Read<Action<ConfigEntryBase>>(attrs, "CustomDrawer"),
                    });
                }
            }
            _settings = settings.OrderBy(s => s.Category, StringComparer.Ordinal)
                .ThenByDescending(s => s.Order)
                .ToList();
        }

        private static T Read<T>(object attrs, string field)
        {
            object value = attrs == null ? null : attrs.GetType().GetField(field)?.GetValue(attrs);
            return value == null ? default(T) : (T)value;
        }

        private void Update()
        {
            // F5 is fixed in this stub. The real plugin reads its hotkey from its own config, with
            // F1 as the default.
            if (Input.GetKeyDown(KeyCode.F5)) DisplayingWindow = !DisplayingWindow;
        }

        private void OnGUI()
        {
            if (!_displayingWindow) return;
            GUILayout.BeginVertical();
            string category = null;
            foreach (Setting s in _settings)
            {
                if (s.Category != category)
                {
                    category = s.Category;
                    GUILayout.Label(category);
                }
                // Each setting is drawn only as its name and its text value, or with its custom
                // drawer. IsAdvanced and HideDefaultButton have no effect here, while the real
                // window edits values, hides advanced settings unless asked and offers a reset
                // button.
                GUILayout.Label(s.DispName);
                if (s.CustomDrawer != null) s.CustomDrawer(s.Entry);
                else GUILayout.Label(s.Entry.GetSerializedValue());
            }
            GUILayout.EndVertical();
        }
    }
}
