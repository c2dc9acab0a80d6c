/*
 * Checks FeatureViewModel against a recording engine: when a checkbox writes its Burn variable,
 * how exclusive features uncheck each other, which package ids a feature stands for, and that the
 * shipped product file names a package and a variable for each feature.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace GalsaRex.Tests
{
    public class FeatureViewModelTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test records into its own engine.
        /// </summary>
        readonly TestEngine _engine = new TestEngine();

        FeatureViewModel Feature(string burnVariable) =>
            new FeatureViewModel { BurnVariable = burnVariable, WixEngine = _engine.Engine, IsInizialized = true };

        [Fact]
        public void CheckingWritesTheBurnVariableOnlyOnceInitialised()
        {
            // Not yet initialised, so the first check must leave the engine untouched.
            var feature = new FeatureViewModel { BurnVariable = "InstallEditor", WixEngine = _engine.Engine };
            feature.IsChecked = true;
            Assert.Empty(_engine.Strings);
            feature.IsInizialized = true;
            feature.IsChecked = false;
            Assert.Equal("0", _engine.Strings["InstallEditor"]);
            feature.IsChecked = true;
            Assert.Equal("1", _engine.Strings["InstallEditor"]);
        }

        [Fact]
        public void CheckingAnExclusiveFeatureUnchecksTheOthersAndUncheckingLeavesThem()
        {
            FeatureViewModel startMenu = Feature("StartMenu"), desktop = Feature("Desktop");
            startMenu.ExclusiveViewModels = new HashSet<FeatureViewModel> { desktop };
            desktop.ExclusiveViewModels = new HashSet<FeatureViewModel> { startMenu };
            // Checking startMenu unchecks desktop and writes "0" for it; unchecking startMenu
            // afterwards leaves desktop unchecked.
            desktop.IsChecked = true;
            startMenu.IsChecked = true;
            Assert.False(desktop.IsChecked);
            Assert.Equal("0", _engine.Strings["Desktop"]);
            startMenu.IsChecked = false;
            Assert.False(desktop.IsChecked);
            Assert.Equal("0", _engine.Strings["StartMenu"]);
        }

        [Theory]
        [InlineData(true, new[] { "EditorGUI", "EditorSDK" })]
        [InlineData(false, new[] { "Editor" })]
        public void ASubFeatureStandsForItsGuiAndSdkPackages(bool isSubFeature, string[] packages)
        {
            // A sub-feature stands for its PackageName with "GUI" and "SDK" appended, a plain
            // feature for its PackageName alone.
            Assert.Equal(packages, new FeatureViewModel { PackageName = "Editor", IsSubFeature = isSubFeature }.GetResultingNames());
        }

        [Fact]
        public void TheShippedProductFileNamesAPackageAndBurnVariableForEveryFeature()
        {
            // Reads the product file from the test's working folder.
            var product = JsonConvert.DeserializeObject<ProductPoperties>(File.ReadAllText("ProductPoperties.json"));
            Assert.Contains(product.Categories, category => category.IsExclusive);
            Assert.All(product.Categories.SelectMany(category => category.Features),
                feature => Assert.False(string.IsNullOrEmpty(feature.PackageName) || string.IsNullOrEmpty(feature.BurnVariable)));
        }
    }
}
