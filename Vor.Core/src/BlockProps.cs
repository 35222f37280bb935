/*
 * Property keys are tagged strings: a lone "~" is the layer, an "@" prefix marks an attribute tag
 * and a "#" prefix marks a dynamic parameter. Label builds a Russian caption from the tag, and
 * Short just drops the tag.
 */
namespace Vor.Core
{
    /// <summary>Ключи свойств блока: слой, атрибут (@тег) и параметр динамического блока (#имя).</summary>
    public static class BlockProps
    {
        public const string Layer = "~";

        public static string Attribute(string tag) => "@" + tag;
        public static string Dynamic(string name) => "#" + name;

        public static string Label(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (key == Layer) return "Слой";
            if (key[0] == '@') return "Атрибут " + key.Substring(1);
            if (key[0] == '#') return "Параметр " + key.Substring(1);
            return key;
        }

        public static string Short(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (key == Layer) return "Слой";
            // Untagged keys pass through unchanged.
            return key[0] == '@' || key[0] == '#' ? key.Substring(1) : key;
        }
    }
}
