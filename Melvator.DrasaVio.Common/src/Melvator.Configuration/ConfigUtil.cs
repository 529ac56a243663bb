/*
 * Helpers that read typed settings from an IConfiguration, treating a missing or empty value as
 * absent and falling back to a default. Other helpers throw ConfigurationException when a required
 * child or type name is missing. CreateAndConfigure builds an object from a type name found in the
 * configuration and hands that same configuration to it through Configure.
 */
using System;

namespace Melvator.Configuration
{
    public static class ConfigUtil
    {
        public static IConfiguration GetRequiredChild(IConfiguration config, string name)
        {
            IConfiguration child = config.GetChild(name);
            if (child == null)
            {
                throw new ConfigurationException(string.Format("Required configuration '{0}' is missing under '{1}'.", name, config.Name));
            }
            return child;
        }

        /// <summary>
        /// Hands the configuration to the target when it is IConfigurable; other targets are left as they are.
        /// </summary>
        public static void Configure(IConfiguration config, object target)
        {
            IConfigurable configurable = target as IConfigurable;
            if (configurable != null)
            {
                configurable.Configure(config);
            }
        }

        /// <summary>
        /// Creates the type named by the value of key and configures it with the same configuration.
        /// </summary>
        public static T CreateAndConfigure<T>(IConfiguration config, string key)
        {
            string typeName = config[key];
            if (string.IsNullOrEmpty(typeName))
            {
                throw new ConfigurationException(string.Format("Configuration value '{0}' is missing under '{1}'.", key, config.Name));
            }
            // Type.GetType with true throws when the name cannot be resolved. The type needs a
            // public parameterless constructor, and the cast throws if the created object is not a
            // T.
            T result = (T)Activator.CreateInstance(Type.GetType(typeName, true));
            Configure(config, result);
            return result;
        }

        public static string GetValue(IConfiguration config, string name, string defaultValue)
        {
            string value = config[name];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        public static bool GetBool(IConfiguration config, string name, bool defaultValue)
        {
            string value = config[name];
            // Only an empty or missing value takes the default. Text that does not parse, such as
            // "yes", throws FormatException instead of falling back.
            return string.IsNullOrEmpty(value) ? defaultValue : bool.Parse(value);
        }

        public static long GetLong(IConfiguration config, string name, long defaultValue)
        {
            string value = config[name];
            return string.IsNullOrEmpty(value) ? defaultValue : long.Parse(value);
        }

        public static T GetEnum<T>(IConfiguration config, string name, T defaultValue) where T : struct
        {
            string value = config[name];
            // Parsing ignores case, so "ssl" matches a member named Ssl. As with any Enum.Parse
            // call, a numeric string is also accepted.
            return string.IsNullOrEmpty(value) ? defaultValue : (T)Enum.Parse(typeof(T), value, true);
        }
    }

    public class ConfigurationException : Exception
    {
        public ConfigurationException(string message) : base(message) { }
    }
}
