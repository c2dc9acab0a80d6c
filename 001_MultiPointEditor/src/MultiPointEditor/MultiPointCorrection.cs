/*
 * Runs the command-line conversions and error corrections on field correction files, reading every
 * input from the argument array given to the constructor, with args[1] as the source file. The
 * Generate methods import a source, resize its grid when sizes are given, clip values over the
 * limit and save the result under a new extension. The Apply methods load an existing correction,
 * apply errors read from a measurement file and save the result in place or to a given path. Each
 * command replaces _fieldCorrection, and OpenCfg must fill _opticalParameters before
 * GenerateCorrection creates the correction from them.
 */
using System;
using System.IO;
using System.Text;
using RAYLASE.Marker;
using RAYLASE.SPICE3;
using RAYLASE.Marker.Corrections;

namespace MultiPointEditor
{
    public class MultiPointCorrection
    {
        private string[] _args = null;
        FieldCorrection _fieldCorrection = null;
        /// <summary>
        /// Keeps its defaults unless a .cfg file is found among the arguments; only
        /// GenerateCorrection passes these values on.
        /// </summary>
        OpticalParameters _opticalParameters = new OpticalParameters();

        public MultiPointCorrection(string[] args)
        {
            _args = args;
        }
        public void GenerateFc3()
        {
            // Arguments 2, 3 and 4 give columns, rows and layers; a missing or unparsable value
            // falls back to 257, 257 or 17.
            int columns = 257;
            if (_args.Length >= 3)
                if (!int.TryParse(_args[2], out columns))
                    columns = 257;
            int rows = 257;
            if (_args.Length >= 4)
                if (!int.TryParse(_args[3], out rows))
                    rows = 257;
            int layers = 17;
            if (_args.Length >= 5)
                if (!int.TryParse(_args[4], out layers))
                    layers = 17;
            GenerateCorrection(CorrectionType.Fc3_PositionalCorrection, Path.ChangeExtension(_args[1], ".fc3"), rows, columns, layers);
        }
        public void GenerateCt5()
        {
            // Only the exact string "1" in args[2] enables 17 layers; anything else, or no
            // argument, gives a single 257 x 257 layer.
            bool hasZDimension = false;
            if (_args.Length > 2)
            {
                if (_args[2] == "1")
                    hasZDimension = true;
            }
            GenerateCorrection(CorrectionType.Ct5_VariotherCorrection, Path.ChangeExtension(_args[1], ".ct5"), 257, 257, hasZDimension ? 17 : 1);
        }
        public void GenerateGcd()
        {
            GenerateCorrection(CorrectionType.Gcd_DefaultCorrection, Path.ChangeExtension(_args[1], ".gcd"));
        }
        public void GenerateXml()
        {
            GenerateCorrection(CorrectionType.Xml_MarkJobCorrection, Path.ChangeExtension(_args[1], ".xml"));
        }
        public void GenerateCtb()
        {
            GenerateCorrection(CorrectionType.CtbCorrection, Path.ChangeExtension(_args[1], ".ctb"));
        }
        public void GenerateUcf()
        {
            GenerateCorrection(CorrectionType.UcfCorrection, Path.ChangeExtension(_args[1], ".ucf"));
        }
        /// <summary>
        /// Grid sizes are optional. When none is given, as for gcd, xml, ctb and ucf, the imported
        /// grid is kept as is. When at least one is given, the missing ones default to 65, 65 and
        /// 1.
        /// </summary>
        private void GenerateCorrection(CorrectionType corType, string path, int? columns = null, int? rows = null, int? layers = null)
        {

            string src = _args[1];

            bool cfgLoaded = false;
            // Only the first argument ending in .cfg is loaded, wherever it appears, and it has to
            // be read before the correction is created below.
            for (int i = 0; i < _args.Length; i++)
            {
                if (_args[i].EndsWith(".cfg"))
                {
                    OpenCfg(_args[i]);
                    cfgLoaded = true;
                    break;
                }
            }
            if (!cfgLoaded)
            {
                Console.WriteLine("No config file loaded.\nDefault values: XYMaxGalvoAngles = 22.5°, MaxLensTravel = 11mm");
            }
            // The correction is always created and imported as the default type, and it only gets
            // the requested type just before saving.
            _fieldCorrection = FieldCorrection.Create(CorrectionType.Gcd_DefaultCorrection, _opticalParameters);
            _fieldCorrection.Import(src);
            if (columns.HasValue || rows.HasValue || layers.HasValue)
            {
                _fieldCorrection.Interpolate(rows ?? 65, columns ?? 65, layers ?? 1);
            }
            // Values beyond the limit are clipped rather than rejected, so the conversion still
            // completes for out-of-range input.
            if (_fieldCorrection.ExceedsLimit())
            {
                _fieldCorrection.ClipCorrections();
            }
            _fieldCorrection.CorrectionType = corType;
            _fieldCorrection.Save(path);
            Console.WriteLine(path + " successfully converted");
        }
        public void GeneratePc3()
        {
            string src = _args[1];
            // Grid sizes come from args[3] to args[5], with the same 257, 257 and 17 defaults as
            // for fc3.
            int columns = 257;
            if (_args.Length >= 4)
                if (!int.TryParse(_args[3], out columns))
                    columns = 257;
            int rows = 257;
            if (_args.Length >= 5)
                if (!int.TryParse(_args[4], out rows))
                    rows = 257;
            int layers = 17;
            if (_args.Length >= 6)
                if (!int.TryParse(_args[5], out layers))
                    layers = 17;

            _fieldCorrection = new FieldCorrection(CorrectionType.Pc3_PowerCorrection);
            _fieldCorrection.Import(src);
            _fieldCorrection.Interpolate(columns, rows, layers);
            // The output is written next to the source with a .pc3 extension; unlike
            // GenerateCorrection, there is no clipping step.
            string path = Path.ChangeExtension(src, ".pc3");
            _fieldCorrection.Save(path);
            Console.WriteLine(path + " successfully converted");
        }
        /// <summary>
        /// Called with an empty array for the plain applyerror command and with four values from
        /// ApplyErrorSubfield; only an array of exactly four values overrides the field parameters.
        /// </summary>
        public void ApplyError(double[] subfield)
        {
            string src = _args[1];
            string errors = _args[2];
            // The type comes from the last three characters of the source path, so "a.FC3" gives
            // fc3 and any unknown extension is handled as gcd.
            string ext = src.Substring(src.Length - 3).ToLower();
            CorrectionType cType;
            switch (ext)
            {
                case "fc3":
                    cType = CorrectionType.Fc3_PositionalCorrection;
                    break;
                case "pc3":
                    cType = CorrectionType.Pc3_PowerCorrection;
                    break;
                case "gcd":
                default:
                    cType = CorrectionType.Gcd_DefaultCorrection;
                    break;
            }
            _fieldCorrection = new FieldCorrection(cType);
            _fieldCorrection.Load(src);
            if (cType == CorrectionType.Gcd_DefaultCorrection)
            {
                // A gcd file may have a .txt file of the same name beside it (lens.gcd pairs with
                // lens.txt in the same folder), and that file is loaded when present.
                string txtFile = $"{Path.GetDirectoryName(src)}{Path.DirectorySeparatorChar}{Path.GetFileNameWithoutExtension(src)}.txt";
                if (File.Exists(txtFile))
                    _fieldCorrection.LoadInfo(txtFile);
            }

            FieldParameter fieldParam = new FieldParameter();
            // Defaults are taken from the loaded correction first, so subfield values only replace
            // the sizes and offsets.
            fieldParam.SetDefaultsFrom(_fieldCorrection);

            if (subfield.Length == 4)
            {
                fieldParam.SubFieldSizeX = subfield[0];
                fieldParam.SubFieldSizeY = subfield[1];
                fieldParam.OffsetX = subfield[2];
                fieldParam.OffsetY = subfield[3];
            }

            MeasurementTable measurementTable = new MeasurementTable() { FieldParameter = fieldParam };

            measurementTable.Load(errors, false);
            if (cType == CorrectionType.Pc3_PowerCorrection)
            {
                var powerErrors = measurementTable.GetNullablePowerErrors();
                _fieldCorrection.ApplyPowerErrors(powerErrors);
            }
            else
            {
                var nullableErrors = measurementTable.GetNullableErrors();
                // A standard field receives errors over the whole grid; otherwise the field
                // parameter's bottom-left and top-right corners bound where they are applied.
                if (fieldParam.IsStandardField)
                {
                    _fieldCorrection.ApplyErrors(nullableErrors, measurementTable.LayersSelected, measurementTable.MagnificationsSelected);
                }
                else
                {
                    _fieldCorrection.ApplyErrors(fieldParam.BottomLeft, fieldParam.TopRight, nullableErrors, measurementTable.LayersSelected, measurementTable.MagnificationsSelected);
                }
            }


            // Without a subfield, the optional output path is args[3]. With a subfield, args[3] to
            // args[6] hold the sizes and offsets, so the output path moves to args[7], as in
            // "applyerrorsubfield in.fc3 err.txt 50 50 0 0 out.fc3". If no output path is given,
            // the source is overwritten.
            string dest = subfield.Length == 0 && _args.Length > 3 ? _args[3] : src;
            if (subfield.Length == 4 && _args.Length > 7)
                dest = _args[7];
            if (_fieldCorrection.ExceedsLimit())
            {
                _fieldCorrection.ClipCorrections();
            }
            _fieldCorrection.Save(dest);
            Console.WriteLine(src + " successfully updated.");
        }

