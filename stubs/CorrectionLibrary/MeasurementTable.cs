// Stand-in for the scanner maker's correction library, which no registry serves (see README.md):
// only the members that MultiPointEditor calls, each computing its result from its input.
using System.Linq;
using RAYLASE.Marker.Corrections;

namespace RAYLASE.Marker
{
    /// <summary>
    /// A subfield of a correction's field, in mm; the offset is that of the subfield's centre.
    /// </summary>
    public class FieldParameter
    {
        double _fieldSizeX, _fieldSizeY;

        public double SubFieldSizeX { get; set; }
        public double SubFieldSizeY { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }

        public void SetDefaultsFrom(FieldCorrection correction)
        {
            SubFieldSizeX = _fieldSizeX = correction.FieldSizeX;
            SubFieldSizeY = _fieldSizeY = correction.FieldSizeY;
            OffsetX = OffsetY = 0;
        }

        public bool IsStandardField =>
            SubFieldSizeX == _fieldSizeX && SubFieldSizeY == _fieldSizeY && OffsetX == 0 && OffsetY == 0;

        public double[] BottomLeft => new[] { OffsetX - SubFieldSizeX / 2, OffsetY - SubFieldSizeY / 2 };
        public double[] TopRight => new[] { OffsetX + SubFieldSizeX / 2, OffsetY + SubFieldSizeY / 2 };
    }

    /// <summary>
    /// Measured errors on a grid: "columns rows layers", then one line a point, layer by layer,
    /// row by row, column by column, with three values (X, Y, Z) or one for a power table, and
    /// "-" for a point not measured. Points are indexed [layer, row, column]; null is not measured.
    /// </summary>
    public class MeasurementTable
    {
        double[,,][] _points;
        int _width;

        public FieldParameter FieldParameter { get; set; }
        public bool[] LayersSelected { get; private set; }
        public bool[] MagnificationsSelected { get; } = { true };

        /// <summary>
        /// The callers pass false for the flag, which reads the file as it is.
        /// </summary>
        public void Load(string fileName, bool flag)
        {
            var text = new CorrectionText(fileName);
            string[] head = text.Next("header");
            if (head.Length != 3)
                throw text.Error("expected columns rows layers");
            int? width = null;
            _points = text.Grid(text.Count(head[2]), text.Count(head[1]), text.Count(head[0]), tokens =>
                tokens.Length == 1 && tokens[0] == "-" ? null : text.Values(tokens, width ??= tokens.Length == 1 ? 1 : 3));
            text.End();
            _width = width ?? 3;
            LayersSelected = Enumerable.Repeat(true, _points.GetLength(0)).ToArray();
        }

        public double[,,][] GetNullableErrors() => _points;

        public double[,,][] GetNullablePowerErrors() => _points;

        public double[,,][] GetValues3D() =>
            CorrectionText.Make(_points.GetLength(0), _points.GetLength(1), _points.GetLength(2), (l, r, c) => _points[l, r, c] ?? new double[_width]);
    }
}
