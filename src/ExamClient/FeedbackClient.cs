/*
 * Posts a user's feedback as JSON to the feedback endpoint and returns the parsed summary as an
 * ApiResult.
 */
using AlveVel.Models;
using System.Threading.Tasks;

namespace ExamClient
{
    public class FeedbackClient : ApiClientBase
    {
        public async Task<ApiResult<FeedbackSummaryResponse>> SubmitFeedbackAsync(SubmitFeedback feedback) =>
            await PostAsync<FeedbackSummaryResponse>("api/feedback/submit", feedback);
    }
}
