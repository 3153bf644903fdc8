/*
 * Windows of the add-ins call InitialiseResources on their own
 * Resources before InitializeComponent, so the library's shared resources resolve in their markup.
 * The shared resources are one ResourceDictionary instance, merged once into each caller.
 */
using System.Windows;

namespace Brimeto.AuthAPI.View
{
    public static class NORRALINResources
    {
        public static ResourceDictionary SharedResources { get; } = new ResourceDictionary();

        public static void InitialiseResources(ResourceDictionary resources)
        {
            if (!resources.MergedDictionaries.Contains(SharedResources))
                resources.MergedDictionaries.Add(SharedResources);
        }
    }
}
