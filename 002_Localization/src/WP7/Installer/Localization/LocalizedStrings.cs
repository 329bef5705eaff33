using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace BazaarLocalization
{
    public class LocalizedStrings
    {         
        private static AppResources localizedResources = new AppResources();
 
        public LocalizedStrings() { }
         
        public AppResources LocalizedResources { get { return localizedResources; } }
    }
}