        public void ApplyErrorSubfield()
        {
            // Needs at least seven arguments; an unparsable number becomes 0 instead of causing a
            // failure.
            if (!double.TryParse(_args[3], out double subFieldSizeX))
                subFieldSizeX = 0;
            if (!double.TryParse(_args[4], out double subFieldSizeY))
                subFieldSizeY = 0;
            if (!double.TryParse(_args[5], out double offsetX))
                offsetX = 0;
            if (!double.TryParse(_args[6], out double offsetY))
                offsetY = 0;

            ApplyError(new double[] { subFieldSizeX, subFieldSizeY, offsetX, offsetY });
        }

        public void ApplyBitError()
        {
            string src = _args[1];
            string errors = _args[2];
            // Follows the same extension rule as ApplyError, but power corrections are refused and
            // the method returns without saving.
            string ext = src.Substring(src.Length - 3).ToLower();
            switch (ext)
            {
                case "fc3":
                    _fieldCorrection = new FieldCorrection(CorrectionType.Fc3_PositionalCorrection);
                    break;
                case "pc3":
                    Console.WriteLine("applyBitError is not supported for power corrections. Use applyError instead.");
                    return;
                case "gcd":
                default:
                    _fieldCorrection = new FieldCorrection(CorrectionType.Gcd_DefaultCorrection);
                    break;
            }
            _fieldCorrection.Load(src);

            // Unlike in ApplyError, the table gets no field parameter, and its raw 3D values are
            // passed on directly.
            MeasurementTable measurementTable = new MeasurementTable();
            measurementTable.Load(errors, false);
            var values = measurementTable.GetValues3D();

            _fieldCorrection.ApplyBitErrors(values, null, null);

            string dest = _args.Length > 3 ? _args[3] : src;

            if (_fieldCorrection.ExceedsLimit())
            {
                _fieldCorrection.ClipCorrections();
            }
            _fieldCorrection.Save(dest);
            Console.WriteLine(src + " successfully updated.");
        }

