/*
 * Bundles a configuration value with the section, key and description that locate and explain it;
 * the constructor sets all four together, and each stays settable afterwards.
 */
namespace StsMap.Config
{
        public struct CustomConfigEntry<T>
        {
            public CustomConfigEntry(T value, string section, string key, string description)
            {
                Value = value;
                Section = section;
                Key = key;
                Description = description;
            }

            public T Value { get; set; }
            public string Section { get; set; }
            public string Key { get; set; }
            public string Description { get; set; }
        }
}
