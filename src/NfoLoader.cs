/*
 * Turns the raw bytes of an NFO file into display text, one byte at a time. CR and LF become line
 * breaks, tabs become four spaces, and other bytes below 0x21 become a space. Bytes from 0x21
 * upward are mapped through the NFO viewer's configured ConversionString, indexed by the byte
 * value minus 0x21.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace MultiMediaCenter
{
    public static class NfoLoader
    {
        private const byte LineFeed = 0x0A;
        private const byte CarriageReturn = 0x0D;
        private const byte Tab = 0x09;

        public static string LoadNfoFile(string nfoFileName)
        {
            // The configuration is read once, before any bytes are processed.
            Configuration configuration = StateNavigator.Configuration;
            StringBuilder builder = new StringBuilder();
            using (FileStream fileStream = new FileStream(nfoFileName, FileMode.Open, FileAccess.Read))
            {
                bool firstCarriageReturnFound = false;
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    // The whole file is read in a single call.
                    foreach (byte eachByte in reader.ReadBytes((Int32)fileStream.Length))
                    {
                        switch (eachByte)
                        {
                            case CarriageReturn:
                            case LineFeed:
                                // A CR or LF starts a new line, except an LF right after a CR, so a
                                // CRLF pair gives one line break and two LFs in a row give two.
                                if (eachByte == CarriageReturn || !firstCarriageReturnFound)
                                {
                                    builder.AppendLine();
                                    // Remembers whether this break came from a CR, so that an LF
                                    // immediately after it can be skipped.
                                    firstCarriageReturnFound = eachByte == CarriageReturn;
                                }
                                else
                                {
                                    firstCarriageReturnFound = false;
                                }
                                break;
                            default:
                                firstCarriageReturnFound = false;
                                if (eachByte == Tab)
                                {
                                    builder.Append("    ");
                                }
                                else if(eachByte >= 0x21)
                                {
                                    // Index runs from 0 for byte 0x21 up to 222 for 0xFF, so
                                    // ConversionString needs at least 223 characters.
                                    builder.Append(configuration.NfoViewer.ConversionString[eachByte - 0x21]);
                                }
                                else
                                {
                                    // Covers 0x20 and the control bytes other than tab, CR and LF.
                                    builder.Append(" ");
                                }
                                break;
                        }
                    }
                }
            }
            return builder.ToString();
        }
    }
}
