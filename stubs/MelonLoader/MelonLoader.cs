// Stand-in for MelonLoader, the mod loader that BONELAB runs the mod in: the two
// attributes it reads to find a mod, the mod's base class, its logger (to the
// console) and its preferences (UserData/MelonPreferences.cfg). MelonHandler.LoadMod
// is what MelonLoader does with a mod's assembly at start-up.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }
    }

    public static class MelonHandler
    {
        /// <summary>
        /// Finds the mod through the assembly's MelonInfo, checks that its
        /// MelonGame is BONELAB, creates it and initializes it.
        /// </summary>
        public static MelonMod LoadMod(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
            {
                MelonLogger.Warning(assembly.GetName().Name + " holds no MelonMod");
                return null;
            }

            // An assembly with no MelonGame attribute is turned away here, where MelonLoader
            // treats such a mod as made for any game and loads it.
            if (!assembly.GetCustomAttributes<MelonGameAttribute>().Any(g => g.Developer == "Stress Level Zero" && g.Name == "BONELAB"))
            {
                MelonLogger.Warning(info.Name + " is not made for BONELAB");
                return null;
            }

            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonLogger.Msg(info.Name + " v" + info.Version + " by " + info.Author);
            mod.OnInitializeMelon();
            return mod;
        }
    }

    public static class MelonLogger
    {
        public static void Msg(string text)
        {
            Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + text);
        }

        public static void Warning(string text)
        {
            Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] [WARNING] " + text);
        }

        public class Instance
        {
            public Instance(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }
    }

    public static class MelonPreferences
    {
        internal static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            return new MelonPreferences_Category(identifier, displayName);
        }

        /// <summary>The file's sections: [Category] then Key = value lines.</summary>
        internal static Dictionary<string, Dictionary<string, string>> ReadFile()
        {
            Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return sections;

            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = new Dictionary<string, string>();
                    sections[line.Substring(1, line.Length - 2)] = section;
                }
                else if (section != null && equals > 0)
                {
                    // Each value is the raw text after the equals sign, and SaveToFile writes it
                    // bare. MelonLoader's file is TOML, whose strings are in quotes, so a string
                    // saved by MelonLoader would be read here with its quotes.
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return sections;
        }
    }

    public class MelonPreferences_Category
    {
        private readonly List<Func<KeyValuePair<string, string>>> _entries = new List<Func<KeyValuePair<string, string>>>();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public string Identifier { get; }
        public string DisplayName { get; }

        /// <summary>The value saved in the file under this category, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
        {
            // display_name is not kept, unlike MelonLoader's entry, which stores it as its display
            // name.
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T> { Category = this, Value = default_value };
            try
            {
                if (MelonPreferences.ReadFile().TryGetValue(Identifier, out Dictionary<string, string> saved) &&
                    saved.TryGetValue(identifier, out string text))
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("preference " + Identifier + "." + identifier + " unreadable, using the default: " + e.Message);
            }

            _entries.Add(() => new KeyValuePair<string, string>(identifier,
                entry.Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            return entry;
        }

        /// <summary>Writes this category's entries into the file, keeping the other categories.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            Dictionary<string, Dictionary<string, string>> sections = MelonPreferences.ReadFile();
            sections[Identifier] = _entries.Select(e => e()).ToDictionary(p => p.Key, p => p.Value);

            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllLines(MelonPreferences.FilePath, sections.SelectMany(s =>
                new[] { "[" + s.Key + "]" }.Concat(s.Value.Select(p => p.Key + " = " + p.Value)).Append("")));

            if (printmsg) MelonLogger.Msg("Saved " + DisplayName + " preferences");
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
        public MelonPreferences_Category Category { get; internal set; }
    }
}
