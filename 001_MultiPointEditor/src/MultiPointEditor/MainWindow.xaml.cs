using System.Collections.Generic;
using System.IO;
using System.Windows;
using RAYLASE.Marker.Corrections;

namespace MultiPointEditor.Common
{
    /// <summary>
    /// Shows the grid points of a correction file with their values.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(bool standAlone)
        {
            InitializeComponent();
        }

        /// <summary>
        /// The type comes from the extension as in MultiPointCorrection.ApplyError. A file that
        /// can't be read throws.
        /// </summary>
        public void OpenFile(string path)
        {
            string ext = path.Substring(path.Length - 3).ToLower();
            var correction = new FieldCorrection(ext == "fc3" ? CorrectionType.Fc3_PositionalCorrection
                : ext == "pc3" ? CorrectionType.Pc3_PowerCorrection : CorrectionType.Gcd_DefaultCorrection);
            correction.Load(path);
            var points = correction.Points;
            var rows = new List<object>();
            for (int l = 0; l < points.GetLength(0); l++)
                for (int r = 0; r < points.GetLength(1); r++)
                    for (int c = 0; c < points.GetLength(2); c++)
                        rows.Add(new { Layer = l, Row = r, Column = c, Values = string.Join("  ", points[l, r, c]) });
            pointsGrid.ItemsSource = rows;
            Title = Path.GetFileName(path) + " - Multi Point Editor";
        }
    }
}
