/*
 * Bindable model of one selectable install feature; checking it can mirror the choice into a Burn
 * string variable and uncheck features marked as mutually exclusive.
 */
using Prism.Mvvm;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace GalsaRex
{
    public class FeatureViewModel : BindableBase
    {
        string _displayName;
        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                SetProperty(ref _displayName, value);
            }
        }

        public string PackageName { get; set; }

        public string WarningText { get; set; }
        public string WarningTitle { get; set; }

        public bool IsSubFeature { get; set; }

        public bool IsMainSdkFeature { get; set; }
        public bool IsMainGuiFeature { get; set; }

        public string BurnVariable { get; set; }

        public Engine WixEngine { get; set; }

        bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                SetProperty(ref _isChecked, value);

                // Writes only once IsInizialized is set, so filling in initial values doesn't
                // overwrite engine variables; checked stores "1", unchecked stores "0".
                if (string.IsNullOrWhiteSpace(BurnVariable) == false && IsInizialized)
                {
                    WixEngine.StringVariables[BurnVariable] = (value == true) ? "1" : "0";
                }

                // Unchecking the other features passes false, so their setters skip this branch
                // and the loop doesn't recurse back here.
                if (value == true && ExclusiveViewModels != null)
                {
                    // uncheck ExclusiveViewModels
                    foreach (var item in ExclusiveViewModels)
                    {
                        item.IsChecked = false;
                    }
                }
            }
        }

        public HashSet<FeatureViewModel> ExclusiveViewModels { get; set; }

        public bool IsInizialized { get; set; }

        public List<string> GetResultingNames()
        {
            // A sub-feature expands to two names, e.g. PackageName "Foo" gives "FooGUI" and
            // "FooSDK"; otherwise only PackageName is returned.
            if (IsSubFeature)
            {
                return new List<string>(2) { this.PackageName + "GUI", this.PackageName + "SDK" };
            }
            else
            {
                return new List<string>(1) { PackageName };
            }
        }
    }
}
