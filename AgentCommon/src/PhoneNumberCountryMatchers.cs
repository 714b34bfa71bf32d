/*
Country codes lifted from:
ITU Operational Bulletin No. 948 - 1.II.2011
ITU-T Recommendation E.164 (11/2010)
Assignment of International Telephone Codes (ITU-T E.164)
http://www.itu.int/oth/R0601000024/en
*/
using System;

namespace AgentCommon
{
    /// <summary>
    /// Finds the telephone country entry for a digit string by walking a ten-way digit tree, one
    /// digit per level. It separately names a broad region from the first digit alone. The tree and
    /// the two sentinel entries are static data that these methods only read.
    /// </summary>
    public static class PhoneNumberCountryMatchers
    {
        /// <summary>
        /// Shared sentinel for input that runs out of characters before reaching a leaf, or that
        /// has a non-digit at the position being read.
        /// </summary>
        private static CountryPhone InvalidNumber = new CountryPhone("", "Malformatted");
        /// <summary>
        /// Shared sentinel for a digit whose slot in the current node is null.
        /// </summary>
        private static CountryPhone UnknownNumber = new CountryPhone("", "Unknown");

        /// <summary>
        /// Recursive step: the character at position depth picks one of ten slots in tree. A
        /// CountryPhone there is the answer, while a nested array is searched again with the next
        /// character. Characters after the matched prefix are ignored. For example, "4420" reads
        /// '4' at the root to reach the 4x array, and '4' there yields the United Kingdom entry,
        /// whose stored CountryCode is "4"; the trailing "20" is never read. phone must not be
        /// null.
        /// </summary>
        public static CountryPhone FindMatch(string phone, int depth, Object[] tree)
        {
            // Too-short input and non-digits both give Malformatted. For example, "42" reaches the
            // 42x array at depth 2 but has no third character, and "+44" fails on the plus sign.
            if ((phone.Length <= depth) || !Char.IsDigit(phone[depth])) return InvalidNumber;
            // Subtracting '0' turns the digit character into its slot index, 0 to 9.
            var entry = tree[phone[depth] - '0'];

            if (entry == null) return UnknownNumber;

            // The as-cast separates leaves from nested arrays; a slot holding any other type would
            // fail the array cast in the recursive call with InvalidCastException.
            var match = entry as CountryPhone;
            if (match != null) return match;

            // Depth grows by one per level, and the table nests at most three levels, so at most
            // three characters are read.
            return FindMatch(phone, depth + 1, (object[])entry);
        }

        public static CountryPhone Match(string phone)
        {
            // Starts at the first character, so the number must begin directly with its country
            // code, with no plus sign or leading zeros. For example, "971..." walks 9, 7, 1 to
            // United Arab Emirates, while a leading 0 lands on the NIL entry at the root.
            return FindMatch(phone, 0, countryCodes);
        }

        public static string GetRegion(string phone)
        {
            // Null or empty input returns Malformatted instead of being indexed.
            if ((phone == null) || (phone.Length < 1)) return "Malformatted";

            // Only the first character is used and the digit tree is not consulted, so "44" and
            // "49" both give Europe. A leading '0', a plus sign or any non-digit falls through to
            // Malformatted.
            switch (phone[0])
            {
                case '1':
                    return "North America";
                case '2':
                    return "Africa";
                case '3':
                case '4':
                    return "Europe";
                case '5':
                    return "South America";
                case '6':
                    return "Southeast Asia and Oceania";
                case '7':
                    return "Russia";
                case '8':
                    return "East Asia";
                case '9':
                    return "South and West Asia";
                default:
                    return "Malformatted";
            }
        }

