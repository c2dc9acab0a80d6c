/*
 * Holds settings describing a product as plain settable properties: display and package names,
 * flags, and categories that group features. No logic is present; all values come from whoever
 * assigns them.
 */
using System.Collections.Generic;

namespace GalsaRex
{
    public class ProductPoperties
    {
        public string DisplayName { get; set; }

        public string PackageName { get; set; }

        public bool DualPlattform { get; set; }

        /// <summary>
        /// Null until assigned; no empty list is created here.
        /// </summary>
        public List<Category> Categories { get; set;}

        public bool PathReadOnly { get; set; }
        public bool AutoCloseOnSuccess { get; set; }
        /// <summary>
        /// The only property with a non-default initial value: true unless set otherwise.
        /// </summary>
        public bool HasLicenseAgreement { get; set; } = true;
        public string PreConditionMessage { get; set; }


        public class Category
        {
            public string Name { get; set; }
            public List<Feature> Features { get; set; }

            public bool IsExclusive { get; set; }
        }

        public class Feature
        {
            public string DisplayName { get; set; }
            public string PackageName { get; set; }
            public string WarningText { get; set; }
            public string WarningTitle { get; set; }
            public string BurnVariable { get; set; }
            public bool IsSubFeature { get; set; }
            public bool IsMainSdkFeature { get; set; }
            public bool IsMainGuiFeature { get; set; }

        }
    }
}
