// Stand-in for the scanner maker's correction library, which no registry serves (see README.md):
// only the members that MultiPointEditor calls, each computing its result from its input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RAYLASE.SPICE3;

namespace RAYLASE.Marker.Corrections
{
    public enum CorrectionType
    {
        Gcd_DefaultCorrection,
        Fc3_PositionalCorrection,
        Pc3_PowerCorrection,
        Ct5_VariotherCorrection,
        Xml_MarkJobCorrection,
        CtbCorrection,
        UcfCorrection
    }

    /// <summary>
    /// A grid of columns x rows x layers points over a field FieldSizeX x FieldSizeY mm centred on
    /// 0. A point holds X and Y deflection in radians and Z lens position in µm, or for a power
    /// correction one power value in percent.
    /// </summary>
    public class FieldCorrection
    {
        readonly OpticalParameters _opticalParameters;

        public FieldCorrection(CorrectionType type) : this(type, new OpticalParameters()) { }

        FieldCorrection(CorrectionType type, OpticalParameters opticalParameters)
        {
            CorrectionType = type;
            _opticalParameters = opticalParameters;
        }

        public static FieldCorrection Create(CorrectionType type, OpticalParameters opticalParameters) =>
            new FieldCorrection(type, opticalParameters);

        public CorrectionType CorrectionType { get; set; }
        public double FieldSizeX { get; private set; }
        public double FieldSizeY { get; private set; }

        /// <summary>
        /// The points' values, indexed [layer, row, column].
        /// </summary>
        public double[,,][] Points { get; private set; }

        /// <summary>
        /// A source file: "columns rows layers fieldSizeX fieldSizeY", then one line a point.
        /// </summary>
        public void Import(string path) => Read(new CorrectionText(path));

        /// <summary>
        /// A saved file: the type's name, then the layout of a source file.
        /// </summary>
        public void Load(string path)
        {
            var text = new CorrectionText(path);
            string name = string.Join(" ", text.Next("correction type"));
            if (name != CorrectionType.ToString())
                throw text.Error($"holds {name}, not {CorrectionType}");
            Read(text);
        }

        void Read(CorrectionText text)
        {
            string[] head = text.Next("header");
            if (head.Length != 5)
                throw text.Error("expected columns rows layers fieldSizeX fieldSizeY");
            int width = CorrectionType == CorrectionType.Pc3_PowerCorrection ? 1 : 3;
            FieldSizeX = text.Number(head[3]);
            FieldSizeY = text.Number(head[4]);
            Points = text.Grid(text.Count(head[2]), text.Count(head[1]), text.Count(head[0]), tokens => text.Values(tokens, width));
            text.End();
        }

