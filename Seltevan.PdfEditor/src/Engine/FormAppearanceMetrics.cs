using System;
using System.Collections.Generic;
using System.Globalization;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Bepaalt de werkelijke breedte van een formulierveldwaarde uit de /DA-string en de
    /// font-metrics in /DR.
    /// </summary>
    internal static class FormAppearanceMetrics
    {
        internal struct DaInfo
        {
            public string FontAlias;
            public double FontSize;
        }

        /// <summary>Parseert een /DA-string; geeft false als er geen font-alias gevonden is.</summary>
        internal static bool TryParseDA(string da, out DaInfo info)
        {
            info = default(DaInfo);
            if (string.IsNullOrEmpty(da)) return false;
            // Tokens are split on single spaces only, so tabs or line breaks keep the Tf operator
            // attached to another token.
            string[] toks = da.Split(' ');
            for (int i = 1; i < toks.Length; i++)
            {
                // The first Tf decides; the font name and size are the two tokens before it.
                if (toks[i] != "Tf" || i < 2) continue;
                string name = toks[i - 2];
                if (!string.IsNullOrEmpty(name) && name[0] == '/')
                    info.FontAlias = name.Substring(1);
                double size;
                // An unparsable size leaves 0, which MeasureWidthInPoints rejects unless an
                // override is given.
                double.TryParse(toks[i - 1], NumberStyles.Any,
                    CultureInfo.InvariantCulture, out size);
                info.FontSize = size;
                return info.FontAlias != null;
            }
            return false;
        }

        /// <summary>
        /// Meet de breedte van een waarde met het font en de maat uit /DA en de metrics van het font
        /// in /DR/Font.
        /// </summary>
        /// <param name="value">De te meten tekst.</param>
        /// <param name="da">De /DA-string, zoals "/Helv 12 Tf 0 g".</param>
        /// <param name="drFontDict">Het /DR/Font-dictionary van het formulier, of null.</param>
        /// <param name="doc">Het document, nodig om verwijzingen op te lossen.</param>
        /// <param name="fontSizeOverride">
        /// Als positief, wordt deze maat gebruikt in plaats van de maat uit /DA.
        /// </param>
        /// <returns>
        /// Breedte in punten, 0 bij een lege waarde, of -1 als meten niet lukt.
        /// </returns>
        internal static double MeasureWidthInPoints(string value, string da, PdfObj drFontDict, PdfDocument doc, double fontSizeOverride)
        {
            if (string.IsNullOrEmpty(value)) return 0;

            DaInfo info;
            if (!TryParseDA(da, out info)) return -1;

            double size = fontSizeOverride > 0 ? fontSizeOverride : info.FontSize;
            if (size <= 0) return -1;

            PdfDict drFont = drFontDict as PdfDict;
            if (drFont == null) return -1;

            // Without a document the lookup gives null and the measurement returns -1.
            object fontObj = doc?.ResolveIfRef(drFont.Get(info.FontAlias));
            PdfDict fontDict = fontObj as PdfDict;
            if (fontDict == null) return -1;

            // A known base font or alias is measured from built-in width tables, before trying to
            // decode the font.
            int[] standardWidths = ResolveStandard14Widths(fontDict.GetName("BaseFont") ?? "", info.FontAlias, out bool bold);
            if (standardWidths != null) return MeasureStandard14(value, standardWidths, size, bold);

            // Overige fonts: breedte uit de gedecodeerde font-gegevens
            try
            {
                var resources = new PdfDict();
                resources.Set("Font", drFont);
                Dictionary<string, FontInfo> decoded = FontDecoder.LoadFontsFromResources(doc, resources);
                if (decoded.TryGetValue(info.FontAlias, out FontInfo fi) && fi.HasWidthData)
                {
                    PdfStr encoded = FontDecoder.Encode(fi, value, true);
                    int width = FontDecoder.CalculateTextWidth(fi, encoded);
                    // Glyph widths are in thousandths of an em; e.g. 5000 units at size 12 gives
                    // 60 points.
                    if (width >= 0) return width * size / 1000.0;
                }
            }
            catch { }

            return -1;
        }

        private static int[] ResolveStandard14Widths(string baseFont, string alias, out bool bold)
        {
            bold = false;
            string bf = (baseFont ?? string.Empty).ToUpperInvariant();
            int plus = bf.IndexOf('+');
            // A subset prefix before the plus sign is removed so the base name can be recognised.
            if (plus >= 0) bf = bf.Substring(plus + 1);

            string tag = (alias ?? string.Empty).ToUpperInvariant();
            bold = bf.Contains("BOLD") || tag == "HEBO" || tag == "HEBI"
                || tag == "TIBO" || tag == "TIBI" || tag == "COBO" || tag == "COBI";

            // Herkenning op /BaseFont of op de gangbare alias
            if (bf.Contains("HELVETICA") || bf.Contains("ARIAL") || tag == "HELV"
                || tag == "HEBO" || tag == "HEIT" || tag == "HEBI")
                return PdfLayoutEngine.GetHelveticaWidths();
            if (bf.Contains("TIMES") || bf.Contains("ROMAN") || tag == "TIRO"
                || tag == "TIBO" || tag == "TIIT" || tag == "TIBI")
                return PdfLayoutEngine.GetTimesWidths();
            if (bf.Contains("COURIER") || tag == "COUR" || tag == "COBO"
                || tag == "COIT" || tag == "COBI")
                return PdfLayoutEngine.GetCourierWidths();

            return null;
        }

        private static double MeasureStandard14(string value, int[] widths, double fontSize, bool bold)
        {
            const double BoldHeuristic = 1.05;
            double units = 0;
            foreach (char c in value)
            {
                int code = (int)c;
                // The tables start at code 32, so index 0 is the space; e.g. 'A' is index 33.
                if (code >= 32 && code <= 126) units += widths[code - 32];
                else units += widths[0]; // buiten bereik: breedte van de spatie
            }
            // Bold widths are approximated by scaling the regular table by 5 percent.
            if (bold) units *= BoldHeuristic;
            return units * fontSize / 1000.0;
        }
    }
}
