using AlveVel.Models;

namespace ExamClient
{
    public class ExamResultClient : ApiClientBase
    {
        /// <summary>
        /// Posts the finished exam; the reply holds the id under which the server keeps it.
        /// </summary>
        public async Task<ApiResult<ExamResultResponse>> PostExamResultAsync(ExamResult examResult) =>
            await PostAsync<ExamResultResponse>("api/exam-results", examResult);

        public async Task<ApiResult<ExamResultDetailResponse>> GetExamResultDetail(int resultId) =>
            await GetAsync<ExamResultDetailResponse>($"api/exam-results/{resultId}");
    }
}
