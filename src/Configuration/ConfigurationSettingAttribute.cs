using System;

namespace QuaraNo.Common.Configuration
{
    /// <summary>
    /// Names the configuration key of a settings property, and the value it gets when the key is absent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationSettingAttribute : Attribute
    {
        public ConfigurationSettingAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public object DefaultValue { get; set; }
    }
}
