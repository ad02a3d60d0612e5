// Stand-in for LocalizationManager: adds the words of the calling plug-in's embedded English.yml
// to the game's word list.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly plugin = Assembly.GetCallingAssembly();
            // Only English.yml is read here, while LocalizationManager also loads the file for the
            // language the game is set to.
            string resource = plugin.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("English.yml"));
            if (resource == null) return;
            using var reader = new StreamReader(plugin.GetManifestResourceStream(resource));
            var words = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader);
            foreach (KeyValuePair<string, string> word in words ?? new Dictionary<string, string>())
                Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}
