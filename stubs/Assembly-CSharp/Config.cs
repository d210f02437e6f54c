// Stand-in for the game's configuration and loading API (Assembly-CSharp.dll): ConfigNode, the
// KSPAddon, KSPEvent, KSPField and Persistent attributes, KSPUtil and AssemblyLoader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

public class ConfigNode
{
    private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    public string name;

    public void AddValue(string name, object value)
    {
        _values.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, CultureInfo.InvariantCulture)));
    }

    public string GetValue(string name)
    {
        foreach (KeyValuePair<string, string> value in _values)
        {
            if (value.Key == name)
            {
                return value.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Fills the object's [Persistent] fields from the node's values of the same names.
    /// </summary>
    public static bool LoadObjectFromConfig(object obj, ConfigNode node)
    {
        return LoadFields(obj, node, typeof(Persistent));
    }

    internal static bool LoadFields(object obj, ConfigNode node, Type attribute)
    {
        foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            string value = node.GetValue(field.Name);
            if (value != null && field.IsDefined(attribute, true))
            {
                field.SetValue(obj, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            }
        }
        return true;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class Persistent : Attribute
{
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public string guiName;
    public bool guiActive;
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Flight
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

/// <summary>
/// In this stub ApplicationRootPath is a plain property that stays null until set, whereas the game
/// fills it with its install folder; Program sets it first.
/// </summary>
public static class KSPUtil
{
    /// <summary>
    /// The game's folder, ending in a separator; the current folder until set.
    /// </summary>
    public static string ApplicationRootPath { get; set; }
}

public static class AssemblyLoader
{
    /// <summary>
    /// Nothing here adds to this list, while the game lists every plug-in assembly it has loaded.
    /// </summary>
    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    public class LoadedAssembly
    {
        public Assembly assembly;

        public LoadedAssembly(Assembly assembly)
        {
            this.assembly = assembly;
        }
    }
}
