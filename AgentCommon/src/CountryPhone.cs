/*
Country codes lifted from:
ITU Operational Bulletin No. 948 - 1.II.2011
ITU-T Recommendation E.164 (11/2010)
Assignment of International Telephone Codes (ITU-T E.164)
http://www.itu.int/oth/R0601000024/en
*/

namespace AgentCommon
{
    /// <summary>
    /// An immutable code and name pair used as a leaf in the phone-prefix table. CountryCode holds
    /// the prefix of the enclosing table, not the full code, so Albania at 355 stores "35".
    /// </summary>
    public class CountryPhone
    {
        // assignee of telephone country code as described by the E.164 Recommendation
        public readonly string CountryCode;

        //010 North America Region (NARC)
        //The +1 international country code is assigned to the fifteen NARC Member States:
        //AMERICAN SAMOA, ANGUILLA, ANTIGUA AND BARBUDA, BAHAMAS, BARBADOS, BERMUDA, CANADA,
        //DOMINICAN REPUBLIC, GRENADA, GUAM, JAMAICA, MONTSERRAT, PUERTO RICO, SAINT KITTS AND NEVIS,
        //SAINT LUCIA, SAINT VINCENT AND THE GRENADINES, TRINIDAD AND TOBAGO, TURKS AND CAICOS ISLANDS,
        //UNITED STATES OF AMERICA, U.S. VIRGIN ISLANDS, BRITISH VIRGIN ISLANDS

        //01900 International Shared Cost Service (ISCS)
        //International Shared Cost Service is a universal international telephone service available
        //in many countries where one party pays for the telephone communication charges and the other
        //party pays for miscellaneous charges.
        public readonly string CountryName;

        public CountryPhone(string countryCode, string countryName)
        {
            this.CountryCode = countryCode;
            this.CountryName = countryName;
        }

        /// <summary>
        /// Gives the name, then the code in parentheses, for example "Greece (3)" for the entry at
        /// 30.
        /// </summary>
        public override string ToString()
        {
            return this.CountryName + " (" + this.CountryCode + ")";
        }
    }
}
