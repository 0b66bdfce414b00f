using System.ComponentModel;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace QuaraNo.Common.Configuration
{
    /// <summary>
    /// Fills the public writable properties of a settings class from one configuration section.
    /// </summary>
    public abstract class SettingsHelperBase
    {
        protected SettingsHelperBase()
        {
        }

        protected SettingsHelperBase(string section, IConfiguration configuration)
        {
            var values = configuration.GetSection(section);
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanWrite)
                    continue;
                var setting = property.GetCustomAttribute<ConfigurationSettingAttribute>();
                var value = values[setting?.Name ?? property.Name];
                if (value != null)
                    property.SetValue(this, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
                else if (setting?.DefaultValue != null)
                    property.SetValue(this, setting.DefaultValue);
            }
        }
    }
}
