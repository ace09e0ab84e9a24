using System.Globalization;
using System.Reflection;

namespace Peldera.Infra
{
    /// <summary>
    /// Makes an instance of a [ConfigurationOptions] interface whose properties return the
    /// environment variables named after them, read and checked once when it is made.
    /// </summary>
    public static class ConfigurationFactory
    {
        public static T Create<T>() where T : class
        {
            var proxy = DispatchProxy.Create<T, ConfigurationProxy>();
            var values = ((ConfigurationProxy)(object)proxy).Values;
            foreach (var property in typeof(T).GetProperties())
            {
                values[property.GetMethod!] = ReadValue(property);
            }

            return proxy;
        }

        /// <summary>
        /// An unset or empty variable takes DefaultValue; without one it is null (or 0) only with
        /// AllowDefault, otherwise the setting is required.
        /// </summary>
        private static object? ReadValue(PropertyInfo property)
        {
            var options = property.GetCustomAttribute<ConfigurationOptionsAttribute>();
            object? value = Environment.GetEnvironmentVariable(property.Name);
            if (string.IsNullOrEmpty((string?)value))
            {
                value = options?.DefaultValue;
                if (value == null)
                {
                    if (options?.AllowDefault != true)
                    {
                        throw new InvalidOperationException(
                            $"Setting {property.Name} of {property.DeclaringType!.Name} is required: set the environment variable {property.Name}");
                    }

                    return property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null;
                }
            }

            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigurationProxy : DispatchProxy
    {
        internal Dictionary<MethodInfo, object?> Values { get; } = new();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            return Values.GetValueOrDefault(targetMethod!);
        }
    }
}
