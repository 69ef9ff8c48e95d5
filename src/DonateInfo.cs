namespace QualeTor
{
    /// <summary>
    /// Thông tin ủng hộ (donate) cho QualeTor.
    /// </summary>
    internal static class DonateInfo
    {
        /// <summary>
        /// Const values are compiled into every use, so edits here need a rebuild to show.
        /// </summary>
        public const string Bank = "VietinBank";
        public const string Name = "TRAN VAN AN";
        public const string Account = "000000000000";
        public const string Facebook = "https://social.example/supporter/";

        /// <summary>
        /// Phiên bản thông tin ủng hộ.
        /// </summary>
        public const string TermsVersion = "1";
    }
}
