/*
 * Wraps an HTTP API behind a bearer-token login on a single HttpClient. LoginAsync posts the
 * credentials to the token endpoint, stores the returned tokens and expiry, and sets the
 * Authorization header that all later requests share. Each request method first calls
 * ReloginIfNeededAsync, which swaps the refresh token for new tokens once expiry is near, so
 * LoginAsync must run before any of them. Bodies and replies are converted to and from JSON with
 * Newtonsoft using the data classes below, and the taxi call is sent as multipart form data with
 * an uploaded file.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Liepas2ApiService
{
    /// <summary>
    /// Keeps one HttpClient for its lifetime; login and refresh replace the Authorization header on
    /// it, so each later request carries the latest access token.
    /// </summary>
    public class Liepas2ApiClient : IDisposable
    {
        private HttpClient apiClient;
        private string apiUrl;
        private readonly string userName;
        private readonly string password;
        /// <summary>
        /// Null until LoginAsync runs; ReloginIfNeededAsync reads its expiry and refresh token.
        /// </summary>
        private LoginData loginData;
        private bool disposedValue;

        public Liepas2ApiClient(string apiUrl, string userName, string password)
        {
            this.apiClient = new HttpClient();
            // Relative paths are appended by plain concatenation, such as apiUrl + "token", so
            // apiUrl has to end with a slash.
            this.apiUrl = apiUrl;
            this.userName = userName;
            this.password = password;
            // Asks for JSON on every request, since every reply that is parsed goes through
            // JsonConvert.
            this.apiClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task LoginAsync()
        {
            // The form body is built by hand, so the user name and password are URL-encoded.
            var response = await apiClient.PostAsync(apiUrl + "token", new StringContent($"grant_type=password&username={HttpUtility.UrlEncode(userName)}&password={HttpUtility.UrlEncode(password)}&client_id=Liepas2")).ConfigureAwait(false);
			string content = await response.Content.ReadAsStringAsync();
			loginData = JsonConvert.DeserializeObject<LoginData>(content);
			// A reply without an access token, such as an error body, makes login throw with the
			// raw reply appended to the message.
			if(string.IsNullOrWhiteSpace(loginData.AccessToken))
			{
				throw new Exception("Nepavyko prisijungti."+content);
			}
            apiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginData.AccessToken);
        }

        public async Task<string> PingAsync()
        {
            await ReloginIfNeededAsync();           
            // GetStringAsync throws HttpRequestException when the status code is not a success
            // code.
            var response = await apiClient.GetStringAsync(apiUrl + "api/app/ping");

            return response;
        }

        public async Task<TaxiCallResponse> OrderTaxiAsync(TaxiCallRequest request, string filePath, string fileName)
        {
            await ReloginIfNeededAsync();

            using MultipartFormDataContent multiFormContent = new MultipartFormDataContent();

            var jsonContent = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

            multiFormContent.Add(jsonContent, "json");

            // FileMode.Open throws FileNotFoundException for a missing path before any request is
            // sent.
            HttpContent fileStreamContent = new StreamContent(new System.IO.FileStream(filePath, System.IO.FileMode.Open));
            // The request JSON travels in the part named "json" and the file in the part named
            // "fileToUpload" with the caller's file name.
            fileStreamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "fileToUpload", FileName = fileName };
            multiFormContent.Add(fileStreamContent);


            var response = await apiClient.PostAsync(apiUrl + "api/TaxiCallProcessor", multiFormContent).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<TaxiCallResponse>(await response.Content.ReadAsStringAsync());
        }

        public async Task SynthesizeAsync(string serviceCode, SynthesizeRequest request, System.IO.Stream responseStream)
        {
            await ReloginIfNeededAsync();

            var jsonContent = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

            var response = await apiClient.PostAsync(apiUrl + "api/SynthesizerServiceExecution/" + serviceCode, jsonContent).ConfigureAwait(false);

            // Copies the response body into the caller's stream whatever the status code.
            await response.Content.CopyToAsync(responseStream);

            // Rewinds so the caller reads the result from the start; the stream has to be seekable
            // or setting Position throws.
            responseStream.Position = 0;
        }

        private async Task ReloginIfNeededAsync()
        {
            // Example: with ExpiresAt at 12:00, a call at 11:45 or later refreshes, while one at
            // 11:44 keeps the current token. If LoginAsync has not run, loginData is null and this
            // line throws.
            if (loginData.ExpiresAt.AddMinutes(-15) <= DateTime.UtcNow)
            {
                // Uses the same token endpoint as LoginAsync but with the refresh_token grant.
                var response = await apiClient.PostAsync(apiUrl + "token", new StringContent($"grant_type=refresh_token&refresh_token={loginData.RefreshToken}&client_id=Liepas2")).ConfigureAwait(false);
                string content = await response.Content.ReadAsStringAsync();
                // The reply replaces loginData as a whole, so the new refresh token and expiry
                // drive the next check.
                loginData = JsonConvert.DeserializeObject<LoginData>(content);
                apiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginData.AccessToken);
            }
        }


        public async Task<string> ChangeStatus(StatusChangeRequest request)
        {
            await ReloginIfNeededAsync();

            var jsonContent = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

            var response = await apiClient.PutAsync($"{apiUrl}api/TaxiCallProcessor/Status", jsonContent)
                                          .ConfigureAwait(false);

            // Returns the raw reply body rather than a parsed object.
            return await response.Content.ReadAsStringAsync();
        }

        protected virtual void Dispose(bool disposing)
        {
            // After the first call, repeated Dispose calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.apiClient.Dispose();
                }

                disposedValue = true;
            }
        }


        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
    }

    /// <summary>
    /// Maps the token endpoint's reply; the JsonProperty names match its snake_case keys and
    /// ".expires", and ExpiresAt drives the refresh check.
    /// </summary>
    public class LoginData
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty(".expires")]
        public DateTime ExpiresAt { get; set; }
    }

    public class SynthesizeRequest
    {
        public string Text { get; set; }

        public int Speed { get; set; }
    }

    /// <summary>
    /// Sent as the "json" part of OrderTaxiAsync; under Newtonsoft's default settings, null
    /// properties are still written as null.
    /// </summary>
    public class TaxiCallRequest
    {
        public int? Id { get; set; }

        public bool IsNewCallForExistingOrder { get; set; }

        public string PhoneNumber { get; set; }

        public string CarType { get; set; }

        public string CarNumber { get; set; }

        public bool? IsCarFound { get; set; }

        public DateTime? CarArrivalDateTime { get; set; }

        public bool? IsTaxiRevokingSuccessful { get; set; }
    }

    /// <summary>
    /// Parsed from OrderTaxiAsync's reply; properties without JsonProperty match keys by name,
    /// case-insensitively under Newtonsoft's defaults.
    /// </summary>
    public class TaxiCallResponse
    {
        public int? Id { get; set; }

        public bool IsProcessingSuccessful { get; set; }

        public bool IsResponseFromClientNeeded { get; set; }

        public bool IsRedirectionToOperatorNeeded { get; set; }

        public string TextToSpeak { get; set; }

        public bool? IsOrderFormationComplete { get; set; }

        public OrderData OrderData { get; set; }

        public int StepRepeatCount { get; set; }

        public TaxiCallStatusEnum? Status { get; set; }

        public bool IsTaxiRevokingNeeded { get; set; }
    }

    public class OrderData
    {
        public string PickupCity { get; set; }

        public string DestinationCity { get; set; }

        public string PickupStreet { get; set; }

        public string DestinationStreet { get; set; }

        public string PickupHouseNumber { get; set; }

        public string DestinationHouseNumber { get; set; }

        public int PickupAfterMinutes { get; set; }

        public DateTime PickupTime { get; set; }

        public string DestinationHouseLetter { get; set; }

        public string PickupHouseLetter { get; set; }
    }

    public class StatusChangeRequest
    {
        public int CallId { get; set; }

        public TaxiCallStatusEnum Status { get; set; }
    }

    /// <summary>
    /// No StringEnumConverter is applied, so Newtonsoft writes these as integers by position, from
    /// BeingPrepared as 0 to Completed as 9; reordering the members changes the numbers sent and
    /// read.
    /// </summary>
    public enum TaxiCallStatusEnum
    {
        BeingPrepared, Registered, Formed, Active, FormingFailed, Cancelled, BeingRevoked, Revoked, TransferedToOperator, Completed
    }
}
