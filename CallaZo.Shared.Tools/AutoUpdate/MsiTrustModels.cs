namespace CallaZo.Shared.Tools.AutoUpdate
{
    /// <summary>
    /// Outcome of validating an MSI before it is launched for a Windows Installer install/uninstall/repair action.
    /// </summary>
    public sealed class MsiTrustResult
    {
        /// <summary>True when the MSI is legitimately signed (authenticity verified by the platform).</summary>
        public bool IsTrusted { get; }

        /// <summary>Human-readable explanation of the outcome.</summary>
        public string Reason { get; }

        /// <summary>True when the mandatory signature check could not be performed at all.</summary>
        public bool IsLaunchFailure { get; }

        /// <summary>
        /// Instances come only from the three factories, so a result can never be both trusted and
        /// a launch failure.
        /// </summary>
        private MsiTrustResult(bool isTrusted, string reason, bool isLaunchFailure = false)
        {
            IsTrusted = isTrusted;
            // Reason is never null, so it can be logged or shown without a null check.
            Reason = reason ?? string.Empty;
            IsLaunchFailure = isLaunchFailure;
        }

        public static MsiTrustResult Trusted(string reason)
        {
            return new MsiTrustResult(true, reason);
        }

        public static MsiTrustResult Rejected(string reason)
        {
            return new MsiTrustResult(false, reason);
        }

        public static MsiTrustResult LaunchFailed(string reason)
        {
            // A launch failure still reports IsTrusted as false, so callers that check only
            // IsTrusted reject it too; IsLaunchFailure only tells it apart from an ordinary
            // rejection.
            return new MsiTrustResult(false, reason, true);
        }
    }

    /// <summary>
    /// Policy controlling how strictly an MSI's authenticity is verified.
    ///
    /// <list type="bullet">
    /// <item><description><see cref="RequireAuthenticode"/> — when true, the MSI must carry a valid, chain-trusted
    /// Authenticode signature.</description></item>
    /// <item><description><see cref="ExpectedPublisherSubject"/> — when non-empty, the prepared MSI's
    /// Authenticode signer subject must match this expected value. Leave <c>null</c>/empty to skip the
    /// publisher-subject check.</description></item>
    /// </list>
    /// </summary>
    public sealed class MsiTrustPolicy
    {
        /// <summary>When true the MSI MUST carry a valid, chain-trusted Authenticode signature.</summary>
        public bool RequireAuthenticode { get; }

        /// <summary>
        /// Expected Authenticode signer subject. When set, the prepared MSI's signer subject must match.
        /// Empty/null skips the publisher-subject check.
        /// </summary>
        public string ExpectedPublisherSubject { get; }

        /// <summary>
        /// The parameterless call gives the same settings as Shipping.
        /// </summary>
        public MsiTrustPolicy(bool requireAuthenticode = false, string expectedPublisherSubject = null)
        {
            RequireAuthenticode = requireAuthenticode;
            // Null becomes empty, so callers need one emptiness test to decide whether to skip the
            // publisher-subject check.
            ExpectedPublisherSubject = expectedPublisherSubject ?? string.Empty;
        }

        /// <summary>Shipping policy: Authenticode not required, no publisher-subject pin.</summary>
        public static readonly MsiTrustPolicy Shipping = new MsiTrustPolicy(requireAuthenticode: false, expectedPublisherSubject: null);
    }
}