        /// <summary>
        /// Root of the digit tree: slot i covers numbers starting with digit i, and each nested
        /// Object[] has ten slots indexed by the following digit. A slot holds either a
        /// CountryPhone leaf, which ends the search, or another array to descend into. Single-digit
        /// codes such as 1 and 7 are leaves at the root, two-digit codes sit one level down, and
        /// three-digit codes are in the inner arrays. Each element's position is the digit that
        /// selects it, so inserting or removing an element shifts every later code; edit entries in
        /// place instead.
        /// </summary>
        static Object[] countryCodes = new Object[]
        {
            new CountryPhone("NIL", "NIL"),
            new CountryPhone("1", "US/Canada/Caribbean"),
new Object[]
{
new CountryPhone("2", "Egypt (Arab Republic of)"),
new Object[]
{
new CountryPhone(
"21", "Spare code"
),
new CountryPhone(
"21", "South Sudan (Republic of)"
),
new CountryPhone(
"21", "Morocco (Kingdom of)"
),
new CountryPhone(
"21", "Algeria (People's Democratic Republic of)"
),
new CountryPhone(
"21", "Spare code"
),
new CountryPhone(
"21", "Spare code"
),
new CountryPhone(
"21", "Tunisia"
),
new CountryPhone(
"21", "Spare code"
),
new CountryPhone(
"21", "Libya (Socialist People's Libyan Arab Jamahiriya)"
),
new CountryPhone(
"21", "Spare code"
)
},
new Object[]
{
new CountryPhone(
"22", "Gambia (Republic of the)"
),
new CountryPhone(
"22", "Senegal (Republic of)"
),
new CountryPhone(
"22", "Mauritania (Islamic Republic of)"
),
new CountryPhone(
"22", "Mali (Republic of)"
),
new CountryPhone(
"22", "Guinea (Republic of)"
),
new CountryPhone(
"22", "Côte d'Ivoire (Republic of)"
),
new CountryPhone(
"22", "Burkina Faso"
),
new CountryPhone(
"22", "Niger (Republic of the)"
),
new CountryPhone(
"22", "Togolese Republic"
),
new CountryPhone(
"22", "Benin (Republic of)"
)
},
new Object[]
{
new CountryPhone(
"23", "Mauritius (Republic of)"
),
new CountryPhone(
"23", "Liberia (Republic of)"
),
new CountryPhone(
"23", "Sierra Leone"
),
new CountryPhone(
"23", "Ghana"
),
new CountryPhone(
"23", "Nigeria (Federal Republic of)"
),
new CountryPhone(
"23", "Chad (Republic of)"
),
new CountryPhone(
"23", "Central African Republic"
),
new CountryPhone(
"23", "Cameroon (Republic of)"
),
new CountryPhone(
"23", "Cape Verde (Republic of)"
),
new CountryPhone(
"23", "Sao Tome and Principe (Democratic Republic of)"
)
},
new Object[]
{
new CountryPhone(
"24", "Equatorial Guinea (Republic of)"
),
new CountryPhone(
"24", "Gabonese Republic"
),
new CountryPhone(
"24", "Congo (Republic of the)"
),
new CountryPhone(
"24", "Democratic Republic of the Congo"
),
new CountryPhone(
"24", "Angola (Republic of)"
),
new CountryPhone(
"24", "Guinea-Bissau (Republic of)"
),
new CountryPhone(
"24", "Diego Garcia"
),
new CountryPhone(
"24", "Saint Helena, Ascension and Tristan da Cunha"
),
new CountryPhone(
"24", "Seychelles (Republic of)"
),
new CountryPhone(
"24", "Sudan (Republic of the)"
)
},
new Object[]
{
new CountryPhone(
"25", "Rwanda (Republic of)"
),
new CountryPhone(
"25", "Ethiopia (Federal Democratic Republic of)"
),
new CountryPhone(
"25", "Somali Democratic Republic"
),
new CountryPhone(
"25", "Djibouti (Republic of)"
),
new CountryPhone(
"25", "Kenya (Republic of)"
),
new CountryPhone(
"25", "Tanzania (United Republic of)"
),
new CountryPhone(
"25", "Uganda (Republic of)"
),
new CountryPhone(
"25", "Burundi (Republic of)"
),
new CountryPhone(
"25", "Mozambique (Republic of)"
),
new CountryPhone(
"25", "Spare code"
)
},
new Object[]
{
new CountryPhone(
"26", "Zambia (Republic of)"
),
new CountryPhone(
"26", "Madagascar (Republic of)"
),
new CountryPhone(
"26",
"French Departments and Territories in the Indian Ocean"
),
new CountryPhone(
"26", "Zimbabwe (Republic of)"
),
new CountryPhone(
"26", "Namibia (Republic of)"
),
new CountryPhone(
"26", "Malawi"
),
new CountryPhone(
"26", "Lesotho (Kingdom of)"
),
new CountryPhone(
"26", "Botswana (Republic of)"
),
new CountryPhone(
"26", "Swaziland (Kingdom of)"
),
new CountryPhone(
"26", "Comoros (Union of the)"
)
},
new CountryPhone("2", "South Africa (Republic of)"),
new Object[]
{
new CountryPhone(
"28", "Spare code"
),
new CountryPhone(
"28", "Spare code"
),
new CountryPhone(
"28", "Spare code"
),
new CountryPhone(
"28", "Spare code"
),
new CountryPhone(
"28", "Spare code"
),
new CountryPhone(
"28", "Spare code"
),
new CountryPhone(
"28", "Spare code"
),
new CountryPhone(
"28", "Spare code"
),
new CountryPhone(
"28", "Spare code"
),
new CountryPhone(
"28", "Spare code"
)
},
new Object[]
{
new CountryPhone(
"29", "Saint Helena, Ascension and Tristan da Cunha"
),
new CountryPhone(
"29", "Eritrea"
),
new CountryPhone(
"29", "Spare code"
),
new CountryPhone(
"29", "Spare code"
),
new CountryPhone(
"29", "Spare code"
),
new CountryPhone(
"29", "Spare code"
),
new CountryPhone(
"29", "Spare code"
),
new CountryPhone(
"29", "Aruba"
),
new CountryPhone(
"29", "Faroe Islands"
),
new CountryPhone(
"29", "Greenland (Denmark)"
)
}
},
new Object[]
{
new CountryPhone("3", "Greece"),
new CountryPhone(
"3", "Netherlands (Kingdom of the)"
),
new CountryPhone("3", "Belgium"),
new CountryPhone("3", "France"),
new CountryPhone("3", "Spain"),
new Object[]
{
new CountryPhone(
"35", "Gibraltar"
),
new CountryPhone("35", "Portugal"),
new CountryPhone(
"35", "Luxembourg"
),
new CountryPhone("35", "Ireland"),
new CountryPhone("35", "Iceland"),
new CountryPhone(
"35", "Albania (Republic of)"
),
new CountryPhone("35", "Malta"),
new CountryPhone(
"35", "Cyprus (Republic of)"
),
new CountryPhone("35", "Finland"),
new CountryPhone(
"35", "Bulgaria (Republic of)"
)
},
new CountryPhone("3", "Hungary (Republic of)"),
new Object[]
{
new CountryPhone(
"37", "Lithuania (Republic of)"
),
new CountryPhone(
"37", "Latvia (Republic of)"
),
new CountryPhone(
"37", "Estonia (Republic of)"
),
new CountryPhone(
"37", "Moldova (Republic of)"
),
new CountryPhone(
"37", "Armenia (Republic of)"
),
new CountryPhone(
"37", "Belarus (Republic of)"
),
new CountryPhone(
"37", "Andorra (Principality of)"
),
new CountryPhone(
"37", "Monaco (Principality of)"
),
new CountryPhone(
"37", "San Marino (Republic of)"
),
new CountryPhone(
"37", "Vatican City State"
)
},
new Object[]
{
new CountryPhone(
"38", "Ukraine"
),
new CountryPhone(
"38", "Serbia (Republic of)"
),
new CountryPhone(
"38", "Montenegro (Republic of)"
),
new CountryPhone(
"38", "Spare code"
),
new CountryPhone(
"38", "Spare code"
),
new CountryPhone(
"38", "Croatia (Republic of)"
),
new CountryPhone(
"38", "Slovenia (Republic of)"
),
new CountryPhone(
"38", "Bosnia and Herzegovina"
),
new CountryPhone(
"38", "Group of countries, shared code"
),
new CountryPhone(
"38",
"The Former Yugoslav Republic of Macedonia"
)
},
new CountryPhone("3", "Italy")
},
new Object[]
{
new CountryPhone("4", "Romania"),
new CountryPhone(
"4", "Switzerland (Confederation of)"
),
new Object[]
{
new CountryPhone(
"42", "Czech Republic"
),
new CountryPhone(
"42", "Slovak Republic"
),
new CountryPhone(
"42", "Spare code"
),
new CountryPhone(
"42", "Liechtenstein (Principality of)"
),
new CountryPhone(
"42", "Spare code"
),
new CountryPhone(
"42", "Spare code"
),
new CountryPhone(
"42", "Spare code"
),
new CountryPhone(
"42", "Spare code"
),
new CountryPhone(
"42", "Spare code"
),
new CountryPhone(
"42", "Spare code"
)
},
new CountryPhone("4", "Austria"),
new CountryPhone(
"4", "United Kingdom of Great Britain and Northern Ireland"
),
new CountryPhone("4", "Denmark"),
new CountryPhone("4", "Sweden"),
new CountryPhone("4", "Norway"),
new CountryPhone("4", "Poland (Republic of)"),
new CountryPhone("4", "Germany (Federal Republic of)")
},
new Object[]
{
new Object[]
{
new CountryPhone("50", "Falkland Islands (Malvinas)"),
new CountryPhone("50", "Belize"),
new CountryPhone("50", "Guatemala (Republic of)"),
new CountryPhone("50", "El Salvador (Republic of)"),
new CountryPhone("50", "Honduras (Republic of)"),
new CountryPhone("50", "Nicaragua"),
new CountryPhone("50", "Costa Rica"),
new CountryPhone("50", "Panama (Republic of)"),
new CountryPhone(
"50", "Saint Pierre and Miquelon (Collectivité territoriale de la République française)"
),
new CountryPhone("50", "Haiti (Republic of)")
},
new CountryPhone("5", "Peru"),
new CountryPhone("5", "Mexico"),
new CountryPhone("5", "Cuba"),
new CountryPhone("5", "Argentine Republic"),
new CountryPhone("5", "Brazil (Federative Republic of)"),
new CountryPhone("5", "Chile"),
new CountryPhone("5", "Colombia (Republic of)"),
new CountryPhone("5", "Venezuela (Bolivarian Republic of)"),
new Object[]
{
new CountryPhone("59", "Guadeloupe (French Department of)"),
new CountryPhone("59", "Bolivia (Plurinational State of)"),
new CountryPhone("59", "Guyana"),
new CountryPhone("59", "Ecuador"),
new CountryPhone("59", "French Guiana (French Department of)"),
new CountryPhone("59", "Paraguay (Republic of)"),
new CountryPhone("59", "Martinique (French Department of)"),
new CountryPhone("59", "Suriname (Republic of)"),
new CountryPhone("59", "Uruguay (Eastern Republic of)"),
new CountryPhone("59", "Curaçao")
}
},
new Object[]
{
new CountryPhone("6", "Malaysia"),
new CountryPhone("6", "Australia"),
new CountryPhone("6", "Indonesia (Republic of)"),
new CountryPhone("6", "Philippines (Republic of the)"),
new CountryPhone("6", "New Zealand"),
new CountryPhone("6", "Singapore (Republic of)"),
new CountryPhone("6", "Thailand"),
new Object[]
{
new CountryPhone("67", "Democratic Republic of Timor-Leste"),
new CountryPhone("67", "Spare code"),
new CountryPhone("67", "Australian External Territories"),
new CountryPhone("67", "Brunei Darussalam"),
new CountryPhone("67", "Nauru (Republic of)"),
new CountryPhone("67", "Papua New Guinea"),
new CountryPhone("67", "Tonga (Kingdom of)"),
new CountryPhone("67", "Solomon Islands"),
new CountryPhone("67", "Vanuatu (Republic of)"),
new CountryPhone("67", "Fiji (Republic of)")
},
new Object[]
{
new CountryPhone("68", "Palau (Republic of)"),
new CountryPhone(
"68", "Wallis and Futuna (Territoire français d'outre-mer)"
),
new CountryPhone("68", "Cook Islands"),
new CountryPhone("68", "Niue"),
new CountryPhone("68", "Spare code"),
new CountryPhone("68", "Samoa (Independent State of)"),
new CountryPhone("68", "Kiribati (Republic of)"),
new CountryPhone(
"68", "New Caledonia (Territoire français d'outre-mer)"
),
new CountryPhone("68", "Tuvalu"),
new CountryPhone(
"68", "French Polynesia (Territoire français d'outre-mer)"
)
},
new Object[]
{
new CountryPhone("69", "Tokelau"),
new CountryPhone("69", "Micronesia (Federated States of)"),
new CountryPhone("69", "Marshall Islands (Republic of the)"),
new CountryPhone("69", "Spare code"),
new CountryPhone("69", "Spare code"),
new CountryPhone("69", "Spare code"),
new CountryPhone("69", "Spare code"),
new CountryPhone("69", "Spare code"),
new CountryPhone("69", "Spare code"),
new CountryPhone("69", "Spare code")
}
},
new CountryPhone("7", "Russian Federation"),
new Object[]
{
new Object[]
{
new CountryPhone("80", "International Freephone Service"),
new CountryPhone("80", "Spare code"),
new CountryPhone("80", "Spare code"),
new CountryPhone("80", "Spare code"),
new CountryPhone("80", "Spare code"),
new CountryPhone("80", "Spare code"),
new CountryPhone("80", "Spare code"),
new CountryPhone("80", "Spare code"),
new CountryPhone("80", "International Shared Cost Service (ISCS)"),
new CountryPhone("80", "Spare code")
},
new CountryPhone("8", "Japan"),
new CountryPhone("8", "Korea (Republic of)"),
new Object[]
{
new CountryPhone("83", "Spare code"),
new CountryPhone("83", "Spare code"),
new CountryPhone("83", "Spare code"),
new CountryPhone("83", "Spare code"),
new CountryPhone("83", "Spare code"),
new CountryPhone("83", "Spare code"),
new CountryPhone("83", "Spare code"),
new CountryPhone("83", "Spare code"),
new CountryPhone("83", "Spare code"),
new CountryPhone("83", "Spare code")
},
new CountryPhone("8", "Viet Nam (Socialist Republic of)"),
new Object[]
{
new CountryPhone("85", "Democratic People's Republic of Korea"),
new CountryPhone("85", "Spare code"),
new CountryPhone("85", "Hong Kong, China"),
new CountryPhone("85", "Macao, China"),
new CountryPhone("85", "Spare code"),
new CountryPhone("85", "Cambodia (Kingdom of)"),
new CountryPhone("85", "Lao People's Democratic Republic"),
new CountryPhone("85", "Spare code"),
new CountryPhone("85", "Spare code"),
new CountryPhone("85", "Spare code")
},
new CountryPhone("8", "China (People's Republic of)"),
new Object[]
{
new CountryPhone("87", "Inmarsat SNAC"),
new CountryPhone("87", "Spare code"),
new CountryPhone("87", "Spare code"),
new CountryPhone("87", "Spare code"),
new CountryPhone("87", "Spare code"),
new CountryPhone("87", "Reserved - Maritime Mobile Service Applications"),
new CountryPhone("87", "Reserved - Maritime Mobile Service Applications"),
new CountryPhone("87", "Reserved - Maritime Mobile Service Applications"),
new CountryPhone("87", "Universal Personal Telecommunication Service (UPT)"),
new CountryPhone("87", "Reserved for national non-commercial purposes")
},
new Object[]
{
new CountryPhone("88", "Bangladesh (People's Republic of)"),
new CountryPhone("88", "Global Mobile Satellite System (GMSS), shared code"),
new CountryPhone("88", "International Networks, shared code"),
new CountryPhone("88", "International Networks, shared code"),
new CountryPhone("88", "Spare code"),
new CountryPhone("88", "Spare code"),
new CountryPhone("88", "Taiwan, China"),
new CountryPhone("88", "Spare code"),
new CountryPhone("88", "Telecommunications for Disaster Relief (TDR)"),
new CountryPhone("88", "Spare code")
},
new Object[]
{
new CountryPhone("89", "Spare code"),
new CountryPhone("89", "Spare code"),
new CountryPhone("89", "Spare code"),
new CountryPhone("89", "Spare code"),
new CountryPhone("89", "Spare code"),
new CountryPhone("89", "Spare code"),
new CountryPhone("89", "Spare code"),
new CountryPhone("89", "Spare code"),
new CountryPhone("89", "Spare code"),
new CountryPhone("89", "Spare code")
}
},
new Object[]
{
new CountryPhone("9", "Turkey"),
new CountryPhone("9", "India (Republic of)"),
new CountryPhone("9", "Pakistan (Islamic Republic of)"),
new CountryPhone("9", "Afghanistan"),
new CountryPhone("9", "Sri Lanka (Democratic Socialist Republic of)"),
new CountryPhone("9", "Myanmar (the Republic of the Union of)"),
new Object[]
{
new CountryPhone("96", "Maldives (Republic of)"),
new CountryPhone("96", "Lebanon"),
new CountryPhone("96", "Jordan (Hashemite Kingdom of)"),
new CountryPhone("96", "Syrian Arab Republic"),
new CountryPhone("96", "Iraq (Republic of)"),
new CountryPhone("96", "Kuwait (State of)"),
new CountryPhone("96", "Saudi Arabia (Kingdom of)"),
new CountryPhone("96", "Yemen (Republic of)"),
new CountryPhone("96", "Oman (Sultanate of)"),
new CountryPhone("96", "Reserved - reservation currently under investigation")
},
new Object[]
{
new CountryPhone("97", "Reserved"),
new CountryPhone("97", "United Arab Emirates"),
new CountryPhone("97", "Israel (State of)"),
new CountryPhone("97", "Bahrain (Kingdom of)"),
new CountryPhone("97", "Qatar (State of)"),
new CountryPhone("97", "Bhutan (Kingdom of)"),
new CountryPhone("97", "Mongolia"),
new CountryPhone("97", "Nepal (Federal Democratic Republic of)"),
new CountryPhone("97", "Spare code"),
new CountryPhone("97", "International Premium Rate Service (IPRS)")
},
new CountryPhone("9", "Iran (Islamic Republic of)"),
new Object[]
{
new CountryPhone("99", "Spare code"),
new CountryPhone(
"99", "Trial of a proposed new international telecommunication public correspondence service, shared code"
),
new CountryPhone("99", "Tajikistan (Republic of)"),
new CountryPhone("99", "Turkmenistan"),
new CountryPhone("99", "Azerbaijani Republic"),
new CountryPhone("99", "Georgia"),
new CountryPhone("99", "Kyrgyz Republic"),
new CountryPhone("99", "Spare code"),
new CountryPhone("99", "Uzbekistan (Republic of)"),
new CountryPhone("NIL", "NIL")
}
}
};
    }
}
