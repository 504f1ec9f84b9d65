/*
 * Makes the Settings class read its values from the .config file next to the plugin assembly
 * instead of the host application's configuration. The provider opens that file by the assembly
 * path and finds the userSettings section named after the Settings type. Each property is taken
 * from that section or from its default. Saving does nothing, so changed values are not written
 * back.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace LormeDor.iiko.Front.Biometric.Properties
{
    /// <summary>
    /// Настройки плагина берутся из GetID.Front.dll.config рядом со сборкой — того же файла, что проверяет ConfigValidator
    /// </summary>
    [SettingsProvider(typeof(PluginConfigSettingsProvider))]
    internal sealed partial class Settings
    {
    }

    internal class PluginConfigSettingsProvider : SettingsProvider
    {
        public override string ApplicationName
        {
            // Returns the plugin assembly's name; assignments are ignored.
            get { return typeof(Settings).Assembly.GetName().Name; }
            set { }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name ?? nameof(PluginConfigSettingsProvider), config);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            // Opening a configuration by an executable path reads the file with ".config" appended
            // to that path.
            var configuration = ConfigurationManager.OpenExeConfiguration(typeof(Settings).Assembly.Location);
            var section = configuration.GetSection("userSettings/" + typeof(Settings).FullName) as ClientSettingsSection;
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                var element = section?.Settings.Get(property.Name);
                // The stored XML's inner text becomes the serialized value. A property absent from
                // the file, or a missing section, gets its declared default.
                values.Add(new SettingsPropertyValue(property)
                {
                    IsDirty = false,
                    SerializedValue = element?.Value.ValueXml != null ? element.Value.ValueXml.InnerText : property.DefaultValue
                });
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
        }
    }
}
