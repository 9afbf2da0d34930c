namespace ExamClient
{
    /// <summary>
    /// Holds the one HttpClient that every API client shares. Its base address comes from the
    /// EXAM_API_URL environment variable, else the exam portal's API host.
    /// </summary>
    public static class ApiClient
    {
        public static HttpClient Client { get; private set; } = null!;

        public static void CreateClient()
        {
            string? baseUrl = Environment.GetEnvironmentVariable("EXAM_API_URL");
            Client = new HttpClient
            {
                BaseAddress = new Uri(string.IsNullOrEmpty(baseUrl) ? "https://api.exam-portal.example/" : baseUrl)
            };
        }
    }
}
