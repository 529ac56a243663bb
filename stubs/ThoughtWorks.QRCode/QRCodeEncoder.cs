// Stand-in for the ThoughtWorks.QRCode library (not served here): its QR encoder, handing the
// text, error correction level, version and scale on to the QRCoder package.
using System;
using System.Drawing;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE
        {
            BYTE,
        }

        public enum ERROR_CORRECTION
        {
            M,
        }

        public ENCODE_MODE QRCodeEncodeMode { get; set; }
        public int QRCodeScale { get; set; }
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; }
        public int QRCodeVersion { get; set; }

        /// <summary>
        /// The QR code of the text as a bitmap of QRCodeScale pixels per module. Byte mode is
        /// QRCoder's forced UTF-8 (plain bytes for ASCII text); the level goes by its name; version
        /// 0 lets QRCoder choose.
        /// </summary>
        public Bitmap Encode(string content)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(content,
                (QRCodeGenerator.ECCLevel)Enum.Parse(typeof(QRCodeGenerator.ECCLevel), QRCodeErrorCorrect.ToString()),
                QRCodeEncodeMode == ENCODE_MODE.BYTE, false, QRCodeGenerator.EciMode.Default,
                QRCodeVersion > 0 ? QRCodeVersion : -1))
            using (var code = new QRCoder.QRCode(data))
            {
                return code.GetGraphic(QRCodeScale);
            }
        }
    }
}
