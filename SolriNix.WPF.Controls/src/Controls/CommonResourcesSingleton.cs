/*
 * Merges the shared CommonResources.xaml of this assembly into every instance. The file is loaded
 * once into a static field, and every later instance merges that same dictionary object.
 */
using System;
using System.Windows;

namespace SolriNix.WPF.Controls {

    [Obsolete("ausserhalb libs/packages nur noch 'DORTAREN.WPF.CommonResources.xaml' verwenden! (via NuGet oder relativer Dateireferenz)")]
    class CommonResourcesSingleton : ResourceDictionary {

        private static ResourceDictionary commonResources;

        public CommonResourcesSingleton() {
            if(commonResources == null) {
                // The relative pack URI has the form
                // "/AssemblyName;component/CommonResources.xaml", so the dictionary is always
                // taken from the assembly that defines this class.
                commonResources = (ResourceDictionary) Application.LoadComponent(new Uri("/" + GetType().Assembly.GetName().Name +  ";component/CommonResources.xaml", UriKind.Relative));
            }
            MergedDictionaries.Add(commonResources);
        }
    }

}
