/*
 * Builds an observable list of icon image names by scanning the assembly's compiled WPF resources.
 * The constructor asks GetResourcesNames for keys that match a pattern, strips the folder prefix
 * from each, sorts them and adds them one by one. The list is filled once, at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Evvefen.Strip.Annotations;
using System.Reflection;
using System.Resources;

namespace Evvefen.Strip.Images
{
    public class IconSet : ObservableCollection<String>
    {
        public IconSet()
        {
            // The pattern is anchored only at its end, so a key such as "images/icon_key.png"
            // matches and is added as "icon_key.png".
            foreach (string icon in GetResourcesNames("icon_.+\\.png$")
                .Select(i => i.Replace("images/", "")).OrderBy(i => i))
            {
                Add(icon);
            }
        }

        private static IList<string> GetResourcesNames(string regex)
        {
            List<string> resources = new List<string>();
            var assembly = Assembly.GetExecutingAssembly();
            // WPF stores compiled loose resources in a manifest stream named after the assembly
            // plus ".g.resources". The reader enumerates that stream's keys.
            var resourcesName = assembly.GetName().Name + ".g.resources";
            var stream = assembly.GetManifestResourceStream(resourcesName);

            using (var reader = new ResourceReader(stream))
            {
                foreach( System.Collections.DictionaryEntry d in reader)
                {
                    var name = d.Key.ToString();
                    if (Regex.IsMatch(name, regex))
                    {
                        // For non-xaml resources, the name is just the lower case
                        // path of the resource in relation to the project root.
                        resources.Add(name);
                    }
                }
            }
            return resources;
        }
    }
}
