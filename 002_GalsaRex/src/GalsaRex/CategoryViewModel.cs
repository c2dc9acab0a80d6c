/*
 * Bindable view model for a named group of features: Name and the Features collection raise change
 * notifications through Prism's SetProperty, so a bound view refreshes when either one is
 * replaced.
 */
using Prism.Mvvm;
using System.Collections.ObjectModel;

namespace GalsaRex
{
    public class CategoryViewModel : BindableBase
    {
        string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                SetProperty(ref _name, value);
            }
        }

        ObservableCollection<FeatureViewModel> _features;
        public ObservableCollection<FeatureViewModel> Features
        {
            get { return _features; }
            set
            {
                SetProperty(ref _features, value);
            }
        }
    }
}
