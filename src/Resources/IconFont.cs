/*
 * Holds icon-font glyphs as one-character string constants, so a view shows an icon by drawing one
 * of these strings in the icon font. Eleven constants have descriptive names, Space is an ordinary
 * space, and the rest are named after their own code point, from UniF100 to UniF27B. Apart from
 * Space, each value is a Private Use Area code point, which Unicode leaves undefined, so the shape
 * that appears depends entirely on the font the text is drawn with. As compile-time constants they
 * can serve as attribute arguments or switch case labels, and each value is copied into every
 * place that uses it.
 */
namespace WelveRio.Resources
{
    /// <summary>
    /// The font characters are mapped from the icomoon-font.ttf file in the Resources folder
    /// </summary>
    internal static class IconFont
    {
        /// <summary>
        /// Every icon literal here uses the four-digit form of the \x escape, which C# reads
        /// greedily as one to four hex digits. Keeping all four digits matters, because with fewer,
        /// a digit or one of the letters a to f written right after the escape in the same literal
        /// would be absorbed into the code point instead of staying as text. Each of these eleven
        /// code points is declared under its descriptive name only, with no UniF twin further down.
        /// </summary>
        public const string AboutIcon = "\xF19E";
        public const string ActionMenuIcon = "\xF1BF";
        public const string FutileLineIcon = "\xF131";
        public const string ArrivedIcon = "\xF245";
        public const string PageOutIcon = "\xF20A";
        public const string FoodIcon = "\xF189";
        public const string JobListIcon = "\xF1A3";
        public const string JobMultiSelectIcon = "\xF10A";
        /// <summary>
        /// JobMultiSelectIcon and JobGroupedSelectIcon are declared side by side but sit far apart
        /// in the font, at F10A and F272, so the order of declarations here says nothing about
        /// code-point order.
        /// </summary>
        public const string JobGroupedSelectIcon = "\xF272";
        /// <summary>
        /// ConnoteSearch and DocumentInFolder lack the Icon suffix of the names above, but they
        /// hold glyph code points in the same way and are used the same way.
        /// </summary>
        public const string ConnoteSearch = "\xF167";
        public const string DocumentInFolder = "\xF175";
        
