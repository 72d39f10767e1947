namespace Torritix.SupportAssist.Client.Plugin.Registration.Helpers
{
    /// <summary>
    /// To represent the registration error codes
    /// </summary>
    public static class RegistrationErrorCode
    {
        /// <summary>
        /// To indicate an invalid tpm signature
        /// </summary>
        public const string TpmInvalidSignature = "8100";

        /// <summary>
        /// To indicate validation failed while parsing the verification data
        /// </summary>
        public const string TpmSignParameterMissing = "8300";

        /// <summary>
        /// To indicate validation failed while verifying the signature
        /// </summary>
        public const string TpmSignVerificationFailure = "8101";

        /// <summary>
        /// To indicate encryption failure
        /// </summary>
        public const string TpmDataEncryptionFailure = "8200";
    }
}
