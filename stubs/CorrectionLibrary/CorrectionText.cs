// Stand-in for the scanner maker's correction library, which no registry serves (see README.md):
// the plain-text layout that every file of the stand-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RAYLASE.Marker
{
    /// <summary>
    /// Reads a file line by line: values separated by spaces, invariant culture, blank lines and
    /// lines starting with '#' skipped. Every error names the file and the line.
    /// </summary>
    internal class CorrectionText
    {
        readonly string _path;
        readonly List<(int Number, string[] Tokens)> _lines = new List<(int, string[])>();
        int _next;
        int _line;

        public CorrectionText(string path)
        {
            _path = path;
            string[] all = File.ReadAllLines(path);
            for (int i = 0; i < all.Length; i++)
            {
                string line = all[i].Trim();
                if (line.Length > 0 && line[0] != '#')
                    _lines.Add((i + 1, line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)));
            }
        }

        public string[] Next(string what)
        {
            if (_next == _lines.Count)
                throw Error(what + " missing");
            _line = _lines[_next].Number;
            return _lines[_next++].Tokens;
        }

        public void End()
        {
            if (_next < _lines.Count)
            {
                _line = _lines[_next].Number;
                throw Error("extra point");
            }
        }

        public double Number(string token)
        {
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                throw Error($"'{token}' is not a number");
            return value;
        }

        public int Count(string token)
        {
            if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count < 1)
                throw Error($"'{token}' is not a count");
            return count;
        }

        public double[] Values(string[] tokens, int width)
        {
            if (tokens.Length != width)
                throw Error($"expected {width} values, found {tokens.Length}");
            return tokens.Select(Number).ToArray();
        }

        /// <summary>
        /// One line a point, layer by layer, row by row, column by column.
        /// </summary>
        public double[,,][] Grid(int layers, int rows, int columns, Func<string[], double[]> point) =>
            Make(layers, rows, columns, (l, r, c) => point(Next("point")));

        public InvalidDataException Error(string message) => new InvalidDataException($"{_path}, line {_line}: {message}");

        public static T[,,] Make<T>(int layers, int rows, int columns, Func<int, int, int, T> value)
        {
            var grid = new T[layers, rows, columns];
            for (int l = 0; l < layers; l++)
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                        grid[l, r, c] = value(l, r, c);
            return grid;
        }
    }
}