        /// <summary>
        /// key=value lines: FieldSizeX and FieldSizeY replace the field size, other keys are ignored.
        /// </summary>
        public void LoadInfo(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                string[] pair = line.Split('=');
                string key = pair[0].Trim();
                if (pair.Length == 2 && (key == "FieldSizeX" || key == "FieldSizeY"))
                {
                    double size = double.Parse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture);
                    if (key == "FieldSizeX")
                        FieldSizeX = size;
                    else
                        FieldSizeY = size;
                }
            }
        }

        public void Save(string path)
        {
            var text = new StringBuilder().AppendLine(CorrectionType.ToString())
                .AppendLine(Join(Points.GetLength(2), Points.GetLength(1), Points.GetLength(0), FieldSizeX, FieldSizeY));
            foreach (double[] point in Points)
                text.AppendLine(Join(point));
            File.WriteAllText(path, text.ToString());
        }

        static string Join(params double[] values) =>
            string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

        /// <summary>
        /// Resamples the grid trilinearly over the same field; a count of 1 samples the middle.
        /// </summary>
        public void Interpolate(int columns, int rows, int layers)
        {
            double[,,][] old = Points;
            Points = CorrectionText.Make(layers, rows, columns, (l, r, c) => Sample(old,
                Along(0, old.GetLength(0) - 1, l, layers), Along(0, old.GetLength(1) - 1, r, rows), Along(0, old.GetLength(2) - 1, c, columns)));
        }

        static double[] Sample(double[,,][] grid, params double[] at)
        {
            var value = new double[grid[0, 0, 0].Length];
            for (int corner = 0; corner < 8; corner++)
            {
                var index = new int[3];
                double weight = 1;
                for (int d = 0; d < 3; d++)
                {
                    int low = (int)at[d], up = corner >> d & 1;
                    weight *= up == 1 ? at[d] - low : 1 - (at[d] - low);
                    index[d] = Math.Min(low + up, grid.GetLength(d) - 1);
                }
                double[] point = grid[index[0], index[1], index[2]];
                for (int k = 0; k < value.Length; k++)
                    value[k] += weight * point[k];
            }
            return value;
        }

        /// <summary>
        /// Position i of n spread evenly from a to b; a single one stands in the middle.
        /// </summary>
        static double Along(double a, double b, int i, int n) => n == 1 ? (a + b) / 2 : a + (b - a) * i / (n - 1);

        static int Nearest(double relative, int n) => Math.Max(0, Math.Min(n - 1, (int)Math.Round(relative * (n - 1))));

        /// <summary>
        /// |X| &lt;= MaxAngleX, |Y| &lt;= MaxAngleY, |Z| &lt;= MaxLensTravel; power within 0..100.
        /// </summary>
        double Clip(double[] point, int k)
        {
            double max = point.Length == 1 ? 100
                : k == 0 ? _opticalParameters.MaxAngleX : k == 1 ? _opticalParameters.MaxAngleY : _opticalParameters.MaxLensTravel;
            return Math.Max(point.Length == 1 ? 0 : -max, Math.Min(max, point[k]));
        }

        public bool ExceedsLimit() =>
            Points.Cast<double[]>().Any(point => Enumerable.Range(0, point.Length).Any(k => Clip(point, k) != point[k]));

        public void ClipCorrections()
        {
            foreach (double[] point in Points)
                for (int k = 0; k < point.Length; k++)
                    point[k] = Clip(point, k);
        }

        public void ApplyErrors(double[,,][] errors, bool[] layersSelected, bool[] magnificationsSelected) =>
            ApplyErrors(null, null, errors, layersSelected, magnificationsSelected);

        /// <summary>
        /// The measurement grid spans the rectangle from bottomLeft to topRight (x, y in mm), or the
        /// whole field. Each measured error is subtracted from the point nearest its position,
        /// layers matched by relative position. A null selection means all.
        /// </summary>
        public void ApplyErrors(double[] bottomLeft, double[] topRight, double[,,][] errors, bool[] layersSelected, bool[] magnificationsSelected)
        {
            if (magnificationsSelected != null && !magnificationsSelected.Contains(true))
                return;
            bottomLeft ??= new[] { -FieldSizeX / 2, -FieldSizeY / 2 };
            topRight ??= new[] { FieldSizeX / 2, FieldSizeY / 2 };
            int layers = errors.GetLength(0), rows = errors.GetLength(1), columns = errors.GetLength(2);
            for (int l = 0; l < layers; l++)
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                    {
                        double[] error = errors[l, r, c];
                        if (error == null || layersSelected != null && !layersSelected[l])
                            continue;
                        double x = Along(bottomLeft[0], topRight[0], c, columns), y = Along(bottomLeft[1], topRight[1], r, rows);
                        double[] point = Points[Nearest(Along(0, 1, l, layers), Points.GetLength(0)),
                            Nearest(y / FieldSizeY + 0.5, Points.GetLength(1)), Nearest(x / FieldSizeX + 0.5, Points.GetLength(2))];
                        for (int k = 0; k < point.Length; k++)
                            point[k] -= error[k];
                    }
        }

        public void ApplyPowerErrors(double[,,][] errors) => ApplyErrors(errors, null, null);

        public void ApplyBitErrors(double[,,][] values, bool[] layers, bool[] magnifications) =>
            ApplyErrors(values, layers, magnifications);
    }
}
