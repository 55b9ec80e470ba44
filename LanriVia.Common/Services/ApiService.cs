namespace LanriVia.Common.Services
{
    using LanriVia.Common.Models;
    using Newtonsoft.Json;
    using System;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// HTTP calls to the backend that the view models share.
    /// </summary>
    public class ApiService
    {
        /// <summary>
        /// True when the server at url gives any HTTP answer, whatever its status; false when
        /// nothing answers within a few seconds.
        /// </summary>
        public async Task<bool> CheckConnectionAsync(string url)
        {
            try
            {
                using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) })
                {
                    await client.GetAsync(url);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the user name and password as JSON. On success Result holds the TokenResponse.
        /// </summary>
        public async Task<Response> GetTokenAsync(string urlBase, string servicePrefix, string controller, TokenRequest request)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                using (var client = new HttpClient { BaseAddress = new Uri(urlBase) })
                {
                    var response = await client.PostAsync($"{servicePrefix}{controller}", content);
                    var result = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        return new Response { IsSuccess = false, Message = result };
                    }
                    return new Response { IsSuccess = true, Result = JsonConvert.DeserializeObject<TokenResponse>(result) };
                }
            }
            catch (Exception ex)
            {
                return new Response { IsSuccess = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Posts formData through the caller's handler (its cookies and redirect setting). A
        /// success status gives Result as the body read into T; any other status gives
        /// IsSuccess false with the body as Message.
        /// </summary>
        public async Task<Response> GetListAsync<T>(string urlBase, string servicePrefix, string controller, MultipartFormDataContent formData, HttpClientHandler handler)
        {
            try
            {
                var client = new HttpClient(handler) { BaseAddress = new Uri(urlBase) };
                var response = await client.PostAsync($"{servicePrefix}{controller}", formData);
                var result = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    return new Response { IsSuccess = false, Message = result };
                }
                return new Response { IsSuccess = true, Result = JsonConvert.DeserializeObject<T>(result) };
            }
            catch (Exception ex)
            {
                return new Response { IsSuccess = false, Message = ex.Message };
            }
        }
    }
}