        /// <summary>
        /// Reads the whole file as UTF-16 text and parses key=value lines, skipping lines that
        /// start with '/'. Keys are matched case-sensitively, and unknown keys are ignored.
        /// </summary>
        private void OpenCfg(string fileName)
        {
            string cfg = "";
            using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader b = new BinaryReader(fs))
                {
                    byte[] bytesToRead = b.ReadBytes(Convert.ToInt32(fs.Length));
                    cfg = Encoding.Unicode.GetString(bytesToRead);
                }
            }
            // Dots in values are replaced with the current culture's decimal separator, so "22.5"
            // parses as 22.5 even where the separator is a comma.
            string ds = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            string[] lines = cfg.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var keyValue = line.Split('=');
                if (line[0] != '/' && keyValue.Length >= 2)
                {
                    // MaxLensTravel and taxiscalfactor both set the same parameter, so whichever
                    // comes later in the file wins.
                    switch (keyValue[0])
                    {
                        case "XYMaxGalvoAngles":
                            {
                                if (!double.TryParse(keyValue[1].Replace(".", ds), out double val))
                                    val = 22.5;
                                // Degrees are converted to radians; the default of 22.5 gives
                                // about 0.3927 for both axes.
                                _opticalParameters.MaxAngleX = val * (Math.PI / 180);
                                _opticalParameters.MaxAngleY = val * (Math.PI / 180);
                            }
                            break;
                        case "MaxLensTravel":
                            {
                                if (!double.TryParse(keyValue[1].Replace(".", ds), out double val))
                                    val = 11;
                                _opticalParameters.MaxLensTravel = val * 1000;
                            }
                            break;
                        case "taxiscalfactor":
                            {
                                // A zero or unparsable factor gives the default of 11. Otherwise
                                // the travel is 65536 divided by the factor, so 4096 gives 16,
                                // which becomes 16000 after scaling by 1000.
                                if (!double.TryParse(keyValue[1].Replace(".", ds), out double val))
                                    val = 0;
                                if (val == 0)
                                    val = 11;
                                else
                                    val = Math.Round((1 << 16) / val, 3);
                                _opticalParameters.MaxLensTravel = val * 1000;
                            }
                            break;

                    }
                }
            }
        }
    }
}