        /// <summary>
        /// An ordinary space, not a Private Use Area code point, so it renders in any font; keeping
        /// it with the glyphs lets a gap between an icon and its neighbour be built from this class
        /// alone.
        /// </summary>
        public const string Space = " ";
        /// <summary>
        /// From here on each name is UniF followed by the hex digits of its own code point, so a
        /// name and its value must change together; editing one without the other leaves a constant
        /// whose name points at a different glyph than its value draws.
        /// </summary>
        public const string UniF100 = "\xF100";
        public const string UniF101 = "\xF101";
        public const string UniF102 = "\xF102";
        public const string UniF103 = "\xF103";
        public const string UniF104 = "\xF104";
        public const string UniF105 = "\xF105";
        /// <summary>
        /// UniF1D4 is placed between UniF105 and UniF106 rather than in numeric order, and the run
        /// further down moves from UniF1D3 straight to UniF1D5, so this line is the only
        /// declaration of F1D4.
        /// </summary>
        public const string UniF1D4 = "\xF1D4";
        public const string UniF106 = "\xF106";
        public const string UniF107 = "\xF107";
        public const string UniF108 = "\xF108";
        public const string UniF109 = "\xF109";
        /// <summary>
        /// The run jumps from UniF109 to UniF10B because F10A is declared above as
        /// JobMultiSelectIcon; code needing that glyph uses that name, and adding a UniF10A here
        /// would give one glyph two names.
        /// </summary>
        public const string UniF10B = "\xF10B";
        public const string UniF10C = "\xF10C";
        public const string UniF10D = "\xF10D";
        public const string UniF10E = "\xF10E";
        public const string UniF10F = "\xF10F";
        public const string UniF110 = "\xF110";
        public const string UniF111 = "\xF111";
        public const string UniF112 = "\xF112";
        public const string UniF113 = "\xF113";
        public const string UniF114 = "\xF114";
        public const string UniF115 = "\xF115";
        public const string UniF116 = "\xF116";
        public const string UniF117 = "\xF117";
        public const string UniF118 = "\xF118";
        public const string UniF119 = "\xF119";
        public const string UniF11A = "\xF11A";
        public const string UniF11B = "\xF11B";
        public const string UniF11C = "\xF11C";
        public const string UniF11D = "\xF11D";
        public const string UniF11E = "\xF11E";
        public const string UniF11F = "\xF11F";
        public const string UniF120 = "\xF120";
        public const string UniF121 = "\xF121";
        public const string UniF122 = "\xF122";
        public const string UniF123 = "\xF123";
        public const string UniF124 = "\xF124";
        public const string UniF125 = "\xF125";
        public const string UniF126 = "\xF126";
        public const string UniF127 = "\xF127";
        public const string UniF128 = "\xF128";
        public const string UniF129 = "\xF129";
        public const string UniF12A = "\xF12A";
        public const string UniF12B = "\xF12B";
        public const string UniF12C = "\xF12C";
        public const string UniF12D = "\xF12D";
        public const string UniF12E = "\xF12E";
        public const string UniF12F = "\xF12F";
        public const string UniF130 = "\xF130";
        /// <summary>
        /// F131 is missing between UniF130 and UniF132 because FutileLineIcon already holds it;
        /// searching this list by code point will not find any of the eleven named glyphs.
        /// </summary>
        public const string UniF132 = "\xF132";
        public const string UniF133 = "\xF133";
        public const string UniF134 = "\xF134";
        public const string UniF135 = "\xF135";
        public const string UniF136 = "\xF136";
        public const string UniF137 = "\xF137";
        public const string UniF138 = "\xF138";
        public const string UniF139 = "\xF139";
        public const string UniF13A = "\xF13A";
        public const string UniF13B = "\xF13B";
        public const string UniF13C = "\xF13C";
        public const string UniF13D = "\xF13D";
        public const string UniF13E = "\xF13E";
        public const string UniF13F = "\xF13F";
        public const string UniF140 = "\xF140";
        public const string UniF141 = "\xF141";
        public const string UniF142 = "\xF142";
        public const string UniF143 = "\xF143";
        public const string UniF144 = "\xF144";
        public const string UniF145 = "\xF145";
        public const string UniF146 = "\xF146";
        public const string UniF147 = "\xF147";
        public const string UniF148 = "\xF148";
        public const string UniF149 = "\xF149";
        public const string UniF14A = "\xF14A";
        public const string UniF14B = "\xF14B";
        public const string UniF14C = "\xF14C";
        public const string UniF14D = "\xF14D";
        public const string UniF14E = "\xF14E";
        public const string UniF14F = "\xF14F";
        public const string UniF150 = "\xF150";
        public const string UniF151 = "\xF151";
        public const string UniF152 = "\xF152";
        public const string UniF153 = "\xF153";
        public const string UniF154 = "\xF154";
        public const string UniF155 = "\xF155";
        public const string UniF156 = "\xF156";
        public const string UniF157 = "\xF157";
        public const string UniF158 = "\xF158";
        public const string UniF159 = "\xF159";
        public const string UniF15A = "\xF15A";
        public const string UniF15B = "\xF15B";
        public const string UniF15C = "\xF15C";
        public const string UniF15D = "\xF15D";
        public const string UniF15E = "\xF15E";
        public const string UniF15F = "\xF15F";
        public const string UniF160 = "\xF160";
        public const string UniF161 = "\xF161";
        public const string UniF162 = "\xF162";
        public const string UniF163 = "\xF163";
        public const string UniF164 = "\xF164";
        public const string UniF165 = "\xF165";
        public const string UniF166 = "\xF166";
        /// <summary>
        /// UniF166 is followed by UniF168; the skipped F167 is ConnoteSearch, declared near the top
        /// without the Icon suffix.
        /// </summary>
        public const string UniF168 = "\xF168";
        public const string UniF169 = "\xF169";
        public const string UniF16A = "\xF16A";
        public const string UniF16B = "\xF16B";
        public const string UniF16C = "\xF16C";
        public const string UniF16D = "\xF16D";
        public const string UniF16E = "\xF16E";
        public const string UniF16F = "\xF16F";
        public const string UniF170 = "\xF170";
        public const string UniF171 = "\xF171";
        public const string UniF172 = "\xF172";
        public const string UniF173 = "\xF173";
        public const string UniF174 = "\xF174";
        /// <summary>
        /// F175 is skipped here since DocumentInFolder carries it, and the numeric run resumes at
        /// F176.
        /// </summary>
        public const string UniF176 = "\xF176";
        public const string UniF177 = "\xF177";
        public const string UniF178 = "\xF178";
        public const string UniF179 = "\xF179";
        public const string UniF17A = "\xF17A";
        public const string UniF17B = "\xF17B";
        public const string UniF17C = "\xF17C";
        public const string UniF17D = "\xF17D";
        public const string UniF17E = "\xF17E";
        public const string UniF17F = "\xF17F";
        public const string UniF180 = "\xF180";
        public const string UniF181 = "\xF181";
        public const string UniF182 = "\xF182";
        public const string UniF183 = "\xF183";
        public const string UniF184 = "\xF184";
        public const string UniF185 = "\xF185";
        public const string UniF186 = "\xF186";
        public const string UniF187 = "\xF187";
        public const string UniF188 = "\xF188";
        /// <summary>
        /// The step from UniF188 to UniF18A leaves out F189, which is declared as FoodIcon.
        /// </summary>
        public const string UniF18A = "\xF18A";
        public const string UniF18B = "\xF18B";
        public const string UniF18C = "\xF18C";
        public const string UniF18D = "\xF18D";
        public const string UniF18E = "\xF18E";
        public const string UniF18F = "\xF18F";
        public const string UniF190 = "\xF190";
        public const string UniF191 = "\xF191";
        public const string UniF192 = "\xF192";
        public const string UniF193 = "\xF193";
        public const string UniF194 = "\xF194";
        public const string UniF195 = "\xF195";
        public const string UniF196 = "\xF196";
        public const string UniF197 = "\xF197";
        public const string UniF198 = "\xF198";
        public const string UniF199 = "\xF199";
        public const string UniF19A = "\xF19A";
        public const string UniF19B = "\xF19B";
        public const string UniF19C = "\xF19C";
        public const string UniF19D = "\xF19D";
        /// <summary>
        /// F19E, which would sit between UniF19D and UniF19F, is AboutIcon, so a search of the UniF
        /// names alone will not find it.
        /// </summary>
        public const string UniF19F = "\xF19F";
        public const string UniF1A0 = "\xF1A0";
        public const string UniF1A1 = "\xF1A1";
        public const string UniF1A2 = "\xF1A2";
        /// <summary>
        /// JobListIcon holds F1A3, so the sequence steps from UniF1A2 directly to UniF1A4.
        /// </summary>
        public const string UniF1A4 = "\xF1A4";
        public const string UniF1A5 = "\xF1A5";
        public const string UniF1A6 = "\xF1A6";
        public const string UniF1A7 = "\xF1A7";
        public const string UniF1A8 = "\xF1A8";
        public const string UniF1A9 = "\xF1A9";
        public const string UniF1AA = "\xF1AA";
        public const string UniF1AB = "\xF1AB";
        public const string UniF1AC = "\xF1AC";
        public const string UniF1AD = "\xF1AD";
        public const string UniF1AE = "\xF1AE";
        public const string UniF1AF = "\xF1AF";
        public const string UniF1B0 = "\xF1B0";
        public const string UniF1B1 = "\xF1B1";
        public const string UniF1B2 = "\xF1B2";
        public const string UniF1B3 = "\xF1B3";
        public const string UniF1B4 = "\xF1B4";
        public const string UniF1B5 = "\xF1B5";
        public const string UniF1B6 = "\xF1B6";
        public const string UniF1B7 = "\xF1B7";
        public const string UniF1B8 = "\xF1B8";
        public const string UniF1B9 = "\xF1B9";
        public const string UniF1BA = "\xF1BA";
        public const string UniF1BB = "\xF1BB";
        public const string UniF1BC = "\xF1BC";
        public const string UniF1BD = "\xF1BD";
        public const string UniF1BE = "\xF1BE";
        /// <summary>
        /// ActionMenuIcon takes F1BF, which is why UniF1BE is followed directly by UniF1C0.
        /// </summary>
        public const string UniF1C0 = "\xF1C0";
        public const string UniF1C1 = "\xF1C1";
        public const string UniF1C2 = "\xF1C2";
        public const string UniF1C3 = "\xF1C3";
        public const string UniF1C4 = "\xF1C4";
        public const string UniF1C5 = "\xF1C5";
        public const string UniF1C6 = "\xF1C6";
        public const string UniF1C7 = "\xF1C7";
        public const string UniF1C8 = "\xF1C8";
        public const string UniF1C9 = "\xF1C9";
        public const string UniF1CA = "\xF1CA";
        public const string UniF1CB = "\xF1CB";
        public const string UniF1CC = "\xF1CC";
        public const string UniF1CD = "\xF1CD";
        public const string UniF1CE = "\xF1CE";
        public const string UniF1CF = "\xF1CF";
        public const string UniF1D0 = "\xF1D0";
        public const string UniF1D1 = "\xF1D1";
        public const string UniF1D2 = "\xF1D2";
        public const string UniF1D3 = "\xF1D3";
        public const string UniF1D5 = "\xF1D5";
        public const string UniF1D6 = "\xF1D6";
        public const string UniF1D7 = "\xF1D7";
        public const string UniF1D8 = "\xF1D8";
        public const string UniF1D9 = "\xF1D9";
        public const string UniF1DA = "\xF1DA";
        public const string UniF1DB = "\xF1DB";
        public const string UniF1DC = "\xF1DC";
        public const string UniF1DD = "\xF1DD";
        public const string UniF1DE = "\xF1DE";
        public const string UniF1DF = "\xF1DF";
        public const string UniF1E0 = "\xF1E0";
        public const string UniF1E1 = "\xF1E1";
        public const string UniF1E2 = "\xF1E2";
        public const string UniF1E3 = "\xF1E3";
        public const string UniF1E4 = "\xF1E4";
        public const string UniF1E5 = "\xF1E5";
        public const string UniF1E6 = "\xF1E6";
        public const string UniF1E7 = "\xF1E7";
        public const string UniF1E8 = "\xF1E8";
        public const string UniF1E9 = "\xF1E9";
        public const string UniF1EA = "\xF1EA";
        public const string UniF1EB = "\xF1EB";
        public const string UniF1EC = "\xF1EC";
        public const string UniF1ED = "\xF1ED";
        public const string UniF1EE = "\xF1EE";
        public const string UniF1EF = "\xF1EF";
        public const string UniF1F0 = "\xF1F0";
        public const string UniF1F1 = "\xF1F1";
        public const string UniF1F2 = "\xF1F2";
        public const string UniF1F3 = "\xF1F3";
        public const string UniF1F4 = "\xF1F4";
        public const string UniF1F5 = "\xF1F5";
        public const string UniF1F6 = "\xF1F6";
        public const string UniF1F7 = "\xF1F7";
        public const string UniF1F8 = "\xF1F8";
        public const string UniF1F9 = "\xF1F9";
        public const string UniF1FA = "\xF1FA";
        public const string UniF1FB = "\xF1FB";
        public const string UniF1FC = "\xF1FC";
        public const string UniF1FD = "\xF1FD";
        public const string UniF1FE = "\xF1FE";
        public const string UniF1FF = "\xF1FF";
        public const string UniF200 = "\xF200";
        public const string UniF201 = "\xF201";
        public const string UniF202 = "\xF202";
        public const string UniF203 = "\xF203";
        public const string UniF204 = "\xF204";
        public const string UniF205 = "\xF205";
        public const string UniF206 = "\xF206";
        public const string UniF207 = "\xF207";
        public const string UniF208 = "\xF208";
        public const string UniF209 = "\xF209";
        /// <summary>
        /// F20A falls out of the run at this point because PageOutIcon declares it.
        /// </summary>
        public const string UniF20B = "\xF20B";
        public const string UniF20C = "\xF20C";
        public const string UniF20D = "\xF20D";
        public const string UniF20E = "\xF20E";
        public const string UniF20F = "\xF20F";
        public const string UniF210 = "\xF210";
        public const string UniF211 = "\xF211";
        public const string UniF212 = "\xF212";
        public const string UniF213 = "\xF213";
        public const string UniF214 = "\xF214";
        public const string UniF215 = "\xF215";
        public const string UniF216 = "\xF216";
        public const string UniF217 = "\xF217";
        public const string UniF218 = "\xF218";
        public const string UniF219 = "\xF219";
        public const string UniF21A = "\xF21A";
        public const string UniF21B = "\xF21B";
        public const string UniF21C = "\xF21C";
        public const string UniF21D = "\xF21D";
        public const string UniF21E = "\xF21E";
        public const string UniF21F = "\xF21F";
        public const string UniF220 = "\xF220";
        public const string UniF221 = "\xF221";
        public const string UniF222 = "\xF222";
        public const string UniF223 = "\xF223";
        public const string UniF224 = "\xF224";
        public const string UniF225 = "\xF225";
        public const string UniF226 = "\xF226";
        public const string UniF227 = "\xF227";
        public const string UniF228 = "\xF228";
        public const string UniF229 = "\xF229";
        public const string UniF22A = "\xF22A";
        public const string UniF22B = "\xF22B";
        public const string UniF22C = "\xF22C";
        public const string UniF22D = "\xF22D";
        public const string UniF22E = "\xF22E";
        public const string UniF22F = "\xF22F";
        public const string UniF230 = "\xF230";
        public const string UniF231 = "\xF231";
        public const string UniF232 = "\xF232";
        public const string UniF233 = "\xF233";
        public const string UniF234 = "\xF234";
        public const string UniF235 = "\xF235";
        public const string UniF236 = "\xF236";
        public const string UniF237 = "\xF237";
        public const string UniF238 = "\xF238";
        public const string UniF239 = "\xF239";
        public const string UniF23A = "\xF23A";
        public const string UniF23B = "\xF23B";
        public const string UniF23C = "\xF23C";
        public const string UniF23D = "\xF23D";
        public const string UniF23E = "\xF23E";
        public const string UniF23F = "\xF23F";
        public const string UniF240 = "\xF240";
        public const string UniF241 = "\xF241";
        public const string UniF242 = "\xF242";
        public const string UniF243 = "\xF243";
        public const string UniF244 = "\xF244";
        /// <summary>
        /// UniF244 is followed by UniF246 because F245 is declared as ArrivedIcon.
        /// </summary>
        public const string UniF246 = "\xF246";
        public const string UniF247 = "\xF247";
        public const string UniF248 = "\xF248";
        public const string UniF249 = "\xF249";
        public const string UniF24A = "\xF24A";
        public const string UniF24B = "\xF24B";
        public const string UniF24C = "\xF24C";
        public const string UniF24D = "\xF24D";
        public const string UniF24E = "\xF24E";
        public const string UniF24F = "\xF24F";
        public const string UniF250 = "\xF250";
        public const string UniF251 = "\xF251";
        public const string UniF252 = "\xF252";
        public const string UniF253 = "\xF253";
        public const string UniF254 = "\xF254";
        public const string UniF255 = "\xF255";
        public const string UniF256 = "\xF256";
        public const string UniF257 = "\xF257";
        public const string UniF258 = "\xF258";
        public const string UniF259 = "\xF259";
        public const string UniF25A = "\xF25A";
        public const string UniF25B = "\xF25B";
        public const string UniF25C = "\xF25C";
        public const string UniF25D = "\xF25D";
        public const string UniF25E = "\xF25E";
        public const string UniF25F = "\xF25F";
        public const string UniF260 = "\xF260";
        public const string UniF261 = "\xF261";
        public const string UniF262 = "\xF262";
        public const string UniF263 = "\xF263";
        public const string UniF264 = "\xF264";
        public const string UniF265 = "\xF265";
        public const string UniF266 = "\xF266";
        public const string UniF267 = "\xF267";
        public const string UniF268 = "\xF268";
        public const string UniF269 = "\xF269";
        public const string UniF26A = "\xF26A";
        public const string UniF26B = "\xF26B";
        public const string UniF26C = "\xF26C";
        public const string UniF26D = "\xF26D";
        public const string UniF26E = "\xF26E";
        public const string UniF26F = "\xF26F";
        public const string UniF270 = "\xF270";
        public const string UniF271 = "\xF271";
        /// <summary>
        /// F272, skipped between UniF271 and UniF273, is JobGroupedSelectIcon, the highest code
        /// point among the eleven named glyphs.
        /// </summary>
        public const string UniF273 = "\xF273";
        public const string UniF274 = "\xF274";
        public const string UniF275 = "\xF275";
        public const string UniF276 = "\xF276";
        public const string UniF277 = "\xF277";
        public const string UniF278 = "\xF278";
        public const string UniF279 = "\xF279";
        public const string UniF27A = "\xF27A";
        /// <summary>
        /// UniF27B is the highest code point declared in the class; a glyph placed in the font
        /// beyond it needs a new constant here before code can refer to it by name.
        /// </summary>
        public const string UniF27B = "\xF27B";
    }
}
