/*
 * Gives the app one shared instance of each API client, created on first use through Lazy<T>,
 * whose default mode builds each value once even when several threads ask at the same time.
 */
namespace ExamClient
{
    public static class ServiceLocator
    {
        /// <summary>
        /// Property names differ from class names; ExamService, for example, returns the
        /// ContentDownloader.
        /// </summary>
        private static readonly Lazy<AuthClient> _authService =
            new(() => new AuthClient());

        private static readonly Lazy<ContentDownloader> _examService =
            new(() => new ContentDownloader());

        private static readonly Lazy<ExamResultClient> _examResultService =
            new(() => new ExamResultClient());

        private static readonly Lazy<TokenVerifier> _launchTokenService =
            new(() => new TokenVerifier());

        private static readonly Lazy<ContestDownloader> _examLaunchService =
            new(() => new ContestDownloader());

        private static readonly Lazy<FeedbackClient> _examFeedbackService =
            new(() => new FeedbackClient());

        public static ContentDownloader ExamService => _examService.Value;
        public static ExamResultClient ExamResultService => _examResultService.Value;
        public static AuthClient AuthService => _authService.Value;
        public static TokenVerifier LaunchTokenService => _launchTokenService.Value;
        public static ContestDownloader ExamLaunchService => _examLaunchService.Value;

        public static FeedbackClient ExamFeedbackService => _examFeedbackService.Value;

    }


}
