/*
 * Replaces the Bluegrams.Application.WPF package, which no registry serves here, with what MainViewModel
 * uses of it: PortableSettingsProvider keeps the user settings of ApplicationSettingsBase classes in one
 * XML file, SettingsFileName in SettingsDirectory, under
 * configuration/userSettings/PC_<machine name>/<settings class>/<setting>, the layout that
 * MainViewModel.RestoreBookmark reads. A missing or broken file gives the defaults.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;

namespace Bluegrams.Application
{
    public abstract class PortableSettingsProviderBase : SettingsProvider
    {
        // The folder that holds the settings file.
        public static string SettingsDirectory { get; set; }

        public override string ApplicationName { get; set; }
    }

    public class PortableSettingsProvider : PortableSettingsProviderBase
    {
        // The name of the settings file in SettingsDirectory.
        public static string SettingsFileName { get; set; }

        private static string FilePath
        {
            get { return Path.Combine(SettingsDirectory, SettingsFileName); }
        }

        // Makes the given settings read and write their values through this provider.
        public static void ApplyProvider(params ApplicationSettingsBase[] settingsList)
        {
            foreach (ApplicationSettingsBase settings in settingsList)
            {
                if (settings.Providers[nameof(PortableSettingsProvider)] == null)
                {
                    PortableSettingsProvider provider = new PortableSettingsProvider();
                    provider.Initialize(nameof(PortableSettingsProvider), null);
                    settings.Providers.Add(provider);
                }
                foreach (SettingsProperty property in settings.Properties)
                {
                    property.Provider = settings.Providers[nameof(PortableSettingsProvider)];
                }
                settings.Reload();
            }
        }

        private static string GroupPath(SettingsContext context)
        {
            return "configuration/userSettings/PC_" + Environment.MachineName + "/" + context["GroupName"];
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            XmlNode group = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(FilePath);
                group = doc.SelectSingleNode(GroupPath(context));
            }
            catch (Exception)
            {
                // missing or broken file: every setting keeps its default
            }

            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                SettingsPropertyValue value = new SettingsPropertyValue(property);
                XmlNode node = group?.SelectSingleNode(property.Name);
                if (node != null)
                {
                    value.SerializedValue = node.InnerText;
                }
                value.IsDirty = false;
                values.Add(value);
            }
            return values;
        }

        // Writes the changed values into the file, keeping what else it holds.
        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(FilePath);
            }
            catch (Exception)
            {
                doc = new XmlDocument();
            }

            XmlNode group = doc;
            foreach (string name in GroupPath(context).Split('/'))
            {
                group = group.SelectSingleNode(name) ?? group.AppendChild(doc.CreateElement(name));
            }

            foreach (SettingsPropertyValue value in collection)
            {
                if (value.IsDirty)
                {
                    XmlNode node = group.SelectSingleNode(value.Name) ?? group.AppendChild(doc.CreateElement(value.Name));
                    node.InnerText = value.SerializedValue as string;
                }
            }
            doc.Save(FilePath);
        }
    }
}
