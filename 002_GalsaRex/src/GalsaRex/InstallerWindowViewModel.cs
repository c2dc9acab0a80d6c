/*
 * Reads ProductPoperties.json beside the assembly, builds a FeatureViewModel for each feature,
 * category by category, and presets the checkboxes from Burn string variables. Then it follows the
 * Burn events in order: detection gathers present packages and sets Status, Install plans the
 * command's action, planning asks each package for its request state from the checkboxes, and a
 * successful plan is applied. Status drives CanInstall. Finish ends the run, closing through Close
 * when there is no window.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace GalsaRex
{
    /// <summary>
    /// Joins the product file, the Burn engine and the window: the features to choose, the
    /// install folder, and detect, plan and apply with their status.
    /// </summary>
    public class InstallerWindowViewModel : BindableBase
    {
        /// <summary>
        /// Burn string variable read in the constructor and written by the InstallFolder setter.
        /// </summary>
        const string InstallFolderVariable = "InstallFolder";

        readonly CustomBA _ba;
        readonly bool _noGui;
        readonly List<FeatureViewModel> _features = new List<FeatureViewModel>();
        /// <summary>
        /// Filled while detection runs and read once at DetectComplete.
        /// </summary>
        readonly HashSet<string> _presentPackages = new HashSet<string>();

        public InstallerWindowViewModel(CustomBA ba, bool noGui)
        {
            _ba = ba;
            _noGui = noGui;
            // The product file must sit beside the assembly; a missing or unreadable file makes
            // the constructor throw.
            string folder = Path.GetDirectoryName(typeof(InstallerWindowViewModel).Assembly.Location);
            Product = JsonConvert.DeserializeObject<ProductPoperties>(File.ReadAllText(Path.Combine(folder, "ProductPoperties.json")));
            var variables = ba.Engine.StringVariables;
            // Without that variable the folder stays null.
            if (variables.Contains(InstallFolderVariable))
                _installFolder = variables[InstallFolderVariable];

            foreach (var category in Product.Categories)
            {
                var features = category.Features.Select(feature => new FeatureViewModel
                {
                    DisplayName = feature.DisplayName,
                    PackageName = feature.PackageName,
                    WarningText = feature.WarningText,
                    WarningTitle = feature.WarningTitle,
                    BurnVariable = feature.BurnVariable,
                    IsSubFeature = feature.IsSubFeature,
                    IsMainSdkFeature = feature.IsMainSdkFeature,
                    IsMainGuiFeature = feature.IsMainGuiFeature,
                    WixEngine = ba.Engine
                }).ToList();
                if (category.IsExclusive)
                {
                    // In an exclusive category each feature holds every other feature of that
                    // category.
                    foreach (var feature in features)
                        feature.ExclusiveViewModels = new HashSet<FeatureViewModel>(features.Where(other => other != feature));
                }
                foreach (var feature in features)
                {
                    string variable = feature.BurnVariable;
                    // Only the value "1" checks a feature; any other value leaves it unchecked.
                    if (!string.IsNullOrWhiteSpace(variable) && variables.Contains(variable) && variables[variable] == "1")
                        feature.IsChecked = true;
                }
                _features.AddRange(features);
                Categories.Add(new CategoryViewModel { Name = category.Name, Features = new ObservableCollection<FeatureViewModel>(features) });
            }
            // IsInizialized is set only after the presets, so presetting writes nothing back to
            // Burn, and subscribing afterwards keeps warnings from showing for preset features.
            foreach (var feature in _features)
            {
                feature.IsInizialized = true;
                feature.PropertyChanged += OnFeatureChanged;
            }

            ba.DetectRelatedBundle += (sender, e) =>
            {
                // A downgrade relation means a newer bundle is installed; OnDetectComplete keeps
                // this status.
                if (e.Operation == RelatedOperation.Downgrade)
                    Status = InstallationStatus.DetectedNewer;
            };
            ba.DetectPackageComplete += (sender, e) =>
            {
                if (e.State == PackageState.Present)
                    _presentPackages.Add(e.PackageId);
            };
            ba.DetectComplete += OnDetectComplete;
            ba.PlanPackageBegin += OnPlanPackageBegin;
            ba.PlanComplete += OnPlanComplete;
            ba.ApplyBegin += (sender, e) => Status = InstallationStatus.Applying;
            // A non-negative HRESULT counts as success.
            ba.ApplyComplete += (sender, e) => Finish(e.Status >= 0 ? InstallationStatus.Applied : InstallationStatus.Failed);
        }

        public ProductPoperties Product { get; }

        public ObservableCollection<CategoryViewModel> Categories { get; } = new ObservableCollection<CategoryViewModel>();

        /// <summary>
        /// Called when the installer is to end, with or without a window.
        /// </summary>
        public Action Close { get; set; }

        public bool SetupComplete { get; private set; }

        public bool ShowAbortWarning => !_noGui;

        string _installFolder;
        public string InstallFolder
        {
            get { return _installFolder; }
            set
            {
                // With a read-only path the value is ignored; SetProperty returns false for an
                // unchanged value, so the variable is then not rewritten.
                if (!Product.PathReadOnly && SetProperty(ref _installFolder, value))
                    _ba.Engine.StringVariables[InstallFolderVariable] = value;
            }
        }

        InstallationStatus _status;
        public InstallationStatus Status
        {
            get { return _status; }
            private set
            {
                SetProperty(ref _status, value);
                // CanInstall depends on Status, so binders are told it may have changed too.
                RaisePropertyChanged(nameof(CanInstall));
            }
        }

        bool _licenseAccepted;
        public bool LicenseAccepted
        {
            get { return _licenseAccepted; }
            set
            {
                SetProperty(ref _licenseAccepted, value);
                RaisePropertyChanged(nameof(CanInstall));
            }
        }

        /// <summary>
        /// Detection has ended with nothing newer installed, and the licence, where there is one,
        /// is accepted.
        /// </summary>
        public bool CanInstall =>
            (!Product.HasLicenseAgreement || LicenseAccepted) && Status is InstallationStatus.DetectedAbsent or InstallationStatus.DetectedPresent;

        /// <summary>
        /// Planning raises PlanPackageBegin for each package and then PlanComplete, which applies.
        /// </summary>
        public void Install() => _ba.Engine.Plan(_ba.Command.Action);

        public void MassSelectFeatures(FeatureViewModel feature, bool value)
        {
            // Takes the first category holding the feature; First throws if none does.
            foreach (var member in Categories.First(category => category.Features.Contains(feature)).Features)
                member.IsChecked = value;
        }

        void OnFeatureChanged(object sender, PropertyChangedEventArgs e)
        {
            var feature = (FeatureViewModel)sender;
            if (e.PropertyName == nameof(FeatureViewModel.IsChecked) && feature.IsChecked && !string.IsNullOrEmpty(feature.WarningText))
                MessageBox.Show(feature.WarningText, feature.WarningTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Sub-features match both their GUI and SDK package ids; the first feature matching wins,
        /// and packages of no feature give null.
        /// </summary>
        FeatureViewModel FeatureOf(string packageId) => _features.FirstOrDefault(feature => feature.GetResultingNames().Contains(packageId));

        void OnDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // Present packages count only when they belong to a feature.
            if (Status != InstallationStatus.DetectedNewer)
                Status = _presentPackages.Any(package => FeatureOf(package) != null) ? InstallationStatus.DetectedPresent : InstallationStatus.DetectedAbsent;
            // Without a window nobody presses install, so planning starts here.
            if (_noGui)
                Install();
        }

        void OnPlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            var feature = FeatureOf(e.PackageId);
            // Packages of no feature keep the request state the engine proposed.
            if (feature != null)
                e.State = feature.IsChecked ? RequestState.Present : RequestState.Absent;
        }

        void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            if (e.Status >= 0)
                _ba.Engine.Apply(_ba.GetMainWindowHandle());
            else
                Finish(InstallationStatus.Failed);
        }

        void Finish(InstallationStatus status)
        {
            Status = status;
            SetupComplete = true;
            // Close is called unguarded here, so it has to be set before a run without a window
            // finishes.
            if (_noGui)
                Close();
            else if (status == InstallationStatus.Applied && Product.AutoCloseOnSuccess)
                _ba.CloseUIAndExit();
        }
    }
}
