/*
 * Registers DataService as the IDataService once, in the static constructor, and every DataService
 * read returns the container's shared instance.
 */
using GalaSoft.MvvmLight.Ioc;
using Velnodex.Model;

namespace Velnodex.ViewModel
{
    public class ViewModelLocator
    {
        static ViewModelLocator()
        {
            SimpleIoc.Default.Register<IDataService, DataService>();
        }

        public IDataService DataService
        {
            get { return SimpleIoc.Default.GetInstance<IDataService>(); }
        }
    }
}
