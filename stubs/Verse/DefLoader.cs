// Stand-in for the host game: reads the XML def files of a folder into DefDatabase, as the host
// does for its own data and for each mod's Defs/ folder. Each element under <Defs> is a def whose
// name is its type; child elements fill fields of the same name, <li> items fill lists, and a
// def named in a def-typed field is looked up once all files are read. ModLoader does the host's
// start for a mod: its defs, then its [StaticConstructorOnStartup] classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Verse
{
    public static class ModLoader
    {
        /// <summary>
        /// Loads the stand-in's host defs (stubs/Data) and the Defs/ of the mod folder (the one
        /// above the running program holding About/About.xml), then runs the static constructors
        /// of the mod's classes marked [StaticConstructorOnStartup].
        /// </summary>
        public static void LoadMod(Assembly mod)
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            DirectXmlLoader.LoadDefsFrom(Path.Combine(root, "stubs", "Data"));
            DirectXmlLoader.LoadDefsFrom(Path.Combine(root, "Defs"));
            foreach (Type type in mod.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }
    }

    public static class DirectXmlLoader
    {
        private static readonly List<Action> crossRefs = new List<Action>();

        public static void LoadDefsFrom(string folder)
        {
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (XElement element in XDocument.Load(file).Root.Elements())
                {
                    Type type = FindType(element.Name.LocalName);
                    if (type == null || !typeof(Def).IsAssignableFrom(type))
                    {
                        throw new InvalidDataException(file + ": no def type named " + element.Name.LocalName);
                    }

                    Def def = (Def)Fill(type, element);
                    typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                }
            }

            crossRefs.ForEach(resolve => resolve());
            crossRefs.Clear();
        }

        private static Type FindType(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.Name == name && (t.Namespace == "Verse" || t.Namespace == "RimWorld" || t.Namespace == "LivingEnemySettlements"));
        }

        private static object Fill(Type type, XElement element)
        {
            object obj = Activator.CreateInstance(type);
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
                if (field == null)
                {
                    throw new InvalidDataException(type.Name + " has no field " + child.Name.LocalName);
                }

                if (typeof(Def).IsAssignableFrom(field.FieldType))
                {
                    string defName = child.Value.Trim();
                    crossRefs.Add(() => field.SetValue(obj, Lookup(field.FieldType, defName)));
                }
                else
                {
                    field.SetValue(obj, Parse(field.FieldType, child));
                }
            }

            return obj;
        }

        private static object Lookup(Type defType, string defName)
        {
            return typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamed").Invoke(null, new object[] { defName });
        }

        private static object Parse(Type type, XElement element)
        {
            string text = element.Value.Trim();
            if (type == typeof(string))
            {
                return text;
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }

            if (type == typeof(Type))
            {
                return FindType(text);
            }

            if (type == typeof(IntVec2))
            {
                int[] parts = text.Trim('(', ')').Split(',').Select(int.Parse).ToArray();
                return new IntVec2(parts[0], parts[1]);
            }

            if (type.IsPrimitive)
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XElement li in element.Elements("li"))
                {
                    list.Add(Parse(itemType, li));
                }

                return list;
            }

            return Fill(type, element);
        }
    }
}
