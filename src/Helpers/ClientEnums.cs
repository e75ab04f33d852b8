/*
 * Maps the integer codes stored for a client's gender, identity document type and marital status
 * to localized labels; zero (unknown) and any unlisted value give an empty string.
 */
using alteNor.Localization;

namespace alteNor.Helpers
{
    public static class ClientEnums
    {
        public const int Gender_Unknown = 0;
        public const int Gender_Male = 1;
        public const int Gender_Female = 2;

        public const int Doc_Unknown = 0;
        public const int Doc_IdentityCard = 1;
        public const int Doc_Passport = 2;

        public const int Marital_Unknown = 0;
        public const int Marital_Married = 1;
        public const int Marital_Unmarried = 2;
        public const int Marital_Divorced = 3;

        /// <summary>
        /// Read on each access, so each label comes from whatever AppStrings.Instance holds when
        /// the label method is called.
        /// </summary>
        private static AppStrings S => AppStrings.Instance;

        public static string GenderLabel(int v) => v switch
        {
            Gender_Male   => S.Male,
            Gender_Female => S.Female,
            _             => ""
        };

        public static string DocumentTypeLabel(int v) => v switch
        {
            Doc_IdentityCard => S.IdentityCardDoc,
            Doc_Passport     => S.PassportDoc,
            _                => ""
        };

        public static string MaritalStatusLabel(int v) => v switch
        {
            Marital_Married   => S.Married,
            Marital_Unmarried => S.Unmarried,
            Marital_Divorced  => S.Divorced,
            _                 => ""
        };
    }
}
