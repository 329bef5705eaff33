/*
 * Wraps one static AppResources instance, shared by every LocalizedStrings object, behind an
 * instance property.
 */
using System.Windows;

namespace BazaarLocalization
{
    public class LocalizedStrings
    {         
        private static AppResources localizedResources = new AppResources();
 
        public LocalizedStrings() { }
         
        /// <summary>
        /// Each instance returns the same static object, so no instance holds its own resources.
        /// </summary>
        public AppResources LocalizedResources { get { return localizedResources; } }
    }
}
