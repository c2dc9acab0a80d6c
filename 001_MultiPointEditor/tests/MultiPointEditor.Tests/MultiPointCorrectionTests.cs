/*
 * Runs each command against small text files written into a fresh temporary folder, then compares
 * the written files line by line. xUnit makes a new instance for every test, so the constructor
 * gives each test its own folder and Dispose deletes it with everything in it. Source grids start
 * with the header "columns rows layers fieldSizeX fieldSizeY" and give one point a line; saved
 * files put the correction type's name on an extra first line. Generate commands write beside the
 * source, using the command as extension; apply commands write to a given path or back over the
 * source.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MultiPointEditor;
using Xunit;

namespace MultiPointEditor.Tests
{
    /// <summary>
    /// Each command as App_Startup runs it, on small files written here.
    /// </summary>
    public class MultiPointCorrectionTests : IDisposable
    {
        /// <summary>
        /// A Guid name keeps tests that run in parallel from sharing files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public MultiPointCorrectionTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Returns the full path, so the command is handed a real file inside the test folder.
        /// </summary>
        string Write(string name, params string[] lines)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Only builds the path; the test reads it after the command should have written there.
        /// </summary>
        string Target(string name) => Path.Combine(_dir, name);

        static MultiPointCorrection Command(params string[] args) => new MultiPointCorrection(args);

        /// <summary>
        /// 2 x 2 x 1 points over a 100 x 100 mm field.
        /// </summary>
        string Source() => Write("field.txz", "2 2 1 100 100", "0 0 0", "0.25 0 0", "0 0.125 0", "0.25 0.125 100");

        /// <summary>
        /// Source's points in file order, row 0 then row 1, for comparing saved output.
        /// </summary>
        static readonly string[] SourcePoints = { "0 0 0", "0.25 0 0", "0 0.125 0", "0.25 0.125 100" };

        [Fact]
        public void Fc3InterpolatesToTheGivenColumnsRowsAndLayers()
        {
            string source = Source();
            // 3 columns, 2 rows, 1 layer: the new middle column sits halfway, so row 0 gets X (0 +
            // 0.25) / 2 = 0.125 and row 1 also gets Z (0 + 100) / 2 = 50, while the outer columns
            // keep their values.
            Command("fc3", source, "3", "2", "1").GenerateFc3();
            Assert.Equal(new[] { "Fc3_PositionalCorrection", "3 2 1 100 100", "0 0 0", "0.125 0 0", "0.25 0 0", "0 0.125 0", "0.125 0.125 50", "0.25 0.125 100" },
                File.ReadAllLines(Target("field.fc3")));
        }

        /// <summary>
        /// Each case gives the command, the type name expected on the first line and the call that
        /// runs it; the grid must come back unchanged.
        /// </summary>
        public static TheoryData<string, string, Action<MultiPointCorrection>> Conversions => new TheoryData<string, string, Action<MultiPointCorrection>>
        {
            { "gcd", "Gcd_DefaultCorrection", c => c.GenerateGcd() },
            { "ctb", "CtbCorrection", c => c.GenerateCtb() },
            { "xml", "Xml_MarkJobCorrection", c => c.GenerateXml() },
            { "ucf", "UcfCorrection", c => c.GenerateUcf() },
        };

        [Theory]
        [MemberData(nameof(Conversions))]
        public void ConversionsKeepTheImportedGrid(string command, string type, Action<MultiPointCorrection> run)
        {
            run(Command(command, Source()));
            Assert.Equal(new[] { type, "2 2 1 100 100" }.Concat(SourcePoints), File.ReadAllLines(Target("field." + command)));
        }

        [Fact]
        public void Ct5WithoutZDimensionIs257By257OnOneLayer()
        {
            // With "0" after the source, the grid becomes 257 x 257 on one layer. Point [128, 128]
            // lies at relative 0.5 both ways, so it averages the four source points: X 0.5 / 4 =
            // 0.125, Y 0.25 / 4 = 0.0625, Z 100 / 4 = 25. Its line follows 2 header lines and 128
            // rows of 257.
            Command("ct5", Source(), "0").GenerateCt5();
            string[] lines = File.ReadAllLines(Target("field.ct5"));
            Assert.Equal(new[] { "Ct5_VariotherCorrection", "257 257 1 100 100" }, lines.Take(2));
            Assert.Equal(2 + 257 * 257, lines.Length);
            Assert.Equal("0.125 0.0625 25", lines[2 + 128 * 257 + 128]);
        }

        [Fact]
        public void Pc3InterpolatesPowerWithSizesFromIndexThree()
        {
            string source = Write("power.txz", "2 2 1 100 100", "0", "20", "40", "60");
            // The argument at index 2 is not used; sizes come from index 3 on. Power rows 0 20 and
            // 40 60 gain a middle column, 10 and 50.
            Command("pc3", source, "unused", "3", "2", "1").GeneratePc3();
            Assert.Equal(new[] { "Pc3_PowerCorrection", "3 2 1 100 100", "0", "10", "20", "40", "50", "60" }, File.ReadAllLines(Target("power.pc3")));
        }

        [Fact]
        public void ApplyErrorSubtractsMeasuredErrorsAndKeepsUnmeasuredPoints()
        {
            string source = Write("field.gcd", new[] { "Gcd_DefaultCorrection", "2 2 1 100 100" }.Concat(SourcePoints).ToArray());
            // "-" marks an unmeasured point, whose grid point stays as it is. The errors span the
            // whole 100 mm field, so error [0, 0] at (-50, -50) mm meets point [0, 0]: 0 0 0 minus
            // 0.125 0 0 gives -0.125 0 0, and error [1, 0] turns 0 0.125 0 into 0 0 -50.
            string errors = Write("errors.txt", "2 2 1", "0.125 0 0", "-", "0 0.125 50", "-");
            Command("applyError", source, errors, Target("out.gcd")).ApplyError(new double[0]);
            Assert.Equal(new[] { "Gcd_DefaultCorrection", "2 2 1 100 100", "-0.125 0 0", "0.25 0 0", "0 0 -50", "0.25 0.125 100" },
                File.ReadAllLines(Target("out.gcd")));
        }

        [Fact]
        public void ApplyErrorSubfieldOnlyTouchesItsRectangle()
        {
            string zero = "0 0 0";
            string source = Write("field.fc3", "Fc3_PositionalCorrection", "3 3 1 100 100", zero, zero, zero, zero, zero, zero, zero, zero, zero);
            string error = "0.125 0.125 10", moved = "-0.125 -0.125 -10";
            string errors = Write("errors.txt", "2 2 1", error, error, error, error);
            // 50 x 50 mm centred on (25, 25): from the field's centre to its top right corner.
            Command("applyErrorSubfield", source, errors, "50", "50", "25", "25", Target("out.fc3")).ApplyErrorSubfield();
            // The rectangle runs from 0 to 50 mm in X and Y, so the errors sit at relative 0.5 and
            // 1 of the field, nearest indexes 1 and 2 of 3: only points 4, 5, 7 and 8 of the nine,
            // counting from 0, move.
            Assert.Equal(new[] { "Fc3_PositionalCorrection", "3 3 1 100 100", zero, zero, zero, zero, moved, moved, zero, moved, moved },
                File.ReadAllLines(Target("out.fc3")));
        }

        [Fact]
        public void ApplyErrorTakesPowerErrorsForAPowerCorrectionAndClipsTheResult()
        {
            string source = Write("power.pc3", "Pc3_PowerCorrection", "2 1 1 100 100", "50", "50");
            // A power correction takes one value a point. 50 - (-60) = 110 is clipped to 100; the
            // unmeasured second point keeps 50. With no target path the result replaces the
            // source.
            string errors = Write("errors.txt", "2 1 1", "-60", "-");
            Command("applyError", source, errors).ApplyError(new double[0]);
            Assert.Equal(new[] { "Pc3_PowerCorrection", "2 1 1 100 100", "100", "50" }, File.ReadAllLines(source));
        }

        [Fact]
        public void ApplyErrorReadsTheFieldSizeOfAGcdFromTheTxtBesideIt()
        {
            string zero = "0 0 0", moved = "-0.125 0 0";
            string source = Write("field.gcd", "Gcd_DefaultCorrection", "5 1 1 100 100", zero, zero, zero, zero, zero);
            // field.txt beside field.gcd sets the X size to 200, which the saved header shows.
            // Errors at -50 and 50 mm sit at relative 0.25 and 0.75, nearest columns 1 and 3 of 5.
            Write("field.txt", "FieldSizeX=200");
            string errors = Write("errors.txt", "2 1 1", "0.125 0 0", "0.125 0 0");
            // 100 mm is no longer the whole field, so the errors land at -50 and 50 mm of 200.
            Command("applyErrorSubfield", source, errors, "100", "100", "0", "0").ApplyErrorSubfield();
            Assert.Equal(new[] { "Gcd_DefaultCorrection", "5 1 1 200 100", zero, moved, zero, moved, zero }, File.ReadAllLines(source));
        }

        [Fact]
        public void ApplyBitErrorSubtractsValuesWithUnmeasuredAsZero()
        {
            string source = Write("field.fc3", new[] { "Fc3_PositionalCorrection", "2 2 1 100 100" }.Concat(SourcePoints).ToArray());
            // "-" counts as zero, so those points stay; 0.125 0 0 takes 0.25 0 0 to 0.125 0 0, and
            // 0 0 25 takes Z from 100 to 75.
            string values = Write("bits.txt", "2 2 1", "-", "0.125 0 0", "-", "0 0 25");
            Command("applyBitError", source, values).ApplyBitError();
            Assert.Equal(new[] { "Fc3_PositionalCorrection", "2 2 1 100 100", "0 0 0", "0.125 0 0", "0 0.125 0", "0.25 0.125 75" },
                File.ReadAllLines(source));
        }

        [Fact]
        public void ApplyBitErrorOnAPowerCorrectionWritesNothing()
        {
            string source = Write("power.pc3", "Pc3_PowerCorrection", "1 1 1 100 100", "50");
            // The values file does not exist, yet the command ends without throwing and leaves no
            // output file.
            Command("applyBitError", source, Target("missing.txt"), Target("out.pc3")).ApplyBitError();
            Assert.False(File.Exists(Target("out.pc3")));
        }

        [Theory]
        [InlineData("XYMaxGalvoAngles=10\r\nMaxLensTravel=5", 10 * Math.PI / 180, 5000)]
        [InlineData("/ the last of the two travel keys wins\r\nMaxLensTravel=5\r\ntaxiscalfactor=16384", 0.25, 4000)]
        public void ACfgAnywhereInTheArgumentsSetsTheClippingLimits(string cfgText, double maxAngle, double maxLensTravel)
        {
            // The point 0.25 and -0.25 rad with Z 8000 exceeds the angle limit of the first case
            // and the Z limit of both, so the saved values equal the limits.
            string source = Write("field.txz", "1 1 1 100 100", "0.25 -0.25 8000");
            string cfg = Target("head.cfg");
            // The cfg text is stored as UTF-16.
            File.WriteAllBytes(cfg, Encoding.Unicode.GetBytes(cfgText));
            Command("gcd", source, cfg).GenerateGcd();
            // Rounding to 12 digits lets the degree-to-radian result compare equal.
            var point = File.ReadAllLines(Target("field.gcd"))[2].Split(' ').Select(v => Math.Round(double.Parse(v, CultureInfo.InvariantCulture), 12));
            Assert.Equal(new[] { maxAngle, -maxAngle, maxLensTravel }.Select(v => Math.Round(v, 12)), point);
        }

        [Theory]
        [InlineData("2 1 1 100 100\n0 0 0", "line 2: point missing")]
        [InlineData("1 1 1 100 100\n0 0 0\n0 0 0", "line 3: extra point")]
        [InlineData("1 1 1 100 100\n# comment\n0 x 0", "line 3: 'x' is not a number")]
        public void AMalformedSourceThrowsSayingWhere(string text, string where)
        {
            string source = Write("field.txz", text);
            var error = Assert.Throws<InvalidDataException>(() => Command("gcd", source).GenerateGcd());
            Assert.Contains(where, error.Message);
        }
    }
}
