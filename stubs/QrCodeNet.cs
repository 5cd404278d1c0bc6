// Stand-in for QrCode.Net (package not served here): the members that get_qrcode calls,
// handed on to QRCoder. Text goes in ISO-8859-1 byte mode, so each char is one raw byte.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    /// <summary>
    /// QrCode.Net also defines M, Q and H; only L exists here.
    /// </summary>
    public enum ErrorCorrectionLevel
    {
        L,
    }

    // The code's modules, without the quiet zone.
    public class BitMatrix
    {
        private readonly List<BitArray> _rows;
        private readonly int _quiet;

        internal BitMatrix(List<BitArray> rows, int quiet)
        {
            _rows = rows;
            _quiet = quiet;
        }

        public int Width
        {
            get { return _rows.Count - 2 * _quiet; }
        }

        public bool this[int i, int j]
        {
            get { return _rows[j + _quiet][i + _quiet]; }
        }
    }

    public class QrCode
    {
        public BitMatrix Matrix { get; internal set; }
    }

    public class QrEncoder
    {
        private readonly ErrorCorrectionLevel _level;

        public QrEncoder(ErrorCorrectionLevel level)
        {
            _level = level;
        }

        public QrCode Encode(string content)
        {
            QRCodeData data = new QRCodeGenerator().CreateQrCode(content, (QRCodeGenerator.ECCLevel)_level);
            // QRCoder adds a quiet zone of four modules on each side.
            return new QrCode { Matrix = new BitMatrix(data.ModuleMatrix, 4) };
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    /// <summary>
    /// QrCode.Net also has Two and Four; only Zero exists here.
    /// </summary>
    public enum QuietZoneModules
    {
        Zero = 0,
    }

    public class DrawingSize
    {
        public int CodeWidth { get; internal set; }
    }

    public class FixedModuleSize
    {
        public int ModuleSize { get; }
        public QuietZoneModules QuietZone { get; }

        public FixedModuleSize(int moduleSize, QuietZoneModules quietZone)
        {
            ModuleSize = moduleSize;
            QuietZone = quietZone;
        }

        public DrawingSize GetSize(int matrixWidth)
        {
            return new DrawingSize { CodeWidth = (matrixWidth + 2 * (int)QuietZone) * ModuleSize };
        }
    }

    public class GraphicsRenderer
    {
        private readonly Brush _dark;
        private readonly Brush _light;

        public FixedModuleSize SizeCalculator { get; }

        public GraphicsRenderer(FixedModuleSize size, Brush dark, Brush light)
        {
            SizeCalculator = size;
            _dark = dark;
            _light = light;
        }

        public void Draw(Graphics g, BitMatrix matrix, Point offset)
        {
            int module = SizeCalculator.ModuleSize;
            int quiet = (int)SizeCalculator.QuietZone;
            int width = SizeCalculator.GetSize(matrix.Width).CodeWidth;
            g.FillRectangle(_light, offset.X, offset.Y, width, width);
            for (int j = 0; j < matrix.Width; j++)
            {
                for (int i = 0; i < matrix.Width; i++)
                {
                    if (matrix[i, j])
                    {
                        g.FillRectangle(_dark, offset.X + (i + quiet) * module, offset.Y + (j + quiet) * module, module, module);
                    }
                }
            }
        }
    }
}
